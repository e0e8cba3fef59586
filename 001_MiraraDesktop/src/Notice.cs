/*
 * Builds themed modal message windows used in place of the standard message box. Create assembles
 * the window and reports each button click or Escape press through a callback without closing
 * itself. Show wraps it: it picks the active window as owner when none is given, records the
 * chosen result, closes the window from the callback and returns that result once ShowDialog ends.
 * With no WPF Application present, the system MessageBox is used instead. The last button is the
 * default, cancel and Escape choice.
 */
namespace Mirara.Desktop {
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    internal static class Notice {
        internal static Window Create(
            Window owner,
            string message,
            string title,
            MessageBoxButton buttons,
            MessageBoxImage image,
            Action<MessageBoxResult> choose
        ) {
            // The window is centered on the owner only when the owner is visible, and MaxHeight
            // keeps it 60 px inside the work area.
            var window = new Window {
                Title = title,
                Icon = Brand.Source, Width = 460, SizeToContent = SizeToContent.Height,
                MaxHeight = SystemParameters.WorkArea.Height - 60, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, Background = Theme.Background, Foreground = Theme.Text,
                FontSize = owner?.FontSize ?? 12, WindowStartupLocation = owner?.IsVisible == true
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen
            };
            // WPF throws if Owner is set to a window that has never been shown, so only a visible
            // owner is attached.
            if (owner?.IsVisible == true) window.Owner = owner;
            MainWindow.InstallAppearance(window.Resources);
            var panel = new DockPanel { Margin = new Thickness(20) };
            // The default "Mirara" title becomes "Unable to complete action" for Error or Warning
            // images and "Notice" otherwise; a custom title shows unchanged.
            var heading = new TextBlock {
                Text = title == "Mirara"
                ? (image is MessageBoxImage.Error or MessageBoxImage.Warning ? "Unable to complete action" : "Notice")
                : title,
                FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12),
                Foreground = image is MessageBoxImage.Error or MessageBoxImage.Warning ? Theme.IconRed : Theme.IconBlue
            };
            DockPanel.SetDock(heading, Dock.Top);
            panel.Children.Add(heading);
            var actions = new StackPanel {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            DockPanel.SetDock(actions, Dock.Bottom);
            panel.Children.Add(actions);
            // Any other button set yields a single OK button.
            var results = buttons switch {
                MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
                MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
                MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
                _ => new[] { MessageBoxResult.OK }
            };
            // The last result is the safe choice, for example Cancel for YesNoCancel or No for
            // YesNo; Enter, Escape and initial focus all go to it.
            var safe = results.Last();
            foreach (var result in results) {
                var button = new Button {
                    Content = result.ToString(), MinWidth = 76, MinHeight = 30,
                    IsDefault = result == safe, IsCancel = result == safe, Margin = new Thickness(8, 0, 0, 0)
                };
                // A click only reports the result; closing is left to the callback.
                button.Click += (_, _) => choose(result);
                actions.Children.Add(button);
                // Focus waits for Loaded because the button is not yet in a live visual tree.
                if (result == safe) window.Loaded += (_, _) => button.Focus();
            }
            // Added last so the DockPanel fills the space between heading and buttons with it; 240
            // px is left for the rest, but the height never drops below 120.
            panel.Children.Add(new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = Math.Max(120, SystemParameters.WorkArea.Height - 240),
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, LineHeight = 19 }
            });
            window.Content = new Border { Background = Theme.Background, Child = panel };
            // Appearance is applied once the native window handle exists.
            window.SourceInitialized += (_, _) => WindowAppearance.Apply(window);
            // Escape reports the safe result, and marking it handled keeps the key from going
            // further.
            window.PreviewKeyDown += (_, e) => {
                if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; choose(safe); }
            };
            return window;
        }

        /// <summary>
        /// The owner is whichever application window is active, or null when none is.
        /// </summary>
        public static MessageBoxResult Show(
            string message,
            string title = "Mirara",
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.None
        ) => Show(
            Application.Current?.Windows.Cast<Window>().FirstOrDefault(w => w.IsActive),
            message, title, buttons, image);

        public static MessageBoxResult Show(
            Window? owner,
            string message,
            string title = "Mirara",
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.None
        ) {
            if (Application.Current == null) return MessageBox.Show(message, title, buttons, image);
            // The result starts as the safe choice, so closing from the title bar, which never
            // calls the callback, returns No, OK or Cancel.
            var result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No :
                    buttons == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
            // Declared first so the callback can capture it; the callback runs only after Create
            // has returned and the window is assigned.
            Window? window = null;
            window = Create(owner, message, title, buttons, image, value => {
                result = value;
                window!.Close();
            });
            // Blocks until the callback or the title bar closes the window.
            window.ShowDialog();
            return result;
        }
    }
}
