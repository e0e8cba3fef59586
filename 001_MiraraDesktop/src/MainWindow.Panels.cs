/*
 * Backs the administration window. It holds its tables, pickers and the last Administration
 * snapshot loaded from the server. Section builds each tab with a hint, a search box and an action
 * panel, and registers that tab's filter. Button registers each command together with its enable
 * predicate. Every command goes through GuardedAdministrationCommand: it sets the shared working
 * flag, runs the request, reloads the snapshot, rebinds all tables with AdministrationChanged, and
 * rewrites the license summary. The working flag also disables the buttons and blocks closing the
 * window until the request ends.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow
{
    private sealed partial class AdministrationDialog
    {
        public Button streamButton;
        public MainWindow owner;
        public bool presented;
        public Window window;
        /// <summary>
        /// Each entry holds a button, the predicate that enables it, its help text, and the reason
        /// shown when it is disabled.
        /// </summary>
        public List<(Button, Func<bool>, string, string)> checks;
        public bool working;
        public DataGrid effective;
        public ComboBox inspectUser;
        public Administration snapshot;
        /// <summary>
        /// Holds one search filter per tab; they are re-applied after tables are reloaded so the
        /// current search text also covers the new rows.
        /// </summary>
        public List<Action> filters;
        public ComboBox repoChoice;
        public ComboBox userChoice;
        public DataGrid users;
        public DataGrid groups;
        public DataGrid repos;
        public DataGrid grants;
        public DataGrid sessions;
        public DataGrid allWorkspaces;
        public DataGrid locks;
        public DataGrid audit;
        public TextBlock licenseSummary;
        public TabControl tabs;
        public TextBlock message;
        public TextBox newRepo;
        public FrameworkElement permissionsPanel;
        public Api source;

        internal void CloseUnpresented()
        {
            // Closes the window only if it was never shown to the user.
            if (!presented) window.Close();
        }

        internal void RefreshAdministrationChecks()
        {
            foreach (var (button, can, help, disabled) in checks)
            {
                // Once this window is signed out every button is off, and no predicate reads the
                // missing connection.
                var allowed = owner.api is not null && can();
                button.IsEnabled = !working && allowed;
                // A disabled button shows its reason, a blank line, and then the help text, for
                // example "Select one row first." followed by the help.
                button.ToolTip = allowed ? help : disabled + "\n\n" + help;
            }
        }

        internal void RefreshInspection()
        {
            // Computes effective permissions for the selected account, or an empty list when none
            // is selected.
            effective.ItemsSource = new ListCollectionView((inspectUser.SelectedItem is Account u ? AccessSummary.ForUser(snapshot, u) : Array.Empty<EffectivePermission>()).Cast<object>().ToList());
            foreach (var filter in filters) filter();
        }

        internal void AdministrationChanged()
        {
            // Selections are captured by name before rebinding, because the new snapshot supplies
            // new objects and each selection is restored by matching name.
            var repoName = (repoChoice.SelectedItem as AdminRepository)?.Name;
            var userName = (userChoice.SelectedItem as Account)?.Username;
            var inspect = (inspectUser.SelectedItem as Account)?.Username;
            MainWindow.SetRows(users, snapshot.Users, u => u.Username);
            // Collections the snapshot leaves null are shown as empty tables.
            MainWindow.SetRows(groups, snapshot.Groups ?? [], g => g.Name);
            MainWindow.SetRows(repos, snapshot.Repositories, r => r.Name);
            MainWindow.SetRows(grants, snapshot.Permissions, g => g.Repo + "/" + g.User);
            MainWindow.SetRows(sessions, snapshot.Sessions ?? [], s => s.User);
            MainWindow.SetRows(allWorkspaces, snapshot.Workspaces ?? [], w => w.Name);
            MainWindow.SetRows(locks, snapshot.Locks ?? [], l => l.Repo + "/" + l.Path);
            MainWindow.SetRows(audit, snapshot.Audit ?? [], a => a.Id);
            repoChoice.ItemsSource = snapshot.Repositories;
            repoChoice.SelectedItem = snapshot.Repositories.FirstOrDefault(r => r.Name == repoName) ?? snapshot.Repositories.FirstOrDefault();
            userChoice.ItemsSource = snapshot.Users;
            // Falls back to the first non-admin account, then to any account, when the previous
            // user no longer exists.
            userChoice.SelectedItem = snapshot.Users.FirstOrDefault(u => u.Username == userName) ?? snapshot.Users.FirstOrDefault(u => !u.Admin) ?? snapshot.Users.FirstOrDefault();
            inspectUser.ItemsSource = snapshot.Users;
            inspectUser.SelectedItem = snapshot.Users.FirstOrDefault(u => u.Username == inspect) ?? snapshot.Users.FirstOrDefault();
            RefreshInspection();
            foreach (var filter in filters) filter();
            RefreshAdministrationChecks();
        }

        internal async Task RefreshAdministration()
        {
            var license = await owner.api.Get<LicenseInfo>("v1/admin/license");
            // Available seats never go below zero; for example, 10 seats with 12 active users
            // shows 0.
            licenseSummary.Text = $"Server licenses: {license.ActiveUsers} assigned / {license.Seats} total · {Math.Max(0, license.Seats - license.ActiveUsers)} available for users";
            // Only the website-pool request is caught here; a failure reading the license itself
            // propagates to the command guard.
            if (license.Linked) try
            {
                var management = await owner.api.Get<SeatManagement>("v1/admin/license/management");
                licenseSummary.Text += management.DesktopLimit > 0 ? $"\nWebsite: {management.AccountSeats} extra seats total · {management.Available} available to allocate · {management.Allocation} allocated here · desktop allocation limit {management.DesktopLimit}" : "\nExtra-seat allocation requires the website owner's desktop authorization. Open Licensing for details.";
            }
            catch (Exception) { licenseSummary.Text += "\nWebsite pool unavailable; server capacity above is current."; }
        }

        /// <summary>
        /// Closing is refused while a request runs, so that its reload does not target a closed
        /// window.
        /// </summary>
        internal void GuardedClose(object? _, System.ComponentModel.CancelEventArgs e) { if (working) { e.Cancel = true; message.Text = "Wait for the current administration request to finish."; } }

        internal Button Button(string title, string help, Func<Task> action, Func<bool>? can = null, string disabled = "Select one row first.")
        {
            var button = new Button { Content = title, ToolTip = help };
            // Keeps the tooltip visible on disabled buttons so the disabled reason can be read.
            ToolTipService.SetShowOnDisabled(button, true);
            // Without a predicate, the button depends only on the working flag and the connection.
            checks.Add((button, can ?? (() => true), help, disabled));
            button.Click += async (_, _) => await GuardedAdministrationCommand(action);
            return button;
        }

        internal WrapPanel Section(string title, DataGrid grid, string hint)
        {
            // Single selection lets every predicate read one SelectedItem.
            grid.SelectionMode = DataGridSelectionMode.Single;
            grid.SelectionChanged += (_, _) => RefreshAdministrationChecks();
            DockPanel tab = new() { Margin = new Thickness(12) };
            StackPanel header = new();
            header.Children.Add(new TextBlock { Text = hint, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            DockPanel searchRow = new() { Margin = new Thickness(0, 0, 0, 12), LastChildFill = true };
            TextBox search = new() { Width = 210, ToolTip = "Filter this table", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(search, Dock.Right); searchRow.Children.Add(search);
            WrapPanel actions = new() { VerticalAlignment = VerticalAlignment.Center };
            searchRow.Children.Add(actions);
            void FilterView()
            {
                // A table without rows yet is skipped; the filter is applied when the filters run
                // again after loading.
                if (grid.ItemsSource is null) return;
                // The row's public property values are joined with spaces and matched
                // case-insensitively as a substring. A row with Username "alice" and Admin false
                // matches the search "fal". Empty search text removes the filter.
                CollectionViewSource.GetDefaultView(grid.ItemsSource).Filter = search.Text.Length == 0 ? null : row => string.Join(" ", row.GetType().GetProperties().Select(p => p.GetValue(row)?.ToString() ?? "")).Contains(search.Text, StringComparison.OrdinalIgnoreCase);
            }
            search.TextChanged += (_, _) => FilterView();
            filters.Add(FilterView);
            header.Children.Add(searchRow);
            DockPanel.SetDock(header, Dock.Top);
            // The header docks to the top, and the grid fills the rest. The returned panel is
            // where the caller places the tab's buttons.
            tab.Children.Add(header); tab.Children.Add(grid); tabs.Items.Add(new TabItem { Header = title, Content = tab });
            return actions;
        }

        /// <summary>
        /// Runs one administration request at a time, then reloads the snapshot so every table
        /// shows the server's state. A failure is reported on the message line.
        /// </summary>
        internal async Task GuardedAdministrationCommand(Func<Task> action)
        {
            if (working) return;
            // Refreshing the checks right away disables every button for the duration of the
            // request.
            working = true; RefreshAdministrationChecks();
            try
            {
                await action();
                // Revoking your own sessions signs this window out; then there is nothing to reload.
                if (owner.api is null) return;
                // Reloads the whole snapshot rather than patching it, so each table reflects the
                // server after the action.
                snapshot = await owner.api!.Get<Administration>("v1/admin");
                AdministrationChanged();
                await RefreshAdministration();
            }
            catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or IOException) { message.Text = exception.Message; }
            finally { working = false; RefreshAdministrationChecks(); }
        }

        internal bool ConfirmAdministration(string title, string text) { return Notice.Show(window, text, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes; }

        internal Task AddAdministrationUser() => owner.AdminCreateUser(window);

        internal bool NotWorking() => !working;

        internal bool IsOtherUser(Account user) => user.Username != owner.api.Username;

        internal async Task RevokeAdministrationSessions()
        {
            // No request is sent unless a row is selected and the prompt is confirmed; the
            // username is escaped for the URL path.
            if (users.SelectedItem is Account user && ConfirmAdministration("Revoke sessions", "Sign " + user.Username + " out on all computers?"))
                await owner.api.Command(HttpMethod.Delete, "v1/admin/users/" + Uri.EscapeDataString(user.Username) + "/sessions", null);
        }

        internal bool RevokeAdministrationSessionsEnabled()
        {
            // Needs another user who has at least one session in the current snapshot.
            return users.SelectedItem is Account user && user.Username != owner.api.Username && snapshot.Sessions.Any(session => session.User == user.Username);
        }

        internal async Task RefreshWebsite()
        {
            // For an unlinked server this does nothing, and the command guard still reloads the
            // snapshot afterwards.
            if ((await owner.api.Get<LicenseInfo>("v1/admin/license")).Linked)
                await owner.api.Post<LicenseInfo>("v1/admin/license/refresh", null);
        }

        /// <summary>
        /// Passes null as the group to edit.
        /// </summary>
        internal Task AddGroup() => owner.AdminEditGroup(window, snapshot, null);

        internal bool GroupSelected() => groups.SelectedItem is AdminGroup;

        internal async Task DeleteGroup()
        {
            if (groups.SelectedItem is AdminGroup group && ConfirmAdministration("Delete group", "Delete group " + group.Name + " and all its inherited repository grants?"))
                await owner.api.Command(HttpMethod.Delete, "v1/admin/groups/" + Uri.EscapeDataString(group.Name), null);
        }

        internal bool DeleteGroupEnabled() => groups.SelectedItem is AdminGroup;

        internal bool NewRepoEntered() => !string.IsNullOrWhiteSpace(newRepo.Text);

        internal void NewRepoChanged(object sender, TextChangedEventArgs e) => RefreshAdministrationChecks();

        internal bool RepoSelected() => repos.SelectedItem is AdminRepository;

        internal void PermissionsClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The panel's Tag may hold a function that reports its state. If it does not, closing
            // proceeds.
            if (permissionsPanel.Tag is not Func<string> state) return;
            var current = state();
            // A save in progress always blocks closing.
            if (current == "working")
            {
                e.Cancel = true;
                return;
            }
            // Unsaved rules need confirmation to discard; any other state closes without asking.
            if (current == "dirty" && Notice.Show(window, "Discard unsaved folder permission rules?", "Unsaved permissions", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                e.Cancel = true;
        }

        internal Task CopyWorkspace()
        {
            if (allWorkspaces.SelectedItem is AdminWorkspace w)
            {
                // The copied text has one labelled line per workspace field.
                Clipboard.SetText($"Workspace: {w.Name}\nRepository: {w.Repo}\nOwner: {w.Owner}\nComputer: {w.Host}\nFolder: {w.Root}\nPending changes: {w.Pending}");
                message.Text = "Copied workspace details.";
            }
            // Returns a completed task so the method fits the Func<Task> shape that Button
            // requires.
            return Task.CompletedTask;
        }

        internal bool WorkspaceSelected() => allWorkspaces.SelectedItem is AdminWorkspace;

        internal bool LockSelected() => locks.SelectedItem is FileLock;
    }
}
