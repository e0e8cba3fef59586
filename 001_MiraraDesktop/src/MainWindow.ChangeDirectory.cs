/*
 * Builds the preferences dialog and the pending-changelist directory, a second tree that can show
 * changelists beyond the signed-in user and current workspace. The user and workspace filter boxes
 * decide through DirectoryMode which of two overlaid trees is visible, and filter changes call
 * LoadChangeDirectory. That method waits briefly, uses a generation counter so only the newest
 * request is applied, then rebuilds the directory tree while keeping expanded and selected
 * changelists. The rebuildingChangeFilters and rebuildingDirectoryTree flags stop selection
 * handlers from reacting while the code itself repopulates the lists.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns an already completed task only after the modal dialog closes, because ShowDialog
    /// blocks until then.
    /// </summary>
    Task EditPreferences()
    {
        // The disposable is held until the method returns, so it covers the whole modal ShowDialog
        // call.
        using var __ = QuietOperationFeedback();
        var panel = new StackPanel { Margin = new Thickness(22) };
        // The state object keeps references to the controls so its Save handler can read them
        // after the user edits them.
        var state = new PreferencesDialog { panel = panel, owner = this };
        panel.Children.Add(Heading("Display", 18));
        var theme = Choice("Color theme", [ "Light", "Dark", "System" ], preferences.Theme);
        var size = Choice("Interface size", [ "Small", "Medium", "Large" ], preferences.InterfaceSize);
        var reconnect = new CheckBox { Content = "Reconnect with my saved sign-in when Mirara starts", IsChecked = preferences.ReconnectOnStartup, Margin = new Thickness(0, 12, 0, 4) }; panel.Children.Add(reconnect);
        var updates = new CheckBox { Content = "Check for updates automatically", IsChecked = preferences.CheckForUpdates, Margin = new Thickness(0, 8, 0, 12) }; panel.Children.Add(updates);
        var autoInstall = new CheckBox { Content = "Install updates automatically when Mirara is idle", IsChecked = preferences.AutoInstallUpdates,
            ToolTip = "Check at startup, download signed updates and restart only after all connection windows are idle and dialogs are closed.", Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(autoInstall);
        var sound = new CheckBox { Content = "Play a quiet sound after a successful submit", IsChecked = preferences.SubmitSound, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(sound);
        panel.Children.Add(Heading("Performance", 16));
        var automatic = new CheckBox { Content = "Automatically refresh while this window is active", IsChecked = preferences.AutoRefreshLocal, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(automatic);
        // A stored value of 3 shows as "5" and 120 shows as "60", so the selected text stays
        // within the offered range.
        var interval = Choice("Server refresh interval (seconds)", [ "5", "10", "15", "30", "60" ], Math.Clamp(preferences.RefreshSeconds, 5, 60).ToString());
        panel.Children.Add(new TextBlock { Text = "Local saves are detected automatically. Refresh waits while menus, dropdowns or dialogs are open. Workspace settings can disable automatic refresh.", TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 15), Foreground = Theme.Muted });
        panel.Children.Add(new TextBlock { Text = "Text encoding: UTF-8 metadata. File contents and byte-order marks are preserved without conversion.", TextWrapping = TextWrapping.Wrap, Foreground = Theme.Muted });
        Button save = new() { Content = "Save preferences", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0), IsDefault = true, ToolTip = "Apply appearance and refresh preferences." };
        panel.Children.Add(save);
        var dialog = DialogWindow(
            "Preferences",
            new ScrollViewer { Content = panel }, 600, 600);
        // Save assigns, stores and then applies the preferences: appearance, size and the refresh
        // watcher.
        state.theme = theme; state.size = size; state.reconnect = reconnect; state.updates = updates; state.autoInstall = autoInstall;
        state.sound = sound; state.automatic = automatic; state.interval = interval; state.dialog = dialog;
        // The handler is attached before ShowDialog because ShowDialog does not return until the
        // dialog closes.
        save.Click += state.Save;
        dialog.ShowDialog();
        return Task.CompletedTask;

        ComboBox Choice(string label, string[] values, string selected) => state.AddChoice(label, values, selected);
    }

    /// <summary>
    /// An empty Value means "Current user" and resolves to the signed-in name, null means "All
    /// users", and any other value is an explicit owner. Without a connection, "Current user" also
    /// yields null.
    /// </summary>
    string? ChangeUserFilter => changesUser.SelectedItem is WorkspaceFilterChoice { Value: "" } ? api?.Username : (changesUser.SelectedItem as WorkspaceFilterChoice)?.Value;
    string? ChangeWorkspaceFilter => changesWorkspace.SelectedItem is WorkspaceFilterChoice { Value: "" } ? WorkspaceName : (changesWorkspace.SelectedItem as WorkspaceFilterChoice)?.Value;
    /// <summary>
    /// With user "alice" signed in, choosing All users gives null != "alice", so directory mode
    /// turns on. Choosing "alice" explicitly in the list stays in normal mode.
    /// </summary>
    bool DirectoryMode => ChangeUserFilter != api?.Username || ChangeWorkspaceFilter != WorkspaceName;

    FrameworkElement BuildChangeDirectoryFilters()
    {
        var row = new WrapPanel { Margin = new Thickness(4, 6, 4, 2) };
        // The first entry is the default, so index 0 means current user or current workspace.
        changesUser.ItemsSource = new[] { new WorkspaceFilterChoice("", "Current user"), new WorkspaceFilterChoice(null, "All users") };
        changesUser.SelectedIndex = 0;
        changesWorkspace.ItemsSource = new[] { new WorkspaceFilterChoice("", "Current workspace"), new WorkspaceFilterChoice(null, "All workspaces") };
        changesWorkspace.SelectedIndex = 0;
        foreach (var (label, box) in new[] { ("User", changesUser), ("Workspace", changesWorkspace) })
        {
            var field = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
            field.Children.Add(new TextBlock { Text = label, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 0, 3) });
            field.Children.Add(box);
            row.Children.Add(field);
            AutomationProperties.SetName(box, "Filter pending changelists by " + label.ToLowerInvariant());
        }
        // When the user filter resolves to the signed-in user, the workspace resets to Current;
        // otherwise it resets to All. The flag stops the workspace handler from starting its own
        // load, so only one load runs.
        changesUser.SelectionChanged += (_, _) => {
            if (rebuildingChangeFilters) return;
            rebuildingChangeFilters = true;
            changesWorkspace.SelectedIndex = ChangeUserFilter == api?.Username ? 0 : 1;
            rebuildingChangeFilters = false;
            RefreshChangeFilters();
            directorySelectedChange = null;
            _ = LoadChangeDirectory();
        };
        // Clears the selected changelist so a row from the previous filter is not kept as the
        // delete target.
        changesWorkspace.SelectionChanged += (_, _) => { if (!rebuildingChangeFilters) { directorySelectedChange = null; _ = LoadChangeDirectory(); } };
        return row;
    }
    void RefreshChangeFilters()
    {
        // A selected filter remains visible for this session even when its last pending changelist
        // disappears. The catalogue/workspace list eliminates filters that have never existed.
        void Choices(ComboBox box, IEnumerable<WorkspaceFilterChoice> choices)
        {
            // The list is not replaced while the dropdown is open, so entries do not move under
            // the pointer.
            if (box.IsDropDownOpen) return;
            var selected = box.SelectedItem as WorkspaceFilterChoice;
            var values = choices.ToList();
            // A selection that is no longer offered is appended, so the user's filter is not reset
            // silently.
            if (selected is not null && !values.Any(c => c.Value == selected.Value)) values.Add(selected);
            // WPF raises SelectionChanged when ComboBox.ItemsSource is replaced even if the new
            // list is equivalent. Directory refreshes can happen with the dropdown closed, so
            // compare the effective visible list and avoid replacing identical objects.
            if (box.Items.Cast<WorkspaceFilterChoice>().SequenceEqual(values)) return;
            box.ItemsSource = values;
            // The selection is restored by Value. With no previous selection, selected?.Value is
            // null and matches the "All" entry; values[0] is used only when nothing matches.
            box.SelectedItem = values.FirstOrDefault(c => c.Value == selected?.Value) ?? values[0];
        }
        // The server's workspace directory takes priority over the catalogue; with neither, only
        // the two fixed entries remain.
        var workspaces = serverWorkspaceDirectory ?? catalog?.Workspaces ?? Array.Empty<Workspace>();
        // Set for both boxes because replacing ItemsSource raises SelectionChanged; finally clears
        // the flag even if a query throws.
        rebuildingChangeFilters = true;
        try
        {
            // Blank owners are dropped. Distinct compares case-sensitively while sorting ignores
            // case, so "Bob" and "bob" both appear, next to each other.
            Choices(changesUser, new[] { new WorkspaceFilterChoice("", "Current user"), new WorkspaceFilterChoice(null, "All users") }
                .Concat(workspaces.Select(w => w.Owner).Where(u => u != "").Distinct().OrderBy(u => u, StringComparer.OrdinalIgnoreCase).Select(u => new WorkspaceFilterChoice(u, u))));
            // Workspaces are narrowed to the chosen owner. Ownerless workspaces appear only when
            // the user filter is the signed-in user; All users shows every workspace.
            Choices(changesWorkspace, new[] { new WorkspaceFilterChoice("", "Current workspace"), new WorkspaceFilterChoice(null, "All workspaces") }
                .Concat(workspaces.Where(w => ChangeUserFilter is null || w.Owner == ChangeUserFilter || w.Owner == "" && ChangeUserFilter == api?.Username).OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).Select(w => new WorkspaceFilterChoice(w.Name, w.Name))));
        }
        finally { rebuildingChangeFilters = false; }
    }
    /// <summary>
    /// Both trees share one grid cell, and LoadChangeDirectory collapses whichever one is not in
    /// use.
    /// </summary>
    FrameworkElement BuildChangeDirectoryHost()
    {
        foreach (TreeView tree in new[] { changelistTree, changeDirectoryTree })
        {
            tree.ContextMenu = new ContextMenu();
            tree.ContextMenu.Items.Add(MenuAction("New changelist…", NewChange));
        }
        var host = new Grid();
        host.Children.Add(changelistTree);
        host.Children.Add(changeDirectoryTree);
        // Ignored while the tree is being rebuilt, because clearing and re-adding items would
        // otherwise reset the shared selection.
        changeDirectoryTree.SelectedItemChanged += (_, _) => { if (!rebuildingDirectoryTree) ActivateDirectorySelection((changeDirectoryTree.SelectedItem as TreeViewItem)?.Tag as Changelist); };
        // Delete is handled only when the guard passes, so other keys and refused deletes keep
        // their default behaviour.
        changeDirectoryTree.PreviewKeyDown += async (_, e) => { if (e.Key == Key.Delete && CanDeleteDirectoryChange(directorySelectedChange)) { e.Handled = true; await Run(CancelChange); } };
        return host;
    }
    /// <summary>
    /// Makes the directory row the active selection and clears the staged list and tree selection,
    /// then repaints both and refreshes command states.
    /// </summary>
    void ActivateDirectorySelection(Changelist? change)
    {
        // Changelists and directory rows are two views of one selection. Only one may display an
        // enabled selection at a time.
        selectionSurface = "pending";
        directorySelectedChange = change;
        pendingSelectionActive = false;
        staged.UnselectAll();
        selectedChangeForDelete = null;
        treeSelection.Clear();
        PaintTreeSelection();
        PaintPendingSelection();
        RefreshCommands();
    }
    /// <summary>
    /// Only a non-default, pending changelist with no shelves and no files qualifies. An admin may
    /// delete it; otherwise the owner must hold a writer, maintainer or admin role on that
    /// repository.
    /// </summary>
    bool CanDeleteDirectoryChange(Changelist? c) => !busy && c is { Default: false, Status: "pending", ShelfCount: 0 }
        && c.Files.Count == 0
        && ((catalog?.User.Admin == true)
        || (c.User == api?.Username && catalog?.Repositories.Any(r => r.Name == c.Repo && r.Role is "writer" or "maintainer" or "admin") == true));
    async Task LoadChangeDirectory()
    {
        // Every call takes a new generation, and a later call makes earlier awaits discard their
        // results.
        long generation = ++directoryGeneration;
        RefreshChangeFilters();
        RefreshCommands();
        changelistTree.Visibility = DirectoryMode ? Visibility.Collapsed : Visibility.Visible;
        changeDirectoryTree.Visibility = DirectoryMode ? Visibility.Visible : Visibility.Collapsed;
        // Without a connection the directory is emptied and nothing is requested.
        if (api is null) { changeDirectoryTree.Items.Clear(); return; }
        if (!DirectoryMode) return;
        // Connection and filters are captured now, so the request matches the state that started
        // it.
        var connection = api; var user = ChangeUserFilter ?? ""; var workspace = ChangeWorkspaceFilter ?? "";
        try
        {
            // Keep one request per settled filter state.
            await Task.Delay(180);
            // If another load started during the delay, only the newest one sends its request.
            if (generation != directoryGeneration) return;
            // An empty string for user or workspace stands for "all", since a null filter is
            // passed as "".
            var listed = await connection.Get<Changelist[]>("v1/changelist-directory" + Api.Query(("user", user), ("workspace", workspace)));
            // Background refreshes must not replace live tree views. Moving the mouse over a menu
            // would otherwise collapse it and invalidate the user's current target.
            if (generation != directoryGeneration || api != connection || changesUser.IsDropDownOpen || changesWorkspace.IsDropDownOpen) return;
            // Keep user-expanded review cards open across live filter, shelf and file updates.
            // Rebuilding a directory readout collapses nested files even when the changelist is
            // identical, which turns every background change into avoidable repeated scrolling.
            var selected = directorySelectedChange?.Id;
            // Expanded changelists are recorded by Id, because the nodes are recreated and the
            // Changelist objects change.
            var expanded = changeDirectoryTree.Items.OfType<TreeViewItem>().Where(n => n.IsExpanded).Select(n => ((Changelist)n.Tag!).Id).ToHashSet();
            rebuildingDirectoryTree = true;
            changeDirectoryTree.Items.Clear();
            foreach (var c in SortedChanges(listed))
            {
                TreeViewItem node = new() { Header = ChangeMetadataRow(c), Tag = c, HorizontalAlignment = HorizontalAlignment.Left, Template = ChangeContainerTemplate(),
                    IsExpanded = expanded.Contains(c.Id), ToolTip = ChangeDetails(c) };
                foreach (var f in c.Files.Values.OrderBy(f => f.Path))
                    node.Items.Add(new TreeViewItem { Header = IconLabel(f.Action == "add" ? "Add" : f.Action == "delete" ? "Delete" : "Checkout", f.Path), Tag = c });
                // The shelf row comes after the file rows, which the per-file menu loop below
                // relies on.
                if (c.ShelfCount > 0)
                    node.Items.Add(new TreeViewItem { Header = IconLabel("Shelve", c.ShelfCount + " saved shelves", !IsCurrentChange(c)), Tag = c });
                var menu = new ContextMenu();
                menu.Items.Add(new MenuItem { Header = "Delete empty changelist…", Icon = DrawIcon("Delete", 14), Command = new PendingCommand(this, CancelChange, () => (catalog?.User.Admin == true || c.User == api?.Username) && c.Files.Count == 0), ToolTip = "Only its owner or Super can delete an empty numbered changelist without shelves." });
                var revert = new MenuItem { Header = "Revert server-side pending files…", Icon = DrawIcon("Revert", 14), Command = new PendingCommand(this, () => AdminRevertDirectory(c), () => CanAdminRevertDirectory(c)) };
                menu.Items.Add(revert);
                menu.Items.Add(MenuAction("New changelist…", NewChange));
                node.ContextMenu = menu;
                // Take(c.Files.Count) skips the shelf row. Each file row's index matches its
                // position in the same path-sorted order, so index 2 maps to the third file by
                // path.
                foreach (TreeViewItem item in node.Items.OfType<TreeViewItem>().Take(c.Files.Count))
                {
                    var file = c.Files.Values.OrderBy(f => f.Path).ElementAt(node.Items.IndexOf(item));
                    item.ContextMenu = new ContextMenu();
                    item.ContextMenu.Items.Add(new MenuItem { Header = "Revert server-side pending file…",
                        Command = new PendingCommand(this, () => AdminRevertDirectory(c, file.Path), () => CanAdminRevertDirectory(c)) });
                }
                node.MouseDoubleClick += async (s, e) => { await OpenChangeDiffs(node); };
                // Width is at least 300, even when the computed row width plus 28 is smaller.
                node.Width = Math.Max(300, ChangeRowWidth() + 28);
                // A right-click selects the row first, so context-menu commands act on it; this is
                // skipped while busy.
                node.PreviewMouseRightButtonDown += (s, e) => { if (!busy) { node.IsSelected = true; directorySelectedChange = c; RefreshCommands(); } };
                node.PreviewMouseLeftButtonDown += (_, _) => {
                    node.IsSelected = true;
                    directorySelectedChange = c;
                    RefreshCommands();
                };
                changeDirectoryTree.Items.Add(node);
                // The selection is restored by Id. The flag set above stops this from calling
                // ActivateDirectorySelection.
                if (c.Id == selected) { node.IsSelected = true; directorySelectedChange = c; }
            }
            rebuildingDirectoryTree = false;
            // The selection is repainted once after the rebuild instead of once per node.
            PaintPendingSelection();
            status.Text = listed.Length + " readable pending changelists · other workspaces are read-only";
        }
        catch (Exception ex) { rebuildingDirectoryTree = false; if (generation == directoryGeneration) AddLog(LogLevel.Error, "Cannot load changelist directory: " + ex.Message); }
    }
}
