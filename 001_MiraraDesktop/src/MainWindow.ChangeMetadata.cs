/*
 * Builds the changelist panel's column header, its rows and its shelf nodes, and runs the delete
 * and cleanup actions behind them. Shown columns, their order, widths and sort are kept in
 * preferences, and every change to them is saved before the header, the changelist tree and the
 * directory tree are rebuilt from those values. VisibleChangeFields is the single source of column
 * widths, so header cells and row grids line up. The updatingMetadata flag is raised while columns
 * are set from code, so the resulting width events are not saved back. Shelf removal and
 * test-record cleanup each ask for confirmation before calling the server, then reload.
 */
using Mirara.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Key = System.Windows.Input.Key;
using Cursors = System.Windows.Input.Cursors;
using Brushes = System.Windows.Media.Brushes;
namespace Mirara.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The command is enabled only for a writer with a local workspace and a selected changelist
    /// whose status is "pending". When selection is true, at least one pending file must also be
    /// selected.
    /// </summary>
    MenuItem ChangeAction(string label, Func<Task> action, bool selection)
    {
        var item = new MenuItem
        {
            Header = label, ToolTip = label,
            Icon = ActionIcon(label) is { } icon ? DrawIcon(icon) : null,
            Command = new PendingCommand(this, action, () => Writer && local != null && pending.SelectedItem is Changelist { Status: "pending" } && (!selection || PendingSelection().Length != 0))
        };
        // Shows the tooltip even while the command is disabled, so the label can still be read.
        ToolTipService.SetShowOnDisabled(item, true);
        return item;
    }
    /// <summary>
    /// Each file child is sorted by path. Its icon is chosen by action: "add", "delete", or
    /// Checkout for any other action. The child's delete entry removes only that path, while the
    /// node's entry removes every file key of the shelf.
    /// </summary>
    TreeViewItem ShelfNode(Shelf shelf)
    {
        var node = new TreeViewItem
        {
            Header = IconLabel("Shelve", "Shelved files (" + shelf.Files.Count + ") · " + shelf.Description),
            ToolTip = "Shelf " + shelf.Id,
            Tag = "shelf:" + shelf.Id
        };
        foreach (var file in shelf.Files.Values.OrderBy(f => f.Path)) node.Items.Add(new TreeViewItem
        {
            Header = IconLabel(file.Action == "add" ? "Add" : file.Action == "delete" ? "Delete" : "Checkout", file.Path),
            Tag = "shelf:" + shelf.Id, ToolTip = "Base revision " + file.BaseRevision,
            ContextMenu = new ContextMenu { Items = { MenuAction("Unshelve…", () => BrowseShelves(shelf.Id), "", WorkspaceCommand.Unshelve), MenuAction("Delete saved shelf file…", () => RemoveShelfSelection(shelf, new[] { file.Path }), "", WorkspaceCommand.Unshelve) } }
        });
        node.ContextMenu = new() { Items = { MenuAction("Unshelve…", () => BrowseShelves(shelf.Id), "", WorkspaceCommand.Unshelve), MenuAction("Delete saved shelf…", () => RemoveShelfSelection(shelf, shelf.Files.Keys.ToArray()), "", WorkspaceCommand.Unshelve) } };
        return node;
    }
    /// <summary>
    /// A change is current only when it belongs to the signed-in user and to this workspace. If api
    /// is null, the user is compared with null.
    /// </summary>
    bool IsCurrentChange(Changelist change) => change.User == api?.Username && change.Workspace == WorkspaceName;
    static string ChangeCaption(Changelist change) => change.DisplayName;
    /// <summary>
    /// Multi-line tooltip text; the creation time is converted to local time and shown in the short
    /// "g" pattern.
    /// </summary>
    static string ChangeDetails(Changelist change) => ChangeCaption(change) + "\nUser: " + change.User + "\nWorkspace: " + change.Workspace + "\nDepot / stream: " + change.Repo + "\nCreated: " + change.CreatedAt.ToLocalTime().ToString("g") + "\nStatus: " + change.Status;
    /// <summary>
    /// The column menu is rebuilt each time it opens, so its check marks follow the current
    /// preferences. "Change" is left out because VisibleChangeFields always shows it.
    /// </summary>
    FrameworkElement BuildChangeMetadataHeader()
    {
        var menu = new ContextMenu();
        changeMetadataHeader.ContextMenu = menu;
        menu.Opened += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var field in ChangeFields.Where(f => f.Key != "Change"))
            {
                var item = new MenuItem
                {
                    Header = field.Label,
                    IsCheckable = true,
                    IsChecked = preferences.ChangeColumns.Contains(field.Key)
                };
                item.Click += (_, _) =>
                {
                    if (item.IsChecked)
                    {
                        // The key is added only if it is missing, so a repeated click cannot store
                        // it twice.
                        if (!preferences.ChangeColumns.Contains(field.Key)) preferences.ChangeColumns.Add(field.Key);
                    }
                    else preferences.ChangeColumns.Remove(field.Key);
                    preferences.Save();
                    RenderChangeMetadataHeader();
                    RenderChangelistTree();
                    RenderDirectoryMetadata();
                };
                menu.Items.Add(item);
            }
        };
        // The stretched column depends on the tree's ActualWidth, so directory rows are redrawn
        // whenever the tree is resized.
        changeDirectoryTree.SizeChanged += (_, _) => RenderDirectoryMetadata();
        changeMetadataScroll.Content = changeMetadataHeader;
        foreach (var tree in new[] { changelistTree, changeDirectoryTree })
            tree.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
            {
                // Only the tree's own template ScrollViewer moves the header, so nested scroll
                // viewers inside items do not shift the columns.
                if (e.OriginalSource is ScrollViewer source && source.TemplatedParent == tree)
                    changeMetadataScroll.ScrollToHorizontalOffset(source.HorizontalOffset);
            }));
        RenderChangeMetadataHeader();
        return changeMetadataScroll;
    }
    /// <summary>
    /// Returns fields in saved order, with stored widths, or with the default width (240 when the
    /// default is negative). When stretched, leftover space goes to Description, or to the last
    /// column if Description is hidden. Example: tree 1000 wide, widths summing 700, gives extra
    /// max(0, 1000 − 30 − 700) = 270 added to Description.
    /// </summary>
    IEnumerable<(string Key, string Label, double Width)> VisibleChangeFields(bool stretched = true)
    {
        // Fields absent from ChangeColumnOrder are sorted with InlinePendingLimit as their key.
        // OrderBy is stable, so tied fields keep their ChangeFields order.
        var visible = ChangeFields.Where(f => f.Key == "Change" || preferences.ChangeColumns.Contains(f.Key))
            .OrderBy(f => preferences.ChangeColumnOrder.IndexOf(f.Key) < 0 ? InlinePendingLimit : preferences.ChangeColumnOrder.IndexOf(f.Key))
            .Select(f => (f.Key, f.Label, Width: preferences.ChangeColumnWidths.GetValueOrDefault(f.Key, f.Width < 0 ? 240 : f.Width))).ToArray();
        double extra = !stretched ? 0 : Math.Max(0, ((DirectoryMode ? changeDirectoryTree : changelistTree).ActualWidth - 30) - visible.Sum(f => f.Width));
        string stretch = visible.Any(f => f.Key == "Description") ? "Description" : visible.Last().Key;
        return visible.Select(f => (f.Key, f.Label, f.Width + (f.Key == stretch ? extra : 0)));
    }
    /// <summary>
    /// Includes the stretch extra, so it matches the tree's visible width.
    /// </summary>
    double ChangeRowWidth() => VisibleChangeFields().Sum(f => f.Width);
    IEnumerable<Changelist> SortedChanges(IEnumerable<Changelist> changes)
    {
        // The first key groups changes: current workspace first, then the user's other changes,
        // then everyone else's. The descending flag affects only the chosen field, never this
        // grouping.
        var ordered = changes.OrderBy(c => IsCurrentChange(c) ? 0 : c.User == api?.Username ? 1 : 2);
        // All keys are compared as strings, ignoring case. The number is padded to 20 digits, so 9
        // becomes "…0009" and sorts before 10. The final Id key keeps ties in a fixed order.
        string Value(Changelist c) => preferences.ChangeSortField switch
        {
            "Description" => c.Description,
            "User" => c.User,
            "Workspace" => c.Workspace,
            "Repo" => c.Repo,
            "Status" => c.Status,
            "Date" => c.CreatedAt.ToString("O"),
            _ => c.Number.ToString("D20")
        };
        return (preferences.ChangeSortDescending ? ordered.ThenByDescending(Value, StringComparer.OrdinalIgnoreCase) : ordered.ThenBy(Value, StringComparer.OrdinalIgnoreCase)).ThenBy(c => c.Id);
    }
    void RenderChangeMetadataHeader()
    {
        changeMetadataHeader.Width = ChangeRowWidth();
        // Handlers are attached only when the grid is first placed, so repeated renders do not
        // stack them.
        if (!changeMetadataHeader.Children.Contains(metadataColumns))
        {
            changeMetadataHeader.Children.Clear();
            changeMetadataHeader.Children.Add(metadataColumns);
            metadataColumns.Sorting += (_, e) =>
            {
                // Marking the event handled stops the DataGrid's own sort. Clicking the current
                // column flips the direction; a different column starts ascending.
                e.Handled = true;
                preferences.ChangeSortDescending = preferences.ChangeSortField == e.Column.SortMemberPath && !preferences.ChangeSortDescending;
                preferences.ChangeSortField = e.Column.SortMemberPath!;
                preferences.Save();
                RenderChangeMetadataHeader(); RenderChangelistTree(); _ = LoadChangeDirectory();
            };
            metadataColumns.ColumnReordered += (_, _) => SaveMetadataColumns();
        }
        var fields = VisibleChangeFields().ToArray();
        // When the same columns are already present in the same order, only widths and sort arrows
        // are updated instead of rebuilding.
        if (metadataColumns.Columns.Select(c => c.SortMemberPath)
            .SequenceEqual(fields.Select(f => f.Key)))
        {
            // Setting widths raises width-change events; the flag makes SaveMetadataColumns ignore
            // them.
            updatingMetadata = true;
            try
            {
                foreach (var c in metadataColumns.Columns)
                {
                    c.Width = new DataGridLength(fields.Single(f => f.Key == c.SortMemberPath).Width);
                    c.SortDirection = c.SortMemberPath == preferences.ChangeSortField
                        ? preferences.ChangeSortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending : null;
                }
            }
            finally { updatingMetadata = false; }
            return;
        }
        updatingMetadata = true;
        try
        {
            // The old columns' width handlers are removed, so the descriptor keeps none of them alive.
            foreach (var old in metadataColumns.Columns) DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn)).RemoveValueChanged(old, MetadataWidthChanged);
            metadataColumns.Columns.Clear();
            foreach (var field in fields)
            {
                var style = new Style(typeof(DataGridColumnHeader));
                // The "Change" header gets a wider left padding than the other headers.
                style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(field.Key == "Change" ? 18 : 5, 5, 5, 5)));
                style.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Background));
                style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Text));
                // The 60 to 1200 limits match the clamp used when widths are saved.
                var column = new DataGridTextColumn
                {
                    Header = field.Label, HeaderStyle = style, SortMemberPath = field.Key, Width = field.Width, MinWidth = 60, MaxWidth = 1200,
                    SortDirection = field.Key == preferences.ChangeSortField ? preferences.ChangeSortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending : null
                };
                metadataColumns.Columns.Add(column);
                DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn)).AddValueChanged(column, MetadataWidthChanged);
            }
        }
        finally { updatingMetadata = false; }
    }
    /// <summary>
    /// A named method, not a lambda, so the same delegate can later be passed to
    /// RemoveValueChanged.
    /// </summary>
    void MetadataWidthChanged(object? sender, EventArgs e) => SaveMetadataColumns();
    void SaveMetadataColumns()
    {
        // Skipped while columns are being set from code, so those widths are not stored.
        if (updatingMetadata) return;
        // The stretched column shows its leftover extra, which is taken off before its width is stored.
        var extra = VisibleChangeFields().Zip(VisibleChangeFields(false)).ToDictionary(p => p.First.Key, p => p.First.Width - p.Second.Width);
        // Displayed order comes first, then every field key is appended. Distinct keeps the first
        // occurrence, so hidden fields keep a place after the shown ones.
        preferences.ChangeColumnOrder = metadataColumns.Columns.OrderBy(c => c.DisplayIndex).Select(c => c.SortMemberPath!)
            .Concat(ChangeFields.Select(f => f.Key)).Distinct().ToList();
        // Only absolute widths are stored. Example: Description is shown at 470 including 270
        // extra; dragged to 500, it is stored as 500 − 270 = 230.
        foreach (var c in metadataColumns.Columns)
            if (c.Width is { IsAbsolute: true, Value: var width }) preferences.ChangeColumnWidths[c.SortMemberPath!] = Math.Clamp(width - extra.GetValueOrDefault(c.SortMemberPath!), 60, 1200);
        preferences.Save();
        changeMetadataHeader.Width = ChangeRowWidth();
        // Pending-tree items carry a changelist Id string, and directory-tree items carry the
        // Changelist itself. Rows are rebuilt so their cells follow the new widths.
        foreach (var item in changelistTree.Items.OfType<TreeViewItem>())
            if (item.Tag is string id && pending.Items.Cast<Changelist>().FirstOrDefault(c => c.Id == id) is { } change)
            { item.Header = ChangeMetadataRow(change); item.Width = Math.Max(300, ChangeRowWidth() + 28); }
        foreach (var item in changeDirectoryTree.Items.OfType<TreeViewItem>())
            if (item.Tag is Changelist change)
            { item.Header = ChangeMetadataRow(change); item.Width = Math.Max(300, ChangeRowWidth() + 28); }
    }
    /// <summary>
    /// Each column uses the width from VisibleChangeFields, the same as the header, so cells line
    /// up with the header columns.
    /// </summary>
    Grid ChangeMetadataRow(Changelist change)
    {
        bool current = IsCurrentChange(change);
        var grid = new Grid { Width = ChangeRowWidth() };
        foreach (var field in VisibleChangeFields())
        {
            int column = grid.ColumnDefinitions.Count;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(field.Width) });
            // The "Change" cell shows "default", "#number" when the number is positive, or else up
            // to the first 8 characters of the Id.
            FrameworkElement content = field.Key == "Change"
                ? IconLabel("Pending Changelists", change.Default ? "default" : change.Number > 0 ? "#" + change.Number : change.Id[..Math.Min(8, change.Id.Length)], !current)
                : new TextBlock {
                    Text = field.Key switch { "Description" when change.Default && change.Description.Equals("Default", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(change.Description) => "<enter description>", "Description" => change.Description, "User" => change.User, "Workspace" => change.Workspace, "Repo" => change.Repo, "Date" => change.CreatedAt.ToLocalTime().ToString("g"), "Status" => change.Status, "Access" => current && Writer && change.Status == "pending" ? "Editable" : "Read only", _ => "" },
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = field.Key switch { "Description" when change.Default && change.Description.Equals("Default", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(change.Description) => "<enter description>", "Description" => change.Description, "User" => change.User, "Workspace" => change.Workspace, "Repo" => change.Repo, "Date" => change.CreatedAt.ToLocalTime().ToString("g"), "Status" => change.Status, "Access" => current && Writer && change.Status == "pending" ? "Editable" : "Read only", _ => "" },
                    Margin = new(5, 0, 5, 0)
                };
            Grid.SetColumn(content, column);
            grid.Children.Add(content);
        }
        grid.ToolTip = ChangeDetails(change);
        return grid;
    }
    /// <summary>
    /// Rebuilds the header, then rebuilds the headers of directory items; item widths are not
    /// changed here.
    /// </summary>
    void RenderDirectoryMetadata()
    {
        RenderChangeMetadataHeader();
        foreach (var item in changeDirectoryTree.Items.OfType<TreeViewItem>())
            if (item.Tag is Changelist change)
                item.Header = ChangeMetadataRow(change);
    }
    private async Task RemoveShelfSelection(Shelf shelf, string[] paths)
    {
        RequireWriter();
        // Shelves can be removed only by their owner from the same workspace. An empty path list
        // returns without asking.
        if (shelf.User != api!.Username || shelf.Workspace != WorkspaceName) throw new IOException("Only remove shelves in your current workspace.");
        if (paths.Length == 0) return;
        // The confirmation lists at most the first 12 paths.
        if (Notice.Show(this, "Delete these saved shelf snapshots?\n\n" + string.Join("\n", paths.Take(12)) + "\n\nLocal files, checkouts and pending changes will be kept. Deleted shelf snapshots cannot be restored.", "Delete saved shelf", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        LogPaths("shelf remove-files --shelf " + LogName(shelf.Description), paths);
        // The refresh in finally runs even if the request fails. The error still propagates, so
        // the status message appears only after success.
        try { await api.Command(HttpMethod.Post, "v1/shelves/" + Uri.EscapeDataString(shelf.Id) + "/remove-files", new { paths }); }
        finally { await Refresh(); }
        status.Text = paths.Length + " saved shelf files deleted; local and pending work kept.";
        AddLog(LogLevel.Message, status.Text);
    }
    private async Task CleanupSmoke()
    {
        // Requires the catalog user to be an administrator. Nothing is asked or posted when the
        // plan lists no workspaces or repositories.
        if (catalog?.User.Admin != true) throw new InvalidOperationException("Administrator access is required.");
        var plan = await api!.Get<SmokeCleanupPlan>("v1/maintenance/smoke-cleanup");
        if (plan.Workspaces.Length + plan.Repositories.Length == 0) { status.Text = "No unused smoke-test records are eligible for cleanup."; return; }
        string message = "Remove these old test records?\n\nWorkspaces:\n" + string.Join("\n", plan.Workspaces) + "\n\nTest repositories (including their test revision history):\n" + string.Join("\n", plan.Repositories) + "\n\nRepositories used by real workspaces are kept. Local files are never deleted.";
        if (Notice.Show(this, message, "Clean up smoke tests", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The reply, not the earlier plan, decides which saved workspace folders are dropped and
        // what counts are reported.
        var result = await api.Post<SmokeCleanupPlan>("v1/maintenance/smoke-cleanup", new { });
        foreach (var name in result.Workspaces) preferences.Folders.Remove(WorkspaceKey(name));
        preferences.Save();
        await RefreshCatalog();
        status.Text = $"Removed {result.Workspaces.Length} old test workspaces and {result.Repositories.Length} unused test repositories. Local files kept.";
    }
    /// <summary>
    /// DeleteChange is chosen when the directory view has a selected change. It is also chosen when
    /// the change marked for delete is the one selected in the pending list; otherwise files are
    /// deleted.
    /// </summary>
    WorkspaceCommand CurrentDeleteCommand()
    {
        bool directoryDeleted = directorySelectedChange != null;
        bool pendingDeleted = selectedChangeForDelete != null && selectedChangeForDelete == (pending.SelectedItem as Changelist)?.Id;
        return directoryDeleted || pendingDeleted ? WorkspaceCommand.DeleteChange : WorkspaceCommand.Delete;
    }
    /// <summary>
    /// File deletion goes through Stage(true); changelist deletion goes through CancelChange.
    /// </summary>
    Task DeleteSelected() => CurrentDeleteCommand() is WorkspaceCommand.Delete ? Stage(true) : CancelChange();
}
