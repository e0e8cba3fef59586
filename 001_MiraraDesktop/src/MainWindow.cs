/*
 * Builds and opens the administration window for an administrator account, and also handles an
 * administrator revert of another workspace's server-side pending files and the application's
 * theme and scale. OpenAdministration fetches one v1/admin snapshot, builds a table for each kind
 * of record, and hands them with the selection boxes to an AdministrationDialog. That dialog lays
 * out sections and runs guarded commands. A local Refresh fetches the snapshot again and pushes it
 * into both the captured variable and the dialog, so every button lambda sees the newest data.
 * ApplyAppearance picks dark or light and a scale, then calls InstallAppearance to copy theme
 * brushes and styles into resource dictionaries.
 */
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
/// <summary>
/// Assigned only after the window has been presented, so until then it still points at the previous
/// administration window, if any.
/// </summary>
Window? administrationWindow;
/// <summary>
/// Titles the administration window with its account and server, and counts it among the dialogs
/// that hide the main window's progress bar.
/// </summary>
void AdministrationFrame(Window window, string user, string address) { window.Title = $"Mirara Administration - {user} @ {address}"; TrackDialogFeedback(window); }
/// <summary>
/// Releases the main window's progress display once the administration window is gone: the delay
/// before it shows starts again.
/// </summary>
void LockForFeedback(bool locked) { if (!locked) { feedbackStarted = Environment.TickCount64; RefreshOperationFeedback(); } }
/// <summary>
/// A repository name: letters, digits, '.', '-', '_' and single spaces, without leading or trailing spaces.
/// </summary>
static bool ValidRepositoryName(string name) => name.Length is > 0 and <= 128 && name == name.Trim() && !name.Contains("  ") && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or ' ');
/// <summary>
/// Throws InvalidOperationException before building any UI when there is no connection or the
/// catalog user is not an administrator. The loading scope spans the whole method, including every
/// await below.
/// </summary>
async Task OpenAdministration()
{
    if (api is null || catalog?.User.Admin is not true)
        throw new InvalidOperationException("Administration requires an administrator account.");
    using var loading = BeginAdministrationLoading();

    // This local is reassigned by Refresh, and lambdas capture the variable rather than its value,
    // so later reads such as the known-user set or the session count see the latest snapshot.
    var snapshot = await api.Get<Administration>("v1/admin");

    var root = new DockPanel { Margin = new(18) };
    var licenseSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) };
    // The style trigger collapses the message while its text is empty. Code that shows a message
    // also sets Visibility to Visible explicitly.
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
                    Property = TextBlock.TextProperty, Value = "",
                    Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed) },
                },
            },
        },
    };
    // The message is docked and added before the tab control, so the tab control, as the last
    // DockPanel child, fills the remaining space.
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
    // The title set here is replaced at once by AdministrationFrame, which adds the account name
    // and registers the window for progress feedback.
    var window = DialogWindow($"Mirara Administration - {api.Address}", root, 1180, 780);
    AdministrationFrame(window, api.Username, api.Address);

    // Set to true only as the method's last statement, after the window is shown. Any exception or
    // early exit before that point runs the failure branch in the cleanup callback below.
    var presented = false;
    // On a failed open, the callback restarts the progress delay and may clear the presenter. It
    // then tries to show the window without a presenter, hides it if that throws
    // InvalidOperationException, and writes a failure message.
    using var cleanup = new FeedbackScope(() =>
    {
        if (presented) return;
        LockForFeedback(false);
        if (administrationPresenter is not null && ReferenceEquals(administrationWindow, window))
            administrationPresenter = null;
        try { ConnectionPanel.Show(this, window, null); } catch (InvalidOperationException) { window.Hide(); }
        message.Text = "Could not open administration.";
        message.Visibility = Visibility.Visible;
    });
    // True while a session revocation runs. The Closing handler and the account-list activation
    // predicate both read it to block interaction during that time.
    var working = false;
    var filters = new List<Action>();
    // Each entry pairs a button with its enablement predicate, the reason shown when disabled, and
    // a name. The list is shared with the dialog.
    List<(Button button, Func<bool> enabled, string reason, string name)> checks = new();
    // Columns bind by property name through nameof, so renaming a model property keeps the binding
    // in step. Calls without a width leave the column at its default sizing.
    var users = Table();
    Column(users, "Username", nameof(Account.Username), 150);
    Column(users, "Full name", nameof(Account.FullName), 200);
    Column(users, "Email", nameof(Account.Email));
    Column(users, "Server role", nameof(Account.ServerRole), 90);
    Column(users, "Disabled", nameof(Account.Disabled), 85);
    Column(users, "License", nameof(Account.LicenseStatus), 230);
    var groups = Table();
    Column(groups, "Group", nameof(AdminGroup.Name), 180);
    Column(groups, "Description", nameof(AdminGroup.Description));
    Column(groups, "Members", nameof(AdminGroup.Membership), 90);
    Column(groups, "Repositories", nameof(AdminGroup.RepositoryCount), 110);
    var repos = Table();
    Column(repos, "Repository / depot", nameof(AdminRepository.Name));
    Column(repos, "Live files", nameof(AdminRepository.Files), 100);
    Column(repos, "Workspaces", nameof(AdminRepository.Workspaces), 110);
    Column(repos, "Pending changes", nameof(AdminRepository.PendingChanges), 130);
    var grants = Table();
    Column(grants, "Repository", nameof(RoleGrant.Repo));
    Column(grants, "User", nameof(RoleGrant.User), 180);
    Column(grants, "Direct role", nameof(RoleGrant.Role), 140);
    var sessions = Table();
    Column(sessions, "User", nameof(AdminSession.User));
    Column(sessions, "Active sessions", nameof(AdminSession.Count), 140);
    Column(sessions, "Latest expiry", nameof(AdminSession.Expiry), 230);
    var allWorkspaces = Table();
    Column(allWorkspaces, "Workspace", nameof(Workspace.Name), 180);
    Column(allWorkspaces, "Repository", nameof(Workspace.Repo), 180);
    Column(allWorkspaces, "Owner", nameof(Workspace.Owner), 100);
    Column(allWorkspaces, "Computer", nameof(Workspace.Host), 120);
    Column(allWorkspaces, "Local folder", nameof(Workspace.Root), 300);
    Column(allWorkspaces, "Pending changes", nameof(Workspace.Pending), 130);
    var locks = Table();
    Column(locks, "Repository", nameof(FileLock.Repo), 170);
    Column(locks, "Path", nameof(FileLock.Path));
    // The index follows the order of the Column calls: Path is the second column. Adding a column
    // before it would move this MinWidth onto another column.
    locks.Columns[1].MinWidth = 230;
    Column(locks, "Owner", nameof(FileLock.User), 130);
    Column(locks, "Checked out", nameof(FileLock.CreatedAt), 220);
    var audit = Table();
    Column(audit, "Time", nameof(AuditEvent.CreatedAt), 210);
    Column(audit, "Actor", nameof(AuditEvent.Actor), 110);
    Column(audit, "Action", nameof(AuditEvent.Action), 160);
    Column(audit, "Target", nameof(AuditEvent.Target), 240);
    Column(audit, "Details", nameof(AuditEvent.Detail));
    // Index 4 is Details, the fifth column added above.
    audit.Columns[4].MinWidth = 240;
    var effective = Table();
    Column(effective, "Repository", nameof(EffectivePermission.Repo), 200);
    Column(effective, "Effective role", nameof(EffectivePermission.Role), 130);
    Column(effective, "Access comes from", nameof(EffectivePermission.Sources));
    ComboBox repoChoice = new() { Width = 210, DisplayMemberPath = nameof(AdminRepository.Name) };
    ComboBox userChoice = new() { Width = 180, DisplayMemberPath = nameof(Account.Username) };
    // The role choices include "none"; index 0 makes reader the default.
    var role = new ComboBox { Width = 140, ItemsSource = new[] { "reader", "writer", "maintainer", "none" }, SelectedIndex = 0 };
    ComboBox inspectUser = new() { Width = 220, DisplayMemberPath = nameof(Account.Username) };
    // The administration dialog holds the tables, the selections and the guarded command runner;
    // this method lays them out.
    var dialog = new AdministrationDialog { owner = this, window = window, tabs = tabs, message = message, licenseSummary = licenseSummary, streamButton = streamButton, snapshot = snapshot, source = api, filters = filters, checks = checks, users = users, groups = groups, repos = repos, grants = grants, sessions = sessions, allWorkspaces = allWorkspaces, locks = locks, audit = audit, effective = effective, repoChoice = repoChoice, userChoice = userChoice, inspectUser = inspectUser };
    // Reloads the administration snapshot into every table.
    async Task Refresh() { snapshot = dialog.snapshot = await api.Get<Administration>("v1/admin"); dialog.AdministrationChanged(); await dialog.RefreshAdministration(); }

    // Cancels any close attempt while a revocation is in flight and explains why. The permissions
    // check added later runs after this handler.
    window.Closing += (_, e) =>
    {
        if (!working) return;
        e.Cancel = true;
        message.Text = "Please wait for the current account or group change to finish.";
        message.Visibility = Visibility.Visible;
    };
    // The users section's panel sits inside a DockPanel, which in turn sits inside a StackPanel.
    // The next statement climbs both parents to put the license summary at the top of the section.
    var usersPanel = dialog.Section("Users", users, "Manage account profiles, administrator access and enabled state. Disabling or changing administrator status revokes existing sessions.");
    ((StackPanel)((DockPanel)usersPanel.Parent!).Parent!).Children.Insert(0, licenseSummary);
    usersPanel.Children.Add(dialog.Button("Create user...", "Create an account, then grant access through groups or direct permissions.", async () =>
    {
        // Captures the usernames before creation. After the refresh, the first username not in
        // this set is selected. For example, with {alice, bob} before and {alice, bob, carol}
        // after, carol is selected and, if the window is visible, focused and scrolled into view.
        // If nothing was created, nothing is selected.
        var known = snapshot.Users.Select(u => u.Username).ToHashSet();
        await AdminCreateUser(window);
        await Refresh();
        var created = snapshot.Users.FirstOrDefault(u => !known.Contains(u.Username));
        if (created is not null)
        {
            users.SelectedItem = created;
            if (window.IsVisible)
            {
                users.Focus();
                users.ScrollIntoView(created);
            }
        }
    }));
    // Mirrors the account into the inspect box through both SelectedItem and Text. The visibility
    // check reads this main window's IsVisible.
    void InspectAccount(Account? selected)
    {
        if (selected is null) return;
        inspectUser.SelectedItem = selected;
        inspectUser.Text = selected.Username;
        if (!IsVisible) return;
        inspectUser.Focus();
    }
    // The edit result is discarded; the dialog's guarded runner is responsible for running the
    // edit.
    void ActivateAccount(Account selected) { InspectAccount(selected); _ = dialog.GuardedAdministrationCommand(() => AdminEditUser(window, selected)); }
    // Activation is refused while working is true; the dialog supplies the reset and other-user
    // delegates.
    AccountListInteraction.Attach(users, ActivateAccount, () => !working, dialog.ResetUser, dialog.IsOtherUser);
    usersPanel.Children.Add(dialog.Button("Revoke sessions...", "Sign this user out on every computer. Their files and pending changes remain saved.", async () =>
    {
        // Set before the selection check, so even an early return passes through the finally
        // block, which clears it again.
        working = true;
        var revokedSelf = false;
        try
        {
            // Requires an Account whose Username is not null; any other selection returns without
            // a prompt.
            if (users.SelectedItem is not Account { Username: { } name } account) return;
            var yours = name == api.Username;
            // The count comes from the cached snapshot. For example, a session row {User: carol,
            // Count: 3} gives "on this server: 3", and a user with no row gives 0.
            var others = yours ? null : $"\n\nOpen sessions for {name} on this server: {snapshot.Sessions?.FirstOrDefault(session => session.User == name)?.Count ?? 0}.";
            // Your own account gets a Yes/No prompt and other accounts get OK/Cancel. The result
            // is compared with the positive button of whichever set was shown, so closing the
            // prompt also cancels.
            if (Notice.Show(this, $"Revoke all sessions for {name}?\n\nThis user will be signed out on every computer.{others}{(yours ? "\n\nThe changes stay in each user's saved workspace." : "")}", "Administration", yours ? MessageBoxButton.YesNo : MessageBoxButton.OKCancel, MessageBoxImage.Warning) != (yours ? MessageBoxResult.Yes : MessageBoxResult.OK)) return;
            await api.Command(System.Net.Http.HttpMethod.Post, $"v1/admin/users/{name}/revoke-sessions");
            message.Text = $"Sessions revoked for {name}.";
            message.Visibility = Visibility.Visible;
            // Revoking your own sessions signs this window out and skips both the table refresh
            // and RefreshAfterAdministration, because the connection is gone.
            if (yours)
            {
                revokedSelf = true;
                await SignOut();
                return;
            }
            await Refresh();
        }
        catch (InvalidOperationException failure)
        {
            Notice.Show(this, failure.Message, "Administration", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { working = false; if (!revokedSelf) _ = RefreshAfterAdministration(); }
    }, () => users.SelectedItem is Account, "Select another user with active sessions. Use Connection > Sign out for this window."));
    // Reuses the same local Refresh that the commands call after they change something.
    usersPanel.Children.Add(dialog.Button("Refresh", "Reload users, refresh the signed entitlement and show the current website seat pool.", Refresh, disabled: "Select one row first."));
    var groupPanel = dialog.Section("Groups", groups, "Assign users to groups, then grant each group repository access. Direct and group grants combine; the strongest role wins.");
    // The group commands are implemented on the dialog; edit and delete are gated by its selection
    // predicates.
    groupPanel.Children.Add(dialog.Button("New group...", "Create a group with members and repository roles.", dialog.AddGroup));
    groupPanel.Children.Add(dialog.Button("Edit group...", "Update group members and repository roles.", dialog.EditGroup, dialog.GroupSelected, "Select one row first."));
    groupPanel.Children.Add(dialog.Button("Delete group...", "Remove this group and its inherited grants. User accounts and files stay intact.", dialog.DeleteGroup, dialog.DeleteGroupEnabled, "Select one row first."));
    TextBox newRepo = new()
    {
        Width = 240,
        ToolTip = "New repository name. Single spaces are allowed.",
    };
    // Handed to the dialog, which also receives its TextChanged events below.
    dialog.newRepo = newRepo;
    var repoPanel = dialog.Section("Depots", repos, "Repositories hold independent file histories. Select a depot to configure its server-enforced typemap and submit rules.");
    repoPanel.Children.Add(streamButton);
    repoPanel.Children.Add(newRepo);
    repoPanel.Children.Add(dialog.Button("Create depot", "Create an empty repository.", async () =>
    {
        // The name is validated again when the button runs. For example, "Main Depot" passes,
        // while " Main", "a  b", "a/b", an empty name or a name of 129 characters throw here.
        if (!ValidRepositoryName(newRepo.Text)) throw new InvalidOperationException("Enter a valid repository name first.");
        await api.Command(System.Net.Http.HttpMethod.Post, "v1/admin/repositories", new { name = newRepo.Text });
        await Refresh();
        // After the refresh, the depot table is rebound to the new snapshot's list, and only then
        // is the input cleared.
        repos.ItemsSource = snapshot.Repositories;
        newRepo.Clear();
    }, () => ValidRepositoryName(newRepo.Text), "Enter a new repository name."));
    newRepo.TextChanged += dialog.NewRepoChanged;
    repoPanel.Children.Add(dialog.Button("Typemaps and rules...", "Configure text/binary rules, exclusive checkout requirements and required submit descriptions.", dialog.EditRepository, dialog.RepoSelected));
    // Stored on the dialog so that PermissionsClosing can find unsaved permission rules when the
    // window closes.
    FrameworkElement? permissionsPanel = dialog.permissionsPanel = await BuildPermissionsPanel(api, snapshot);
    tabs.Items.Add(new TabItem { Header = "Permissions", Content = permissionsPanel });
    tabs.Items.Add(new TabItem { Header = "Specifications", Content = await BuildSpecifications(api) });
    // This runs after the handler above: unsaved permission rules are confirmed before closing.
    window.Closing += dialog.PermissionsClosing;
    // Workspaces are listed for every owner; Copy details requires a selected row.
    var workspacePanel = dialog.Section("Workspaces", allWorkspaces, "All active workspaces, their owners and local locations. Use the main Workspace menu to configure your own workspace. Local folders live on the listed computer.");
    workspacePanel.Children.Add(dialog.Button("Copy details", "Copy the selected workspace's owner, repository and location.", dialog.CopyWorkspace, dialog.WorkspaceSelected, "Select one row first."));
    var checkoutPanel = dialog.Section("Checkouts", locks, "Exclusive checkouts across all repositories. Administrative release is for abandoned locks; it never discards the owner's local files or pending changes.");
    // The release button is enabled only while a FileLock row is selected.
    checkoutPanel.Children.Add(dialog.Button("Release checkout...", "Release the selected lock if its owner and timestamp still match. This action is audited.", dialog.ReleaseLock, () => locks.SelectedItem is FileLock, "Select one row first."));
    var sessionPanel = dialog.Section("Sessions", sessions, "Active sign-ins per account and latest expiry. No passwords or session tokens are exposed here.");
    sessionPanel.Children.Add(dialog.Button("Revoke all for user...", "Invalidate every current session for the selected user.", async () =>
    {
        // Same flow as the Users revoke, but the target comes from the sessions table and the
        // prompt names no count.
        working = true;
        var revokedSelf = false;
        try
        {
            if (sessions.SelectedItem is not AdminSession { User: { } sessionUser })
                return;
            var yours = sessionUser == api.Username;
            var others = yours ? null : "\n\nOpen sessions for this user on this server are listed in this panel.";
            if (Notice.Show(this, $"Revoke all sessions for {sessionUser}?\n\nThis user will be signed out on every computer.{others}{(yours ? "\n\nThe changes stay in each user's saved workspace." : "")}", "Administration", yours ? MessageBoxButton.YesNo : MessageBoxButton.OKCancel, MessageBoxImage.Warning) != (yours ? MessageBoxResult.Yes : MessageBoxResult.OK)) return;
            await api.Command(System.Net.Http.HttpMethod.Post, $"v1/admin/users/{sessionUser}/revoke-sessions");
            message.Text = $"Sessions revoked for {sessionUser}.";
            message.Visibility = Visibility.Visible;
            if (yours)
            {
                revokedSelf = true;
                await SignOut();
                return;
            }
            await Refresh();
        }
        catch (InvalidOperationException failure)
        {
            Notice.Show(this, failure.Message, "Administration", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { working = false; if (!revokedSelf) _ = RefreshAfterAdministration(); }
    }, () => sessions.SelectedItem is AdminSession { User: { } user } && user != api.Username, "Select another user's sessions. Use Connection > Sign out for this window."));
    var activityPanel = dialog.Section("Activity", audit, "Latest 250 administration events. Account changes, groups, role grants, depot creation, typemaps, session revocation and forced checkout releases are retained on the server.");
    activityPanel.Children.Add(dialog.Button("Refresh", "Load the latest administration activity.", () => Task.CompletedTask, disabled: "Select one row first."));
    // The port is parsed from the server address with Uri. An address without an explicit port
    // shows the scheme default, for example 443 for https, and an address that is not an absolute
    // URI throws UriFormatException.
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
    // The Server tab stacks storage status, the session policy, branding and the help text inside
    // one ScrollViewer.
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
            await dialog.RefreshAdministration();
        }),
    });
    // Fills every table from a fresh snapshot before the window becomes visible.
    await Refresh();
    var source = api;
    // Closing the window restarts the main window's progress delay.
    window.Closed += (_, _) => LockForFeedback(false);
    // The order matters here: show the window, record it, then mark it presented. Only the last
    // step switches off the cleanup failure branch.
    ConnectionPanel.Show(this, window, administrationPresenter);
    administrationWindow = window;
    presented = true;
}

    /// <summary>
    /// Requires no running operation, a connection, an administrator, and a pending changelist with
    /// at least one file.
    /// </summary>
    bool CanAdminRevertDirectory(Changelist? change) => !busy && api is not null
        && (catalog?.User.Admin ?? false) && change?.Status == "pending" && change.Files.Count > 0;

    /// <summary>
    /// A null path reverts every file in the changelist. A path reverts only the file whose path
    /// matches exactly, and when no file matches, the method returns without a prompt.
    /// </summary>
    async Task AdminRevertDirectory(Changelist change, string? path = null)
    {
        if (api is null || catalog?.User.Admin is not true) throw new InvalidOperationException("Only Super can revert another workspace's pending state.");
        var files = change.Files.Values.Where(file => path is null || file.Path == path).ToArray();
        if (files.Length == 0) return;
        // Only the workspace's locks on the chosen paths are kept, keyed by path. ToDictionary
        // needs each lock path to be unique and raises ArgumentException on a repeat.
        var locks = (await api.WorkspaceLocks(change.Workspace)).Where(l => files.Any(f => f.Path == l.Path)).ToDictionary(l => l.Path);
        if (Notice.Show(this, $"Revert {files.Length} server-side pending file(s) in {change.DisplayName}?\n\nOwner: {change.User}\nWorkspace: {change.Workspace}\n\nUploaded content will be preserved in a recovery shelf. Files on that user's PC, including unsaved edits, are untouched. Their checkout locks will be released.", "Administrator revert", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Logs a command-style line naming the workspace and changelist through LogName, followed
        // by each file path.
        LogPaths($"revert --server-state --workspace {LogName(change.Workspace)} --change {LogName(change.DisplayName)}", files.Select(f => f.Path));
        // The matched locks are passed along with the files so the revert can release them.
        await AdministratorPendingActions.RevertServerPending(api, change.Id, files, locks.Values);
        // Reloads the change directory so the reverted files disappear before the status is
        // reported.
        await LoadChangeDirectory();
        status.Text = $"{files.Length} server-side pending files reverted; remote PC files kept."; AddLog(LogLevel.Message, status.Text);
    }

    /// <summary>
    /// Reads the Windows light-theme setting only when the preference is System. A value of 0 means
    /// dark, and a missing or non-integer value counts as light.
    /// </summary>
    void ApplyAppearance()
    {
        var dark = false;
        if (preferences.Theme == "System")
            try
            {
                dark = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1) is int light && light == 0;
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
        // Once the main shell is showing, the connecting overlay is collapsed.
        if (shell.Visibility == Visibility.Visible) connecting.Visibility = Visibility.Collapsed;
        Theme.Set(Theme.UseDark(preferences.Theme, dark));
        Background = Theme.Background; layout.Background = Theme.Background;
        Foreground = Theme.Text;
        // Scales the whole layout uniformly. For example, Large gives 1.3, so a 100-pixel element
        // renders at 130 pixels. Any value other than Medium or Large gives 1.
        var scale = preferences.InterfaceSize switch { "Medium" => 1.15, "Large" => 1.3, _ => 1 };
        layout.LayoutTransform = new ScaleTransform(scale, scale);
        // The change header, tree and directory metadata are redrawn so that they pick up the
        // newly set theme brushes.
        RenderChangeMetadataHeader();
        RenderChangelistTree();
        RenderDirectoryMetadata();
        InstallAppearance(Resources);
        // Installed in both the window and the application resources, so other windows built on
        // the application resources follow the theme too.
        if (Application.Current is not null) InstallAppearance(Application.Current.Resources);
        WindowAppearance.Refresh();
    }

    /// <summary>
    /// The Rmt keys carry the theme brushes for the styles. Overriding the SystemColors keys makes
    /// stock controls that look up system brushes use the theme's surface, background, text and
    /// selection colors.
    /// </summary>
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
        foreach (ResourceKey key in new[] { SystemColors.WindowBrushKey, SystemColors.ControlLightLightBrushKey })
            resources[key] = Theme.Surface;
        foreach (ResourceKey key in new[] { SystemColors.ControlBrushKey, SystemColors.MenuBrushKey })
            resources[key] = Theme.Background;
        foreach (ResourceKey key in new[] { SystemColors.WindowTextBrushKey, SystemColors.ControlTextBrushKey, SystemColors.MenuTextBrushKey })
            resources[key] = Theme.Text;
        resources[SystemColors.GrayTextBrushKey] = Theme.Muted;
        // Both scrollbar dimensions are narrowed to 8 device-independent pixels wherever these
        // resources apply.
        resources[SystemParameters.VerticalScrollBarWidthKey] = 8d;
        resources[SystemParameters.HorizontalScrollBarHeightKey] = 8d;
        resources[SystemColors.HighlightBrushKey] = Theme.Selection;
        // Selected text is drawn white over the theme's selection brush, whether or not the
        // control has focus.
        resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
        resources[SystemColors.InactiveSelectionHighlightBrushKey] = Theme.Selection;
        resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
        // Loads the theme styles and adds a ToolTip setter to the Button style. The tooltip is
        // bound to the button's own Content through ButtonHelp, and then every style entry is
        // copied into the target dictionary.
        var styles = new ResourceDictionary { Source = new Uri("/Mirara;component/ThemeStyles.xaml", UriKind.Relative) };
        ((Style)styles[typeof(Button)]).Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(ContentControl.Content)) { RelativeSource = RelativeSource.Self, Converter = new ButtonHelp() }));
        foreach (var key in styles.Keys) resources[key] = styles[key]!;
    }
}
