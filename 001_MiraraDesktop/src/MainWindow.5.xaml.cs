using System.ComponentModel;
using System.IO;
using System.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens a modal history window for one file. Writers save their work and sync to latest before
    /// the history is read. Any failure while building the window goes to Fail, and the window is
    /// still shown.
    /// </summary>
    async Task ShowRevisions(Window owner, LocalFile file)
    {
        if (Writer) { await EnsureSavedWork(owner); await SyncLatest(); }
        // Copied to a local so every action in this window uses the repository that was selected
        // when it opened, even if the field changes later.
        var selectedRepo = this.selectedRepo;
        // Under Management the path goes through Physical. Otherwise the file path is used as is,
        // paired with the selected repository.
        var physical = Api.Management ? Physical(file.Path) : new(selectedRepo, file.Path);
        var window = new Window
        {
            Owner = this,
            Title = "Revisions · " + file.Path,
            Content = Loading("Preparing revision actions…"),
            Width = 920,
            Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        try
        {
            if (!Api.AllowRevisions)
                throw new IOException("This server does not provide revision history.");
            var revisions = await api.Get<Revision[]>("v1/revisions" + Api.Query(("repo", selectedRepo), ("path", physical.Path)));
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                FrozenColumnCount = 1,
                Height = 380,
                Margin = new(0, 12, 0, 0),
                ItemsSource = revisions,
                Columns =
                {
                    TextColumn("Rev", "Number", 58), TextColumn("Submitted", "TimeText", 145), TextColumn("User", "User", 95),
                    TextColumn("Description", "Description", 260), TextColumn("Size", "SizeText", 88), TextColumn("Digest", "Digest", 118),
                    TextColumn("Action", "Status", 80), TextColumn("Removed", "RemovedText", 78)
                }
            };
            if (string.IsNullOrEmpty(selectedRepo))
                RepositoryScope(grid);
            var buttons = new WrapPanel { Margin = new(0, 12, 0, 0) };
            var done = new Button { Content = "Close", Width = 92, Height = 26, Margin = new(0, 0, 8, 0) }; done.Click += (_, _) => window.Close();

            // Each button is enabled only while a non-deleted revision is selected. During an
            // action the whole button row is disabled so actions cannot overlap. Errors become a
            // warning instead of escaping the async handler.
            Button Button(string title, Func<Revision, Task> action)
            {
                var button = new Button { Content = title, IsEnabled = grid.SelectedItem is Revision { Deleted: false } };
                grid.SelectionChanged += (_, _) => button.IsEnabled = grid.SelectedItem is Revision { Deleted: false };
                button.Click += async (_, _) =>
                {
                    if (grid.SelectedItem is not Revision revision) return;
                    buttons.IsEnabled = false;
                    try { await action(revision); }
                    catch (Exception error) { Notice.Show(window, error.Message, "Mirara", MessageBoxButton.OK, MessageBoxImage.Warning); }
                    finally { buttons.IsEnabled = true; }
                };
                buttons.Children.Add(button);
                return button;
            }

            var preview = Button("Preview", async revision =>
            {
                // 512 * 1024 = 524,288 bytes, checked against the listed size before any download.
                if (revision.Size > 512 * 1024)
                    throw new IOException("Text previews are limited to 512 KiB. Use Save revision copy for larger files.");
                var text = await api.ReadRevision(selectedRepo, physical.Path, revision.Number);
                // The comparison against empty content only tells whether the bytes are text. For
                // non-text content its Summary becomes the error.
                var compared = TextDiff.Compare([], text.Bytes);
                if (!compared.IsText)
                    throw new IOException(compared.Summary);
                var viewer = new TextBox
                {
                    Text = System.Text.Encoding.UTF8.GetString(text.Bytes),
                    IsReadOnly = true,
                    FontFamily = new("Consolas"),
                    AcceptsReturn = true,
                    AcceptsTab = true,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new(14)
                };
                new Window { Owner = window, Title = $"{file.Path} · revision {revision.Number}", Width = 950, Height = 650, Content = viewer, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
            });
            var save = Button("Save revision copy", async revision =>
            {
                if (revision.Deleted) throw new IOException("This revision is a deletion marker.");
                // For example, "notes.txt" at revision 7 defaults to "notes.txt.rev7".
                var dialog = new SaveFileDialog { Title = "Save a revision copy (does not sync)", FileName = Path.GetFileName(file.Path) + ".rev" + revision.Number, OverwritePrompt = true };
                if (dialog.ShowDialog(window) == true)
                {
                    LogCommand("revision export --revision", revision.Number.ToString(), $"//{selectedRepo}/{file.Path}", dialog.FileName);
                    // The download lands in a per-user staging folder under LocalApplicationData
                    // and is then copied out. The copy overwrites, because the dialog already
                    // asked before replacing a file.
                    var sessions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirara", "revision-transfers");
                    LocalWorkspace.CheckAncestors(sessions);
                    var downloaded = await api.DownloadFile("v1/transfers/content" + Api.Query(("repo", selectedRepo), ("path", physical.Path), ("revision", revision.Number.ToString())), sessions, file.Path);
                    LocalWorkspace.CheckAncestors(dialog.FileName);
                    File.Copy(downloaded.File, dialog.FileName, true);
                }
            });
            buttons.Children.Add(done);
            window.Content = new StackPanel
            {
                Margin = new(18),
                Children =
                {
                    new TextBlock { Text = file.Path, FontWeight = FontWeights.Bold, Foreground = Text }, grid,
                    new TextBlock { Text = $"Double-click a revision to preview. Checking in restores its content as another revision; the physical path stays the same. Restoring content that serial previously removed replaces the removal.", TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new(0, 10, 0, 0) },
                    buttons
                }
            };
            // Double-click raises Preview's Click, so it goes through the same handler: the button
            // row is disabled and errors are shown.
            grid.MouseDoubleClick += (_, _) => preview.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        catch (Exception error) { Fail(window, error); }
        // Reached after success and failure alike.
        window.ShowDialog();
    }

    /// <summary>
    /// Tracks one dialog's visibility. The owner's dialogFeedback counts the tracked dialogs that
    /// are visible. Each change restarts feedbackStarted and refreshes the feedback.
    /// </summary>
    sealed class DialogFeedback
    {
        public Window dialog;
        public bool visible;
        public MainWindow owner;

        internal void Update(object? sender, EventArgs e)
        {
            // Only real transitions change the count, so repeated events never count a dialog
            // twice.
            if (dialog.IsVisible == visible) return;
            visible = dialog.IsVisible;
            owner.dialogFeedback += visible ? 1 : -1;
            owner.feedbackStarted = Environment.TickCount64;
            owner.RefreshOperationFeedback();
        }

        internal void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => Update(null, EventArgs.Empty);

        /// <summary>
        /// Closing while still counted as visible releases that count, in case no visibility event
        /// arrived first.
        /// </summary>
        internal void Closed(object? sender, EventArgs e)
        {
            if (visible)
            {
                visible = false;
                owner.dialogFeedback -= 1;
                owner.feedbackStarted = Environment.TickCount64;
                owner.RefreshOperationFeedback();
            }
        }
    }
}
