/*
 * Builds and updates the main window's workspace views. One is a filterable grid of server
 * workspaces with edit, switch, delete, archive and reload actions; the other is a toolbar picker
 * whose menu lists recent workspaces. The grid's buttons and filter panel are handed to a
 * WorkspaceDirectory helper, and the grid's context menu copies those buttons' state each time it
 * opens. MatchesWorkspaceDirectory applies the user, computer and archived filters, and
 * RefreshWorkspaceFilters rebuilds both filter combo boxes from a workspace list while keeping the
 * current choice. Each server action sends its request, reloads the catalog with RefreshCatalog,
 * then reports in the status bar.
 */
using Mirara.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Colors = System.Windows.Media.Colors;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    private FrameworkElement BuildWorkspaceDirectoryPanel()
    {
        var root = new DockPanel();
        // The helper is created first and its button and filter fields are assigned just below,
        // because those controls only exist after the Action calls.
        var directory = new WorkspaceDirectory { owner = this };
        var edit = Action("Edit…", EditPanelWorkspace);
        var change = Action("Switch", directory.SwitchToSelectedWorkspace);
        var delete = Action("Delete…", DeleteDirectoryWorkspace);
        var archive = Action("Archive / clean up…", ArchiveDirectoryWorkspace);
        var reload = Action("Reload archive", ReloadDirectoryWorkspace);
        var filters = new WrapPanel { Margin = new(8, 6, 0, 0) };
        directory.filters = filters; directory.edit = edit; directory.change = change; directory.delete = delete; directory.archive = archive; directory.reload = reload;
        // In the user filter, an empty-string value means the signed-in user and a null value
        // means every user; MatchesWorkspaceDirectory relies on these two values.
        workspaceUserFilter.ItemsSource = new[] { new WorkspaceFilterChoice("", "Current user"), new WorkspaceFilterChoice(null, "All users") };
        workspaceUserFilter.SelectedIndex = 0;
        workspaceNameFilter.ItemsSource = new[] { new WorkspaceFilterChoice(null, "All workspaces") };
        workspaceNameFilter.SelectedIndex = 0;
        directory.CommonFilter("User", workspaceUserFilter);
        directory.CommonFilter("Workspace", workspaceNameFilter);
        var header = new DockPanel();
        var create = Action("New workspace…", NewWorkspace);
        create.Content = DrawIcon("Add", 16, false);
        create.Width = 28;
        create.Height = 28;
        create.Padding = new(5);
        create.Margin = new(4, 24, 8, 6);
        create.VerticalAlignment = VerticalAlignment.Top;
        create.ToolTip = "New workspace";
        DockPanel.SetDock(create, Dock.Right);
        header.Children.Add(create);
        header.Children.Add(filters);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var options = new WrapPanel { Margin = new(8, 0, 8, 8) };
        // Both the this-computer and show-archived check boxes send clicks to the same refresh
        // handler, so either toggle filters the grid again.
        foreach (var option in new[] { workspaceDevice, workspaceArchived })
        {
            options.Children.Add(option);
            option.Click += directory.RefreshClicked;
        }
        DockPanel.SetDock(options, Dock.Top);
        root.Children.Add(options);
        workspaceUserFilter.SelectionChanged += directory.ScopeFilterChanged;
        workspaceNameFilter.SelectionChanged += directory.FilterChanged;
        workspacePanel.SelectionMode = DataGridSelectionMode.Single;
        WorkspaceNameColumn(workspacePanel);
        Column(workspacePanel, "Owner", nameof(Workspace.Owner), 100);
        Column(workspacePanel, "Repository", nameof(Workspace.Repo), 140);
        Column(workspacePanel, "Computer", nameof(Workspace.Host), 130);
        Column(workspacePanel, "Folder", nameof(Workspace.Root), 220);
        Column(workspacePanel, "Pending", nameof(Workspace.Pending), 65);
        Column(workspacePanel, "Shelves", nameof(Workspace.Shelves), 65);
        Column(workspacePanel, "State", nameof(Workspace.State), 85);
        root.Children.Add(workspacePanel);
        // The server's CanEdit decides edit and delete; without it, an admin or the owner on this
        // computer may edit. Switching needs the owner's own workspace on this computer.
        workspacePanel.SelectionChanged += directory.WorkspaceSelectionChanged;
        // No SelectionChanged has fired yet, so the buttons take their state for no selected row now.
        directory.UpdateButtons();
        // The name selector yields null for any row item that is not a Workspace.
        WorkspaceListInteraction.Attach(workspacePanel, item => (item as Workspace)?.Name, directory.EditNamed, directory.SwitchNamed, directory.IsIdle);
        var menu = new ContextMenu();
        menu.Items.Add(MenuAction("New workspace…", NewWorkspace));
        menu.Items.Add(new Separator());
        // Each context menu item mirrors one toolbar button, so the menu never offers an action
        // the buttons would refuse.
        foreach (var (button, label) in new[] { (edit, "Edit workspace…"), (change, "Switch workspace"), (delete, "Delete workspace…"), (archive, "Archive / clean up…"), (reload, "Reload archive") })
        {
            var item = new MenuItem { Header = label, ToolTip = button.ToolTip };
            // Enabled state and visibility are copied when the menu opens, not when it is built,
            // so the menu matches whatever UpdateButtons last set for the current selection.
            menu.Opened += (_, _) => 
            {
                item.IsEnabled = button.IsEnabled; 
                item.Visibility = button.Visibility;
            };
            // The click checks the button's enabled state and its command's CanExecute again,
            // because the selection can change while the menu is open.
            item.Click += (_, _) => { if (button.IsEnabled) { if (button.Command?.CanExecute(null) is true) button.Command.Execute(null); } };
            menu.Items.Add(item);
        }
        workspacePanel.ContextMenu = menu;
        // Selecting the row under the pointer before the menu opens makes the menu's actions apply
        // to the row that was right-clicked. Clicks outside a row, such as on a header or empty
        // space, find no DataGridRow and leave the selection as it was.
        workspacePanel.PreviewMouseRightButtonDown += (_, evt) =>
        {
            var row = TreeAncestor<DataGridRow>(evt.OriginalSource as DependencyObject);
            if (row is null) return;
            row.IsSelected = true;
        };
        return root;
    }

    /// <summary>
    /// Three tests must all pass. Owner: null keeps everyone; an empty string keeps rows with no
    /// owner or owned by the API user; any other value needs an exact, case-sensitive match. With
    /// the this-computer box ticked, Host must equal the machine name, ignoring case. Archived rows
    /// are hidden unless the archived box is ticked.
    /// </summary>
    private bool MatchesWorkspaceDirectory(Workspace w)
    {
        var owner = (workspaceUserFilter.SelectedItem as WorkspaceFilterChoice)?.Value;
        var keepsOwner = owner is null
            || (owner == "" && (w.Owner == "" || w.Owner == api?.Username))
            || (owner != "" && w.Owner == owner);
        return keepsOwner
            && (!workspaceDevice.IsChecked.GetValueOrDefault()
                || w.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            && (workspaceArchived.IsChecked.GetValueOrDefault() || !w.Archived);
    }

    private void RefreshWorkspaceFilters(Workspace[] entries)
    {
        // A list that is open is left alone, so the user's dropdown does not change under them. If
        // the current choice is missing from the new options, it is appended. For example, "alice"
        // stays selectable after her last workspace leaves the list. When the item sequence is
        // unchanged, ItemsSource is not replaced.
        void Choices(ComboBox box, IEnumerable<WorkspaceFilterChoice> options)
        {
            if (box.IsDropDownOpen) return;
            var selected = box.SelectedItem as WorkspaceFilterChoice;
            var list = options.ToList();
            if (selected is not null && !list.Any(c => c.Value == selected.Value)) list.Add(selected);
            if (box.Items.Cast<WorkspaceFilterChoice>().SequenceEqual(list)) return;
            box.ItemsSource = list;
            // The fallback to list[0] is always valid, because both callers pass a fixed first
            // entry.
            box.SelectedItem = list.FirstOrDefault(c => c.Value == selected?.Value) ?? list[0];
        }

        // The flag stays set only while the boxes are rebuilt and is cleared in finally, even if
        // rebuilding throws.
        rebuildingWorkspaceFilters = true;
        try
        {
            // Owner choices skip empty owners, drop duplicates by exact text, and are sorted
            // ignoring case after the two fixed entries.
            Choices(workspaceUserFilter,
                new[] { new WorkspaceFilterChoice("", "Current user"), new WorkspaceFilterChoice(null, "All users") }
                .Concat(entries.Select(w => w.Owner).Where(o => o != "").Distinct().OrderBy(o => o, StringComparer.OrdinalIgnoreCase).Select(o => new WorkspaceFilterChoice(o, o))));
            // Only workspaces passing the current user, computer and archived filters are offered
            // as names, so those filters narrow this list.
            Choices(workspaceNameFilter, new[] { new WorkspaceFilterChoice(null, "All workspaces") }
                .Concat(entries.Where(MatchesWorkspaceDirectory).OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).Select(w => new WorkspaceFilterChoice(w.Name, w.Name))));
        }
        finally { rebuildingWorkspaceFilters = false; }
    }

    private async Task DeleteDirectoryWorkspace()
    {
        // With no workspace row selected, the method does nothing; the user must confirm with Yes
        // before anything is sent.
        if (workspacePanel.SelectedItem is not Workspace w) return;
        if (Notice.Show(this, $"Delete workspace {w.Name}?\n\nLocal files are kept. Pending changes, shelves and checkouts must be cleared first. The name remains reserved.", "Delete workspace", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        LogCommand("workspace delete", [w.Name]);
        // EscapeDataString keeps a name that contains slashes or spaces as one path segment.
        await api!.Command(HttpMethod.Delete, $"v1/workspaces/{Uri.EscapeDataString(w.Name)}");
        await RefreshCatalog();
        status.Text = $"Workspace deleted; local files preserved: {w.Name}";
    }

    private async Task ArchiveDirectoryWorkspace()
    {
        // If the catalog is not loaded or the user is not an admin, the method returns without
        // asking.
        if (workspacePanel.SelectedItem is not Workspace w || catalog?.User.Admin != true) return;
        if (Notice.Show(this, $"Archive and retire {w.Name}, owned by {w.Owner}?\n\nPending changes and shelves uploaded to the server are preserved in a recoverable archive. Their active entries are removed. Unambiguous checkouts are released. Unsaved/local-only files on the user's PC are untouched and cannot be captured remotely.\n\nYou can reload this archive later.", "Archive workspace", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        LogCommand("workspace archive", [w.Name]);
        await api!.Command(HttpMethod.Post, $"v1/admin/workspaces/{Uri.EscapeDataString(w.Name)}/archive");
        await RefreshCatalog();
        status.Text = $"Workspace archived with uploaded pending changes and shelves preserved: {w.Name}";
    }

    private async Task ReloadDirectoryWorkspace()
    {
        // Reload needs an archived row and an admin user. ArchiveId is taken as present once
        // Archived is true.
        if (workspacePanel.SelectedItem is not Workspace w || !w.Archived || catalog?.User.Admin != true) return;
        LogCommand("workspace reload", [w.Name, w.ArchiveId]);
        await api!.Command(HttpMethod.Post, $"v1/admin/workspace-archives/{Uri.EscapeDataString(w.ArchiveId!)}/reload");
        await RefreshCatalog();
        status.Text = $"Workspace reloaded. Local files are untouched; the owner must review revisions and reacquire checkouts: {w.Name}";
    }

    private FrameworkElement BuildWorkspacePicker()
    {
        workspacePickerMenu.Items.Add(MenuAction("Find / switch workspace…", BrowseWorkspaces, "Ctrl+W"));
        workspacePickerMenu.Items.Add(MenuAction("New workspace…", NewWorkspace));
        workspacePickerMenu.Items.Add(MenuAction("Edit current workspace…", EditWorkspaceSettings));
        workspacePickerMenu.Items.Add(new Separator());
        workspacePickerMenu.Items.Add(recentWorkspaceMenu);
        workspacePickerMenu.Items.Add(new Separator());
        workspacePickerMenu.Items.Add(MenuAction("Set up / locate folder…", ChooseFolder));
        workspacePickerMenu.Items.Add(MenuAction("Open existing workspace folder…", LocateExistingWorkspace));
        workspacePickerMenu.Items.Add(MenuAction("Open local folder", OpenFolder));
        workspacePicker.ContextMenu = workspacePickerMenu;
        workspacePicker.Click += (_, _) => OpenWorkspacePicker();
        workspacePicker.PreviewKeyDown += (_, evt) =>
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so the
            // first test catches Alt+Down. The second test covers Down reported as a plain key
            // with Alt among the modifiers.
            if (evt.SystemKey == Key.Down || (evt.Key == Key.Down && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)))
            {
                OpenWorkspacePicker();
                evt.Handled = true;
            }
        };
        RefreshWorkspacePicker();
        return workspacePicker;
    }

    private void RefreshWorkspacePicker()
    {
        // An empty WorkspaceName means no workspace is selected yet.
        var label = WorkspaceName == "" ? "Select workspace" : WorkspaceName;
        var header = new DockPanel();
        var down = new TextBlock { Text = "▾", Margin = new(12, 0, 0, 0) };
        DockPanel.SetDock(down, Dock.Right);
        header.Children.Add(down);
        header.Children.Add(new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis });
        workspacePicker.Content = header;
        // The picker stays disabled until both the API client and the catalog exist.
        workspacePicker.IsEnabled = api is not null && catalog is not null;
        AutomationProperties.SetName(workspacePicker, "Workspace: " + label);
        workspacePicker.ToolTip = (WorkspaceName == "" ? "Choose a workspace" : WorkspaceName + "\nRepository: " + Repo + "\n" + (local?.Root ?? localProblem))
            + "\nFind, switch, create or edit workspaces. Alt+Down opens the menu.";
        recentWorkspaceMenu.Items.Clear();
        // Without a catalog or API client, the recent list is left empty and disabled.
        if (catalog is null || api is null) { recentWorkspaceMenu.IsEnabled = false; return; }
        // Smoke-test fixture workspaces are hidden unless one is the current workspace. The
        // current workspace sorts first with key -2. Others follow by their position in
        // RecentWorkspaces, and unlisted ones get int.MaxValue, then sort by name. For example,
        // current "main", then "dev" at index 0, then unlisted "alpha" and "beta" alphabetically;
        // at most ten are kept.
        var recent = catalog.Workspaces
            .Where(w => !WorkspaceViews.IsSmokeFixture(w.Name, w.Repo) || w.Name == WorkspaceName)
            .OrderBy(w => w.Name == WorkspaceName ? -2 : preferences.RecentWorkspaces.IndexOf(WorkspaceKey(w.Name)) is var i && i < 0 ? int.MaxValue : i)
            .ThenBy(w => w.Name, StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToArray();
        foreach (var workspace in recent)
        {
            // The current workspace is shown checked but disabled, since switching to it would do
            // nothing.
            var item = new MenuItem
            {
                Header = new TextBlock { Text = workspace.Name },
                IsChecked = workspace.Name == WorkspaceName,
                IsEnabled = workspace.Name != WorkspaceName,
                ToolTip = workspace.Repo + "\n" + (KnownFolder(workspace) ?? workspace.Root)
            };
            // Without this, the disabled current entry would show no tooltip.
            ToolTipService.SetShowOnDisabled(item, true);
            // Only HTTP and IO failures are reported to the output log here; other exceptions leave
            // this async handler.
            item.Click += async (_, _) =>
            {
                try { await SwitchWorkspace(workspace.Name); }
                catch (HttpRequestException exception) { AddLog(LogLevel.Error, $"Switch workspace {workspace.Name}: {exception.Message}"); }
                catch (IOException exception) { AddLog(LogLevel.Error, $"Switch workspace {workspace.Name}: {exception.Message}"); }
            };
            recentWorkspaceMenu.Items.Add(item);
        }
        recentWorkspaceMenu.IsEnabled = recent.Length > 0;
    }
    private ComboBox WorkspaceRepositoryPicker(bool create)
    {
        var repositories = new ComboBox { ItemsSource = catalog?.Repositories, DisplayMemberPath = nameof(Repository.Name), SelectedItem = selectedRepository, IsEnabled = create, MinHeight = 32, Margin = new(0, 5, 0, 12), ToolTip = create ? "Choose the repository this workspace will sync and submit to." : "This workspace's repository binding is fixed. Create a separate workspace for a different repository." };
        // If the stored repository is null or not in the catalog's list, the first repository is
        // chosen, when there is one.
        if (repositories.SelectedItem is null && repositories.Items.Count > 0) repositories.SelectedIndex = 0;
        AutomationProperties.SetName(repositories, "Workspace repository");
        ToolTipService.SetShowOnDisabled(repositories, true);
        return repositories;
    }
    /// <summary>
    /// Joining server address, user name and workspace name with newlines keys folder and
    /// recent-workspace preferences to one server and user. This means the same workspace name on
    /// another server is stored separately. It dereferences api, so it needs a connected client.
    /// </summary>
    private string WorkspaceKey(string name) => string.Join("\n", api!.Address, api.Username, name);
    private string? KnownFolder(Workspace w)
    {
        // A folder saved in preferences wins. Otherwise the server-reported Root is used only when
        // the workspace's Host is this machine and Root is not empty; otherwise null.
        if (preferences.Folders.GetValueOrDefault(WorkspaceKey(w.Name)) is { } folder) return folder;
        return w.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) && w.Root != "" ? w.Root : null;
    }
    private async Task SwitchWorkspace(string name)
    {
        // Single throws when no workspace, or more than one, has this name, and likewise for the
        // repository lookup below.
        var w = catalog!.Workspaces.Single(a => a.Name == name);
        // Both the repository and the workspace are set before SelectWorkspace is awaited, so it
        // works on the new pair.
        selectedRepository = catalog.Repositories.Single(r => r.Name == w.Repo);
        selectedWorkspace = w;
        await SelectWorkspace();
        // When no local folder is available, the first tab is shown; otherwise the second.
        treeTabs.SelectedIndex = local is null ? 0 : 1;
    }
}
