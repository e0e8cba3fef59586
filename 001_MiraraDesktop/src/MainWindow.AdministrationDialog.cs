/*
 * Nested helper classes that MainWindow uses to wire its dialogs and menus to its own state and to
 * the server client in owner.api. The administration handlers check the current selection and
 * often ask for confirmation before sending REST commands; some then refresh the window.
 * AdminButton runs its click action through the dialog's GuardedAdministrationCommand. GridSearch
 * filters a DataGrid by each row's text. PreferencesDialog builds choice lists and writes them
 * back to the preferences. FilesMenu forwards menu commands to owner methods and keeps its check
 * marks in step with the owner's filter flags.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Mirara.Core;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class AdministrationDialog
    {
        internal async Task RevokeSessions()
        {
            // The request is sent only when a session row is selected and the user confirms. The
            // user name is escaped so that spaces or slashes stay inside one path segment.
            if(sessions.SelectedItem is AdminSession session&&ConfirmAdministration("Revoke sessions","Sign "+session.User+" out everywhere?"))
                await owner.api.Command(HttpMethod.Delete,"v1/admin/users/"+Uri.EscapeDataString(session.User)+"/sessions",null);
        }
        internal bool CanRevokeSessions()
        {
            // Returns false for the signed-in user's own row, so an administrator cannot sign
            // themselves out from this list.
            return sessions.SelectedItem is AdminSession session&&session.User!=owner.api.Username;
        }
        internal async void Reload()
        {
            // Passes an already completed task, so whatever happens comes from
            // GuardedAdministrationCommand itself and not from a server call.
            await GuardedAdministrationCommand(()=>Task.CompletedTask);
        }
        internal async void AdministrationChanged(object sender,EventArgs e)
        {
            // Ignores the event once the window is no longer loaded, or when owner.api now refers
            // to a different client than source. A replaced connection therefore never starts a
            // refresh.
            if(!owner.IsLoaded||!ReferenceEquals(owner.api,source))return;
            await owner.RefreshAfterAdministration();
        }
        internal async void OpenStreams()
        {
            // The button stays disabled while the page opens, which blocks a second concurrent
            // open. The finally block re-enables it even after a failure. The catch stops the
            // exception from escaping this async void method.
            streamButton.IsEnabled=false;
            try
            {
                await owner.StreamsPage();
            }
            catch(Exception ex){Notice.Show(owner,ex.Message,"Streams",MessageBoxButton.OK,MessageBoxImage.None);}
            finally{streamButton.IsEnabled=true;}
        }
        internal async void EditUser(Account user)
        {
            await GuardedAdministrationCommand(()=>owner.AdminEditUser(window,user));
        }
        internal async void ResetUser(Account user)
        {
            await GuardedAdministrationCommand(()=>owner.AdminResetUser(window,user));
        }
        internal async Task EditGroup()
        {
            // Does nothing when no group is selected.
            if(groups.SelectedItem is AdminGroup group)await owner.AdminEditGroup(window,snapshot,group);
        }
        internal async Task CreateRepository()
        {
            // The name is logged before the request, so the log entry exists even if the request
            // throws. Both calls use the same trimmed text.
            owner.LogCommand("depot create",new[]{newRepo.Text.Trim()});
            await owner.api.Command(HttpMethod.Post,"v1/repos",new{name=newRepo.Text.Trim()});
            // Reached only if Command did not throw, so a name that failed stays in the box for
            // another try.
            newRepo.Clear();
        }
        internal async Task EditRepository()
        {
            if(repos.SelectedItem is AdminRepository repository)await owner.EditRepositoryPolicy(repository.Name,window);
        }
        internal async Task ReleaseLock()
        {
            // Returns without any request when no lock is selected or the confirmation is
            // declined.
            if(locks.SelectedItem is not FileLock fileLock||!ConfirmAdministration("Release checkout",$"Release {fileLock.User}'s checkout of {fileLock.Repo}/{fileLock.Path}?\n\nCoordinate with the owner before allowing someone else to edit. Their local work stays on disk."))return;
            owner.LogCommand("unlock --admin --owner",new[]{fileLock.User,"//"+fileLock.Repo+"/"+fileLock.Path});
            // The body carries the lock's CreatedAt value along with its repo, path and user,
            // exactly as shown in the list.
            await owner.api.Command(HttpMethod.Post,"v1/admin/locks/release",new{fileLock.Repo,fileLock.Path,fileLock.User,fileLock.CreatedAt});
            // The refresh is started but not awaited. Its result and any exception are discarded
            // here.
            message.Text=$"Released checkout from {fileLock.Path}.";_=owner.RefreshAfterAdministration();
        }
    }
    private sealed class AdminButton
    {
        public Button button;
        public Func<Task> action;
        public AdministrationDialog administration;
        internal async void Click(object sender,RoutedEventArgs e)
        {
            // Reads IsEnabled at click time, so an action whose button has been disabled does not
            // run.
            if(button.IsEnabled)await administration.GuardedAdministrationCommand(action);
        }
    }
    private sealed class GridSearch
    {
        public DataGrid grid;
        public TextBox search;
        internal void ApplyFilter()
        {
            // Filtering only happens when the source is a ListCollectionView. A blank search shows
            // every row. Otherwise a row stays if its ToString text contains the search text,
            // ignoring case; for example "repo" matches "MyRepo". A null ToString hides the row.
            if(grid.ItemsSource is ListCollectionView view)
                view.Filter=item=>string.IsNullOrWhiteSpace(search.Text)||(item.ToString()?.Contains(search.Text,StringComparison.OrdinalIgnoreCase)??false);
        }
        internal void SearchChanged(object sender,TextChangedEventArgs e)
        {
            ApplyFilter();
        }
    }
    private sealed class SystemThemeSubscription
    {
        public Microsoft.Win32.UserPreferenceChangedEventHandler systemThemeChanged;
        internal void Unsubscribe(object sender,EventArgs e)
        {
            // Removes the exact delegate instance held in the field. UserPreferenceChanged is a
            // static event, so a handler left attached keeps its target alive.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged-=systemThemeChanged;
        }
    }
    private sealed class PreferencesDialog
    {
        public StackPanel panel;
        public MainWindow owner;
        public ComboBox theme;
        public ComboBox size;
        public CheckBox automatic;
        public CheckBox reconnect;
        public CheckBox updates;
        public CheckBox autoInstall;
        public CheckBox sound;
        public ComboBox interval;
        public Window dialog;
        internal ComboBox AddChoice(string label,string[] values,string selected)
        {
            panel.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,8,0,4)});
            // If selected is not among values, the combo starts with no selection, and Save then
            // uses its fallback.
            var combo=new ComboBox{ItemsSource=values,SelectedItem=selected,MinHeight=28};
            panel.Children.Add(combo);
            return combo;
        }
        internal void Save(object sender,RoutedEventArgs e)
        {
            // With no selection, the theme falls back to "Light" and the size to "Small".
            owner.preferences.Theme=theme.SelectedItem as string??"Light";
            owner.preferences.InterfaceSize=size.SelectedItem as string??"Small";
            owner.preferences.AutoRefreshLocal=automatic.IsChecked.GetValueOrDefault();
            owner.preferences.ReconnectOnStartup=reconnect.IsChecked.GetValueOrDefault();
            owner.preferences.CheckForUpdates=updates.IsChecked.GetValueOrDefault();
            owner.preferences.AutoInstallUpdates=autoInstall.IsChecked.GetValueOrDefault();
            owner.preferences.SubmitSound=sound.IsChecked.GetValueOrDefault();
            // "30" gives 30 seconds. No selection, or text that is not a number, gives 10.
            owner.preferences.RefreshSeconds=int.TryParse(interval.SelectedItem as string,out var seconds)?seconds:10;
            // Preferences are saved first, then appearance and the watcher are reapplied from the
            // new values, and the dialog closes with a true result last.
            owner.preferences.Save();
            owner.ApplyAppearance();
            owner.UpdateWatcher();
            dialog.DialogResult=true;
        }
    }
    private sealed class FilesMenu
    {
        public Menu menu;
        public MainWindow owner;
        public MenuItem changed;
        public MenuItem deleted;
        public MenuItem unsynced;
        internal MenuItem AddMenu(string label,object[] entries)
        {
            var item=new MenuItem{Header=label};
            foreach(var entry in entries)item.Items.Add(entry);
            menu.Items.Add(item);
            return item;
        }
        internal Task Connect()
        {
            // Calls the event handler directly, so sender and args are null.
            owner.OpenConnection(null,null);
            return Task.CompletedTask;
        }
        internal Task Exit()
        {
            owner.busy=false;
            owner.Close();
            return Task.CompletedTask;
        }
        internal Task Sync()
        {
            // Each of these pairs calls the same owner method and differs only in the boolean it
            // passes.
            return owner.Sync(false);
        }
        internal Task SyncAll()
        {
            return owner.Sync(true);
        }
        internal Task Diff()
        {
            return owner.Diff(false);
        }
        internal Task DiffAll()
        {
            return owner.Diff(true);
        }
        internal Task Stage()
        {
            return owner.Stage(false);
        }
        internal Task StageAll()
        {
            return owner.Stage(true);
        }
        internal void ChangedToggled(object sender,RoutedEventArgs e)
        {
            // The new flag takes effect at once because the file list is re-rendered.
            owner.changedOnly=changed.IsChecked;
            owner.RenderFiles();
        }
        internal void DeletedToggled(object sender,RoutedEventArgs e)
        {
            owner.showDeleted=deleted.IsChecked;
            owner.RenderFiles();
        }
        internal void UnsyncedToggled(object sender,RoutedEventArgs e)
        {
            owner.unsyncedOnly=unsynced.IsChecked;
            owner.RenderFiles();
        }
        internal Task ClearFilters()
        {
            // The owner flags and the menu check marks are both reset, so they stay in agreement.
            // The text filter, folder prefix and tree selection are also cleared before a single
            // re-render.
            owner.changedOnly=false;
            owner.showDeleted=false;
            owner.unsyncedOnly=false;
            changed.IsChecked=false;
            deleted.IsChecked=false;
            unsynced.IsChecked=false;
            owner.filter.Clear();
            owner.folderPrefix="";
            owner.treeFile="";
            owner.treeSelection.Clear();
            owner.RenderFiles();
            return Task.CompletedTask;
        }
        internal void Opened(object sender,RoutedEventArgs e)
        {
            // Copies the owner's flags into the check marks each time the menu opens. The flags
            // can change while the menu is closed, for example through ClearFilters.
            changed.IsChecked=owner.changedOnly;
            deleted.IsChecked=owner.showDeleted;
            unsynced.IsChecked=owner.unsyncedOnly;
        }
    }
}
