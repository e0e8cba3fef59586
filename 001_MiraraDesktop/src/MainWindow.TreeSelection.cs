/*
 * Drives multi-selection in the server and workspace file trees and also hosts the tree sort menu
 * and the update checks. Mouse, keyboard and focus events on each tree all funnel into
 * SelectTreeNode, which updates the shared treeSelection set, the range anchor and
 * treeFile/folderPrefix before PaintTreeSelection repaints rows and the details text. Flags such
 * as rebuildingTree and changingTreeSelection mute tree events while code sets IsSelected or focus
 * itself. SwitchTreeSelection saves each tab's selection when the tab changes and restores or
 * carries it over. The update methods fetch a signed manifest, verify it and then either log, show
 * a dialog or install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Control = System.Windows.Controls.Control;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Mirara.Core;
using TextBox = System.Windows.Controls.TextBox;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    void ConfigureTreeSelection(TreeView tree)
    {
        System.Windows.Automation.AutomationProperties.SetName(tree, tree == serverTree ? "Server files" : "Workspace files");
        // Hover tracking repaints only the previously hovered row and the newly hovered one, not
        // the whole tree.
        tree.MouseMove += (_, e) =>
        {
            var item = TreeAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (!ReferenceEquals(hoveredTreeNode, item))
            {
                // hoveredTreeNode is updated before either repaint because PaintTreeNode reads it
                // to decide whether to use the hover brush.
                var old = hoveredTreeNode; hoveredTreeNode = item;
                if (old is not null) PaintTreeNode(tree, old);
                if (item is not null) PaintTreeNode(tree, item);
            }
        };
        tree.MouseLeave += (_, _) => { var old = hoveredTreeNode; hoveredTreeNode = null; if (old is not null) PaintTreeNode(tree, old); };
        // Tab can move keyboard focus without a mouse press; keep the multi-select surface and details in step.
        tree.GotKeyboardFocus += (_, e) =>
        {
            // Focus changes caused by rebuilding, by programmatic selection or by the inactive
            // tree are ignored. preserveSelected keeps a multi-selection intact when focus lands
            // on a row that is already part of it.
            if (!rebuildingTree && !changingTreeSelection && !buildingChangeTree && ReferenceEquals(tree, ActiveTree) && e.NewFocus is TreeViewItem item)
                SelectTreeNode(item, 0, preserveSelected: true);
        };
        tree.SelectedItemChanged += (_, _) =>
        { if (!rebuildingTree && !changingTreeSelection && ReferenceEquals(tree, ActiveTree) && tree.SelectedItem is TreeViewItem item) SelectTreeNode(item, Keyboard.Modifiers); };
        tree.PreviewMouseLeftButtonDown += async (_, e) =>
        {
            // Shift+click on a folder's expander opens or closes the whole subtree. Marking the
            // event handled stops the expander from flipping the folder a second time.
            if (ToggleTreeBranch(e.OriginalSource as DependencyObject, Keyboard.Modifiers))
            {
                e.Handled = true;
                return;
            }
            // ToggleButton click already changes expansion; re-selecting the item here would reverse it.
            if (TreeAncestor<ToggleButton>(e.OriginalSource as DependencyObject) is not null) return;
            var item = TreeAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item is null) return;
            // Handling the press replaces the TreeView's built-in selection, so all selection goes
            // through SelectTreeNode with the current modifiers.
            e.Handled = true;
            SelectTreeNode(item, Keyboard.Modifiers);
            // A double-click on the workspace tree's root row (Tag "") opens workspace settings
            // when a workspace exists. Any other double-click on a row with children toggles it.
            if (e.ClickCount == 2 && ReferenceEquals(tree, folderTree) && item.Tag as string == "" && WorkspaceName != "") await Run(EditWorkspaceSettings);
            else if (e.ClickCount == 2 && item.HasItems) item.IsExpanded = !item.IsExpanded;
        };
        tree.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Right-click keeps an existing multi-selection that contains the row, so a context
            // menu acts on the whole set.
            if (TreeAncestor<TreeViewItem>(e.OriginalSource as DependencyObject) is { } item) SelectTreeNode(item, 0, preserveSelected: true);
        };
        tree.PreviewKeyDown += (_, e) =>
        {
            var modifiers = Keyboard.Modifiers;
            if (e.Key == Key.A && modifiers.HasFlag(ModifierKeys.Control))
            {
                treeSelection.Clear();
                // Select-all takes its paths from ViewRows, not from the tree's nodes.
                foreach (var node in ViewRows()) treeSelection.Add(node.Path);
                PaintTreeSelection(); RefreshCommands();
                e.Handled = true;
                return;
            }
            var nodes = TreeNodes(tree, visibleOnly: true).ToArray();
            // The focused row wins over the tree's SelectedItem, since keyboard focus can sit on a
            // row that is not selected.
            var current = TreeAncestor<TreeViewItem>(Keyboard.FocusedElement as DependencyObject) ?? tree.SelectedItem as TreeViewItem;
            if (current is null || nodes.Length == 0) return;
            // Ctrl+Space toggles the focused row in or out of the selection, the same way
            // Ctrl+click does.
            if (e.Key == Key.Space && modifiers.HasFlag(ModifierKeys.Control))
            {
                SelectTreeNode(current, ModifierKeys.Control);
                e.Handled = true;
                return;
            }
            // If the current row is not among the visible nodes, i is -1, so Up and Down both land
            // on index 0. With 5 nodes and i = 4, Down stays at 4.
            int i = Array.IndexOf(nodes, current);
            int next = e.Key switch { Key.Up => Math.Max(0, i - 1), Key.Down => Math.Min(nodes.Length - 1, i + 1), Key.Home => 0, Key.End => nodes.Length - 1, _ => -1 };
            if (next < 0) return;
            // Passing the modifiers lets Shift+arrow extend a range from the anchor.
            SelectTreeNode(nodes[next], modifiers);
            nodes[next].BringIntoView();
            e.Handled = true;
        };
    }

    static bool ToggleTreeBranch(DependencyObject? source, ModifierKeys modifiers)
    {
        // This returns true only for Shift with the pointer on an expander inside the root row
        // ("") or a folder row (path ending in '/'). Because && binds tighter than ||, file rows
        // fall through to false.
        if (!modifiers.HasFlag(ModifierKeys.Shift) || TreeAncestor<ToggleButton>(source) is null ||
            TreeAncestor<TreeViewItem>(source) is not { Tag: string path } item || path != "" && !path.EndsWith('/'))
            return false;
        // The new state comes from the clicked row, and every descendant that has children is
        // forced to that same state.
        var expand = !item.IsExpanded;
        foreach (var child in TreeNodes(item).Where(n => n.HasItems)) child.IsExpanded = expand;
        item.IsExpanded = expand;
        return true;
    }

    void PaintTreeNode(TreeView tree, TreeViewItem node)
    {
        // The selection set holds paths only, so this check stops a row in the inactive tree that
        // shares a path from painting as selected.
        bool selected = tree == ActiveTree && node.Tag is string path && treeSelection.Contains(path);
        node.Background = selected
            ? selectionSurface == "files" ? Theme.Selection : Theme.InactiveSelection
            : ReferenceEquals(node, hoveredTreeNode) ? Theme.Hover : System.Windows.Media.Brushes.Transparent;
        node.Foreground = selected ? System.Windows.Media.Brushes.White : Theme.Text;
    }

    void SelectTreeNode(TreeViewItem item, ModifierKeys modifiers, bool preserveSelected = false)
    {
        // Taking the selection for the file trees clears any pending-change selection first, even
        // when the row has no string tag.
        selectionSurface = "files";
        pendingSelectionActive = false;
        selectedChangeForDelete = null;
        directorySelectedChange = null;
        PaintPendingSelection();
        if (item.Tag is not string path) return;
        bool addToSelection = modifiers.HasFlag(ModifierKeys.Control);
        // With preserveSelected on a path that is already selected, the set and the anchor are
        // left unchanged.
        if (!preserveSelected || !treeSelection.Contains(path))
        {
            if (modifiers.HasFlag(ModifierKeys.Shift) && treeAnchor is not null)
            {
                // A Shift range covers the anchor through the clicked path in visible order,
                // inclusive. Example: visible [a, b, c, d], anchor b, click d gives start 1, end
                // 3, Skip(1).Take(3), which is b, c, d. If the anchor is hidden, only the clicked
                // path is added, and the anchor never moves here.
                var range = TreeNodes(ActiveTree, visibleOnly: true).Select(n => (string)n.Tag!).ToArray();
                int start = Array.IndexOf(range, treeAnchor), end = Array.IndexOf(range, path);
                if (!addToSelection) treeSelection.Clear();
                if (start >= 0 && end >= 0)
                    foreach (var selectedPath in range.Skip(Math.Min(start, end)).Take(Math.Abs(start - end) + 1))
                        treeSelection.Add(selectedPath);
                else treeSelection.Add(path);
            }
            else
            {
                if (!addToSelection) treeSelection.Clear();
                // A plain click replaces the set with one path. Ctrl+click removes the path if
                // Remove succeeds and adds it otherwise. Either way the anchor moves to this row.
                if (!addToSelection || !treeSelection.Remove(path)) treeSelection.Add(path);
                treeAnchor = path;
            }
        }
        // Selecting and focusing the row raise SelectedItemChanged and GotKeyboardFocus, which the
        // flag suppresses.
        changingTreeSelection = true;
        try
        {
            item.IsSelected = true;
            item.Focus();
        }
        finally { changingTreeSelection = false; }
        // Files set treeFile. The root ("") and folders set folderPrefix instead, so exactly one
        // of the two is non-empty unless the root is chosen.
        treeFile = path != "" && !path.EndsWith('/') ? path : "";
        // "[folder/]" is the tree's whole-folder gesture even when the folder has no children.
        folderPrefix = treeFile == "" ? path : "";
        PaintTreeSelection(); RefreshCommands();
        // The second argument tells FollowHistory whether the path is a folder or the root.
        FollowHistory(path, treeFile == "");
    }

    void PaintTreeSelection()
    {
        changingTreeSelection = true;
        try
        {
            foreach (var tree in (TreeView[])[serverTree, folderTree])
                foreach (var node in TreeNodes(tree))
                {
                    // The inactive tree and rows outside the set are deselected; the flag keeps
                    // those changes from re-entering SelectTreeNode.
                    if (!ReferenceEquals(tree, ActiveTree) || node.Tag is not string path || !treeSelection.Contains(path)) node.IsSelected = false;
                    PaintTreeNode(tree, node);
                }
        }
        finally { changingTreeSelection = false; }

        var selected = SelectedTreeFiles();
        // The details text shows file details for one file, a count for several, and a prompt when
        // nothing is selected.
        treeSelectionInfo.Text = selected.Length == 1
            ? FileDetails(selected[0])
            : selected.Length > 1 ? $"{selected.Length} files selected (including folder contents)" : "Select files in the tree to sync, check out or add them.";
        var primary = treeFile != "" ? treeFile : folderPrefix;
        // Tab 1 shows the local absolute path. Otherwise the depot path comes from the workspace
        // view mapping when there is one. Example: Repo "r", primary "a/b.txt" and no view gives
        // "//r/a/b.txt".
        selectedPath.Text = treeTabs.SelectedIndex == 1
            ? local is null ? "No local workspace folder" : Path.GetFullPath(Path.Combine(local.Root, primary.Replace('/', Path.DirectorySeparatorChar)))
            : Repo == "" ? "" : workspaceSettings?.View is { } view
                ? view.DepotPath(primary) ?? $"Workspace view: {WorkspaceName} / {primary}"
                : $"//{Repo}/{primary}";
    }

    void RevealTreePath(string path)
    {
        var nodes = TreeNodes(ActiveTree).ToArray();
        // The root and every folder whose path is a prefix of the target are expanded. If the
        // target row does not exist, only this expansion happens.
        foreach (var node in nodes.Where(n => (string?)n.Tag == "" || (string?)n.Tag is string tag && tag.EndsWith('/') && path.StartsWith(tag, StringComparison.Ordinal)))
            node.IsExpanded = true;
        var target = nodes.FirstOrDefault(n => (string?)n.Tag == path);
        if (target is not null) { SelectTreeNode(target, 0); target.BringIntoView(); }
    }

    FrameworkElement BuildTreeSortMenu()
    {
        var button = new Button { Content = IconLabel("Sort", "Sort"), Margin = new Thickness(5, 5, 0, 0), ToolTip = "Sort folders and files. Folders stay first; size and date use local metadata in Workspace and submitted metadata in Server." };
        var menu = new ContextMenu();
        menu.Opened += (_, _) => openContextMenus++;
        // Clamping at zero keeps the open-menu count from going negative on an unpaired Closed
        // event.
        menu.Closed += (_, _) => openContextMenus = Math.Max(0, openContextMenus - 1);
        button.Click += (_, _) =>
        {
            // The menu is rebuilt on each click so its check marks reflect the current
            // preferences.
            menu.Items.Clear();
            foreach (var field in (string[])["Name", "Size", "Date"])
            {
                var item = new MenuItem { Header = field == "Date" ? "Last modified / submitted" : field, IsCheckable = true, IsChecked = preferences.TreeSort == field };
                item.Click += (_, _) => { preferences.TreeSort = field; preferences.Save(); RebuildTree(); };
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var reverse = new MenuItem { Header = "Descending", IsCheckable = true, IsChecked = preferences.TreeSortDescending };
            reverse.Click += (_, _) => { preferences.TreeSortDescending = reverse.IsChecked; preferences.Save(); RebuildTree(); };
            menu.Items.Add(reverse);
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        };
        return button;
    }

    void SortFileNodes(TreeViewItem parent, bool workspace, Dictionary<string, LocalFile> files)
    {
        // Each file gets a size or date key. Server metadata is the default; in the workspace
        // tree, a file that exists locally uses its disk length and write time, and an IO or
        // access error keeps the server values.
        var values = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var item in parent.Items.OfType<TreeViewItem>())
        {
            if (((string)item.Tag!).EndsWith('/')) { SortFileNodes(item, workspace, files); continue; }
            // Files missing from the dictionary get no key, so GetValueOrDefault sorts them as 0.
            if (!files.TryGetValue((string)item.Tag!, out var local)) continue;
            long size = local.Remote?.Size ?? 0, date = local.Remote?.UpdatedAt.UtcTicks ?? 0;
            if (workspace && this.local is not null && local.Exists)
            {
                try { var info = new FileInfo(Path.Combine(this.local.Root, ((string)item.Tag).Replace('/', Path.DirectorySeparatorChar))); size = info.Length; date = info.LastWriteTimeUtc.Ticks; }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            values[(string)item.Tag] = preferences.TreeSort == "Date" ? date : size;
        }
        // Folders always come first, even in descending order. They have no key, so in Size or
        // Date mode they tie at 0 and fall back to name order.
        var folders = parent.Items.OfType<TreeViewItem>().OrderBy(n => ((string)n.Tag!).EndsWith('/') ? 0 : 1);
        // The trailing slash is trimmed so a folder row sorts by its own name, e.g. "docs/"
        // becomes "docs".
        string Name(TreeViewItem n) => Path.GetFileName(((string)n.Tag!).TrimEnd('/'));
        var sorted = (preferences.TreeSort == "Name"
            ? preferences.TreeSortDescending ? folders.ThenByDescending(Name, StringComparer.OrdinalIgnoreCase) : folders.ThenBy(Name, StringComparer.OrdinalIgnoreCase)
            : preferences.TreeSortDescending ? folders.ThenByDescending(n => values.GetValueOrDefault((string)n.Tag!)).ThenBy(Name, StringComparer.OrdinalIgnoreCase)
            : folders.ThenBy(n => values.GetValueOrDefault((string)n.Tag!)).ThenBy(Name, StringComparer.OrdinalIgnoreCase)).ToArray();
        // ToArray above materializes the query before Clear. The query reads parent.Items lazily,
        // so clearing first would leave nothing to re-add.
        parent.Items.Clear();
        foreach (var item in sorted) parent.Items.Add(item);
    }

    void ClearTreeSelections()
    {
        selectedPendingHeader = null;
        treeSelection.Clear();
        foreach (var old in savedTreeSelections) old.Clear();
        // Every tab's saved selection and primary path are reset together with the live set.
        Array.Fill(savedTreePrimary, "");
        lastTreeIndex = Math.Max(0, treeTabs.SelectedIndex);
        selectedChangeForDelete = null;
    }

    void SwitchTreeSelection()
    {
        int next = treeTabs.SelectedIndex;
        // Nothing happens for no tab or the same tab, which keeps SwitchTreeSelection from saving
        // over itself.
        if (next < 0 || next == lastTreeIndex) return;
        var outgoing = treeSelection.ToArray();
        var outgoingPrimary = treeFile != "" ? treeFile : folderPrefix;
        savedTreeSelections[lastTreeIndex].Clear();
        savedTreeSelections[lastTreeIndex].UnionWith(outgoing);
        savedTreePrimary[lastTreeIndex] = outgoingPrimary;
        lastTreeIndex = next;
        selectedChangeForDelete = null;

        treeSelection.Clear();
        folderPrefix = treeFile = ""; treeAnchor = null;
        RenderFiles();
        var nodes = TreeNodes(ActiveTree).ToArray();
        var visible = nodes.Select(n => (string)n.Tag!).ToHashSet(StringComparer.Ordinal);
        var matching = outgoing.Where(visible.Contains).ToArray();
        // Paths from the outgoing tab that also exist in the new tree take priority. Only when
        // none match does the new tab's own saved set come back. Example: "a/x.txt" selected on
        // Server is carried over if Workspace has that row.
        treeSelection.UnionWith(matching.Length > 0 ? matching : savedTreeSelections[next].Where(visible.Contains));
        // Focus prefers the carried-over primary path, then the tab's saved primary, then any
        // selected path, and finally the root.
        string focus = matching.Length > 0 && treeSelection.Contains(outgoingPrimary) ? outgoingPrimary
            : treeSelection.Contains(savedTreePrimary[next]) ? savedTreePrimary[next]
            : treeSelection.FirstOrDefault() ?? "";
        if (focus != "" && !focus.EndsWith('/')) treeFile = focus; else folderPrefix = focus;
        treeAnchor = focus;

        // Ancestors of every selected path are expanded so the restored rows are visible.
        foreach (var n in nodes) if (n.Tag is string prefix && (prefix == "" || prefix.EndsWith('/') && treeSelection.Any(p => p.StartsWith(prefix, StringComparison.Ordinal)))) n.IsExpanded = true;
        changingTreeSelection = true;
        try
        {
            var selected = nodes.FirstOrDefault(n => n.Tag as string == focus && treeSelection.Contains(focus));
            if (selected is not null) { selected.IsSelected = true; selected.BringIntoView(); }
        }
        finally { changingTreeSelection = false; }
        PaintTreeSelection(); RefreshCommands();
        // With an empty selection, history follows the root as a folder.
        if (treeSelection.Count > 0) FollowHistory(focus, treeFile == ""); else FollowHistory("", true);
    }

    async Task CheckUpdatesInBackground()
    {
        // With auto-install off, a check runs only when CheckForUpdates is enabled and at least 12
        // hours have passed; a check 11 hours ago returns early. With auto-install on, the
        // interval is not applied.
        if (api is null || updatePreparing || updateHandoff || pendingUpdate is not null ||
            (!preferences.AutoInstallUpdates && (!preferences.CheckForUpdates || DateTimeOffset.UtcNow - preferences.LastUpdateCheck < TimeSpan.FromHours(12)))) return;
        updatePreparing = true;
        try
        {
            var document = await api.Get<SignedDocument>("v1/updates/manifest");
            var release = ProductUpdates.Verify(document);
            // The check time is recorded only after Verify returns, so a failed fetch or
            // verification is retried on the next call.
            preferences.LastUpdateCheck = DateTimeOffset.UtcNow; preferences.Save();
            if (!ProductUpdates.IsNewer(release)) return;
            if (preferences.AutoInstallUpdates)
            {
                // The automaticUpdate flag is set before InstallUpdate, and StartPreparedUpdate
                // runs only after the install completes.
                automaticUpdate = true;
                await InstallUpdate(release, document);
                StartPreparedUpdate();
                return;
            }
            AddLog(LogLevel.Message, $"Mirara {release.Version} is available. Help > Check for updates to review and install.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { AddLog(LogLevel.Warning, "Automatic update unavailable; your work can continue. Use Help > Check for updates to retry."); }
        finally { updatePreparing = false; }
    }

    async Task CheckForUpdates()
    {
        if (updatePreparing || pendingUpdate is not null) { status.Text = "An update is already downloading or waiting for all connections to be idle."; return; }
        // There is no try block here, so fetch or verification failures propagate to the caller.
        var document = await api!.Get<SignedDocument>("v1/updates/manifest");
        var release = ProductUpdates.Verify(document);
        preferences.LastUpdateCheck = DateTimeOffset.UtcNow; preferences.Save();
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(Heading(ProductUpdates.IsNewer(release) ? "Update available" : "You are up to date", 18));
        // Size is shown in MiB. Example: 5,242,880 bytes / 1,048,576 gives "5.0 MB".
        panel.Children.Add(new TextBlock
        {
            Text = $"Installed: {ProductUpdates.Version}\nAvailable: {release.Version} · {release.Size / 1_048_576.0:F1} MB\n\n{release.Notes}\n\nPublisher signature verified. Installation restarts your connections after all operations finish. Open dialogs and other running Mirara processes postpone installation.",
            TextWrapping = TextWrapping.Wrap
        });
        var install = new Button { Content = "Download and install…", IsEnabled = ProductUpdates.IsNewer(release), Margin = new Thickness(0, 20, 0, 0) };
        panel.Children.Add(install);
        var window = DialogWindow("Mirara updates", panel, 600, 430);
        install.Click += (_, _) => { window.DialogResult = true; };
        if (window.ShowDialog() != true) return;
        // updatePreparing is held during the install so the background check and a second manual
        // check both back off.
        updatePreparing = true;
        try { automaticUpdate = false; await InstallUpdate(release, document); }
        finally { updatePreparing = false; }
    }
}
