/*
 * Helpers behind the main window's workspace screens. WorkspaceDirectory builds the labelled
 * filter boxes and, on each selection change, enables or disables the panel's buttons from the
 * selected workspace's owner, host, archived flag and the user's admin status.
 * WorkspaceEditorState runs the create/edit dialog: it fills in a root folder from the name until
 * the user edits it, checks the name and folder on save, and asks the server to preview a new view
 * before closing. WorkspaceListDialog turns the catalog into filterable rows and records a chosen
 * workspace and action in switchTo and nextAction. It can also delete workspaces on the server and
 * then reload the catalog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class WorkspaceDirectory
    {
        public MainWindow owner = null!;
        public WrapPanel filters = null!;
        public Button edit = null!, change = null!, delete = null!, archive = null!, reload = null!;
        /// <summary>
        /// Puts the label above the combo box in its own stack inside the filters panel. The
        /// accessible name is built from the lower-cased label, so "Repository" becomes "Filter
        /// workspaces by repository".
        /// </summary>
        internal void CommonFilter(string label, ComboBox box)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
            stack.Children.Add(new TextBlock { Text = label, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 0, 3) });
            stack.Children.Add(box);
            filters.Children.Add(stack);
            AutomationProperties.SetName(box, "Filter workspaces by " + label.ToLowerInvariant());
        }

        internal void RefreshClicked(object sender, RoutedEventArgs e)
        {
            owner.RefreshWorkspacePanel();
        }

        /// <summary>
        /// A new scope resets the name filter to its first entry. The flag is raised around that
        /// change so FilterChanged, which fires from the SelectedIndex set, skips its own refresh,
        /// and the panel refreshes once at the end.
        /// </summary>
        internal void ScopeFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes raised while filters are being rebuilt, which also stops this
            // handler from re-entering itself.
            if (owner.rebuildingWorkspaceFilters) return;
            owner.rebuildingWorkspaceFilters = true;
            owner.workspaceNameFilter.SelectedIndex = 0;
            owner.rebuildingWorkspaceFilters = false;
            owner.RefreshWorkspacePanel();
        }

        internal void FilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!owner.rebuildingWorkspaceFilters) owner.RefreshWorkspacePanel();
        }

        /// <summary>
        /// Recomputes button state from the selected row. An empty Owner counts as the current
        /// user, and an empty Host counts as this machine.
        /// </summary>
        internal void UpdateButtons()
        {
            var workspace = owner.workspacePanel.SelectedItem as Workspace;
            var mine = workspace is not null && (workspace.Owner == "" || workspace.Owner == owner.api?.Username);
            var local = workspace is not null && (workspace.Host == "" || workspace.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
            // Because ?? binds more loosely than ||, a server-supplied CanEdit wins outright. Only
            // when CanEdit is null does admin status, or being both mine and local, decide.
            // Archived workspaces are never editable.
            var editable = workspace is not null && !workspace.Archived && (workspace.CanEdit ?? owner.catalog?.User.Admin == true || (mine && local));
            edit.IsEnabled = delete.IsEnabled = editable;
            // Switching also needs the workspace to be mine and local, and it must not already be
            // the current workspace.
            change.IsEnabled = workspace is not null && !workspace.Archived && mine && local && workspace.Name != owner.WorkspaceName;
            // Archive and reload are hidden from non-admins. For admins, archive applies only to
            // live workspaces and reload only to archived ones.
            archive.Visibility = reload.Visibility = owner.catalog?.User.Admin == true ? Visibility.Visible : Visibility.Collapsed;
            archive.IsEnabled = owner.catalog?.User.Admin == true && workspace is not null && !workspace.Archived;
            reload.IsEnabled = owner.catalog?.User.Admin == true && workspace is not null && workspace.Archived;
        }

        internal void WorkspaceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        internal async Task SwitchToSelectedWorkspace()
        {
            if (owner.workspacePanel.SelectedItem is Workspace selected) await owner.SwitchWorkspace(selected.Name);
        }

        /// <summary>
        /// Checks the button's current enabled state, so these name-based entry points obey the
        /// same rules that UpdateButtons applied.
        /// </summary>
        internal async void EditNamed(string name)
        {
            if (edit.IsEnabled) await owner.Run(() => owner.WorkspaceSettings(name));
        }

        internal async void SwitchNamed(string name)
        {
            if (change.IsEnabled) await owner.Run(() => owner.SwitchWorkspace(name));
        }

        internal bool IsIdle()
        {
            return !owner.busy;
        }

        /// <summary>
        /// Walks up from the clicked element to its DataGridRow and selects that row, even when the
        /// press lands on a child inside a cell. Presses outside any row leave the selection
        /// unchanged.
        /// </summary>
        internal void SelectRowUnderMouse(object sender, MouseButtonEventArgs e)
        {
            if (ItemsControl.ContainerFromElement(owner.workspacePanel, e.OriginalSource as DependencyObject) is DataGridRow row) owner.workspacePanel.SelectedItem = row.Item;
        }
    }

    private sealed class WorkspaceSwitchTarget
    {
        public Workspace workspace;

        public MainWindow owner;

        internal async void SwitchClicked(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while the window is busy or when the target is already the
            // current workspace.
            if (owner.busy || workspace.Name == owner.WorkspaceName) return;
            await owner.Run(() => owner.SwitchWorkspace(workspace.Name));
        }
    }

    private sealed class WorkspaceEditorState
    {
        /// <summary>
        /// True when the dialog is creating a workspace rather than editing one; the root auto-fill
        /// and the mode controls depend on it.
        /// </summary>
        public bool create;

        /// <summary>
        /// While true, the root box keeps following the name. Any typing, key press or folder pick
        /// clears it for the rest of the dialog.
        /// </summary>
        public bool automatic;

        public TextBox name;

        public TextBox root;

        public MainWindow owner;

        public ComboBox repository;

        public ComboBox mode;

        public WorkspaceMappingEditor mapping;

        public TextBlock generated;

        public Button save;

        public WorkspaceView? view;

        public string? chosenRepo;

        public Window window;

        public TextBlock error;

        internal void NameChanged(object sender, TextChangedEventArgs e)
        {
            // Only fills the root while creating and still automatic, and only when the name has
            // no invalid file-name characters. For example, the name " Game " gives
            // Documents\Mirara\Game.
            if (create && automatic && name.Text.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0)
                root.Text = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Mirara", name.Text.Trim());
        }

        internal void RootTextInput(object sender, TextCompositionEventArgs e)
        {
            automatic = false;
        }

        internal void RootKeyDown(object sender, KeyEventArgs e)
        {
            automatic = false;
        }

        internal void BrowseClicked(object sender, RoutedEventArgs e)
        {
            // A chosen folder replaces the root and stops the automatic fill. Cancelling the
            // dialog changes nothing.
            OpenFolderDialog dialog = new()
            {
                Title = "Choose the workspace root folder"
            };
            if (dialog.ShowDialog(owner) == true)
            {
                automatic = false;
                root.Text = dialog.FolderName;
            }
        }

        /// <summary>
        /// Mode index 0 is the generated stream view and index 1 is the mapping editor. The
        /// repository box is usable only when creating in mode 0, and the mapping editor is shown
        /// only when creating in mode 1. For repository "game" the hint reads "Generated stream
        /// view: //game/...  →  workspace root".
        /// </summary>
        internal void UpdateMode()
        {
            repository.IsEnabled = create && mode.SelectedIndex == 0;
            mapping.Visibility = create && mode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            generated.Text = mode.SelectedIndex == 0 && repository.SelectedItem is Repository r ? $"Generated stream view: //{r.Name}/...  →  workspace root" : "";
        }

        internal void ModeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateMode();
        }

        internal void RepositoryChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateMode();
        }

        /// <summary>
        /// Save is disabled while the checks and the server call run. Any exception's message goes
        /// to the error text and keeps the dialog open, and finally turns Save back on.
        /// </summary>
        internal async void SaveClicked(object sender, RoutedEventArgs e)
        {
            save.IsEnabled = false;
            try
            {
                if (repository.SelectedItem is not Repository) throw new IOException("Choose a repository for this workspace.");
                if (string.IsNullOrWhiteSpace(name.Text)) throw new IOException("Enter a workspace name.");
                // The validated value replaces the typed root, so the overlap test and the caller
                // both see the same text.
                root.Text = WorkspaceFolders.Validate(root.Text.Trim());
                // Skips this workspace's own saved folder. A trailing backslash is added so the
                // prefix test matches whole folders: C:\Work\Game and C:\Work\GameData do not
                // overlap, but C:\Work and C:\Work\Game do, in either order.
                foreach (var mapping in owner.preferences.Folders.Where(p => p.Key != owner.WorkspaceKey(name.Text.Trim())))
                {
                    var path = root.Text.TrimEnd('\\') + "\\";
                    var other = Path.GetFullPath(mapping.Value).TrimEnd('\\') + "\\";
                    if (path.StartsWith(other, StringComparison.OrdinalIgnoreCase) || other.StartsWith(path, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("This folder overlaps another workspace: " + mapping.Value);
                }
                // Editing produces no view. Creating in mode 0 builds a stream view with no rules,
                // and any other mode reads the rules from the mapping editor.
                view = create ? mode.SelectedIndex == 0 ? new WorkspaceView("stream", (repository.SelectedItem as Repository)!.Name, []) : mapping.ReadView() : null;
                // A classic view takes its repository from the first include rule's depot path.
                // For example, "//game/main/..." drops the leading slashes and keeps "game". If
                // every rule is an exclusion, First throws, and the catch shows that message.
                chosenRepo = view?.Mode == "classic" ? view.Rules.First(r => !r.Exclude).Depot[2..].Split('/')[0] : (repository.SelectedItem as Repository)!.Name;
                // Only new workspaces are previewed on the server. A failure throws before
                // DialogResult is set, so the dialog stays open.
                if (create) await owner.api.Command(System.Net.Http.HttpMethod.Post, "v1/workspaces/view/preview", new { repo = chosenRepo, view });
                window.DialogResult = true;
            }
            catch (Exception exception) { error.Text = exception.Message; }
            finally { save.IsEnabled = true; }
        }
    }

    private sealed partial class WorkspaceListDialog
    {
        public DataGrid grid;

        public WorkspaceRow[] entries;

        public CheckBox hideTests;

        public CheckBox ready;

        public TextBox search;

        public TextBlock note;

        public MainWindow owner;

        public WrapPanel buttons;

        public string switchTo;

        public string nextAction;

        public Window window;

        public Button delete;

        internal void ApplyFilter()
        {
            // The three filters combine with AND. The search text is matched case-insensitively
            // against name, repository, folder and computer joined by spaces, so an empty search
            // keeps every row.
            grid.ItemsSource = entries.Where(w => hideTests.IsChecked != true || !w.Test)
                .Where(w => ready.IsChecked != true || w.State == "Ready")
                .Where(w => $"{w.Name} {w.Repository} {w.LocalFolder} {w.Computer}".Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToArray();
            // The counts describe all entries, not just the rows that pass the filters.
            note.Text = $"{entries.Length} workspace(s), {entries.Count(w => w.Test)} smoke-test record(s). Smoke tests used sample files under bin\\smoke; those were not complete desktop workspace folders.";
        }

        internal void LoadEntries()
        {
            entries = owner.catalog!.Workspaces.Select(ToRow).ToArray();
            ApplyFilter();
        }

        internal WorkspaceRow ToRow(Workspace w)
        {
            var folder = owner.KnownFolder(w);
            var ready = folder != null && WorkspaceFolders.Matches(folder, owner.api!.Address, owner.api.Username, w.Name, w.Repo);
            // The state is chosen in order. "Ready" means a known folder matches the server
            // address, user, name and repository. A known folder that does not match gives "Locate
            // / repair folder". With no folder, a recorded host gives "Another computer", and
            // otherwise "Needs local setup". The folder column falls back to the recorded Root and
            // then to a placeholder.
            return new WorkspaceRow(w.Name, w.Repo, ready ? "Ready" : folder != null ? "Locate / repair folder" : w.Host != "" ? "Another computer" : "Needs local setup", folder ?? (w.Root != "" ? w.Root : "No local folder recorded"), folder != null ? Environment.MachineName : w.Host, folder != null, WorkspaceViews.IsSmokeFixture(w.Name, w.Repo), $"{w.Name} {w.Repo} {folder} {w.Host}");
        }

        /// <summary>
        /// Without a predicate, can?.Invoke() is null, which is not false, so the button stays
        /// enabled. With one, it is evaluated now and again on every grid selection change.
        /// </summary>
        internal void AddButton(string label, Action action, Func<bool>? can = null)
        {
            var button = new Button { Content = label };
            grid.SelectionChanged += (_, _) => button.IsEnabled = can?.Invoke() != false;
            button.IsEnabled = can?.Invoke() != false;
            button.Click += (_, _) => action();
            buttons.Children.Add(button);
        }

        /// <summary>
        /// With a row selected, this stores its name and the action, then closes the dialog with a
        /// true result. With nothing selected it does nothing.
        /// </summary>
        internal void Choose(string action)
        {
            if (grid.SelectedItem is WorkspaceRow row) { switchTo = row.Name; nextAction = action; window.DialogResult = true; }
        }

        internal void EditSelected()
        {
            Choose("edit");
        }

        internal bool CanEditSelected()
        {
            return grid.SelectedItems.Count == 1;
        }

        internal void SwitchSelected()
        {
            Choose("switch");
        }

        internal bool CanSwitchSelected()
        {
            // Switching needs exactly one row, and that row must not be the current workspace.
            return grid.SelectedItems.Count == 1 && grid.SelectedItem is WorkspaceRow r && r.Name != owner.WorkspaceName;
        }

        internal void SetUpSelected()
        {
            Choose("setup");
        }

        internal bool CanSetUpSelected()
        {
            return grid.SelectedItems.Count == 1;
        }

        internal void OpenSelectedFolder()
        {
            // Opens Explorer only when the recorded folder exists on disk. Otherwise it shows a
            // notice instead.
            if (grid.SelectedItem is WorkspaceRow row && row.KnownRoot != null && Directory.Exists(row.KnownRoot)) Process.Start(new ProcessStartInfo("explorer.exe", row.KnownRoot) { UseShellExecute = true });
            else Notice.Show(window, "No existing local folder is known on this PC. Use Set up / locate folder.", "Mirara", MessageBoxButton.OK, MessageBoxImage.None);
        }

        internal bool CanOpenSelectedFolder()
        {
            return grid.SelectedItems.Count == 1 && grid.SelectedItem is WorkspaceRow r && r.KnownRoot != null && Directory.Exists(r.KnownRoot);
        }

        /// <summary>
        /// Leaves switchTo as it was; only nextAction tells the caller to create a new workspace.
        /// </summary>
        internal void NewWorkspace()
        {
            nextAction = "new";
            window.DialogResult = true;
        }

        internal void GridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Delete accepts any number of selected rows.
            delete.IsEnabled = grid.SelectedItems.Count > 0;
        }

        internal async void DeleteClicked(object sender, RoutedEventArgs e)
        {
            var names = new List<string>();
            foreach (var row in grid.SelectedItems.OfType<WorkspaceRow>().ToArray())
            {
                // Each row is confirmed on its own. "Default" and the current workspace are
                // skipped without a prompt.
                if (row.Name != "Default" && row.Name != owner.WorkspaceName && Notice.Show(window, $"Remove {row.Name} from the server and desktop?", "Delete workspace", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) names.Add(row.Name);
            }
            if (names.Count == 0) return;
            // Disabling the button panel also blocks closing through WindowClosing and makes
            // IsIdle report false until the server calls finish.
            buttons.IsEnabled = false;
            try
            {
                if (names.Contains(owner.WorkspaceName)) await owner.SwitchWorkspace("Default");
                await owner.api!.Command(System.Net.Http.HttpMethod.Post, "v1/workspaces/delete", names.ToArray());
                // Reloading the catalog and rebuilding the rows reapplies the current filters, so
                // deleted workspaces disappear from the grid.
                owner.catalog = await owner.api.Catalog();
                LoadEntries();
            }
            catch (Exception exception) { Notice.Show(window, exception.Message, "Mirara"); } finally { buttons.IsEnabled = true; }
        }

        internal void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!buttons.IsEnabled) e.Cancel = true;
        }

        /// <summary>
        /// Unlike Choose, this takes the name directly, without checking the selection or any
        /// button state.
        /// </summary>
        internal void EditNamed(string name)
        {
            switchTo = name;
            nextAction = "edit";
            window.DialogResult = true;
        }

        internal void SwitchNamed(string name)
        {
            switchTo = name;
            nextAction = "switch";
            window.DialogResult = true;
        }

        internal bool IsIdle()
        {
            return buttons.IsEnabled;
        }

        internal void SearchChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        internal void HideTestsToggled(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        internal void ReadyToggled(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }
    }
}
