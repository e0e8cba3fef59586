/*
 * Builds and runs the desktop dialogs for creating, editing, locating, browsing and deleting
 * workspaces, and applies each outcome to the server, the local folder and saved preferences.
 * WorkspaceForm collects a name, folder, repository and view; NewWorkspace and ChooseFolder use
 * its result to call the server and then update preferences. BrowseWorkspaces records the user's
 * choice in switchTo and nextAction, then runs the matching action once its dialog closes. Server
 * calls come before local changes, so a failed request leaves the current workspace and saved
 * folders as they were. The file ends with small helpers for grid rows, keys and window events.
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
using System.Windows.Input;
using Mirara.Core;
using Microsoft.Win32;

namespace Mirara.Desktop;

public sealed partial class MainWindow:Window
{
 /// <summary>
 /// Shows a modal form and returns the trimmed name, the folder text, the chosen repository and a
 /// view, or null if the dialog is cancelled. With create false the name is read-only and view
 /// stays null, since only the folder can change.
 /// </summary>
 private (string name,string root,string repo,Mirara.Core.WorkspaceView? view)? WorkspaceForm(bool create)
 {
  var panel=new StackPanel{Margin=new Thickness(22)}; panel.Children.Add(Heading(create?"Create a workspace on this PC":"Set up workspace on this PC",18));panel.Children.Add(new TextBlock{Text="Computer: "+Environment.MachineName,Margin=new Thickness(0,0,0,16)});
  // When editing, the mode box is disabled and never added to the panel, so its SelectedIndex
  // stays 0 and Customize treats the form as stream mode.
  var mode=new ComboBox{ItemsSource=new[]{"Stream workspace","Classic workspace (depot mappings)"},SelectedIndex=0,IsEnabled=create,Margin=new Thickness(0,0,0,10)};
  if(create)panel.Children.Add(mode);panel.Children.Add(new TextBlock{Text="Stream"});var repository=WorkspaceRepositoryPicker(create);panel.Children.Add(repository);
  panel.Children.Add(new TextBlock{Text="Workspace name"});var name=new TextBox{Text=create?"":WorkspaceName,IsReadOnly=!create,Margin=new Thickness(0,5,0,12)};panel.Children.Add(name);
  panel.Children.Add(new TextBlock{Text="Local project folder (required)"});var root=new TextBox{Text=create?"":KnownFolder(selectedWorkspace)??"",Margin=new Thickness(0,5,0,8)};panel.Children.Add(root);
  var browse=new Button{Content="Browse…",HorizontalAlignment=HorizontalAlignment.Left};panel.Children.Add(browse);bool automatic=true;
  // The folder follows the name only until Browse picks a folder, which clears automatic so later
  // name edits keep the browsed path.
  name.TextChanged+=(_,_)=>{if(automatic)root.Text=Preferences.DefaultWorkspaceRoot(name.Text.Trim());};
  // When creating, each typed chunk is dropped unless Preferences.AllowedFolderText accepts it.
  root.PreviewTextInput+=(_,e)=>{if(create)e.Handled=!Preferences.AllowedFolderText(e.Text);};
  // When creating, the Delete key is swallowed unless the folder text ends with a backslash.
  root.PreviewKeyDown+=(_,e)=>{if(create&&e.Key==Key.Delete&&!root.Text.EndsWith(@"\"))e.Handled=true;};
  // An empty folder box opens the dialog at Preferences.WorkspaceBrowseRoot; otherwise it opens at
  // the trimmed text.
  browse.Click+=(_,_)=>{var d=new Microsoft.Win32.OpenFolderDialog{Title="Choose the complete project folder",FolderName=(root.Text.Trim().Length==0?Preferences.WorkspaceBrowseRoot():root.Text.Trim())};if(d.ShowDialog(this)==true){root.Text=d.FolderName;automatic=false;}};
  panel.Children.Add(new TextBlock{Text="The folder will be created if needed. Existing files stay in place. Server files are downloaded when you choose Sync all. Use a separate folder for each workspace.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,12)});
  var mapping=new WorkspaceMappingEditor(catalog.Repositories,(repository.SelectedItem as Mirara.Core.Repository)?.Name??catalog.Repositories[0].Name,api){Visibility=Visibility.Collapsed};
  var generated=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,8)};
  // Keeps the mapping editor and help text in step with the mode and repository. If the editor's
  // repository differs from the chosen one, it loads a Basic preset for that repository's mode and
  // drops the preset if it fails validation. Otherwise it only renames the editor's repository,
  // and only when the view source has no whitespace.
  void Customize()
  {
   var defaultRepository=(repository.SelectedItem as Mirara.Core.Repository)?.Name??catalog.Repositories.FirstOrDefault()?.Name;
   if(mode.SelectedIndex==0&&defaultRepository!=null)
   {
    var repositoryText=repository.IsEditable?repository.Text.Trim():(repository.SelectedItem as Mirara.Core.Repository)?.Name??"";
    var selected=catalog.Repositories.FirstOrDefault(r=>r.Name==repositoryText);
    var repositoryChanged=mapping.RepositoryName!=(selected?.Name??defaultRepository);
    if(repositoryChanged)
    {
     // A repository missing from the catalog is treated as classic, so typed names get a classic
     // preset.
     var defaultView=WorkspaceViews.Generate((selected?.Mode??RepositoryMode.Classic)==RepositoryMode.Stream?WorkspaceMode.Stream:WorkspaceMode.Classic,selected?.Name??defaultRepository,name.Text.Trim(),PresetKind.Basic);
     if(defaultView.ValidationError==null)mapping.SetView(defaultView);
    }
    else if(mapping.RepositoryName!=defaultRepository&&!mapping.ViewSource.Any(char.IsWhiteSpace))mapping.RepositoryName=defaultRepository;
   }
   // The editor is shown only for classic mode when creating. Stream mode and editing rely on
   // the text below.
   mapping.Visibility=create&&mode.SelectedIndex==1?Visibility.Visible:Visibility.Collapsed;
   // Three texts: editor visible, stream mode without the editor, or classic mode without the
   // editor.
   generated.Text=mapping.Visibility==Visibility.Visible?"You can search, choose many selected branches, or edit mappings by standard Perforce view syntax.":mode.SelectedIndex==0?"Beginner preset: the chosen repository's default branch and everything below it. Classic repositories include //<name>/....; stream workspaces use a local folder map.":"Choose exactly which paths will be kept while you work offline. Inclusions are visible in the grid; exclusions are marked with a minus.";
  }
  // Runs once now so the editor and help text start filled, then again on every mode or repository
  // change.
  mode.SelectionChanged+=(_,_)=>Customize();repository.SelectionChanged+=(_,_)=>Customize();Customize();
  panel.Children.Add(generated);if(create)panel.Children.Add(mapping);
  Mirara.Core.WorkspaceView? view=null;var chosenRepo="";
  var error=new TextBlock{Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap}; panel.Children.Add(error);
  var save=new Button{Content=create?"Create workspace":"Save local folder",IsDefault=true,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};panel.Children.Add(save);
  // The dialog is 920 wide and 850 tall when creating, 600 when editing.
  var window=DialogWindow(create?"New workspace":"Set up local folder",new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},920,create?850:600);
  // The repository comes from the picked item, or else from the typed text. The first mode builds
  // a stream or classic view from the editor. The second mode uses the editor rules with the mode
  // of the chosen repository.
  save.Click+=(_,_)=>{try{var chosen=(repository.SelectedItem as Mirara.Core.Repository)?.Name??repository.Text.Trim();if(string.IsNullOrWhiteSpace(chosen))throw new InvalidOperationException("Create a repository in Administration before continuing.");var selected=catalog.Repositories.FirstOrDefault(r=>r.Name==chosen);if(create&&mode.SelectedIndex==0)view=selected?.Mode==RepositoryMode.Stream?WorkspaceViews.Stream(chosen,name.Text.Trim(),mapping.Progressive?WorkspaceStreamView.Progressive:WorkspaceStreamView.Full):WorkspaceViews.CustomClassicForRepository(chosen,name.Text.Trim(),mapping.Rules,Repo);else if(create)view=WorkspaceViews.Custom(selected?.Mode==RepositoryMode.Stream?WorkspaceMode.Stream:WorkspaceMode.Classic,chosen,name.Text.Trim(),mapping.Rules);
   // Any failure, including a view validation error, is shown in both the form and the status bar,
   // and the dialog stays open. chosenRepo is set only after a save succeeds.
   if(view?.ValidationError is{}viewError)throw new InvalidOperationException(viewError);chosenRepo=chosen;window.DialogResult=true;}catch(Exception ex){error.Text=status.Text=ex.Message;}};
  // The name is trimmed here but the folder text is returned as typed.
  return window.ShowDialog()==true?(name.Text.Trim(),root.Text,chosenRepo,view):null;
 }

 /// <summary>
 /// Checks that repositories exist, then shows the form and rejects a name already in the catalog.
 /// It registers the workspace on the server before configuring the local view and saving the
 /// folder. If the POST throws, the using block still disposes the prepared workspace and no
 /// preference is written.
 /// </summary>
 private async Task NewWorkspace(){
  if(catalog==null||catalog.Repositories.Length==0)throw new InvalidOperationException("No repositories are available. Ask an administrator to grant access or create one under Administration.");
  var form=WorkspaceForm(true);if(form==null)return;var(name,root,repo,view)=form.Value;
  if(catalog.Workspaces.Any(w=>w.Name==name))throw new IOException("That workspace already exists. Select it in My workspaces.");
  using(var prepared=new LocalWorkspace(root,api.Address,api.Username,name,repo)){
   // The folder is stored under WorkspaceKey(name) before SwitchWorkspace, which then sets local;
   // the status line relies on that.
   LogCommand("workspace create",name,repo,prepared.Root);await api.Command(HttpMethod.Post,"v1/workspaces",new{name,repo,root=prepared.Root,computer=Environment.MachineName,view});prepared.ConfigureView(view);preferences.Folders[WorkspaceKey(name)]=prepared.Root;preferences.Save();}
  catalog=await api.Catalog();
  await SwitchWorkspace(name);treeTabs.SelectedIndex=1;status.Text="Workspace created at "+local!.Root+". Use Server → Sync all to download existing repository files.";
 }

 /// <summary>
 /// Moves the current workspace to a new local folder. The server is updated first, and the old
 /// local workspace is replaced only after it accepts.
 /// </summary>
 private async Task ChooseFolder(){
  if(WorkspaceName=="")throw new InvalidOperationException("Select a workspace first.");
  var form=WorkspaceForm(false);if(form==null)return;
  // Paths are compared case-insensitively without trailing backslashes, so "C:\Work\Game\" against
  // a current root of "c:\work\game" returns with nothing changed.
  if(local!=null&&Path.GetFullPath(form.Value.root).TrimEnd('\\').Equals(local.Root.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))return;
  var next=new LocalWorkspace(form.Value.root,api.Address,api.Username,WorkspaceName,Repo);
  // If logging or the PATCH throws, the new instance is disposed and the error rethrown, leaving
  // the current local workspace active.
  try{LogCommand("workspace location",WorkspaceName,next.Root);await api.Command(HttpMethod.Patch,"v1/workspaces/"+Uri.EscapeDataString(WorkspaceName),new{root=next.Root,computer=Environment.MachineName});}
  catch{next.Dispose();throw;}
  local?.Dispose();local=next;preferences.Folders[FolderKey]=next.Root;preferences.Save();
  catalog=await api.Catalog();await Refresh();treeTabs.SelectedIndex=1;
  status.Text="Local folder saved: "+local.Root;
 }


 /// <summary>
 /// Adopts a folder whose stored metadata names this server, this user and a workspace the
 /// refreshed catalog still holds with the same repository. It then saves the folder, switches to
 /// the workspace and reports this computer and root to the server.
 /// </summary>
 private async Task LocateExistingWorkspace()
 {
  var picker=new OpenFolderDialog{Title="Locate an existing Mirara workspace folder"};
  if(picker.ShowDialog(this)!=true)return;
  var m=WorkspaceFolders.Read(picker.FolderName);
  // Both server address and user must match exactly; otherwise nothing is saved.
  if(m.Server!=api.Address||m.User!=api.Username)throw new IOException("This folder belongs to another server or user. Connect with that account first.");
  catalog=await api.Catalog();if(!catalog.Workspaces.Any(w=>w.Name==m.Workspace&&w.Repo==m.Repo))throw new IOException("This workspace is deleted or no longer accessible on the server. Its local files remain intact.");
  preferences.Folders[WorkspaceKey(m.Workspace)]=picker.FolderName;preferences.Save();await SwitchWorkspace(m.Workspace);
  // Uses local!.Root, which SwitchWorkspace has set from the folder saved just above.
  await api.Command(HttpMethod.Patch,"v1/workspaces/"+Uri.EscapeDataString(m.Workspace),new{root=local!.Root,computer=Environment.MachineName});
  treeTabs.SelectedIndex=1;
 }

 /// <summary>
 /// After a Yes, deletes the current workspace on the server. The local workspace is disposed and
 /// its folder preference removed only after that call returns.
 /// </summary>
 private async Task DeleteWorkspace()
 {
  if(WorkspaceName=="")throw new IOException("Select a workspace first.");
  if(Notice.Show(this,"Delete workspace '"+WorkspaceName+"'?\n\nLocal files and repository history will be kept. Pending changelists must be submitted or cancelled first. Workspace names remain reserved for history.","Delete workspace",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
  // FolderKey is read into key before the delete, the dispose and the catalog refresh run.
  var key=FolderKey;await api.Command(HttpMethod.Delete,"v1/workspaces/"+Uri.EscapeDataString(WorkspaceName),null);local?.Dispose();local=null;preferences.Folders.Remove(key);preferences.Save();await RefreshCatalog();
  status.Text="Workspace deleted. Local files and repository history were kept.";
 }

 /// <summary>
 /// Writes every selected file's resolved local path, one per line, to the clipboard.
 /// </summary>
 private Task CopyLocalPaths(){var workspace=Local();Clipboard.SetText(string.Join(Environment.NewLine,Selection().Select(f=>workspace.Resolve(f.Path))));status.Text="Local file paths copied.";return Task.CompletedTask;}
 /// <summary>
 /// Uses only the first selected file and throws rather than opening Explorer on a folder that has
 /// not been created.
 /// </summary>
 private Task OpenContainingFolder(){var folder=Path.GetDirectoryName(Local().Resolve(Selection()[0].Path));if(!Directory.Exists(folder))throw new IOException("This file's local folder does not exist yet. Sync it from the Server tab first.");System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",folder){UseShellExecute=true});return Task.CompletedTask;}

 /// <summary>
 /// Reloads the catalog, then shows a filterable grid of the user's workspaces. Buttons and
 /// double-click actions store the choice in switchTo and nextAction and close the dialog; the
 /// action runs after ShowDialog returns. The quiet-feedback scope lasts until the method ends.
 /// </summary>
 private async Task BrowseWorkspaces(){using var quiet=QuietOperationFeedback();catalog=await api.Catalog();var panel=new DockPanel{Margin=new Thickness(18)};var top=new StackPanel();top.Children.Add(Heading("My workspaces · "+api.Username,18));top.Children.Add(new TextBlock{Text="A ready workspace has a local folder on this PC. Older CLI/test records need one-time setup. Deleting a workspace keeps local files and repository history.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
var search=new TextBox{ToolTip="Search workspace, repository, folder or computer",Margin=new Thickness(0,0,0,8)};top.Children.Add(search);var filters=new WrapPanel();var ready=new CheckBox{Content="Ready on this PC only",Margin=new Thickness(0,0,20,12)};var hideTests=new CheckBox{Content="Hide smoke-test workspaces",IsChecked=true};filters.Children.Add(ready);filters.Children.Add(hideTests);top.Children.Add(filters);
var note=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};top.Children.Add(note);
DockPanel.SetDock(top,Dock.Top);panel.Children.Add(top);var grid=Table();Column(grid,"Workspace","Name",180);Column(grid,"Repository","Repository",150);Column(grid,"State","State",175);Column(grid,"Local folder / saved location","LocalFolder",-1);Column(grid,"Computer","Computer",130);
var buttons=new WrapPanel{Margin=new Thickness(0,12,0,0)};DockPanel.SetDock(buttons,Dock.Bottom);panel.Children.Add(buttons);panel.Children.Add(grid);
var window=DialogWindow("My workspaces",panel,1220,650);
// nextAction is "" for a plain switch, or "edit", "setup" or "new".
string? switchTo=null;string nextAction="";
WorkspaceRow[] entries=Array.Empty<WorkspaceRow>();
// Buttons with an enabled predicate start disabled and are re-checked on each grid selection
// change; buttons without one stay enabled.
Button row(string text,Action action,Func<bool>? enabled=null){var button=new Button{Content=text};button.Click+=(_,_)=>action();button.IsEnabled=enabled==null;grid.SelectionChanged+=(_,_)=>button.IsEnabled=enabled==null||enabled();return button;}
buttons.Children.Add(row("Edit workspace…",()=>{switchTo=(grid.SelectedItem as WorkspaceRow)?.Name;nextAction="edit";window.DialogResult=true;},()=>grid.SelectedItem is WorkspaceRow d&&d.LocalAvailable));
buttons.Children.Add(row("Switch",()=>{switchTo=(grid.SelectedItem as WorkspaceRow)?.Name;nextAction="";window.DialogResult=true;},()=>grid.SelectedItem is WorkspaceRow d&&d.LocalAvailable));
buttons.Children.Add(row("Set up / locate folder…",()=>{switchTo=(grid.SelectedItem as WorkspaceRow)?.Name;nextAction="setup";window.DialogResult=true;},()=>grid.SelectedItem is WorkspaceRow d&&!d.LocalAvailable));
// Does nothing if the row's folder no longer exists on disk.
buttons.Children.Add(row("Open folder",()=>{if(grid.SelectedItem is WorkspaceRow d&&Directory.Exists(d.LocalFolder))System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",d.LocalFolder){UseShellExecute=true});},()=>grid.SelectedItem is WorkspaceRow d&&d.LocalAvailable));
buttons.Children.Add(row("New workspace…",()=>{nextAction="new";window.DialogResult=true;}));var delete=new Button{Content="Delete selected…"};buttons.Children.Add(delete);delete.IsEnabled=false;

 // Shows the rows that pass all active filters: ready on this PC, not a smoke-test fixture, and a
 // case-insensitive search match. It then copies the current status text into the note.
 void View()
 {
  var needle=search.Text.Trim();SetRows(grid,entries.Where(w=>(!ready.IsChecked!.Value||((dynamic)w).LocalAvailable)&&(!hideTests.IsChecked!.Value||((dynamic)w).HideByDefault==false)&&(needle==""||((string)((dynamic)w).Search)!.IndexOf(needle,StringComparison.OrdinalIgnoreCase)>=0)).ToArray(),w=>w.Name);
  note.Text=status.Text;
 }

 // Rebuilds rows from the catalog, sorted by name ignoring case. A known folder gives "Ready
 // here"; otherwise the folder column points to the recorded computer, or to "Not recorded" if
 // Host is empty. The search text joins name, repository, folder and computer with spaces.
 void Refresh(){entries=catalog.Workspaces.OrderBy(w=>w.Name,StringComparer.OrdinalIgnoreCase).Select(w=>{var folder=KnownFolder(w);var computer=w.Host=="" ? "Not recorded" : w.Host;var hide=WorkspaceViews.IsSmokeFixture(w.Name,w.Repo);return new WorkspaceRow(w.Name,w.Repo,folder!=null?"Ready here":"Needs setup",folder??"Saved on "+computer+"; locate the copied folder.",computer,folder!=null,hide,w.Name+" "+w.Repo+" "+(folder??"")+" "+computer);}).ToArray();View();}
 // Enabling depends only on the focused row being ready, though the handler below goes through
 // every selected row.
 grid.SelectionChanged+=(_,_)=>delete.IsEnabled=grid.SelectedItem is WorkspaceRow d&&d.LocalAvailable;
 // Each selected workspace other than the current one is confirmed on its own, then deleted on the server; local files stay.
 delete.Click+=async(_,_)=>{try{foreach(var d in grid.SelectedItems.OfType<WorkspaceRow>().ToArray())if(d.Name!=WorkspaceName&&Notice.Show(window,$"Remove {d.Name} from the server and desktop? Local files are kept.","Delete workspace",MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes){LogCommand("workspace delete",d.Name);await api.Command(HttpMethod.Delete,"v1/workspaces/"+Uri.EscapeDataString(d.Name));preferences.Folders.Remove(WorkspaceKey(d.Name));preferences.Save();}catalog=await api.Catalog();Refresh();}catch(Exception ex)when(ex is InvalidOperationException or IOException or HttpRequestException){note.Text=ex.Message;}};
 // One callback opens a workspace for editing; the other only sets switchTo, so nextAction keeps
 // its current value.
 WorkspaceListInteraction.Attach(grid,w=>(w as WorkspaceRow)?.Name,n=>{switchTo=n;nextAction="edit";window.DialogResult=true;},n=>{switchTo=n;window.DialogResult=true;},()=>nextAction=="");search.TextChanged+=(_,_)=>View();ready.Click+=(_,_)=>View();hideTests.Click+=(_,_)=>View();
 Refresh();
 // The catalog is refreshed however the dialog closed, before any chosen action runs.
 window.ShowDialog();await RefreshCatalog();if(nextAction=="new"){await NewWorkspace();return;}
 if(nextAction=="edit"&&switchTo!=null){await WorkspaceSettings(switchTo);return;}
 // After switching, the folder form opens when the user asked for setup or when no local folder
 // could be loaded.
 if(switchTo!=null){await SwitchWorkspace(switchTo);if(nextAction=="setup"||local==null)await ChooseFolder();}}

 private Task EditWorkspaceSettings()=>WorkspaceSettings(WorkspaceName);
 /// <summary>
 /// The repository chosen in the main window.
 /// </summary>
 private Repository SelectedRepository()=>selectedRepository??throw new InvalidOperationException("Select a repository first.");
/// <summary>
/// Each entry is a key, a column label and a width.
/// </summary>
private static readonly (string Key,string Label,double Width)[] ChangeFields={("Change","Change",95),("Description","Description",-1),("User","User",110),("Workspace","Workspace",160),("Repo","Depot / stream",150),("Date","Created",150),("Status","Status",90),("Access","Access",90)};
 private static readonly Brush Green=Theme.Accent;
 private record RecoveryKey(string Code,DateTimeOffset Expires);
 private sealed class GroupGrantEditor(string repo,string role){ public string Repo{get;}=repo; public string Role{get;set;}=role; }
 /// <summary>
 /// Attached bool on MainWindow that defaults to false.
 /// </summary>
 private static readonly DependencyProperty PendingActiveProperty=DependencyProperty.RegisterAttached("PendingActive",typeof(bool),typeof(MainWindow),new PropertyMetadata(false));
 /// <summary>
 /// Swaps in new rows and reselects the row whose key matches the previous selection. For example,
 /// "Alpha" stays selected if a row keyed "Alpha" is still present; otherwise nothing is selected.
 /// </summary>
 internal static void SetRows<T>(DataGrid grid,IEnumerable<T> items,Func<T,string> key)
 {
  var selected=(grid.SelectedItem is T value)?key(value):"";var rows=items.ToArray();grid.ItemsSource=new ListCollectionView(rows.Cast<object>().ToList());
  grid.SelectedItem=rows.FirstOrDefault(v=>key(v)==selected);
 }
 /// <summary>
 /// True when any non-excluded rule's depot path starts with "//name/". For example, repository
 /// "Game" matches "//Game/main/..." but not "//GameArt/...".
 /// </summary>
 private bool MapsRepository(Repository r){return workspaceSettings.View.Rules.Any(m=>!m.Exclude&&m.Depot.StartsWith("//"+r.Name+"/",StringComparison.Ordinal));}
 /// <summary>
 /// Ignored while the pending list is being rebuilt, so refills do not clear the staged selection.
 /// </summary>
 private void PendingSelectionChanged(object a,SelectionChangedEventArgs b){if(!rebuildingPending){staged.UnselectAll();RenderPendingFiles();RefreshCommands();}}
 private void SearchTextChanged(object a,TextChangedEventArgs b){RenderSearch();}
 private async void RestoreConnectionClicked(object a,RoutedEventArgs b){await RestoreConnection();}
 /// <summary>
 /// Only the "System" theme follows OS preference changes; the reapply is queued on the dispatcher.
 /// </summary>
 private void UserPreferenceChanged(object a,Microsoft.Win32.UserPreferenceChangedEventArgs b){if(preferences.Theme=="System")Dispatcher.BeginInvoke(new Action(ApplyAppearance));}
 /// <summary>
 /// Closing is cancelled while busy is set.
 /// </summary>
 private void WindowClosing(object a,System.ComponentModel.CancelEventArgs e){if(busy){e.Cancel=true;status.Text="Wait for the current transfer or submit to finish before closing.";}}
 /// <summary>
 /// Removes at most one oldest entry per call. With a limit of 3, adding a fourth draft drops the
 /// first.
 /// </summary>
 internal static void RememberDraft(List<ProtectionRule[]> list,ProtectionRule[] draft){list.Add(draft);if(list.Count>InlinePendingLimit)list.RemoveAt(0);}
 /// <summary>
 /// Fields are joined with newlines, so ("Game","src/a.txt",2) gives "Game\nsrc/a.txt\n2".
 /// </summary>
 internal static string PathKey(string repo,string path,int n)=>repo+"\n"+path+"\n"+n;
 /// <summary>
 /// Stops history following, the timer and watching before disposing the local workspace and the
 /// API client.
 /// </summary>
 private void WindowClosed(object a,EventArgs b){ClearFollowingHistory();watchTimer.Stop();StopWatching();local?.Dispose();api?.Dispose();}
 private bool IsLastWorkspace(Workspace w){return WorkspaceKey(w.Name)==preferences.LastWorkspace;}
 /// <summary>
 /// Ready means a known local folder and not a smoke-test fixture.
 /// </summary>
 private bool IsReadyWorkspace(Workspace w){return KnownFolder(w)!=null&&!WorkspaceViews.IsSmokeFixture(w.Name,w.Repo);}
 /// <summary>
 /// Reads the node's Tag as a path and drops trailing slashes first, so "//Game/src/" yields "src".
 /// </summary>
 internal static string NodeName(TreeViewItem n){return Path.GetFileName(((string)n.Tag).TrimEnd('/'));}
 /// <summary>
 /// Refreshes the picker entries before opening the menu below the picker.
 /// </summary>
 private void OpenWorkspacePicker(){RefreshWorkspacePicker();workspacePickerMenu.PlacementTarget=workspacePicker;workspacePickerMenu.Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom;workspacePickerMenu.IsOpen=true;}

}
