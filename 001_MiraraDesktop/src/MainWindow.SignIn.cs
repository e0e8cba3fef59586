/*
 * Builds the sign-in form and the main workspace shell, then connects, signs out and switches
 * workspaces against the server client held in api. SignIn either resumes a saved session or logs
 * in with the password, then hands off to FinishConnection. FinishConnection loads the catalog,
 * stores the connection in preferences, picks a workspace and repository, and swaps the login view
 * for the shell. SignOut and SelectWorkspace both dispose the local workspace and reset the shared
 * per-workspace fields before anything new is loaded. Refresh runs through the local workspace's
 * RunOperation when one is open.
 */
using System.Diagnostics; using System.IO; using System.Net.Http; using System.Net.Http.Json; using System.Text; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Media; using System.Windows.Media.Effects; using Microsoft.Win32; using Mirara.Core;
namespace Mirara.Desktop;
public sealed partial class MainWindow : Window
{
    FrameworkElement BuildLogin()
    {
        var panel = new StackPanel { Width = 420, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // Puts each label above its control and gives the control a 34px minimum height. The label
        // is also set as the automation name, so assistive tools announce the field by that text.
        void Input(string label, Control input) { panel.Children.Add(new TextBlock { Text = label, Margin = new(0, 10, 0, 5) }); input.MinHeight = 34; AutomationProperties.SetName(input, label); panel.Children.Add(input); }
        panel.Children.Add(Brand.Lockup(42)); panel.Children.Add(Heading("Connect to your server", 23));
        panel.Children.Add(new TextBlock { Text = "Native workspace client · files, locks, sync, and changelists", Foreground = Theme.Muted, Margin = new(0, 0, 0, 28) });
        // Prefills the fields from preferences, which FinishConnection updates after each
        // successful connection.
        server.Text = preferences.Server; username.Text = preferences.Username;
        Input("Server address", server); Input("Username", username); Input("Password", password);
        // IsDefault lets Enter in any field trigger Connect.
        var connect = Action("Connect", SignIn); connect.IsDefault = true; connect.Margin = new(0, 22, 0, 15); panel.Children.Add(connect);
        panel.Children.Add(Action("Forgot password…", ForgotPassword, false, WorkspaceCommand.Always));
        panel.Children.Add(loginError);
        panel.Children.Add(new TextBlock { Text = "Sign in once to share access with Unreal. Windows Credential Manager protects your session ticket; your password is never saved. Leave Password blank to reuse a valid ticket. Sign out revokes this ticket for all clients using it.", TextWrapping = TextWrapping.Wrap, Foreground = Theme.Muted, Margin = new(0, 20, 0, 0) });
        return panel;
    }
    void BuildShell()
    {
        BuildMenus(); var log = BuildOutputLog();
        var statusArea = new DockPanel(); DockPanel.SetDock(progressPanel, Dock.Right); statusArea.Children.Add(progressPanel); statusArea.Children.Add(status); DockPanel.SetDock(statusArea, Dock.Bottom); shell.Children.Add(statusArea);
        var actionsPanel = new StackPanel { Margin = new(0, 0, 4, 0), Orientation = Orientation.Vertical };
        refreshButton = ToolbarAction("Refresh", "Refresh", Refresh);
        actionsPanel.Children.Add(refreshButton);
        actionsPanel.Children.Add(ToolbarAction("Sync selected", "Sync", () => Sync(false), WorkspaceCommand.Sync));
        actionsPanel.Children.Add(ToolbarAction("Sync all", "Sync all", () => Sync(true), WorkspaceCommand.SyncAll));
        actionsPanel.Children.Add(ToolbarAction("Check out", "Checkout", Checkout));
        actionsPanel.Children.Add(ToolbarAction("Submit…", "Submit", Submit));
        actionsPanel.Children.Add(ToolbarAction("Unlock", "Unlock", Unlock));
        actionsPanel.Children.Add(ToolbarAction("Revert", "Revert", Revert));
        actionsPanel.Children.Add(ToolbarAction("Add files", "Add", () => Stage(false), WorkspaceCommand.Add));
        deleteButton = ToolbarAction("Delete selection", "Delete", DeleteSelected);
        actionsPanel.Children.Add(deleteButton);
        actionsPanel.Children.Add(ToolbarAction("History / lock", "History", History));
        actionsPanel.Children.Add(ToolbarAction("Open folder", "Folder", OpenFolder));
        // Clears the Command assigned by ToolbarAction, so clicking only cancels
        // operationCancellation through the Click handler. Nothing happens if no cancellation
        // source exists. The button starts disabled.
        cancelButton = ToolbarAction("Cancel operation", "Cancel", () => Task.CompletedTask); cancelButton.Command = null; cancelButton.IsEnabled = false; cancelButton.Click += (_, _) => operationCancellation?.Cancel(); actionsPanel.Children.Add(cancelButton);
        administrationButton = Action("Administration", OpenAdministration, true);
        administrationButton.Width = 58; administrationButton.Height = 58; administrationButton.BorderThickness = new(0); administrationButton.Background = Brushes.Transparent;
        // The administration button starts collapsed; here it is only built and labelled for
        // automation.
        administrationButton.Content = new Viewbox { Child = SuperShield(), Width = 35, Height = 33 }; ShieldMotion(administrationButton, (FrameworkElement)administrationButton.Content); administrationButton.Visibility = Visibility.Collapsed;
        actionsPanel.Children.Add(administrationButton); AutomationProperties.SetName(administrationButton, "Administration");
        // Replaces whatever margins the helpers gave the rail buttons with a uniform 3px bottom
        // gap.
        foreach (var action in actionsPanel.Children.OfType<FrameworkElement>()) action.Margin = new(0, 0, 0, 3);
        // Three columns: the file area at 2 star with a 300px minimum, a fixed 6px column for the
        // splitter, and rightColumn.
        var editor = workspaceContent = new Grid();
        editor.ColumnDefinitions.Add(new() { Width = new(2, GridUnitType.Star), MinWidth = 300 });
        editor.ColumnDefinitions.Add(new() { Width = new(6, GridUnitType.Pixel) });
        editor.ColumnDefinitions.Add(rightColumn);
        editor.Children.Add(BuildFileArea()); Grid.SetColumn(paneSplitter, 1); editor.Children.Add(paneSplitter);
        var changes = new DockPanel { Margin = new(5) };
        ActionColumn(staged, ".", 140); Column(staged, "Pending file", nameof(PendingFileRow.Path), -1); Column(staged, "State", nameof(PendingFileRow.State), 140);
        var changeFilters = BuildChangeDirectoryFilters(); DockPanel.SetDock(changeFilters, Dock.Top); changes.Children.Add(changeFilters);
        var changeMetadataHeader = BuildChangeMetadataHeader(); DockPanel.SetDock(changeMetadataHeader, Dock.Top); changes.Children.Add(changeMetadataHeader);
        changes.Children.Add(BuildChangeDirectoryHost());
        // Each resize recomputes every changelist item's width as max(300, ChangeRowWidth() + 28).
        // An item's header is rebuilt only when its Tag string matches a pending changelist Id.
        // Nested file grids get max(300, ActualWidth - 50), so a 500px tree gives 450px grids and
        // a 320px tree gives 300px grids.
        changelistTree.SizeChanged += (_, _) =>
        {
            foreach (var item in changelistTree.Items.OfType<TreeViewItem>())
            {
                item.Width = Math.Max(300, ChangeRowWidth() + 28);
                if (item.Tag is string id && pending.Items.Cast<Changelist>().FirstOrDefault(c => c.Id == id) is { } changelist) item.Header = ChangeMetadataRow(changelist);
            }
            RenderChangeMetadataHeader();
            foreach (var files in changelistTree.Items.OfType<TreeViewItem>().SelectMany(i => i.Items.OfType<DataGrid>())) files.Width = Math.Max(300, changelistTree.ActualWidth - 50);
        };
        var following = BuildFollowingHistory();
        BuildRightPanels(changes, following);
        Grid.SetColumn(rightTabs, 2); editor.Children.Add(rightTabs);
        var bottom = new DockPanel();
        var rail = BuildActionRail(actionsPanel); DockPanel.SetDock(rail, Dock.Left);
        bottom.Children.Add(rail);
        bottom.Children.Add(BuildResizablePanels(editor, log));
        shell.Children.Add(bottom);
    }
    async Task SignIn()
    {
        // Disposes any previous client and creates a new one for the typed address. It takes the
        // current operation's token, or CancellationToken.None when no operation is running.
        api?.Dispose(); api = new(server.Text) { Cancellation = operationCancellation?.Token ?? CancellationToken.None }; AttachLog(api);
        // A blank password means resume the saved session for the trimmed username; if that fails,
        // an IOException carries the message shown to the user. Otherwise the code logs in, clears
        // the password box, and remembers the new session.
        if (password.Password.Length == 0)
        {
            if (!await api.ResumeSession(username.Text.Trim()))
                throw new IOException("No valid saved sign-in. Enter your password once to connect Desktop and Unreal.");
        }
        else { await api.Login(username.Text.Trim(), password.Password); password.Clear(); api.RememberSession(); }
        await FinishConnection();
    }
    async Task FinishConnection()
    {
        // The catalog must load before anything else here. Preferences store api.Address and
        // api.Username rather than the raw field text, and are saved at once.
        catalog = await api!.Catalog(); preferences.Server = api.Address; preferences.Username = api.Username; preferences.RecordConnection(api.Address, api.Username); preferences.Save();
        Title = "Mirara — " + api.Username + " @ " + api.Address;
        await LoadServerBranding();
        await RefreshServerWorkspaceDirectory();
        // A workspace named restoreWorkspace wins; otherwise PreferredWorkspace chooses. The
        // repository is the one matching the workspace's Repo, falling back to the first
        // repository, or null if there are none.
        selectedWorkspace = catalog.Workspaces.FirstOrDefault(w => w.Name == restoreWorkspace) ?? PreferredWorkspace();
        selectedRepository = catalog.Repositories.FirstOrDefault(r => r.Name == selectedWorkspace?.Repo) ?? catalog.Repositories.FirstOrDefault();
        // The shell is made visible before SelectWorkspace, so local is set or null by the time
        // the next lines read it.
        login.Visibility = Visibility.Collapsed; shell.Visibility = Visibility.Visible; connecting.Visibility = Visibility.Collapsed; await SelectWorkspace();
        treeTabs.SelectedIndex = local == null ? 0 : 1;
        status.Text = local == null ? "Choose or create a workspace using the menu above the tree." : "Ready · " + local.Root;
        // The unlicensed message replaces the Ready or setup status written just above.
        if (!catalog.User.Licensed) status.Text = catalog.User.LicenseStatus + ". Ask an administrator to assign a license in Administration → Users.";
        CheckUpdatesInBackground();
    }
    /// <summary>
    /// Tries three tiers in order: the workspace whose key equals preferences.LastWorkspace, then a
    /// non-smoke-fixture workspace with a known local folder, then any non-smoke-fixture workspace.
    /// Returns null if none match or catalog is null.
    /// </summary>
    Workspace? PreferredWorkspace() => catalog?.Workspaces.FirstOrDefault(w => WorkspaceKey(w.Name) == preferences.LastWorkspace)
        ?? catalog?.Workspaces.FirstOrDefault(w => KnownFolder(w) != null && !WorkspaceViews.IsSmokeFixture(w.Name, w.Repo))
        ?? catalog?.Workspaces.FirstOrDefault(w => !WorkspaceViews.IsSmokeFixture(w.Name, w.Repo));
    /// <summary>
    /// Only HttpRequestException, ApiException and OperationCanceledException from Logout are
    /// turned into a warning. Other exceptions propagate, but the finally block still clears all
    /// local state and restores the login view.
    /// </summary>
    async Task SignOut()
    {
        try { await api!.Logout(); }
        catch (Exception ex) when (ex is HttpRequestException or ApiException or OperationCanceledException)
        { AddLog(LogLevel.Warning, "Could not revoke the server session. Local credentials were cleared; remaining sessions can be revoked in Administration."); }
        finally
        {
            ApplyServerBranding(new(0, null)); ClearFollowingHistory(); StopWatching(); local?.Dispose(); local = null; api?.Dispose(); api = null; catalog = null;
            serverWorkspaceDirectory = null; directoryGeneration++; directorySelectedChange = null; changeDirectoryTree.Items.Clear(); selectedWorkspace = null; selectedRepository = null; rows = []; ClearTreeSelections();
            staged.ItemsSource = null; RefreshWorkspacePicker(); shell.Visibility = Visibility.Collapsed; login.Visibility = Visibility.Visible;
        }
    }
    /// <summary>
    /// Every workspace-scoped field, tree and grid is reset before a new workspace loads, so
    /// nothing from the previous one survives. With an empty WorkspaceName the method refreshes and
    /// returns without touching preferences.
    /// </summary>
    async Task SelectWorkspace()
    {
        ClearFollowingHistory(); StopWatching(); local?.Dispose(); local = null; workspaceSettings = null; localProblem = ""; folderPrefix = ""; treeFile = ""; treeAnchor = null; folderTree.Items.Clear(); serverTree.Items.Clear(); remote = []; localDirectories = []; rows = [];
        ClearTreeSelections();
        pending.ItemsSource = null; staged.ItemsSource = null; workspaceShelves = []; changelistTree.Items.Clear();
        details.Text = "Select a file to inspect its revision history and lock.";
        if (WorkspaceName == "") { await Refresh(); return; }
        var entry = selectedWorkspace!;
        // A local workspace opens only when a known folder exists and matches this server, user,
        // workspace and repository. Otherwise localProblem explains why. An IOException while
        // opening is recorded the same way, and local stays null.
        var root = KnownFolder(entry);
        if (root != null && WorkspaceFolders.Matches(root, api!.Address, api.Username, WorkspaceName, Repo))
        {
            try { local = new(root, api.Address, api!.Username, WorkspaceName, Repo); preferences.Folders[FolderKey] = local.Root; }
            catch (IOException ex) { localProblem = ex.Message + " Retry selecting this workspace when the current operation finishes."; }
        }
        else localProblem = root == null ? "Not set up on this PC — use Set up / locate folder" : "Folder unavailable or moved: " + root;
        // Moves the key to the front of the recent list. Removing it first prevents duplicates;
        // entries beyond 20 are trimmed, so a 23-entry list drops its last 3.
        preferences.LastWorkspace = FolderKey; preferences.RecentWorkspaces.Remove(FolderKey); preferences.RecentWorkspaces.Insert(0, FolderKey);
        if (preferences.RecentWorkspaces.Count > 20) preferences.RecentWorkspaces.RemoveRange(20, preferences.RecentWorkspaces.Count - 20);
        preferences.Save();
        await Refresh();
    }
    /// <summary>
    /// With no local workspace, RefreshCore runs directly. Otherwise it runs inside
    /// local.RunOperation using the api client's cancellation token.
    /// </summary>
    Task Refresh() => local == null ? RefreshCore() : local.RunOperation(RefreshCore, api!.Cancellation);
}
