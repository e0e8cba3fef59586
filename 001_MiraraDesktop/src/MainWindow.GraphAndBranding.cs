/*
 * Builds the main window's revision dialogs and its server administration panels. The revision
 * graph fetches graph nodes for the selected file, keeps the 500 newest, gives each a depth by
 * pushing sources below the revisions that name them, and draws one button per node with lines to
 * its sources. The get-revision and undo dialogs log a command line, run the workspace operation,
 * and always call Refresh in a finally block before setting a success status. Server branding
 * decodes the server's PNG under byte and pixel limits and falls back to empty branding on any
 * failure. The branding and session-policy panels hand their controls to editor objects, which
 * then handle the clicks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Linq;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays revisions out in one column per repository and path, with sources drawn below the
    /// revisions that name them. The returned panel owns the zoom slider, the detail box and the
    /// scrollable canvas.
    /// </summary>
    /// <summary>
    /// Shows the selected file's revisions and the revisions they were copied, moved or merged
    /// from.
    /// </summary>
    private async Task ShowRevisionGraph()
    {
        // Takes the first selected file, so an empty selection throws here.
        LocalFile file = Selection()[0];
        // With no workspace name, the local Repo and the file path are used as they are; otherwise
        // the server maps the workspace path to a repository and path.
        WorkspaceFileTarget target = WorkspaceName == "" ? new(Repo, file.Path) : await api!.WorkspaceTarget(WorkspaceName, file.Path);
        GraphNode[] nodes = await api!.Get<GraphNode[]>("v1/history/graph" + Api.Query(("repo", target.Repo), ("path", target.Path)));
        // Only the 500 newest nodes by CreatedAt are laid out, so links to older sources are
        // skipped when the graph is drawn.
        DialogWindow("Revision graph · " + file.Path, BuildRevisionGraph([.. nodes.OrderByDescending(n => n.CreatedAt).Take(500)]), 1100, 720).ShowDialog();
    }
    /// <summary>
    /// Builds the graph in three stages: compute a depth for each node, turn lane and depth into
    /// canvas coordinates, then draw the link lines first and the node buttons after them. Because
    /// the canvas stacks later children on top, the buttons cover the line ends.
    /// </summary>
    private FrameworkElement BuildRevisionGraph(GraphNode[] nodes)
    {
        DockPanel panel = new DockPanel { Margin = new Thickness(12) };
        DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Revision graph · ancestry runs downwards · up to 500 revisions", Foreground = Theme.Text, VerticalAlignment = VerticalAlignment.Center });
        Slider zoom = new Slider { Minimum = 0.35, Maximum = 2, Value = 1, Width = 180, Margin = new Thickness(15, 0, 0, 0), ToolTip = "Zoom revision graph" };
        header.Children.Add(zoom);
        TextBox detail = new TextBox { IsReadOnly = true, Text = "Select a revision to inspect its author, description and source links.", Height = 85, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(detail, Dock.Bottom);
        panel.Children.Add(detail);
        Canvas canvas = new Canvas { Background = Theme.Surface };
        ScrollViewer scroller = new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(scroller);
        // There is one lane per distinct repository and path pair. The lane's index in this array
        // sets the node's horizontal position.
        string[] lanes = nodes.Select(n => n.Repo + "\n" + n.Path).Distinct().ToArray();
        // Keys are PathKey(repo, path, number), so two nodes with the same triple make ToDictionary
        // throw.
        Dictionary<string, int> depths = nodes.ToDictionary(n => PathKey(n.Repo, n.Path, n.Number), _ => 0);
        // Longest-path relaxation: each pass pushes every known source at least one row below each
        // node that names it. The pass count is capped at the node count, so a cycle of sources
        // cannot loop forever, and the loop stops early once a pass changes nothing. Example: #3
        // names #2 and #2 names #1. Pass 1 sets #2 to 1 and then #1 to 2. Pass 2 changes nothing
        // and breaks.
        for (int pass = 0; pass < nodes.Length; pass++)
        {
            bool changed = false;
            foreach (GraphNode n in nodes)
            {
                foreach (RevisionSource s in n.Sources)
                {
                    string sourceId = PathKey(s.Repo, s.Path, s.Revision);
                    int shifted = depths[PathKey(n.Repo, n.Path, n.Number)] + 1;
                    // Sources that are not among the loaded nodes are ignored, so their depth is
                    // never set.
                    if (depths.ContainsKey(sourceId) && depths[sourceId] < shifted)
                    {
                        depths[sourceId] = shifted;
                        changed = true;
                    }
                }
            }
            if (!changed)
                break;
        }
        // x = 20 + lane × 300 and y = 20 + depth × 100. Lane 1 at depth 2 lands at (320, 220). The
        // 260×78 buttons leave 40 px between lanes and 22 px between rows.
        Dictionary<string, Point> positions = nodes.Select(n => new { n, Point = new Point(20 + Array.IndexOf(lanes, n.Repo + "\n" + n.Path) * 300, 20 + depths[PathKey(n.Repo, n.Path, n.Number)] * 100) }).ToDictionary(x => PathKey(x.n.Repo, x.n.Path, x.n.Number), x => x.Point);
        // The canvas is at least 700 px wide; beyond that it fits every lane plus a 40 px margin.
        canvas.Width = Math.Max(700, lanes.Length * 300 + 40);
        // DefaultIfEmpty keeps Max from throwing when there are no nodes. One row gives max(450,
        // 140) = 450.
        canvas.Height = Math.Max(450, (depths.Values.DefaultIfEmpty(0).Max() + 1) * 100 + 40);

        foreach (GraphNode node in nodes)
        {
            Point source = positions[PathKey(node.Repo, node.Path, node.Number)];
            foreach (RevisionSource link in node.Sources)
            {
                // Links whose source was not loaded are not drawn.
                if (!positions.TryGetValue(PathKey(link.Repo, link.Path, link.Revision), out Point target))
                    continue;
                // Runs from the bottom centre of the naming node (130 is half the 260 button
                // width, 78 its height) to the top centre of the source. Links of kind "previous"
                // are thin and muted; every other kind is thicker and blue.
                canvas.Children.Add(new Line { X1 = source.X + 130, Y1 = source.Y + 78, X2 = target.X + 130, Y2 = target.Y, Stroke = link.Kind == "previous" ? Theme.Muted : Brushes.DodgerBlue, StrokeThickness = link.Kind == "previous" ? 1.3 : 2, ToolTip = link.Kind });
                // A small triangle whose tip sits on the source button's top edge, centred,
                // marking the arrow's end.
                Polygon arrow = new Polygon { Points = new PointCollection { new Point(target.X + 126, target.Y - 6), new Point(target.X + 134, target.Y - 6), new Point(target.X + 130, target.Y) }, Fill = Theme.Muted };
                canvas.Children.Add(arrow);
            }
        }
        foreach (GraphNode node in nodes)
        {
            Point position = positions[PathKey(node.Repo, node.Path, node.Number)];
            StackPanel content = new StackPanel();
            content.Children.Add(new TextBlock { Text = $"#{node.Number} · {node.Repo}" + (node.Deleted ? " · deleted" : ""), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            content.Children.Add(new TextBlock { Text = node.Path, TextTrimming = TextTrimming.CharacterEllipsis });
            content.Children.Add(new TextBlock { Text = node.User + " · " + node.CreatedAt.ToLocalTime().ToString("g"), Foreground = Theme.Muted });
            Button button = new Button { Content = content, Width = 260, Height = 78, HorizontalContentAlignment = HorizontalAlignment.Stretch, ToolTip = node.Message };
            // Clicking a node writes its full location, author, local time, message and every
            // source link into the shared detail box.
            button.Click += (_, _) => detail.Text = $"//{node.Repo}/{node.Path}#{node.Number}\n{node.User} · {node.CreatedAt.ToLocalTime():g}\n{node.Message}\n" + string.Join("; ", node.Sources.Select(s => $"{s.Kind}: //{s.Repo}/{s.Path}#{s.Revision}"));
            Canvas.SetLeft(button, position.X);
            Canvas.SetTop(button, position.Y);
            canvas.Children.Add(button);
        }
        // LayoutTransform, unlike RenderTransform, changes the canvas's measured size, so the
        // scroll extents follow the zoom.
        zoom.ValueChanged += (_, _) => canvas.LayoutTransform = new ScaleTransform(zoom.Value, zoom.Value);
        scroller.PreviewMouseWheel += (_, e) =>
        {
            // Ctrl+wheel steps the zoom by 0.1 per event within the slider's range. Marking the
            // event handled stops the viewer from also scrolling. Without Ctrl, the wheel scrolls
            // as usual.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                zoom.Value = Math.Clamp(zoom.Value + Math.Sign(e.Delta) * 0.1, zoom.Minimum, zoom.Maximum);
                e.Handled = true;
            }
        };
        return panel;
    }

    private async Task GetRevisions()
    {
        LocalFile[] selected = Selection();
        StackPanel body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(Heading("Get revision", 18));
        body.Children.Add(new TextBlock { Text = $"{selected.Length} file(s) selected. Leave Revision blank for latest.", TextWrapping = TextWrapping.Wrap });
        TextBox number = new TextBox { Margin = new Thickness(0, 12, 0, 12), ToolTip = "A revision number, or blank for latest." };
        body.Children.Add(number);
        CheckBox force = new CheckBox { Content = "Force replacement, even if already at this revision", Margin = new Thickness(0, 4, 0, 12) };
        body.Children.Add(force);
        body.Children.Add(new TextBlock { Text = "Safe update protects modified, unverified and locally deleted files. Force saves existing bytes under .mirara/recovery before replacing them. Pending files must be resolved or reverted first.", TextWrapping = TextWrapping.Wrap });
        TextBlock error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        body.Children.Add(error);
        Button run = new Button { Content = "Get revision", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        body.Children.Add(run);
        Window dialog = DialogWindow("Get revision", body, 550, 380);
        // 0 stands for the latest revision. The click handler sets this before closing the dialog,
        // and it is read after ShowDialog returns.
        int revision = 0;
        run.Click += (_, _) =>
        {
            if (number.Text.Trim() == "")
                revision = 0;
            else if (!int.TryParse(number.Text, out revision) || revision < 1)
            {
                error.Text = "Enter a positive revision number or leave it blank.";
                return;
            }
            dialog.DialogResult = true;
        };
        if (dialog.ShowDialog() != true)
            return;
        LocalWorkspace workspace = Local();
        bool forceUpdate = force.IsChecked == true;
        // Logged, for example, as "sync --revision 12 --force" or "sync --revision head".
        LogPaths("sync --revision " + (revision == 0 ? "head" : revision.ToString()) + (forceUpdate ? " --force" : ""), selected.Select(f => f.Path));
        try
        {
            // GetRevision runs on the thread pool. The Progress is created inside that lambda, so
            // its callbacks are not on the UI thread, and Dispatcher.Invoke moves each status
            // update back there.
            await Task.Run(() => workspace.GetRevision(api, selected.Select(f => f.Remote), revision, forceUpdate, new Progress<string>(m => Dispatcher.Invoke(() => status.Text = m))));
        }
        finally
        {
            // Refresh runs even when GetRevision throws. The exception still propagates, so the
            // success text below is only set when the download succeeded.
            await Refresh();
        }
        status.Text = "Selected revisions downloaded and verified.";
    }

    private async Task UndoSubmittedChanges()
    {
        // Single throws unless exactly one file is selected.
        LocalFile file = Selection().Single();
        // Deleted revisions are left out of the choices.
        Revision[] revisions = (await api.WorkspaceHistory(WorkspaceName, file.Path)).Where(r => !r.Deleted).ToArray();
        DockPanel body = new DockPanel { Margin = new Thickness(18) };
        DataGrid grid = Table();
        grid.SelectionMode = DataGridSelectionMode.Single;
        Column(grid, "Revision", nameof(Revision.Number), 80);
        Column(grid, "Description", nameof(Revision.Message));
        grid.ItemsSource = revisions.OrderByDescending(r => r.Number);
        Button apply = new Button { Content = "Use selected contents as a pending edit", IsEnabled = false, Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(apply, Dock.Bottom);
        body.Children.Add(apply);
        body.Children.Add(grid);
        // Apply is only enabled while a Revision row is selected, which keeps the casts after the
        // dialog closes valid.
        grid.SelectionChanged += (_, _) => apply.IsEnabled = grid.SelectedItem is Revision;
        Window dialog = DialogWindow("Undo submitted changes · " + file.Path, body, 800, 480);
        apply.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true)
            return;
        LogPaths("undo --revision " + ((Revision)grid.SelectedItem).Number, [file.Path]);
        try
        {
            // Restores the chosen revision's contents as a pending edit on the selected file,
            // using the value from Change(); nothing is submitted here.
            await Local().UndoRevision(api, Change(), file.Path, ((Revision)grid.SelectedItem).Number);
        }
        finally
        {
            await Refresh();
        }
        status.Text = "Previous contents restored as a pending edit. Review and Submit when ready.";
    }

    /// <summary>
    /// Returns null when the branding has no image. Throws IOException when the PNG is over 1 MiB
    /// or its first frame is too large, and otherwise returns a frozen bitmap decoded 256 px wide.
    /// </summary>
    private static BitmapSource? BrandingSource(ServerBranding value)
    {
        byte[] bytes = value.Png;
        if (bytes == null || bytes.Length == 0)
            return null;
        if (bytes.Length > 1024 * 1024)
            throw new IOException("Server image exceeds the supported size.");
        using MemoryStream memory = new(bytes, false);
        BitmapFrame frame = BitmapDecoder.Create(memory, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        // Each side may be at most 4096 px, and the total at most 4,194,304 pixels. The long cast
        // keeps the product from overflowing int. For example, 4096×2048 passes the per-side test
        // but fails the total at 8,388,608.
        if (frame.PixelWidth > 4096 || frame.PixelHeight > 4096 || (long)frame.PixelWidth * frame.PixelHeight > 4_194_304L)
            throw new IOException("Server image dimensions exceed the supported size.");
        // The decoder has already read from the stream, so it is rewound before BitmapImage reads
        // it again.
        memory.Position = 0;
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad reads all the bytes during EndInit, so the image stays valid after the using
        // block disposes the stream.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = memory;
        // Only the width is set, so WPF scales the height to keep the aspect ratio.
        image.DecodePixelWidth = 256;
        image.EndInit();
        // Freezing makes the bitmap immutable and usable from any thread.
        image.Freeze();
        return image;
    }

    private void ApplyServerBranding(ServerBranding value)
    {
        serverImage.Source = BrandingSource(value);
        // The image is collapsed when there is no picture, so it takes no space.
        serverImage.Visibility = serverImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
        System.Windows.Automation.AutomationProperties.SetName(serverImage, "Custom server image");
        serverImage.ToolTip = api?.Address;
        // The title is only rewritten while connected; the server name is appended only when it is
        // non-empty.
        if (api != null) Title = "Mirara — " + api.Username + " @ " + api.Address + (string.IsNullOrEmpty(value.Name) ? "" : " · " + value.Name);
    }

    private async Task LoadServerBranding()
    {
        // Reads the field once, so every use below works with the same connection.
        Api? source = api;
        if (source == null)
        {
            // An empty PNG array makes BrandingSource return null, which hides the image.
            ApplyServerBranding(new ServerBranding(0, []));
            return;
        }
        try
        {
            // ApplyServerBranding runs inside the try, so BrandingSource's size exceptions are
            // also caught and replaced by empty branding.
            ApplyServerBranding(await source.Get<ServerBranding>("v1/server/branding"));
        }
        catch
        {
            ApplyServerBranding(new ServerBranding(0, []));
        }
    }

    /// <summary>
    /// Draws a yellow shield outline with a red italic "S", sized 25×23. The red brush is frozen
    /// because it is shared by the outline and the letter.
    /// </summary>
    private static FrameworkElement SuperShield()
    {
        Grid badge = new Grid { Width = 25, Height = 23, ToolTip = "Administration", SnapsToDevicePixels = true };
        SolidColorBrush red = new(System.Windows.Media.Color.FromRgb(0xD2, 0x28, 0x2D));
        red.Freeze();
        badge.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 1,6 L 6,1 L 19,1 L 24,6 L 12.5,22 Z"),
            Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xD2, 0x42)),
            Stroke = red,
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round
        });
        badge.Children.Add(new TextBlock
        {
            Text = "S",
            Foreground = red,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontWeight = FontWeights.Black,
            FontStyle = FontStyles.Italic,
            FontSize = 17,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-1, -1, 0, 0)
        });
        System.Windows.Automation.AutomationProperties.SetName(badge, "Super administration");
        return badge;
    }

    /// <summary>
    /// The returned stack holds the controls, then the preview, then the status text. If the
    /// current branding cannot be read, it is returned without any click handlers, so its buttons
    /// do nothing.
    /// </summary>
    private async Task<FrameworkElement> BuildBrandingPanel(Api source)
    {
        StackPanel panel = new() { Margin = new Thickness(16) };
        panel.Children.Add(Heading("Server customization", 16));
        Image preview = new() { Width = 128, Height = 128, Margin = new Thickness(0, 0, 0, 12) };
        System.Windows.Automation.AutomationProperties.SetName(preview, "Current server image");
        TextBlock status = new() { Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        TextBox name = new() { ToolTip = "Shown beside the server address in the title bar." };
        System.Windows.Automation.AutomationProperties.SetName(name, "Server name");
        panel.Children.Add(name);
        Button choose = new() { Content = "Choose image…", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        Button clear = new() { Content = "Clear image", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        Button save = new() { Content = "Save image", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        Button reload = new() { Content = "Revert edits", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(choose);
        panel.Children.Add(clear);
        panel.Children.Add(save);
        panel.Children.Add(reload);
        StackPanel outer = new();
        outer.Children.Add(panel);
        outer.Children.Add(preview);
        outer.Children.Add(status);

        ServerBranding current;
        try
        {
            current = await source.Get<ServerBranding>("v1/server/branding");
            name.Text = current.Name;
            // The status only reports whether a custom image exists.
            status.Text = current.Png is not { Length: > 0 } ? "No custom image is configured." : "Current image is shown above.";
        }
        catch (Exception exception)
        {
            status.Text = "Current branding could not be read: " + exception.Message;
            return outer;
        }
        // The editor keeps the draft apart from the saved image and sends the version it read, so
        // a concurrent change is reported and can be saved again.
        BrandingEditor editor = new() { preview = preview, choose = choose, name = name, save = save, remove = clear, reload = reload, message = status, source = source, panel = outer, owner = this, current = current };
        choose.Click += editor.Choose;
        save.Click += editor.Save;
        clear.Click += editor.Remove;
        reload.Click += editor.Discard;
        // Runs once, after all four handlers are attached and before the panel is shown.
        editor.SetBrandingControls();
        return outer;
    }

    /// <summary>
    /// GetSessionPolicy is awaited outside any try, so a failed read propagates to the caller
    /// instead of showing a message.
    /// </summary>
    private async Task<FrameworkElement> BuildSessionPolicyPanel(Api source)
    {
        StackPanel panel = new() { Margin = new Thickness(16) };
        panel.Children.Add(Heading("Session policy", 16));
        TextBlock status = new() { Foreground = Theme.Muted, Text = "Desktop sign-in remains subject to the authentication mode, session policy and any emergency local administrator access configured by the server." };
        panel.Children.Add(status);
        SessionPolicyEditor policy = new() { source = source, current = await source.GetSessionPolicy(), message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) } };
        policy.saved = new CheckBox { Content = "Allow saved sign-ins for new, recent and favorite connections", IsChecked = policy.current.AllowSavedSignIn, Margin = new Thickness(0, 6, 0, 8), ToolTip = "Windows protects the session ticket. Passwords are never saved." };
        // A stored lifetime above 0 starts with the expiry box checked.
        policy.expires = new CheckBox { Content = "Expire sign-ins automatically", IsChecked = policy.current.LifetimeHours > 0, Margin = new Thickness(0, 6, 0, 8) };
        // A lifetime of 0 means no expiry; the box then starts at 24, a value that passes validation.
        policy.hours = new TextBox { Text = (policy.current.LifetimeHours == 0 ? 24 : policy.current.LifetimeHours).ToString(), Width = 85 };
        policy.save = new Button { Content = "Save sign-in policy", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        StackPanel hourRow = new() { Orientation = Orientation.Horizontal };
        hourRow.Children.Add(policy.hours); hourRow.Children.Add(new TextBlock { Text = "hours (1–8760)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        foreach (UIElement element in new UIElement[] { policy.saved, policy.expires, hourRow, policy.save, policy.message }) panel.Children.Add(element);
        // The saved-sign-in box, the expiry box, the hours text and the save button each route to
        // the policy editor.
        policy.saved.Click += policy.SignInChanged; policy.expires.Click += policy.PolicyChanged; policy.hours.TextChanged += policy.HoursChanged; policy.save.Click += policy.SavePolicy;
        // Called after the handlers are attached, so the controls begin in the state the editor
        // derives from the loaded policy.
        policy.UpdatePolicyControls();
        return panel;
    }
}
