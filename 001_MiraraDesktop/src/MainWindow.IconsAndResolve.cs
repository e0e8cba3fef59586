/*
 * Builds the window's vector icons from small path strings drawn in a 16-unit box, and wraps them
 * into labels, square toolbar buttons and data-grid action cells. Icon names come either from
 * callers directly or from menu and command labels mapped by prefix. The same partial class also
 * prepares copy, move and branch operations and runs the per-file resolve or merge review. In each
 * of those flows the user confirms in a dialog, the command is logged, the workspace call runs on
 * a background task, and the view refreshes afterwards even if that call throws.
 */
using System.Diagnostics; using System.IO; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Media; using System.Windows.Automation; using System.Windows.Shapes; using System.Windows.Input; using System.Windows.Media.Imaging; using System.Text.RegularExpressions; using System.Windows.Navigation; using Microsoft.Win32; using Mirara.Core;
using Path = System.Windows.Shapes.Path;
namespace Mirara.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Any name without a case, including "Folder", falls back to the folder outline;
    /// Stretch.Uniform then scales the 16-unit drawing to the requested size.
    /// </summary>
    static FrameworkElement DrawIcon(string name, double size = 18, bool muted = false)
    {
        const string folder = @"M 1,4 L 6,4 L 8,6 L 15,6 L 15,15 L 1,15 Z"; // folder
        var d = name switch { "Up" => @"M 8,15 L 8,2 M 3,7 L 8,2 L 13,7", "Down" => @"M 8,1 L 8,14 M 3,9 L 8,14 L 13,9",
        "Redo" => @"M 10,1 L 15,6 L 10,11 M 15,6 L 6,6 Q 0,6 1,12 Q 1,16 6,16",
        "Command" => @"M 2,3 L 7,8 L 2,13 M 9,13 L 15,13", "Output" => @"M 2,8 L 6,12 L 14,3",
        "Warning" => @"M 8,1 L 16,15 L 0,15 Z M 8,5 L 8,10 M 8,12 L 8,13", "Error" => @"M 2,2 L 14,14 M 14,2 L 2,14",
        "Sort" => @"M 3,1 L 3,15 M 0,12 L 3,15 L 6,12 M 8,3 L 16,3 M 8,8 L 14,8 M 8,13 L 11,13",
        "Filter" => @"M 1,2 L 15,2 L 10,8 L 10,14 L 6,16 L 6,8 Z",
        "Pending Changelists" => @"M 2,1 L 14,1 L 14,15 L 2,15 Z M 5,5 L 11,5 M 5,8 L 11,8 M 5,11 L 9,11",
        "Find Files" => @"M 11,11 L 16,16 M 12,6 A 5,5 0 1 1 11.99,6",
        "Workspaces" => @"M 1,1 L 12,1 L 12,10 L 1,10 Z M 5,10 L 5,14 M 2,14 L 9,14 M 14,5 L 16,5 L 16,16 L 11,16",
        "Compare" => @"M 2,2 L 6,2 L 6,14 L 2,14 Z M 10,2 L 14,2 L 14,14 L 10,14 Z M 7,8 L 9,8",
        "Shelve" => @"M 1,5 L 15,5 L 15,15 L 1,15 Z M 0,1 L 16,1 L 16,5 L 0,5 Z M 6,8 L 10,8",
        "Copy" => @"M 5,4 L 15,4 L 15,16 L 5,16 Z M 11,4 L 11,0 L 1,0 L 1,12 L 5,12",
        "Move" => @"M 1,8 L 15,8 M 10,3 L 15,8 L 10,13",
        "Branch" => @"M 4,1 L 4,15 M 4,10 Q 13,10 13,1 M 10,4 L 13,1 L 16,4", "Settings" => @"M 1,4 L 15,4 M 1,12 L 15,12 M 5,1 L 5,7 M 11,9 L 11,15",
        "Collapse" => @"M 3,1 L 8,6 L 13,1 M 3,15 L 8,10 L 13,15", "Cancel" => @"M 2,2 L 14,14 M 14,2 L 2,14",
        "Refresh" => @"M 3,8 A 6,6 0 1 1 4,13 M 3,3 L 3,8 L 8,8", "Sync" or "Sync all" => @"M 8,1 L 8,12 M 3,7 L 8,12 L 13,7 M 2,12 L 2,16 L 14,16 L 14,12",
        "Submit" => @"M 8,12 L 8,1 M 3,6 L 8,1 L 13,6 M 2,12 L 2,16 L 14,16 L 14,12",
        "edit" => @"M 2,14 L 3,10 L 12,1 L 15,4 L 6,13 Z", "Checkout" => @"M 2,8 L 6,13 L 15,2",
        "Add" or "add" => @"M 8,1 L 8,15 M 1,8 L 15,8", "Delete" or "delete" => @"M 3,4 L 13,4 M 6,1 L 10,1 M 4,4 L 5,15 L 11,15 L 12,4 M 7,7 L 7,12 M 9,7 L 9,12",
        "restore" or "Revert" => @"M 6,1 L 1,6 L 6,11 M 1,6 L 10,6 Q 16,6 15,12 Q 15,16 10,16",
        "Unlock" => @"M 4,7 L 14,7 L 14,16 L 4,16 Z M 7,7 L 7,4 Q 7,0 12,1", "History" => @"M 8,1 A 7,7 0 1 1 7.9,1 M 8,4 L 8,8 L 12,10",
        "Server" => @"M 2,1 L 14,1 L 14,7 L 2,7 Z M 2,10 L 14,10 L 14,16 L 2,16 Z M 5,4 L 6,4 M 5,13 L 6,13", "Workspace" => @"M 1,1 L 15,1 L 15,11 L 1,11 Z M 8,11 L 8,15 M 4,15 L 12,15",
        _ => folder };
        var icon = new Path { Data = Geometry.Parse(d), Width = size, Height = size, Stretch = Stretch.Uniform, StrokeThickness = 1.5, SnapsToDevicePixels = true, Margin = new Thickness(0, 0, 4, 0) };
        // The first matching test wins: muted beats every colour, then green, red, amber and
        // purple, with blue for the rest. So "Delete" is red, "Folder" is amber through the
        // fallback outline, and "Refresh" is blue.
        var color = muted ? Theme.Muted : name is "Workspace" or "Workspaces" or "Output" or "Submit" or "Add" or "add" ? Theme.IconGreen
            : name is "Delete" or "delete" or "Cancel" or "Error" ? Theme.IconRed
            : name is "Shelve" or "Revert" or "Folder" or "Unlock" or "Warning" or "restore" or "Pending Changelists" ? Theme.IconAmber
            : name is "Branch" or "History" or "Compare" or "Settings" ? Theme.IconPurple : Theme.IconBlue;
        // The stroke is set through a style, not directly, because a locally set Stroke would
        // override the style triggers that turn the icon white.
        SelectionAwareStroke(icon, color);
        AutomationProperties.SetName(icon, name);
        return icon;
    }

    /// <summary>
    /// The icon becomes white in three cases: an ancestor grid row is selected, an ancestor tree
    /// item's background is exactly Theme.Selection, or an ancestor menu item is highlighted.
    /// Otherwise it keeps the given colour.
    /// </summary>
    static void SelectionAwareStroke(Path icon, Brush color)
    {
        var style = new Style(typeof(Path)) { Setters = { new Setter(Shape.StrokeProperty, color) } };
        style.Triggers.Add(new DataTrigger { Binding = new Binding("IsSelected") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) }, Value = true,
            Setters = { new Setter(Shape.StrokeProperty, Brushes.White) } });
        // The tree item test compares the Background brush with Theme.Selection, so it only fires
        // when that same brush object is the item's background.
        style.Triggers.Add(new DataTrigger { Binding = new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TreeViewItem), 1) }, Value = Theme.Selection, Setters = { new Setter(Shape.StrokeProperty, Brushes.White) } });
        style.Triggers.Add(new DataTrigger { Binding = new Binding("IsHighlighted") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(MenuItem), 1) }, Value = true, Setters = { new Setter(Shape.StrokeProperty, Brushes.White) } });
        icon.Style = style;
    }
    static FrameworkElement IconLabel(string title, string text = null, bool muted = false)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Label icons are drawn at 14 units, smaller than the default of 18. When no text is
        // given, the title serves as both the icon name and the visible text.
        panel.Children.Add(DrawIcon(title, 14, muted)); panel.Children.Add(new TextBlock { Text = text ?? title, VerticalAlignment = VerticalAlignment.Center });
        AutomationProperties.SetName(panel, text ?? title);
        return panel;
    }
    /// <summary>
    /// Order matters because the first matching arm wins: "Submit shelved files" maps to "Submit",
    /// since the Submit test comes before the "shel" test. Only the "shel" test ignores case; the
    /// rest are case-sensitive. A label that matches nothing yields null.
    /// </summary>
    static string? ActionIcon(string label) => label switch
    {
        _ when label.StartsWith("Get ") || label.StartsWith("Sync") => "Sync",
        _ when label.StartsWith("Check out") || label.StartsWith("Lock (") => "Checkout",
        _ when label.StartsWith("Submit") => "Submit", _ when label.StartsWith("Refresh") => "Refresh", _ when label.StartsWith("Collapse") => "Collapse",
        _ when label.StartsWith("Revert") || label.StartsWith("Undo") => "Revert", _ when label.StartsWith("Add ") || label.StartsWith("New ") => "Add",
        _ when label.StartsWith("Mark for delete") || label.StartsWith("Delete ") => "Delete",
        _ when label.StartsWith("Copy ") => "Copy", _ when label.StartsWith("Compare ") => "Compare",
        _ when label.Contains("shel", StringComparison.OrdinalIgnoreCase) => "Shelve",
        _ when label.StartsWith("Move ") || label.StartsWith("Rename") => "Move",
        _ when label.StartsWith("Branch") || label.StartsWith("Merge") || label.StartsWith("Streams") => "Branch", _ when label.StartsWith("History") || label.StartsWith("Revision") => "History", _ when label.StartsWith("Unlock") => "Unlock",
        _ when label.Contains("settings") || label.StartsWith("Preferences") || label.StartsWith("Manage server") => "Settings",
        _ => null };
    Button ToolbarAction(string title, string caption, Func<Task> action, WorkspaceCommand? kind = null)
    {
        var b = Action(title, action, track: true, kind);
        // Toolbar buttons are fixed 58×58 squares, with the glyph stacked above an 11-point
        // caption.
        b.Width = 58; b.Height = 58; b.Padding = new(2); b.HorizontalContentAlignment = HorizontalAlignment.Center;
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var icon = ToolbarGlyph(b, caption); icon.Margin = new(0, 0, 0, 5);
        stack.Children.Add(icon);
        stack.Children.Add(new TextBlock { Text = caption, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
        b.Content = stack;
        return b;
    }
    /// <summary>
    /// Each cell is a ContentControl whose content comes from passing the bound value through
    /// ActionIconConverter. Sorting always uses the "Action" member, whatever the binding path is.
    /// </summary>
    static void ActionColumn(DataGrid grid, string binding, double width = 85)
    {
        var icon = new FrameworkElementFactory(typeof(ContentControl));
        icon.SetBinding(ContentControl.ContentProperty, new Binding(binding) { Converter = new ActionIconConverter() });
        grid.Columns.Add(new DataGridTemplateColumn { Header = "Action", Width = width, SortMemberPath = "Action", CellTemplate = new DataTemplate { VisualTree = icon } });
    }

    async Task CopySelectedFiles(bool move)
    {
        var workspace = Local();
        var change = Change();
        var files = Selection();
        // With one file selected in the tree, the file's own path is both the default and the
        // root. Otherwise the folder prefix, without its trailing slash, is the root that is
        // stripped from each path.
        var sourceRoot = treeFile != "" && files.Length == 1 ? files[0].Path : folderPrefix.TrimEnd('/');
        var target = Prompt(move ? "Rename / move files" : "Branch files", "Destination path relative to this workspace",
            sourceRoot, move ? "Prepare move" : "Prepare branch");
        if (target == null) return;
        // Backslashes are converted to forward slashes and any trailing slash is removed, so later
        // joins with "/" never produce a double separator.
        target = target.Replace('\\', '/').TrimEnd('/');
        // Example: root "src/lib", file "src/lib/a.cs", target "dst" gives "dst/a.cs". An empty
        // root appends the full path, and a single tree file maps straight to the target.
        var paths = files.ToDictionary(f => f.Path, f => files.Length == 1 && treeFile != "" ? target
            : $"{target}/{(sourceRoot == "" ? f.Path : f.Path[(sourceRoot.Length + 1)..])}");
        // At most 12 mappings appear in the confirmation text. Anything other than OK leaves the
        // workspace untouched.
        if (Notice.Show(this, string.Join("\n", paths.Take(12).Select(p => $"{p.Key} → {p.Value}")) + "\n\nThese changes will be prepared together in the pending changelist. Review and submit afterwards.", move ? "Review move" : "Review branch", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        // Every pair is logged as a depot-style command before the copy starts, so the log still
        // has the entries if the copy fails.
        foreach (var p in paths) LogCommand(move ? "move" : "branch", $"//{Repo}/{p.Key}", $"//{Repo}/{p.Value}");
        // The refresh runs in finally so the view reloads even when CopyFiles throws. The status
        // line below is reached only on success.
        try { await Task.Run(() => workspace.CopyFiles(api, change, paths, move)); }
        finally { await Refresh(); }
        status.Text = move ? "Move prepared as linked add/delete entries. Submit both together." : "Branch prepared; review and submit.";
    }

    Task ResolveSelected() => ResolveFiles(false);
    Task MergeSelected() => ResolveFiles(true);
    async Task ResolveFiles(bool merge)
    {
        var workspace = Local();
        var change = Change();
        var selected = Selection();
        string? sourceRepo = null;
        // A merge first asks for a source stream, while a plain resolve skips this and reviews
        // against the workspace's own newer revision.
        if (merge)
        {
            // Candidate streams share the current repository's last path segment but not its full
            // name. For example, with Repo "proj/main", "other/main" is offered and "proj/main" is
            // not.
            var streams = (await api.Get<StreamInfo[]>("v1/streams")).Where(s =>
                s.Name != Repo && s.Name.EndsWith("/" + Repo.Split('/').Last(), StringComparison.OrdinalIgnoreCase)).ToArray();
            var panel = new StackPanel { Margin = new(18) };
            panel.Children.Add(Heading("Merge from another stream", 18));
            var source = new ComboBox { ItemsSource = streams, DisplayMemberPath = nameof(StreamInfo.Name), SelectedIndex = 0 };
            panel.Children.Add(source);
            panel.Children.Add(new TextBlock { Text = "Review matching file paths using their common ancestor. New paths can be brought in with Branch from stream. Deletions require a separate delete review.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 12) });
            // With no matching streams the review button is disabled, and selection index 0 picks
            // the first stream by default.
            var pick = new Button { Content = "Review files", IsEnabled = streams.Length > 0 };
            panel.Children.Add(pick);
            var dialog = DialogWindow("Choose source stream", panel, width: 580, height: 300);
            pick.Click += (_, _) => { dialog.DialogResult = true; };
            if (dialog.ShowDialog() != true) return;
            sourceRepo = ((StreamInfo)source.SelectedItem).Name;
        }
        foreach (var file in selected)
        {
            RevisionSource? source = null;
            if (sourceRepo != null)
            {
                var history = await api.History(sourceRepo, file.Path);
                // A path the source stream never had has nothing to merge, so it is skipped.
                if (history.Length == 0) continue;
                // The source side of the merge is the highest revision number in that file's
                // history on the source stream.
                var revision = history.Max(r => r.Number);
                source = new RevisionSource(sourceRepo, file.Path, revision, "merge");
            }
            // Each file gets its own plan, computed on a background task and then wrapped for
            // previewing and applying.
            var plan = new ResolveReview(workspace, api!, await Task.Run(() => workspace.ReviewResolve(api, change, file.Path, source)));
            var panel = new DockPanel { Margin = new(18) }; var explanation = new TextBlock { Text = $"{file.Path}\n{plan.Merge.Summary}", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) }; DockPanel.SetDock(explanation, Dock.Top); panel.Children.Add(explanation);
            // "Use automatic merge" is offered only when the merge produced bytes. Index 0 is
            // therefore the automatic merge when one exists, and "Keep local version" otherwise.
            var choices = new ComboBox { ItemsSource = plan.Merge.Bytes != null ? new[] { "Use automatic merge", "Keep local version", "Use incoming version" } : new[] { "Keep local version", "Use incoming version" }, SelectedIndex = 0, Margin = new(0, 0, 0, 12) }; DockPanel.SetDock(choices, Dock.Top); panel.Children.Add(choices);
            var actions = new WrapPanel { Margin = new(0, 12, 0, 0) }; DockPanel.SetDock(actions, Dock.Bottom); panel.Children.Add(actions);
            var resolve = new Button { Content = "Resolve into pending change" }; var cancel = new Button { Content = "Cancel", IsCancel = true };
            actions.Children.Add(resolve); actions.Children.Add(cancel);
            var preview = new TextBox { IsReadOnly = true, AcceptsReturn = true, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new("Consolas") }; panel.Children.Add(preview);
            // Maps the selected text to an outcome: incoming gives Source, local gives Target, and
            // anything else gives Merge. When no merged bytes exist, Base is null and the outcome
            // falls back to Target.
            choices.SelectionChanged += (_, _) => preview.Text = plan.Diff((string)choices.SelectedItem == "Use incoming version" ? MergeChoice.Source : plan.Base == null || (string)choices.SelectedItem == "Keep local version" ? MergeChoice.Target : MergeChoice.Merge);
            preview.Text = plan.Diff(plan.Base == null || plan.Merge.Bytes == null ? MergeChoice.Target : MergeChoice.Merge);
            var window = DialogWindow(merge ? "Review merge" : "Resolve newer revision", panel, width: 900, height: 650);
            resolve.Click += (_, _) => { window.DialogResult = true; };
            // Cancelling one file's dialog ends the loop, so later files are not reviewed. The
            // status message below is still set.
            if (window.ShowDialog() != true) break;
            var result = (string)choices.SelectedItem == "Use incoming version" ? MergeChoice.Source : plan.Base == null || (string)choices.SelectedItem == "Keep local version" ? MergeChoice.Target : MergeChoice.Merge;
            // A merge records the source as path#revision on the source stream, while a resolve
            // records only the local depot path. Both include the chosen option text.
            if (source != null) LogCommand("merge", $"//{source.Repo}/{source.Path}#{source.Revision}", $"//{Repo}/{file.Path}", choices.SelectedItem as string ?? "automatic");
            else LogCommand("resolve", $"//{Repo}/{file.Path}", choices.SelectedItem as string ?? "automatic");
            // The refresh in finally runs whether or not the apply succeeds, and each file is
            // applied before the next file's review opens.
            try { var choice = choices.SelectedItem as string; await Task.Run(() => plan.Apply(result, choice is "Use incoming version" ? MergeChoice.Source : plan.Base == null || choice == "Keep local version" ? MergeChoice.Target : MergeChoice.Merge)); }
            finally { await Refresh(); }
        }
        status.Text = "Review completed. Resolved files remain pending for Submit.";
    }
    enum MergeChoice { Source, Target, Merge }
    /// <summary>
    /// A resolve plan with its three outcomes: the incoming version (Source), the local one
    /// (Target) or the automatic merge.
    /// </summary>
    sealed class ResolveReview(LocalWorkspace workspace, Api api, ResolvePlan plan)
    {
        /// <summary>
        /// This is the merge result from the plan; its Bytes are null when no automatic merge
        /// exists.
        /// </summary>
        public MergeResult Merge => plan.Merge;
        /// <summary>The merged bytes; they exist only when a common base let both edits merge.</summary>
        public byte[]? Base => plan.Merge.Bytes;
        /// <summary>What the outcome changes in the local file, line by line.</summary>
        public string Diff(MergeChoice choice)
        {
            // The local content is always the left side, with a missing file treated as empty.
            // Choosing Target compares the local content with itself, and a missing incoming side
            // counts as empty.
            var mine = plan.Mine ?? [];
            // For Merge, missing merged bytes fall back to the local content, so the preview shows
            // no change instead of failing.
            var comparison = TextDiff.Compare(mine, choice == MergeChoice.Source ? plan.Theirs ?? [] : choice == MergeChoice.Target ? mine : plan.Merge.Bytes ?? mine);
            return comparison.Summary + "\n\n" + string.Join("\n", comparison.Lines.Select(l => l.Kind + " " + l.Text));
        }
        /// <summary>
        /// A Merge outcome writes the merged bytes and throws if none exist. Any other outcome
        /// calls ApplyResolveVersion, with true meaning the incoming version and false the local
        /// one.
        /// </summary>
        public Task Apply(MergeChoice result, MergeChoice choice) => result == MergeChoice.Merge
            ? workspace.ApplyResolve(api, plan, plan.Merge.Bytes ?? throw new InvalidOperationException("This conflict has no automatic merge."))
            : workspace.ApplyResolveVersion(api, plan, result == MergeChoice.Source);
    }
}
