/*
 * Provides the main window's file tools: a dialog that reads and saves one file's server type and
 * exclusive-checkout rule, tree captions that stack status badges into one small icon, lock
 * annotation for file lists, and drag-and-drop import from the desktop into the local workspace.
 * During a drag, the tree handlers call CanImportDrop and DropFolder, ShowFileDrop fills the
 * shared overlay fields, and a drop hands off to ImportDroppedFiles. That method imports,
 * refreshes, then rewrites the shared tree-selection fields so the new files show as selected
 * under the pending changelists.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Needs exactly one selected file with a nonzero Head; otherwise it throws before any server
    /// call. The dialog PUTs to the same endpoint it read from, so the save targets exactly the
    /// rule that was shown.
    /// </summary>
    async Task EditFileAttributes()
    {
        LocalFile[] files = SelectedTreeFiles();
        if (files.Length != 1 || files[0].Head == 0)
            throw new InvalidOperationException("Select one submitted file.");
        // With no workspace the local path is already a repository path; otherwise the server maps
        // the workspace path to its repository and depot path.
        WorkspaceFileTarget target = WorkspaceName == ""
            ? new(Repo, files[0].Path)
            : await api!.WorkspaceTarget(WorkspaceName, files[0].Path);
        string endpoint = "v1/file-rule" + Api.Query(("repo", target.Repo), ("path", target.Path));
        FileRule rule = await api!.Get<FileRule>(endpoint);
        StackPanel content = new() { Margin = new(20) };
        content.Children.Add(new TextBlock
        { Text = "//" + target.Repo + "/" + rule.Path, TextWrapping = TextWrapping.Wrap });
        ComboBox type = new() { ItemsSource = new[] { "text", "binary" }, SelectedItem = rule.Type, Margin = new(0, 12, 0, 12) };
        content.Children.Add(type);
        CheckBox exclusive = new()
        {
            Content = "Require exclusive checkout before editing",
            IsChecked = rule.Exclusive
        };
        content.Children.Add(exclusive);
        // Starts checked when the fetched rule has no exact override, i.e. the file currently
        // follows the repository typemap.
        CheckBox reset = new()
        {
            Content = "Use repository typemap instead of an exact file override",
            IsChecked = !rule.Override,
            Margin = new(0, 12, 0, 12)
        };
        content.Children.Add(reset);
        // These handlers are attached after the initial values are set, so loading the dialog does
        // not clear reset; any later change to type or exclusivity unchecks it so the edit is sent
        // as an override.
        type.SelectionChanged += (_, _) => reset.IsChecked = false;
        exclusive.Click += (_, _) => reset.IsChecked = false;
        content.Children.Add(new TextBlock
        {
            Text = "Text submissions must be valid UTF-8. These rules apply to future submissions. Storage uses deduplicated full-content blobs and keeps all revisions.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 12)
        });
        // Only an admin catalog user can save; a null catalog also leaves the button disabled.
        Button save = new()
        {
            Content = "Save attributes",
            IsEnabled = catalog?.User.Admin == true,
            ToolTip = "Super access is required to change server file policy."
        };
        content.Children.Add(save);
        TextBlock error = new() { TextWrapping = TextWrapping.Wrap };
        content.Children.Add(error);
        Window dialog = DialogWindow("File attributes", content, 540, 340);
        bool saving = false;
        // Blocks closing the dialog while a PUT is in flight.
        dialog.Closing += (_, e) => { if (saving) e.Cancel = true; };
        save.Click += async (_, _) =>
        {
            saving = true;
            save.IsEnabled = false;
            try
            {
                // The payload carries the fetched rule alongside the edited type, exclusive and
                // reset values.
                await api!.Command(HttpMethod.Put, endpoint,
                    new { rule, type = type.SelectedItem?.ToString()!,
                        exclusive = exclusive.IsChecked == true,
                        reset = reset.IsChecked == true });
                // Cleared before DialogResult is set, because setting it closes the window and the
                // Closing handler would otherwise cancel that close.
                saving = false;
                LogPaths("file-attributes", new[] { rule.Path });
                dialog.DialogResult = true;
            }
            catch (Exception exception) { error.Text = exception.Message; }
            finally { saving = false; save.IsEnabled = true; }
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Builds a row caption: an 18×18 grid holding every badge, then the file name. Badge 0 is a
    /// 12px icon at the left centre; later badges are 8px overlays at the right, with badge 1 at
    /// the bottom and the rest at the top.
    /// </summary>
    static FrameworkElement FileCaption(LocalFile file)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal, Margin = new(0, 1, 0, 1) };
        IReadOnlyList<FileStatusBadge> badges = FileStatusBadges.For(file);
        Grid indicator = new()
        { Width = 18, Height = 18, Margin = new(0, 0, 4, 0),
          ToolTip = string.Join("; ", badges.Select(badge => badge.Label)) };
        // The joined labels give screen readers the same summary as the tooltip.
        AutomationProperties.SetName(indicator, string.Join("; ", badges.Select(badge => badge.Label)));
        for (int index = 0; index < badges.Count; index++)
        {
            FileStatusBadge badge = badges[index];
            (string data, SolidColorBrush brush, bool filled) = badge.Kind switch
            {
                "add" => ("M 6,1 L 6,11 M 1,6 L 11,6", Theme.IconBlue, false),
                "delete" => ("M 1,6 L 11,6", Theme.IconRed, false),
                "checkout" => ("M 1,6 L 4,10 L 11,2", Theme.IconBlue, false),
                "locked" => ("M 2,5 L 10,5 L 10,11 L 2,11 Z M 4,5 L 4,2 Q 6,0 8,2 L 8,5", Theme.IconPurple, false),
                "sync" => ("M 6,1 L 12,11 L 0,11 Z M 6,4 L 6,7 M 6,9 L 6,9.5", Theme.IconAmber, false),
                "modified" or "edit" => ("M 2,10 L 3,7 L 9,1 L 11,3 L 5,9 Z", Theme.IconAmber, false),
                "live" => ("M 3,6 A 3,3 0 1 1 9,6 A 3,3 0 1 1 3,6", Theme.IconGreen, true),
                _ => ("M 3,6 A 3,3 0 1 1 9,6 A 3,3 0 1 1 3,6", Theme.Muted, true)
            };
            System.Windows.Shapes.Path icon = new()
            {
                Data = Geometry.Parse(data), Stroke = brush,
                Fill = filled ? brush : Brushes.Transparent,
                StrokeThickness = index == 0 ? 1.4 : 1.6,
                Width = index == 0 ? 12 : 8, Height = index == 0 ? 12 : 8,
                Stretch = Stretch.Uniform, SnapsToDevicePixels = true
            };
            // Outline icons drop the local Stroke, which would outrank other value sources, and
            // get their stroke from SelectionAwareStroke; filled icons keep their fixed stroke and
            // fill.
            if (!filled) { icon.ClearValue(System.Windows.Shapes.Shape.StrokeProperty); SelectionAwareStroke(icon, brush); }
            AutomationProperties.SetName(icon, badge.Label);
            Border shell = new()
            {
                Child = icon, Padding = new(index == 0 ? 0 : 1), CornerRadius = new(2),
                HorizontalAlignment = index == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = index switch { 1 => VerticalAlignment.Bottom, 0 => VerticalAlignment.Center, _ => VerticalAlignment.Top }
            };
            // Overlay badges get an opaque backdrop so they stand out over the main icon. It
            // switches to the selection colour inside a selected DataGridRow, or inside a
            // TreeViewItem whose Background equals Theme.Selection, so the backdrop matches the
            // highlighted row.
            if (index > 0)
            {
                Style style = new(typeof(Border));
                style.Setters.Add(new Setter(Border.BackgroundProperty, Theme.Surface));
                DataTrigger selected = new()
                { Binding = new Binding("IsSelected") { RelativeSource = new(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) }, Value = true };
                selected.Setters.Add(new Setter(Border.BackgroundProperty, Theme.Selection));
                style.Triggers.Add(selected);
                DataTrigger selectedNode = new()
                { Binding = new Binding("Background") { RelativeSource = new(RelativeSourceMode.FindAncestor, typeof(TreeViewItem), 1) }, Value = Theme.Selection };
                selectedNode.Setters.Add(new Setter(Border.BackgroundProperty, Theme.Selection));
                style.Triggers.Add(selectedNode);
                shell.Style = style;
            }
            indicator.Children.Add(shell);
        }
        content.Children.Add(indicator);
        // Shows the text after the last slash: "a/b/c.txt" gives "c.txt". A path with no slash
        // gives -1 + 1 = 0, which shows the whole path.
        content.Children.Add(new TextBlock
        { Text = file.Path[(file.Path.LastIndexOf('/') + 1)..], VerticalAlignment = VerticalAlignment.Center });
        return content;
    }

    /// <summary>
    /// Returns copies of the files with lock owner, lock workspace and a checkout caption filled
    /// in. An empty repo returns the list unchanged without a server call.
    /// </summary>
    async static Task<List<LocalFile>> WithFileLocks(Api connection, string repo, List<LocalFile> files, string workspace = "")
    {
        if (repo == "") return files;
        FileLock[] locks = workspace == "" ? await connection.Get<FileLock[]>("v1/locks/list" + Api.Query(("repo", repo))) : await connection.WorkspaceLocks(workspace);
        // ToDictionary throws if two locks share a path.
        Dictionary<string, FileLock> owners = locks.ToDictionary(l => l.Path, l => l);
        // A lock counts as yours when its user matches the connection and its workspace is empty
        // or equal to this workspace. Otherwise it reads, for example, "Locked by ann · Workspace:
        // ws2". Unlocked files get empty strings.
        return files.Select(f => f with { LockWorkspace = owners.GetValueOrDefault(f.Path)?.Workspace ?? "",
                                          LockUser = owners.GetValueOrDefault(f.Path)?.User ?? "",
                                          Checkout = owners.TryGetValue(f.Path, out FileLock? l)
                                                    ? l.User == connection.Username && (l.Workspace == "" || l.Workspace == workspace)
                                                        ? "Checked out by you" : "Locked by " + l.User + (l.Workspace == "" ? "" : " · Workspace: " + l.Workspace)
                                                    : "" }).ToList();
    }

    /// <summary>
    /// Overlays fileDropOverlay on the tree tabs and wires file-drag handling into both trees. The
    /// overlay reuses the dropTitle and dropDestination fields that ShowFileDrop rewrites on each
    /// drag-over.
    /// </summary>
    FrameworkElement BuildFileDropArea()
    {
        Grid drop = new();
        drop.Children.Add(treeTabs);
        StackPanel content = new();
        FrameworkElement action = DrawIcon("Add", 34, false);
        action.HorizontalAlignment = HorizontalAlignment.Center;
        action.Margin = new Thickness(0);
        Border badge = new() { Width = 70, Height = 70, CornerRadius = new CornerRadius(35),
                              Background = Theme.Hover, Child = action };
        content.Children.Add(badge);
        content.Children.Add(dropTitle);
        content.Children.Add(dropDestination);
        fileDropOverlay.Child = content;
        fileDropOverlay.RenderTransform = dropScale;
        fileDropOverlay.RenderTransformOrigin = new Point(.5, .5);
        AutomationProperties.SetName(fileDropOverlay, "Drop files to copy and mark for add");
        drop.Children.Add(fileDropOverlay);

        foreach (TreeView tree in new[] { serverTree, folderTree })
        {
            tree.AllowDrop = true;
            tree.PreviewDragOver += (_, e) =>
            {
                // Non-file drags are left unhandled so the trees' own drag behaviour still runs.
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                bool allowed = CanImportDrop() && e.AllowedEffects.HasFlag(DragDropEffects.Copy);
                e.Effects = allowed ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
                ShowFileDrop(allowed, DropFolder(e.OriginalSource as DependencyObject));
            };
            // DragLeave also fires when the pointer crosses child elements, so the overlay is
            // hidden only once the point is outside the tree's bounds.
            tree.DragLeave += (_, e) =>
            {
                Point point = e.GetPosition(tree);
                if (point.X < 0 || point.Y < 0 || point.X >= tree.ActualWidth || point.Y >= tree.ActualHeight)
                    HideFileDrop();
            };
            tree.PreviewDrop += async (_, e) =>
            {
                // The folder is read from the drop target before the overlay is hidden.
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                string folder = DropFolder(e.OriginalSource as DependencyObject);
                HideFileDrop();
                e.Handled = true;
                e.Effects = DragDropEffects.None;
                // State is checked again at drop time because it may have changed since the last
                // drag-over. A refused drop keeps Effects at None.
                if (!CanImportDrop() || !e.AllowedEffects.HasFlag(DragDropEffects.Copy)
                    || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
                e.Effects = DragDropEffects.Copy;
                await Run(() => ImportDroppedFiles(paths, folder), "Import files");
            };
        }
        // Hides the overlay when the window loses focus, so a drag that ends elsewhere does not
        // leave it showing.
        Deactivated += (_, _) => HideFileDrop();
        return drop;
    }

    /// <summary>
    /// Import needs an idle, non-updating window, a connected local workspace, write access, and a
    /// selected changelist whose status is exactly "pending".
    /// </summary>
    bool CanImportDrop() => !busy && !updateHandoff && local != null && Writer &&
        pending.SelectedItem is Changelist change && change.Status == "pending";

    /// <summary>
    /// Maps a drop target to a repository-relative folder. "src/" gives "src", "src/a.cs" gives
    /// "src", and "a.cs" or no tree item gives "" (the workspace root).
    /// </summary>
    static string DropFolder(DependencyObject? source)
    {
        if (TreeAncestor<TreeViewItem>(source)?.Tag is not string tag) return "";
        if (tag.EndsWith('/')) return tag.TrimEnd('/');
        int slash = tag.LastIndexOf('/');
        return slash < 0 ? "" : tag[..slash];
    }

    void ShowFileDrop(bool allowed, string folder)
    {
        // Text is refreshed on every drag-over so the destination follows the pointer; the
        // animation below runs only when the overlay first appears.
        externalFileDrag = true;
        dropTitle.Text = allowed ? "Copy & add files" : "Choose a writable workspace";
        dropDestination.Text = allowed
            ? $"Drop into {(folder == "" ? WorkspaceName : folder)}\nOriginal files stay where they are."
            : "Connect a local workspace before adding files.";
        if (fileDropOverlay.Visibility == Visibility.Visible) return;
        fileDropOverlay.Visibility = Visibility.Visible;
        // Fades and scales in only when the system allows client-area animation.
        if (SystemParameters.ClientAreaAnimation)
        {
            CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
            fileDropOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
            foreach (var property in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
                dropScale.BeginAnimation(property, new DoubleAnimation(.9, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
        }
    }

    /// <summary>
    /// Collapses at once without an exit animation.
    /// </summary>
    void HideFileDrop()
    {
        externalFileDrag = false;
        fileDropOverlay.Visibility = Visibility.Collapsed;
    }

    async Task ImportDroppedFiles(string[] sources, string folder)
    {
        // The command log line is written before importing, so it records the request even if the
        // import fails.
        RequireWriter();
        LocalWorkspace workspace = Local();
        Changelist change = Change();
        LogCommand("import --copy --add --change", ChangeLogArgument(change), "--into", folder == ""
            ? workspace.Root : workspace.Resolve(folder));
        foreach (string source in sources) LogCommand("import source", source);
        ImportResult result;
        // Runs the import on the thread pool. Refresh runs in finally, so the tree reflects any
        // partial import even when ImportFiles throws.
        try { result = await Task.Run(() => workspace.ImportFiles(api!, change, sources, folder)); }
        finally { await Refresh(); }
        foreach (ImportIssue issue in result.Skipped)
            AddLog(LogLevel.Warning, issue.Path + ": " + issue.Reason);
        // When files were added, switches to tab 1 and selects exactly the added files. The last
        // one becomes the focused file, and the folder, changelist and delete selections are reset
        // before the tree is rebuilt.
        if (result.Added.Length > 0)
        {
            LogPaths("add --change " + ChangeLogArgument(change), result.Added);
            treeTabs.SelectedIndex = 1;
            treeSelection.Clear();
            treeSelection.UnionWith(result.Added);
            treeFile = result.Added[^1];
            folderPrefix = "";
            selectionSurface = "files";
            pendingSelectionActive = false;
            selectedChangeForDelete = null;
            directorySelectedChange = null;
            RebuildTree();
            PaintPendingSelection();
            RefreshCommands();
            RevealPanel("Pending Changelists");
            // Expands the root node (tag "") and every folder node whose tag is a prefix of an
            // added path. For example, "src/" and "src/ui/" both expand for "src/ui/a.cs".
            foreach (var node in TreeNodes(folderTree).Where(n => n.Tag is string dir && (dir == ""
                || dir.EndsWith('/') && result.Added.Any(f => f.StartsWith(dir, StringComparison.Ordinal)))))
                node.IsExpanded = true;
        }
        // For example, 3 added and 1 skipped gives "3 files marked for add; 1 skipped — see Output
        // log."
        status.Text = $"{result.Added.Length} files marked for add" +
            (result.Skipped.Length > 0 ? $"; {result.Skipped.Length} skipped — see Output log." : ".");
    }
}
