/*
 * Handles the pending-changelist side of the main window's selection, and the dialog that restores
 * saved shelves into a pending changelist. BrowseShelves loads shelves, status and pending
 * changelists from the server and builds a modal dialog. It then either removes the checked shelf
 * files, or restores them through Local().RestoreShelf and optionally deletes them from the shelf.
 * The selection methods share fields such as selectionSurface, pendingSelectionActive,
 * selectedChangeForDelete and treeSelection. The buildingChangeTree flag keeps the activation
 * methods from re-entering while they change selections. Highlighting relies on grid Tag values
 * and PendingActiveProperty, which PaintPendingSelection sets and the StylePendingSelection
 * triggers read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Only selected files that are pending or checked out by you count. If they all name one
    /// pending id, that changelist is looked up in pending.Items. If none names an id, the selected
    /// changelist is used. Two or more ids give null. Example: pending ids "7", "7" and "" reduce
    /// to ["7"], so changelist 7 is returned.
    /// </summary>
    Changelist? TreeSubmitChange()
    {
        LocalFile[] selected = [.. SelectedTreeFiles().Where(f => f.Pending != "" || f.Checkout == "Checked out by you")];
        if (selected.Length == 0) return null;
        string[] ids = [.. selected.Where(f => f.Pending != "").Select(f => f.Pending).Distinct()];
        // The second test only meets the empty case here, since a length of one is handled by the
        // first branch.
        return ids.Length == 1 ? pending.Items.Cast<Changelist>().FirstOrDefault(c => c.Id == ids[0])
            : ids.Length <= 1 ? pending.SelectedItem as Changelist : null;
    }
    Task BrowseShelves() => BrowseShelves(null);
    /// <summary>
    /// shelfId preselects a shelf; null or an unknown id falls back to the first shelf.
    /// </summary>
    async Task BrowseShelves(string? shelfId)
    {
        RequireWriter();
        var shelves = await api!.Shelves(WorkspaceName);
        var shelfStatus = await api.Status(WorkspaceName);
        // Only changelists whose status is "pending" are offered as unshelve targets.
        var changes = (await api.Changes(WorkspaceName)).Where(c => c.Status == "pending").ToArray();
        DockPanel page = new() { Margin = new Thickness(15) };
        StackPanel controls = new();
        controls.Children.Add(Heading("Unshelve files", 18));
        ComboBox shelfPick = new() { ItemsSource = shelves, DisplayMemberPath = nameof(Shelf.Description), SelectedItem = shelves.FirstOrDefault(s => s.Id == shelfId) ?? shelves.FirstOrDefault(), ToolTip = "Saved shelf", Margin = new Thickness(0, 6, 0, 6) };
        controls.Children.Add(shelfPick);
        DockPanel.SetDock(controls, Dock.Top); page.Children.Add(controls);
        StackPanel targetPanel = new();
        targetPanel.Children.Add(new TextBlock { Text = "Add to pending changelist" });
        ComboBox targetPick = new() { ItemsSource = changes, DisplayMemberPath = nameof(Changelist.DisplayName), SelectedItem = changes.FirstOrDefault(c => c.Id == selectedChangeForDelete) ??
            changes.FirstOrDefault(), Margin = new Thickness(0, 5, 0, 8) };
        targetPanel.Children.Add(targetPick);
        CheckBox deleteAfter = new() { Content = "Delete selected shelved files after successfully unshelving", IsChecked = true };
        // Despite its name, this box controls replacing existing pending or checked-out files and
        // is passed as RestoreShelf's sixth argument.
        CheckBox add = new() { Content = "Replace existing pending/checked-out files (keep recovery backups)", IsChecked = true, Margin = new Thickness(0, 5, 0, 5) };
        // When checked, this is passed as RestoreShelf's fifth argument and adds --force to the
        // logged command.
        CheckBox all = new() { Content = "Replace modified workspace files (keep recovery backups)" };
        targetPanel.Children.Add(deleteAfter);
        targetPanel.Children.Add(add);
        targetPanel.Children.Add(all);
        CheckBox restoreOlder = new() { Content = "Restore older edit revisions for Resolve (submission stays blocked until resolved)", IsChecked = true, Margin = new Thickness(0, 5, 0, 5) };
        targetPanel.Children.Add(restoreOlder);
        targetPanel.Children.Add(new TextBlock { Text = "Other users' locks remain protected. Older edits can be restored and resolved against the latest server revision. Add/delete/move conflicts require separate review. This operation never submits files.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8), Foreground = Theme.Muted });
        // Set only by the delete button just before the dialog closes; it turns the confirmation
        // into a shelf-file removal with no restore.
        bool deleteOnly = false;
        Button remove = new() { Content = "Delete selected shelf files…", IsEnabled = shelves.Length > 0, ToolTip = "Discard only the saved snapshot; keep local files, checkouts and pending changes", HorizontalAlignment = HorizontalAlignment.Left };
        targetPanel.Children.Add(remove);
        Button go = new() { Content = "Unshelve", IsEnabled = shelves.Length > 0, ToolTip = "Restore the checked files into the selected changelist", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        targetPanel.Children.Add(go);
        Border footer = ReviewFooter(targetPanel);
        DockPanel.SetDock(footer, Dock.Bottom);
        page.Children.Add(footer);

        ContentControl host = new();
        page.Children.Add(host);
        // Rebuilt on every shelf switch; after the dialog closes, the paths are taken from the
        // choices of the last shelf shown.
        SubmitChoice[] choices = [];
        void ShowShelf()
        {
            if (shelfPick.SelectedItem is not Shelf shelf) return;
            // Server status rows are attached as review info only when at least one current status
            // path matches a shelved path; otherwise every choice gets a null review.
            bool sameTemplate = shelfStatus.Any(f => shelf.Files.Values.Any(s => s.Path == f.Path));
            choices = shelf.Files.Values.Select(f =>
            {
                RemoteFile? review = sameTemplate ? shelfStatus.FirstOrDefault(r => r.Path == f.Path) : null;
                return new SubmitChoice(f.Path, true, review, f.Action);
            }).ToArray();
            host.Content = ReviewChecklist(choices);
            targetPick.IsEnabled = !deleteOnly;
            go.IsEnabled = true;
            // A review whose pending change starts with "orphan-" marks an entry that must go
            // through Resolve, so the button label changes.
            bool needsResolve = choices.Any(c => c.Include && c.Review?.PendingChange.StartsWith("orphan-") == true);
            go.Content = needsResolve ? "Restore for Resolve" : "Unshelve";
            status.Text = $"{choices.Length} files saved in {shelf.Description}.";
        }
        shelfPick.SelectionChanged += (_, _) => ShowShelf();
        targetPick.SelectionChanged += (_, _) =>
        {
            if (targetPick.SelectedItem is not Changelist target) return;
            status.Text = $"Selected shelved changelist destination ({ChangeCaption(target)}).";
            RefreshCommands();
        };
        // Fills the checklist once before the dialog opens; with no shelves it returns early, and
        // both buttons stay disabled.
        ShowShelf();
        var dialog = DialogWindow("Unshelve files", page, 860, 640);
        go.Click += (_, _) => dialog.DialogResult = true;
        remove.Click += (_, _) =>
        {
            deleteOnly = true;
            dialog.DialogResult = true;
        };
        // Cancelling or closing the dialog leaves the workspace and shelves untouched.
        if (dialog.ShowDialog() != true) return;
        Shelf chosen = (Shelf)shelfPick.SelectedItem;
        Changelist? target = targetPick.SelectedItem as Changelist;
        string[] paths = [.. choices.Where(c => c.Include).Select(c => c.Path)];
        // Deleting from the shelf needs no target changelist, so it returns before that check.
        if (deleteOnly) { await RemoveShelfSelection(chosen, paths); return; }
        if (target is null) throw new IOException("Select a pending changelist.");
        // Computed from the state before restoring. A path needs Resolve if the server reports a
        // pending change for it, or if its local row belongs to a pending changelist where that
        // file is an add or delete.
        bool needsResolve = paths.Any(path => shelfStatus.FirstOrDefault(f => f.Path == path)?.PendingChange is { Length: > 0 } ||
            (rows.FirstOrDefault(f => f.Path == path)?.Pending is { Length: > 0 } ownerId && pending.Items.Cast<Changelist>().FirstOrDefault(c => c.Id == ownerId)?.Files.GetValueOrDefault(path)?.Action is "add" or "delete"));
        try
        {
            LogPaths($"unshelve --shelf {LogName(chosen.Description)} --change {ChangeLogArgument(target)}" + (all.IsChecked == true ? " --force" : ""), paths);
            await Local().RestoreShelf(api!, chosen, target, paths, all.IsChecked == true, add.IsChecked == true, restoreOlder.IsChecked == true);
            if (deleteAfter.IsChecked == true)
            {
                LogPaths($"shelf remove-files --shelf {LogName(chosen.Description)}", paths);
                // Runs only after RestoreShelf completes without throwing, so shelved files are
                // not removed when the restore fails.
                await api!.Command(HttpMethod.Post, $"v1/shelves/{Uri.EscapeDataString(chosen.Id)}/remove-files", new { paths });
            }
        }
        finally { await Refresh(); }
        // Runs after Refresh so that the target is selected in the reloaded changelist list.
        SelectPending(target.Id);
        status.Text = $"{paths.Length} files unshelved into {ChangeCaption(target)}." + (needsResolve ? " Select the restored files and use Resolve before Submit." : "");
        AddLog(needsResolve ? LogLevel.Warning : LogLevel.Message, status.Text);
    }
    /// <summary>
    /// An empty list clears all file-tree selection state. Otherwise the method switches to the
    /// second tree tab, drops the filter and the changed/unsynced toggles, and selects exactly
    /// these paths. It rebuilds the tree only if a toggle had been on.
    /// </summary>
    void SyncPendingTreeSelection(string[] paths)
    {
        if (paths.Length == 0) { selectedChangeForDelete = null; treeSelection.Clear(); treeFile = ""; folderPrefix = ""; PaintTreeSelection(); RefreshCommands(); return; }
        selectedChangeForDelete = null;
        bool wasFiltered = changedOnly || unsyncedOnly;
        treeTabs.SelectedIndex = 1; filter.Clear(); changedOnly = false; unsyncedOnly = false; treeSelection.Clear();
        Array.ForEach(paths, path => treeSelection.Add(path));
        treeFile = paths.Length == 1 ? paths[0] : "";
        folderPrefix = "";
        if (wasFiltered) RebuildTree();
        foreach (TreeViewItem child in TreeNodes(folderTree, false))
        {
            // The tag "" is the root, and folder tags end with '/'. Example: the path "a/b/c.txt"
            // expands the root, "a/" and "a/b/".
            if (child.Tag is string prefix && (prefix == "" || prefix.EndsWith('/') && paths.Any(path => path.StartsWith(prefix, StringComparison.Ordinal))))
                child.IsExpanded = true;
        }
        PaintTreeSelection();
        RefreshCommands();
        // A single path is also scrolled into view, and its history is shown.
        if (paths.Length == 1) TreeNodes(folderTree, false).FirstOrDefault(n => n.Tag as string == paths[0])?.BringIntoView();
        if (paths.Length == 1) FollowHistory(paths[0], false);
    }
    /// <summary>
    /// Merges the selected changelist's files with files checked out by you that have no pending id
    /// or belong to this changelist. Each path appears once, sorted, and the staged selection is
    /// restored by path after ItemsSource is replaced.
    /// </summary>
    void RenderPendingFiles()
    {
        HashSet<string> selected = staged.SelectedItems.Cast<PendingFileRow>().Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        Changelist? change = pending.SelectedItem as Changelist;
        Dictionary<string, PendingFileRow> rowsByPath = new(StringComparer.Ordinal);
        if (change is not null) foreach (ChangeFile file in change.Files.Values) rowsByPath[file.Path] = new(file.Path, file.Action, "Included", null);
        // An existing row keeps its action and gets the local state; a new row takes the
        // changelist's action or "edit". In both, " · staged " in the state text is shown as " ·
        // marked ".
        foreach (LocalFile file in rows!.Where(f => f.Checkout == "Checked out by you" && (f.Pending == "" || f.Pending == change?.Id)))
            rowsByPath[file.Path] = (rowsByPath.GetValueOrDefault(file.Path) ?? new(file.Path, change?.Files.GetValueOrDefault(file.Path)?.Action ?? "edit", "", file)) with { State = file.State.Replace(" · staged ", " · marked ") };
        Dictionary<string, LocalFile> byPath = rows!.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Every row, including those only in the changelist, is linked to its current local file,
        // or to null when none exists.
        staged.ItemsSource = rowsByPath.Values.Select(f => f with { File = byPath.GetValueOrDefault(f.Path) }).OrderBy(f => f.Path).ToArray();
        foreach (PendingFileRow row in staged.Items.Cast<PendingFileRow>().Where(f => selected.Contains(f.Path))) staged.SelectedItems.Add(row);
        RenderChangelistTree();
        wholeChange.Content = change is null ? "No pending changelist" : $"▾  {change.Description}  ({rowsByPath.Count} files)";
    }
    /// <summary>
    /// Repaints both trees so that only the surface named here ("files", "pending" or "history")
    /// shows active highlighting.
    /// </summary>
    void SetSelectionSurface(string surface)
    {
        selectionSurface = surface;
        PaintTreeSelection();
        PaintPendingSelection();
    }
    /// <summary>
    /// Routes keyboard focus to a selection surface by finding the tree or grid that contains the
    /// newly focused element.
    /// </summary>
    void InitializeSelectionFocus() => layout.GotKeyboardFocus += (_, e) =>
    {
        var destination = e.NewFocus as DependencyObject;
        DataGrid? grid = TreeAncestor<DataGrid>(destination);
        TreeView? tree = TreeAncestor<TreeView>(destination);
        if (tree == serverTree || tree == folderTree) SetSelectionSurface("files");
        else if (tree == changelistTree || tree == changeDirectoryTree) SetSelectionSurface("pending");
        else if (grid == searchResults) ActivateSearchSelection();
        else if (grid == historyGrid) SetSelectionSurface("history");
    };
    /// <summary>
    /// The default changelist also collects files checked out by you that no changelist claims.
    /// </summary>
    LocalFile[] PendingChangeFiles(Changelist change)
        => rows!.Where(f => f.Pending == change.Id || change.Default && f.Pending == "" && f.Checkout == "Checked out by you").ToArray();
    void PaintPendingSelection()
    {
        foreach (TreeViewItem root in changelistTree.Items.OfType<TreeViewItem>())
        {
            // A changelist root is active only while the pending surface has focus, pending
            // selection is on, and its tag matches the selected changelist's id.
            bool active = selectionSurface == "pending" && pendingSelectionActive && root.Tag as string == (pending.SelectedItem as Changelist)?.Id;
            root.SetValue(PendingActiveProperty, active);
            // The grid Tag feeds the StylePendingSelection trigger; false shows selected rows in
            // the inactive colour.
            foreach (DataGrid files in root.Items.OfType<DataGrid>()) files.Tag = active;
        }
        foreach (TreeViewItem root in changeDirectoryTree.Items.OfType<TreeViewItem>())
            root.SetValue(PendingActiveProperty, selectionSurface == "pending" && root.Tag is Changelist item && directorySelectedChange?.Id == item.Id);
    }
    void ActivatePendingChange(Changelist change, TreeViewItem root)
    {
        // Setting SelectedItem, IsSelected and Focus below can raise selection events that lead
        // back here, so nested calls are ignored until the finally block clears the flag.
        if (buildingChangeTree) return;
        buildingChangeTree = true;
        try
        {
            selectionSurface = "pending"; pendingSelectionActive = true;
            directorySelectedChange = null;
            selectedChangeForDelete = change.Id; selectedPendingHeader = change.Id;
            pending.SelectedItem = change; staged.UnselectAll();
            foreach (TreeViewItem other in changelistTree.Items.OfType<TreeViewItem>())
                foreach (DataGrid grid in other.Items.OfType<DataGrid>()) grid.UnselectAll();
            root.IsSelected = true; root.Focus(); treeSelection.Clear(); PaintTreeSelection(); RenderPendingFiles(); PaintPendingSelection(); RefreshCommands();
        }
        finally { buildingChangeTree = false; }
    }
    /// <summary>
    /// Derives row and cell styles from the current theme resources. They add a trigger: when an
    /// item is selected and its owning grid's Tag is false, it gets the inactive selection brush
    /// with white text.
    /// </summary>
    void StylePendingSelection(DataGrid grid)
    {
        foreach (Type type in new[] { typeof(DataGridRow), typeof(DataGridCell) })
        {
            Style style = new(type, (Style)FindResource(type));
            MultiDataTrigger active = new();
            active.Conditions.Add(new Condition(new Binding("IsSelected") { RelativeSource = RelativeSource.Self }, true));
            active.Conditions.Add(new Condition(new Binding("Tag") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGrid), 1) }, false));
            active.Setters.Add(new Setter(Control.BackgroundProperty, Theme.InactiveSelection));
            active.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            style.Triggers.Add(active);
            grid.Resources[type] = style;
        }
        // Seeds the Tag so a new grid matches the current pending-selection state before the next
        // repaint.
        grid.Tag = pendingSelectionActive;
    }
    /// <summary>
    /// Makes a changelist grid's file selection the current pending selection and mirrors it into
    /// the staged list and the file tree, under the same re-entrance guard.
    /// </summary>
    void ActivatePendingFiles(Changelist change, DataGrid files)
    {
        if (buildingChangeTree) return;
        buildingChangeTree = true;
        try
        {
            selectionSurface = "pending"; pendingSelectionActive = true; selectedPendingHeader = null;
            foreach (TreeViewItem other in changelistTree.Items.OfType<TreeViewItem>()) other.IsSelected = false;
            selectedChangeForDelete = null; directorySelectedChange = null;
            pending.SelectedItem = change;
            // Runs before the selection is copied, because it replaces the staged ItemsSource and
            // would discard rows added earlier.
            RenderPendingFiles();
            staged.UnselectAll();
            HashSet<string> paths = files.SelectedItems.Cast<PendingFileRow>().Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
            foreach (PendingFileRow row in staged.Items.Cast<PendingFileRow>().Where(r => paths.Contains(r.Path))) staged.SelectedItems.Add(row);
            // Also switches the file tree to these paths, so both views show the same files.
            SyncPendingTreeSelection([.. paths]);
            PaintPendingSelection(); RefreshCommands();
        }
        finally { buildingChangeTree = false; }
    }
    /// <summary>
    /// Maps the four known roles to display words; any other role string is shown unchanged.
    /// </summary>
    static string AccessLabel(string role) => role switch
    {
        "none" => "no access",
        "reader" => "read",
        "writer" => "write",
        "admin" => "super",
        _ => role
    };
}
