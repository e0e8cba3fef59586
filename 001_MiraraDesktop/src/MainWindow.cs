using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
async Task OpenAdministration()
{
    if (api is null || catalog?.User.Admin is not true)
        throw new InvalidOperationException("Administration requires an administrator account.");
    // The loading indicator stays up until this method returns or throws.
    using var loading = BeginAdministrationLoading();

    var snapshot = await api.Get<Administration>("v1/admin");

    var root = new DockPanel { Margin = new(18) };
    var licenseSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) };
    var message = new TextBlock
    {
        Text = "",
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 10, 0, 0),
        Style = new(typeof(TextBlock))
        {
            Triggers =
            {
                new Trigger
                {
                    // This collapses the message line while its text is empty. Direct Visibility
                    // assignments later take precedence over this style trigger.
                    Property = TextBlock.TextProperty, Value = "",
                    Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed) },
                },
            },
        },
    };
    // This must be added before the tabs. DockPanel gives the remaining space to its last child,
    // and that has to be the TabControl, not the message line.
    DockPanel.SetDock(message, Dock.Bottom);
    root.Children.Add(message);
    var streamButton = new Button
    {
        Content = "Configure streams…",
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new(0, 0, 0, 10),
        ToolTip = "Create child streams and configure type, description and write lock.",
    };
    streamButton.Click += async (_, _) => await StreamsPage();
    TabControl tabs = new();
    root.Children.Add(tabs);
    var window = DialogWindow($"Mirara Administration - {api.Address}", root, 1180, 780);
    AdministrationFrame(window, api.Username, api.Address);

    var presented = false;
    // This runs when the method exits. Any exception before presentation skips the guard below, so
    // feedback is unlocked, the window is shown or hidden, and the failure text appears.
    using var cleanup = new FeedbackScope(() =>
    {
        if (presented) return;
        LockForFeedback(false);
        // This clears the presenter only when it belongs to this window, so another open
        // administration window keeps its presenter.
        if (administrationPresenter is not null && ReferenceEquals(administrationWindow, window))
            administrationPresenter = null;
        // If the window cannot be shown through ConnectionPanel, it is only hidden, so the failure
        // text stays attached to it.
        try { ConnectionPanel.Show(this, window, null); } catch (InvalidOperationException) { window.Hide(); }
        message.Text = "Could not open administration.";
        message.Visibility = Visibility.Visible;
    });
    var working = false;
    var filters = new List<Action>();
    List<(Button button, Func<bool> enabled, string reason, string name)> checks = new();
    var users = Table();
    Column(users, "Username", nameof(Account.Username), 150);
    Column(users, "Full name", nameof(Account.FullName), 200);
    Column(users, "Email", nameof(Account.Email));
    Column(users, "Server role", nameof(Account.ServerRole), 90);
    Column(users, "Disabled", nameof(Account.Disabled), 85);
    Column(users, "License", nameof(Account.LicenseStatus), 230);
    var groups = Table();
    Column(groups, "Group", nameof(Group.Name), 180);
    Column(groups, "Description", nameof(Group.Description));
    Column(groups, "Members", nameof(Group.Membership), 90);
    Column(groups, "Repositories", nameof(Group.RepositoryCount), 110);
    var repos = Table();
    Column(repos, "Repository / depot", nameof(AdminRepository.Name));
    Column(repos, "Live files", nameof(AdminRepository.Files), 100);
    Column(repos, "Workspaces", nameof(AdminRepository.Workspaces), 110);
    Column(repos, "Pending changes", nameof(AdminRepository.PendingChanges), 130);
    var grants = Table();
    Column(grants, "Repository", nameof(Grant.Repo));
    Column(grants, "User", nameof(Grant.User), 180);
    Column(grants, "Direct role", nameof(Grant.Role), 140);
    var sessions = Table();
    Column(sessions, "User", nameof(SessionSummary.User));
    Column(sessions, "Active sessions", nameof(SessionSummary.Count), 140);
    Column(sessions, "Latest expiry", nameof(SessionSummary.Expiry), 230);
    var allWorkspaces = Table();
    Column(allWorkspaces, "Workspace", nameof(Workspace.Name), 180);
    Column(allWorkspaces, "Repository", nameof(Workspace.Repo), 180);
    Column(allWorkspaces, "Owner", nameof(Workspace.Owner), 100);
    Column(allWorkspaces, "Computer", nameof(Workspace.Host), 120);
    Column(allWorkspaces, "Local folder", nameof(Workspace.Root), 300);
    Column(allWorkspaces, "Pending changes", nameof(Workspace.Pending), 130);
    var locks = Table();
    Column(locks, "Repository", nameof(AdminCheckout.Repo), 170);
    Column(locks, "Path", nameof(AdminCheckout.Path));
    // Index 1 is the Path column, so this depends on the column order above.
    locks.Columns[1].MinWidth = 230;
    Column(locks, "Owner", nameof(AdminCheckout.User), 130);
    Column(locks, "Checked out", nameof(AdminCheckout.CreatedAt), 220);
    var audit = Table();
    Column(audit, "Time", nameof(AdminAudit.CreatedAt), 210);
    Column(audit, "Actor", nameof(AdminAudit.Actor), 110);
    Column(audit, "Action", nameof(AdminAudit.Action), 160);
    Column(audit, "Target", nameof(AdminAudit.Target), 240);
    Column(audit, "Details", nameof(AdminAudit.Detail));
    // Index 4 is the Details column.
    audit.Columns[4].MinWidth = 240;
    var effective = Table();
    Column(effective, "Repository", nameof(Grant.Repo), 200);
    Column(effective, "Effective role", nameof(Grant.Role), 130);
    Column(effective, "Access comes from", nameof(Grant.Sources));
    ComboBox repoChoice = new() { Width = 210, DisplayMemberPath = nameof(AdminRepository.Name) };
    ComboBox userChoice = new() { Width = 180, DisplayMemberPath = nameof(Account.Username) };
    var role = new ComboBox { Width = 140, ItemsSource = new[] { "reader", "writer", "maintainer", "none" }, SelectedIndex = 0 };
    ComboBox inspectUser = new() { Width = 220, DisplayMemberPath = nameof(Account.Username) };

    // Closing is refused while a change is in flight, so a pending request finishes with its
    // window still open.
    window.Closing += (_, e) =>
    {
        if (!working) return;
        e.Cancel = true;
        message.Text = "Please wait for the current account or group change to finish.";
        message.Visibility = Visibility.Visible;
    };
    var usersPanel = Section("Users", users, "Manage account profiles, administrator access and enabled state. Disabling or changing administrator status revokes existing sessions.");
    ((StackPanel)((DockPanel)usersPanel.Parent!).Parent!).Children.Insert(0, licenseSummary);
    usersPanel.Children.Add(Action("Create user...", "Create an account, then grant access through groups or direct permissions.", async () =>
    {
        var account = Array.Find(snapshot.Accounts, item => item.Username == userChoice.SelectedValue as string);
        var created = await UserDialog(account, snapshot.Repositories);
        if (created is not null)
        {
            users.SelectedItem = created;
            await Refresh();
            // The window may have closed during Refresh, so focus and scrolling happen only while
            // it is visible.
            if (window.IsVisible)
            {
                users.Focus();
                users.ScrollIntoView(created);
            }
        }
    }));
    void InspectAccount(Account? selected)
    {
        if (selected is null) return;
        inspectUser.SelectedItem = selected;
        inspectUser.Text = selected.Username;
        if (!IsVisible) return;
        inspectUser.Focus();
    }
    void ActivateAccount(Account selected) { InspectAccount(selected); DispatchAdministrationWork(() => ManageAccount(selected)); }
    // Row activation is gated on !working, so no account dialog opens during an in-flight change.
    AccountListInteraction.Attach(users, ActivateAccount, () => !working, InspectAccount, EditableCell);
    usersPanel.Children.Add(Action("Revoke sessions...", "Sign this user out on every computer. Their files and pending changes remain saved.", async () =>
    {
        // This is set before the selection check, so the finally block clears it on the early
        // return too.
        working = true;
        var revokedSelf = false;
        try
        {
            if (userChoice.SelectedItem is not Account { Username: { } name } account) return;
            var yours = name == api.Username;
            var others = yours ? null : $"\n\nOpen sessions for {name} on this server: {account.Sessions}.";
            // Your own account is confirmed with Yes/No and any other account with OK/Cancel. The
            // result is compared with the button set actually shown.
            if (Notice.Show(this, $"Revoke all sessions for {name}?\n\nThis user will be signed out on every computer.{others}{(yours ? "\n\nThe changes stay in each user's saved workspace." : "")}", "Administration", yours ? MessageBoxButton.YesNo : MessageBoxButton.OKCancel, MessageBoxImage.Warning) != (yours ? MessageBoxResult.Yes : MessageBoxResult.OK)) return;
            await api.Post0($"v1/admin/users/{name}/revoke-sessions");
            message.Text = $"Sessions revoked for {name}.";
            message.Visibility = Visibility.Visible;
            // Revoking your own sessions ends this connection's sign-in. Refresh and pruning are
            // skipped, and revokedSelf stops the finally block from reporting background activity.
            if (yours)
            {
                revokedSelf = true;
                SynchronizeAdministrationConnections(api, null);
                return;
            }
            await Refresh();
            PruneAdministrationSessions(this);
        }
        catch (HttpException failure)
        {
            await AdministrationPanel.ShowClientError(this, $"{failure.Message}\n\n{failure.Detail}");
        }
        catch (InvalidOperationException failure)
        {
            await AdministrationPanel.ShowClientError(this, failure.Message);
        }
        finally { working = false; if (!revokedSelf) ShowBackgroundActivity(); }
    }, () => userChoice.SelectedItem is Account, "Select another user with active sessions. Use Connection > Sign out for this window."));
    usersPanel.Children.Add(Action("Refresh", "Reload users, refresh the signed entitlement and show the current website seat pool.", Refresh, block: "Select one row first."));
    var groupPanel = Section("Groups", groups, "Assign users to groups, then grant each group repository access. Direct and group grants combine; the strongest role wins.");
    groupPanel.Children.Add(Action("New group...", "Create a group with members and repository roles.", async () => { if (await CreateGroup() is { } created) { Reselect(groups, () => groups.SelectedItem = created); await Refresh(); } }));
    groupPanel.Children.Add(Action("Edit group...", "Update group members and repository roles.", EditGroup, () => groups.SelectedItem is Group, "Select one row first."));
    groupPanel.Children.Add(Action("Delete group...", "Remove this group and its inherited grants. User accounts and files stay intact.", DeleteGroup, () => groups.SelectedItem is Group group && !group.BuiltIn, "Select one row first."));
    TextBox newRepo = new()
    {
        Width = 240,
        ToolTip = "New repository name. Single spaces are allowed.",
    };
    var repoPanel = Section("Depots", repos, "Repositories hold independent file histories. Select a depot to configure its server-enforced typemap and submit rules.");
    repoPanel.Children.Add(streamButton);
    repoPanel.Children.Add(newRepo);
    repoPanel.Children.Add(Action("Create depot", "Create an empty repository.", async () =>
    {
        if (!Branding.ValidRepository(newRepo.Text)) throw new InvalidOperationException("Enter a valid repository name first.");
        await api.Post0("v1/admin/repositories", new AdminRepositoryRequest(newRepo.Text));
        await Refresh();
        repos.ItemsSource = snapshot.Repositories;
        newRepo.Clear();
    }, () => Branding.ValidRepository(newRepo.Text), "Enter a new repository name."));
    newRepo.TextChanged += (_, _) => filters[1]();
    repoPanel.Children.Add(Action("Typemaps and rules...", "Configure text/binary rules, exclusive checkout requirements and required submit descriptions.", EditRepositorySettings, () => repos.SelectedItem is AdminRepository));
    FrameworkElement? permissionsPanel = await BuildPermissionsPanel(api, snapshot);
    tabs.Items.Add(new TabItem { Header = "Permissions", Content = permissionsPanel });
    tabs.Items.Add(new TabItem { Header = "Specifications", Content = await BuildSpecifications(api) });
    // This runs after the handler above, including when that handler has set Cancel.
    window.Closing += (_, _) =>
    {
        if (specifications?.Changed == true)
            SettingsPanel.Dirty(specifications.View);
    };
    var workspacePanel = Section("Workspaces", allWorkspaces, "All active workspaces, their owners and local locations. Use the main Workspace menu to configure your own workspace. Local folders live on the listed computer.");
    // The enable check guarantees SelectedItem is a Workspace before these casts run.
    workspacePanel.Children.Add(Action("Copy details", "Copy the selected workspace's owner, repository and location.", () => { Clipboard.SetText($"Owner: {((Workspace)allWorkspaces.SelectedItem).Owner}\nClient: {((Workspace)allWorkspaces.SelectedItem).Client}\nRepository: {((Workspace)allWorkspaces.SelectedItem).Repo}\nFolder: {((Workspace)allWorkspaces.SelectedItem).Root}"); message.Text = "Copied workspace details."; message.Visibility = Visibility.Visible; return Task.CompletedTask; }, () => allWorkspaces.SelectedItem is Workspace, "Select one row first."));
    var checkoutPanel = Section("Checkouts", locks, "Exclusive checkouts across all repositories. Administrative release is for abandoned locks; it never discards the owner's local files or pending changes.");
    checkoutPanel.Children.Add(Action("Release checkout...", "Release the selected lock if its owner and timestamp still match. This action is audited.", async () =>
    {
        working = true;
        try
        {
            // The pattern is evaluated first, so found is assigned whenever the confirmation is
            // shown. Rows with a null Owner are never sent.
            if (locks.SelectedItem is not AdminCheckout { Owner: not null } found || Notice.Show(this, $"Release the exclusive checkout from {found.User}?\n\nTheir workspace will return to the content they edited.", "Administration", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            await api.Post0($"v1/admin/repositories/{found.Repo}/locks/release", found.Owner);
            // Only the checkout and workspace tables are reloaded here, not the full snapshot.
            locks.ItemsSource = await api.Get<AdminCheckout[]>("v1/admin/locks");
            allWorkspaces.ItemsSource = await api.Get<Workspace[]>("v1/admin/workspaces");
            message.Text = $"Released checkout from {found.Path}.";
            message.Visibility = Visibility.Visible;
        }
        catch (HttpException failure)
        {
            await AdministrationPanel.ShowClientError(this, $"{failure.Message}\n\n{failure.Detail}");
        }
        catch (InvalidOperationException failure)
        {
            await AdministrationPanel.ShowClientError(this, failure.Message);
        }
        finally { working = false; ShowBackgroundActivity(); }
    }, () => locks.SelectedItem is AdminCheckout, "Select one row first."));
    var sessionPanel = Section("Sessions", sessions, "Active sign-ins per account and latest expiry. No passwords or session tokens are exposed here.");
    sessionPanel.Children.Add(Action("Revoke all for user...", "Invalidate every current session for the selected user.", async () =>
    {
        working = true;
        var revokedSelf = false;
        try
        {
            if (sessions.SelectedItem is not SessionSummary { User: { } sessionUser })
                return;
            var yours = sessionUser == api.Username;
            var others = yours ? null : "\n\nOpen sessions for this user on this server are listed in this panel.";
            if (Notice.Show(this, $"Revoke all sessions for {sessionUser}?\n\nThis user will be signed out on every computer.{others}{(yours ? "\n\nThe changes stay in each user's saved workspace." : "")}", "Administration", yours ? MessageBoxButton.YesNo : MessageBoxButton.OKCancel, MessageBoxImage.Warning) != (yours ? MessageBoxResult.Yes : MessageBoxResult.OK)) return;
            await api.Post0($"v1/admin/users/{sessionUser}/revoke-sessions");
            message.Text = $"Sessions revoked for {sessionUser}.";
            message.Visibility = Visibility.Visible;
            if (yours)
            {
                revokedSelf = true;
                SynchronizeAdministrationConnections(api, null);
                return;
            }
            await Refresh();
            PruneAdministrationSessions(this);
        }
        catch (HttpException failure)
        {
            await AdministrationPanel.ShowClientError(this, $"{failure.Message}\n\n{failure.Detail}");
        }
        catch (InvalidOperationException failure)
        {
            await AdministrationPanel.ShowClientError(this, failure.Message);
        }
        finally { working = false; if (!revokedSelf) ShowBackgroundActivity(); }
    }, () => sessions.SelectedItem is SessionSummary { User: { } user } && user != api.Username, "Select another user's sessions. Use Connection > Sign out for this window."));
    var activityPanel = Section("Activity", audit, "Latest 250 administration events. Account changes, groups, role grants, depot creation, typemaps, session revocation and forced checkout releases are retained on the server.");
    activityPanel.Children.Add(Action("Refresh", "Load the latest administration activity.", () => Task.CompletedTask, block: "Select one row first."));
    var help = new TextBlock
    {
        Margin = new(20),
        TextWrapping = TextWrapping.Wrap,
        Text = $"""
Repository roles

Reader: browse history and sync owned workspaces.
Writer: reader rights plus checkout and submit.
Maintainer: writer rights, direct repository roles, file branching and child stream creation.
Super: server administration and all repository permissions. A source-control license is still required.

Groups grant repository roles. The strongest direct or inherited grant wins; ordered folder rules can narrow that access, including no access. The Permissions tab previews the result. Workspace and changelist ownership still apply to administrators.

Account controls
Disabled accounts cannot log in; existing sessions are revoked. Administrator changes also revoke sessions. The current administrator cannot disable or demote themselves. At least one enabled administrator is required.

Server
{api.Address}
Transport port: {new Uri(api.Address).Port}
Metadata: {snapshot.Storage}
Session policy: configurable above; saved sign-ins and no expiry by default
Maximum resumable file transfer: 64 GiB

Still planned: nested groups, triggers, configurable history retention and identity-provider sign-in.
""",
    };
    var serverPanel = new StackPanel();
    serverPanel.Children.Add(StorageStatus(api));
    serverPanel.Children.Add(await BuildSessionPolicyPanel(api));
    serverPanel.Children.Add(await BuildBrandingPanel(api));
    serverPanel.Children.Add(help);
    tabs.Items.Add(new TabItem
    {
        Header = "Server",
        Content = new ScrollViewer { Content = serverPanel },
    });
    tabs.Items.Add(new TabItem
    {
        Header = "Licensing",
        Content = await BuildLicensingPanel(api, async () =>
        {
            await Refresh();
            await RefreshAdministrationWindows();
        }),
    });
    // The snapshot is loaded after every tab exists, so Refresh can fill them all.
    await Refresh();
    RefreshStreamButton();
    var source = api;
    // Feedback is unlocked when the window closes after a successful presentation.
    window.Closed += (_, _) => LockForFeedback(false);
    ConnectionPanel.Show(this, window, administrationPresenter);
    // This is set only after Show returns. If Show throws, the cleanup scope still treats the
    // window as unpresented.
    presented = true;
}

    /// <summary>
    /// A revert needs an idle window, an administrator, a pending changelist and at least one file
    /// in it.
    /// </summary>
    bool CanAdminRevertDirectory(Changelist? change) => !busy && api is not null
        && (catalog?.User.Admin ?? false) && change?.Status == "pending" && change.Files.Count > 0;

    async Task AdminRevertDirectory(Changelist change, string? path = null)
    {
        if (api is null || catalog?.User.Admin is not true) throw new InvalidOperationException("Only Super can revert another workspace's pending state.");
        // A null path reverts every file in the changelist. Otherwise only an exact path match is
        // reverted.
        var files = change.Files.Values.Where(file => path is null || file.Path == path).ToArray();
        // If no file matches, nothing is fetched, confirmed or logged.
        if (files.Length == 0) return;
        // Only locks on the files being reverted are passed on. ToDictionary throws if two locks
        // share a path.
        var locks = (await api.WorkspaceLocks(change.Workspace)).Where(l => files.Any(f => f.Path == l.Path)).ToDictionary(l => l.Path);
        if (Notice.Show(this, $"Revert {files.Length} server-side pending file(s) in {change.DisplayName}?\n\nOwner: {change.User}\nWorkspace: {change.Workspace}\n\nUploaded content will be preserved in a recovery shelf. Files on that user's PC, including unsaved edits, are untouched. Their checkout locks will be released.", "Administrator revert", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The command is logged before the server call, so it is recorded even if the revert
        // fails.
        LogPaths($"revert --server-state --workspace {LogName(change.Workspace)} --change {LogName(change.DisplayName)}", files.Select(f => f.Path));
        await AdministratorPendingActions.RevertServerPending(api, change.Id, files, locks.Values);
        await LoadChangeDirectory();
        status.Text = $"{files.Length} server-side pending files reverted; remote PC files kept."; AddLog(LogLevel.Message, status.Text);
    }

    void ApplyAppearance()
    {
        var dark = false;
        if (preferences.Theme == "System")
            try
            {
                // A value of 0 means apps use the dark theme. A missing value defaults to 1, and a
                // non-integer value counts as light.
                dark = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1) is int light && light == 0;
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
        if (shell.Visibility == Visibility.Visible) connecting.Visibility = Visibility.Collapsed;
        Theme.Set(Theme.UseDark(preferences.Theme, dark));
        Background = Theme.Background; layout.Background = Theme.Background;
        Foreground = Theme.Text;
        // For example, at Large a 800-wide region lays out as 1040. Any unknown size name scales
        // by 1.
        var scale = preferences.InterfaceSize switch { "Medium" => 1.15, "Large" => 1.3, _ => 1 };
        // LayoutTransform is used instead of RenderTransform, so the scaled size takes part in
        // measuring and arranging.
        layout.LayoutTransform = new ScaleTransform(scale, scale);
        RenderChangeMetadataHeader();
        RenderChangelistTree();
        RenderDirectoryMetadata();
        InstallAppearance(Resources);
        // Application resources are also updated so other windows pick up the theme, not only this
        // one.
        if (Application.Current is not null) InstallAppearance(Application.Current.Resources);
        WindowAppearance.Refresh();
    }

    internal static void InstallAppearance(ResourceDictionary resources)
    {
        resources["RmtTabSelected"] = Theme.TabSelected;
        resources["RmtTabAccent"] = Theme.IconBlue;
        resources["RmtHover"] = Theme.Hover;
        resources["RmtSurface"] = Theme.Surface;
        resources["RmtBackground"] = Theme.Background;
        resources["RmtText"] = Theme.Text;
        resources["RmtBorder"] = Theme.Border;
        resources["RmtSelection"] = Theme.Selection;
        resources["RmtInactiveSelection"] = Theme.InactiveSelection;
        // Stock system brush keys are overridden so unstyled controls follow the theme colours.
        foreach (ResourceKey key in new[] { SystemColors.WindowBrushKey, SystemColors.ControlLightLightBrushKey })
            resources[key] = Theme.Surface;
        foreach (ResourceKey key in new[] { SystemColors.ControlBrushKey, SystemColors.MenuBrushKey })
            resources[key] = Theme.Background;
        foreach (ResourceKey key in new[] { SystemColors.WindowTextBrushKey, SystemColors.ControlTextBrushKey, SystemColors.MenuTextBrushKey })
            resources[key] = Theme.Text;
        resources[SystemColors.GrayTextBrushKey] = Theme.Muted;
        // Scrollbars are 8 device-independent pixels thick.
        resources[SystemParameters.VerticalScrollBarWidthKey] = 8d;
        resources[SystemParameters.HorizontalScrollBarHeightKey] = 8d;
        resources[SystemColors.HighlightBrushKey] = Theme.Selection;
        // Highlighted text is white in both light and dark themes.
        resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
        resources[SystemColors.InactiveSelectionHighlightBrushKey] = Theme.Selection;
        resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
        // The Button style gets its extra setter here, before the dictionary is copied into
        // resources and the style is applied. WPF seals a style once it is in use, and a sealed
        // style rejects new setters.
        var styles = new ResourceDictionary { Source = new Uri("/Mirara;component/ThemeStyles.xaml", UriKind.Relative) };
        ((Style)styles[typeof(Button)]).Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(ContentControl.Content)) { RelativeSource = RelativeSource.Self, Converter = new ButtonHelp() }));
        // Each style key overwrites any existing entry of the same key.
        foreach (var key in styles.Keys) resources[key] = styles[key]!;
    }
}
