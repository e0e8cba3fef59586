/*
 * Builds the main window's menu bar, the context menus of the two file trees, the keyboard
 * shortcuts, and several commands that open dialogs. Each entry comes from MenuAction, which pairs
 * a label with an async handler and sometimes a shortcut text and a WorkspaceCommand. The File
 * menu and the file context menu share the item lists from TreePendingActions and RevisionActions.
 * The three View filter items share one FilesMenu helper. Keyboard shortcuts pass through
 * CommandAvailability.DisabledReason before Run executes them. DialogWindow sizes and scales every
 * dialog shown here from the InterfaceSize preference.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mirara.Core;
namespace Mirara.Desktop;
public sealed partial class MainWindow : Window {
	/// <summary>
	/// Stores the new menu in mainMenu, then builds each top-level menu in turn. At the end the
	/// menu is added to shell inside a DockPanel docked to the top.
	/// </summary>
	void BuildMenus(){var menu=new Menu{Background=Brushes.Transparent,Margin=new Thickness(0,0,0,5)};mainMenu=menu;
		// The local Top helper adds its items in argument order and appends the new item to the
		// menu bar, so the order of the calls below is the order of the menus on screen.
		MenuItem Top(string header,params object[] items){var top=new MenuItem{Header=header};foreach(var entry in items)top.Items.Add(entry);menu.Items.Add(top);return top;}
		// Exit queues Close through Dispatcher.BeginInvoke, so the window closes after the menu
		// click handler has returned rather than inside it.
		var connection=Top("_Connection",MenuAction("Open connection…",()=>{OpenConnection();return Task.CompletedTask;},"",WorkspaceCommand.Always),MenuAction("All my workspaces…",BrowseWorkspaces,"Ctrl+W"),MenuAction("Refresh connection",RefreshCatalog),MenuAction("Change password…",ChangePassword),new Separator(),MenuAction("Sign out",SignOut),MenuAction("Exit",()=>{Dispatcher.BeginInvoke(Close);return Task.CompletedTask;}));
		// The extra connection entries land after Exit, because they are appended to the finished
		// Connection menu.
		AddConnectionMenus(connection);
		var workspace=Top("_Workspace",MenuAction("All my workspaces…",BrowseWorkspaces),MenuAction("New workspace…",NewWorkspace),MenuAction("Set up / locate folder…",ChooseFolder),MenuAction("Open existing workspace folder…",LocateExistingWorkspace),MenuAction("Workspace details",WorkspaceDetails),MenuAction("Edit workspace settings…",EditWorkspaceSettings),new Separator(),MenuAction("Get latest revision",()=>Sync(false),"",WorkspaceCommand.Sync),MenuAction("Sync all",()=>Sync(true),"",WorkspaceCommand.SyncAll),MenuAction("Verify existing local files",VerifyLocalFiles),MenuAction("Reconcile local changes…",Reconcile),MenuAction("Ignore rules…",EditIgnoreRules),MenuAction("Open local folder",OpenFolder),MenuAction("Delete workspace…",DeleteWorkspace));
		// The "Ctrl+D" text is only a label; the key itself is handled in the PreviewKeyDown
		// handler. The shared pending and revision actions are appended after the fixed File
		// entries.
		var file=Top("_File",MenuAction("Check out selected",Checkout),MenuAction("Unlock selected",Unlock),new Separator(),MenuAction("Compare with have revision…",()=>Diff(false),"Ctrl+D",WorkspaceCommand.DiffHave),MenuAction("Compare with head revision…",()=>Diff(true),"",WorkspaceCommand.DiffHead),MenuAction("Get revision / force update…",GetRevisions),MenuAction("Undo submitted changes…",UndoSubmittedChanges),MenuAction("Revision browser…",RevisionBrowser),MenuAction("History and lock details",History),MenuAction("Revert local changes…",Revert),new Separator(),MenuAction("Add to pending change",()=>Stage(false),"",WorkspaceCommand.Add),MenuAction("Mark for delete…",()=>Stage(true),"",WorkspaceCommand.Delete),MenuAction("Copy repository paths",CopyPaths),MenuAction("Copy local paths",CopyLocalPaths),MenuAction("Open containing folder",OpenContainingFolder));foreach(var item in TreePendingActions())file.Items.Add(item);
		foreach(var item in RevisionActions())file.Items.Add(item);
		// The three filter items start as null! because each click handler refers to the others
		// before they are all created. FilesMenu gets the real references at the end of the
		// unsynced setup.
		MenuItem changed=null!,deleted=null!,unsynced=null!;var files=new FilesMenu{menu=menu,owner=this};
		// "Only changed" and "Only not synced" exclude each other. Clicking one unchecks the other
		// and runs the other's toggle first, then its own, so at most one filter stays active.
		changed=new MenuItem{Header="Only changed files",IsCheckable=true};changed.Click+=(_,_)=>{unsynced.IsChecked=false;files.UnsyncedToggled(unsynced,new());files.ChangedToggled(changed,new());status.Text="Showing files that change local area.";};
		// showDeleted is read after DeletedToggled has run, so the status message reflects the new
		// state.
		deleted=new MenuItem{Header="Show deleted files",IsCheckable=true};deleted.Click+=(_,_)=>{files.DeletedToggled(deleted,new());status.Text=showDeleted?"Deleted files shown.":"Deleted files hidden.";};
		// The tooltip and the icon label describe the unsynced filter. Once all three items exist,
		// they are handed to FilesMenu.
		unsynced=new MenuItem{Header=IconLabel("Sync","Only files not synced"),IsCheckable=true,ToolTip="Show server revisions not present locally, including missing tracked files. Modified files are still protected by safe sync."};unsynced.Click+=(_,_)=>{changed.IsChecked=false;files.ChangedToggled(changed,new());files.UnsyncedToggled(unsynced,new());status.Text="Showing server files not present in this workspace.";};files.changed=changed;files.deleted=deleted;files.unsynced=unsynced;
		// Check marks are rebuilt from the filter flags each time the menu opens. The
		// state can change elsewhere, for example through Clear file filters.
		var view=Top("_View",MenuAction("Refresh workspace",Refresh,"F5"),changed,deleted,unsynced,WatchMenu(),MenuAction("Collapse all folders",CollapseFolders),MenuAction("Clear file filters",async()=>{await files.ClearFilters();status.Text="Filters cleared.";}),new Separator(),MenuAction("Activity log",ShowLog));view.SubmenuOpened+=files.Opened;AddPanelMenu(view);
		var repo=Top("_Repository",MenuAction("Streams…",StreamsPage),MenuAction("Branch from stream…",BranchFromStream,"",WorkspaceCommand.BranchFromStream),MenuAction("New repository…",NewRepository),MenuAction("Clean up smoke tests…",CleanupSmoke));
		var settings=Top("_Settings",MenuAction("Preferences…",EditPreferences));
		var help=Top("_Help",MenuAction("Send feedback…",SendFeedback,"",WorkspaceCommand.Always),MenuAction("Check for updates…",CheckForUpdates),MenuAction("Workspace workflow",Help),MenuAction("About Mirara",About));
		var menuRow=new DockPanel();menuRow.Children.Add(menu);DockPanel.SetDock(menuRow,Dock.Top);shell.Children.Add(menuRow);
	}
	/// <summary>
	/// Each call creates new item instances. A WPF element can have only one parent, so the File
	/// menu and every context menu need their own copies.
	/// </summary>
	object[] RevisionActions()=>new object[]{new Separator(),MenuAction("Resolve…",ResolveSelected),MenuAction("Merge from stream…",MergeSelected),MenuAction("Branch files…",()=>CopySelectedFiles(false),"",WorkspaceCommand.BranchFiles),MenuAction("Rename / move…",()=>CopySelectedFiles(true),"",WorkspaceCommand.MoveFiles),new Separator(),MenuAction("Lock (check out)",Checkout),MenuAction("Revision graph…",ShowRevisionGraph)};
	/// <summary>
	/// Builds a fresh menu on each call, so every tree gets its own menu instance.
	/// </summary>
	private ContextMenu BuildFileContextMenu(){
		var menu=new ContextMenu();
		menu.Items.Add(MenuAction("Open file",OpenSelectedFile,"",WorkspaceCommand.OpenFile));
		foreach(var item in new[]{MenuAction("Check out",Checkout),MenuAction("Unlock",Unlock),MenuAction("Mark for delete",()=>Stage(true),"",WorkspaceCommand.Delete),MenuAction("Get latest revision",()=>Sync(false),"",WorkspaceCommand.Sync),MenuAction("Add to pending change",()=>Stage(false),"",WorkspaceCommand.Add),MenuAction("Compare with have…",()=>Diff(false),"",WorkspaceCommand.DiffHave),MenuAction("Revert local changes…",Revert),MenuAction("Get revision / force update…",GetRevisions),MenuAction("Undo submitted changes…",UndoSubmittedChanges),MenuAction("Revision browser…",RevisionBrowser),MenuAction("History and lock details",History),MenuAction("Copy paths",CopyPaths),MenuAction("Copy local paths",CopyLocalPaths),MenuAction("Open containing folder",OpenContainingFolder)})menu.Items.Add(item);
		// File attributes is gated by WorkspaceCommand.HistoryFile, not a command of its own.
		menu.Items.Add(MenuAction("File attributes…",EditFileAttributes,"",WorkspaceCommand.HistoryFile));
		foreach(var item in TreePendingActions())menu.Items.Add(item);
		foreach(var item in RevisionActions())menu.Items.Add(item);
		return menu;
	}
	void SetupShortcutsAndContext(){
		foreach(var tree in new[]{serverTree,folderTree}){
			var contextMenu=BuildFileContextMenu();tree.ContextMenu=contextMenu;
			// Only the workspace folder tree gets the extra entries for switching and editing
			// workspaces, added after a separator.
			if(tree==folderTree){contextMenu.Items.Add(new Separator());contextMenu.Items.Add(MenuAction("Find / switch workspace…",BrowseWorkspaces));contextMenu.Items.Add(MenuAction("Edit current workspace…",EditWorkspaceSettings));}
		}
		SetupPendingContext();
		// Shortcuts are ignored while busy is set or while shell is not visible.
		PreviewKeyDown+=async(_,e)=>{
			if(busy||shell.Visibility!=Visibility.Visible)return;
			Func<Task>?action=null;bool ctrl=Keyboard.Modifiers.HasFlag(ModifierKeys.Control),shift=Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
			// Delete is tested first and acts only when focus is inside changelistTree and the
			// current delete command is DeleteChange. Otherwise it falls through to the other
			// keys, none of which match Delete, so the key keeps its normal behaviour.
			if(e.Key==Key.Delete&&changelistTree.IsKeyboardFocusWithin&&CurrentDeleteCommand()==WorkspaceCommand.DeleteChange)action=DeleteSelected;
			else if(e.Key==Key.F5)action=Refresh;else if(ctrl&&e.Key==Key.W)action=BrowseWorkspaces;else if(ctrl&&e.Key==Key.N)action=NewChange;else if(ctrl&&e.Key==Key.D)action=()=>Diff(false);else if(ctrl&&shift&&e.Key==Key.S)action=Submit;else if(ctrl&&e.Key==Key.F)action=OpenFindFiles;
			// e.Handled is set before the availability check, so a disabled shortcut is still
			// swallowed and does nothing. Ctrl+D maps explicitly to DiffHave because its action is
			// a new lambda; the other actions are identified through IdentifyCommand.
			if(action!=null){e.Handled=true;var disabled=CommandAvailability.DisabledReason(ctrl&&e.Key==Key.D?WorkspaceCommand.DiffHave:IdentifyCommand(action),CurrentCommands());if(disabled==null)await Run(action);}
		};
	}
	private static Border ReviewFooter(UIElement contents)=>new(){Background=Theme.Surface,CornerRadius=new CornerRadius(5),Padding=new Thickness(12,4,12,12),Margin=new Thickness(0,12,0,0),Child=contents};
	private Window DialogWindow(string title,UIElement content,double width=900,double height=560){
		// Unknown or missing sizes use 1. For example, "Large" gives 1.3, so the default 900×560
		// becomes 1170×728 before the work-area cap.
		var scale=preferences.InterfaceSize switch{"Medium"=>1.15,"Large"=>1.3,_=>1d};
		// The scale is applied as a LayoutTransform on the grid, so both the content and its
		// layout grow.
		var grid=new Grid{LayoutTransform=new ScaleTransform(scale,scale)};grid.Children.Add(content);
		// The requested size is capped to the screen work area. The minimum size of 480×260 is not
		// scaled. The main window is set as owner only when it is visible.
		var result=new Window{Icon=Brand.Source,Owner=IsVisible?this:null,Title=title,Width=Math.Min(width*scale,SystemParameters.WorkArea.Width),Height=Math.Min(height*scale,SystemParameters.WorkArea.Height),MinWidth=480,MinHeight=260,Content=grid,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Background,Foreground=Theme.Text,FontSize=FontSize};
		InstallAppearance(result.Resources);TrackDialogFeedback(result);return result;
	}
	/// <summary>
	/// ShowDialog blocks until the window closes, so the returned task is already complete.
	/// </summary>
	private Task TextWindow(string title,string text){var text1=new TextBox{Text=text,IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(18),BorderThickness=new Thickness(0)};var window=DialogWindow(title,text1);window.ShowDialog();return Task.CompletedTask;}
	/// <summary>
	/// Remembers the old repository and workspace names, reloads the catalog, and reselects the
	/// workspace by name, falling back to PreferredWorkspace. The repository is chosen from the
	/// workspace's repository, then the old repository name, then the first one. If the workspace
	/// name changed, a full SelectWorkspace runs; otherwise a plain Refresh.
	/// </summary>
	async Task RefreshCatalog(){string oldRepo=Repo,oldWorkspace=WorkspaceName;catalog=await api.Catalog();await LoadServerBranding();await RefreshServerWorkspaceDirectory();selectedWorkspace=catalog.Workspaces.FirstOrDefault(w=>w.Name==oldWorkspace)??PreferredWorkspace();selectedRepository=catalog.Repositories.FirstOrDefault(r=>r.Name==selectedWorkspace?.Repo)??catalog.Repositories.FirstOrDefault(r=>r.Name==oldRepo)??catalog.Repositories.FirstOrDefault();if(oldWorkspace!=WorkspaceName)await SelectWorkspace();else await Refresh();}
	/// <summary>
	/// When no local workspace is attached, the local root shows "Not attached".
	/// </summary>
	Task WorkspaceDetails()=>TextWindow("Workspace details",$"User: {api.Username}\nServer: {api.Address}\nRepository: {Repo}\nWorkspace: {WorkspaceName}\nLocal root: {local?.Root??"Not attached"}\nRole: {selectedRepository?.Role}\n\nDesktop workspaces are created with a required local root. Older CLI/test entries need one-time setup on this computer. Server shows submitted files; Workspace shows local files and missing tracked files.");
	/// <summary>
	/// The selected paths are logged first, then verified on a thread-pool thread through Task.Run.
	/// A refresh follows so the tree shows the result.
	/// </summary>
	async Task VerifyLocalFiles(){var workspace=Local();var paths=Selection().Select(f=>f.Path).ToArray();LogPaths("verify",paths);await Task.Run(()=>workspace.VerifyExisting(api,paths));await Refresh();status.Text="Matching existing files verified and acknowledged. No local files were replaced.";}
	/// <summary>
	/// RequireWriter runs before anything else. A null result from Prompt means the dialog was
	/// cancelled and nothing is sent. The id is URI-escaped inside the PATCH path.
	/// </summary>
	async Task EditDescription(){RequireWriter();var change=Change();var text=Prompt("Edit changelist","Description",change.Description,"Save");if(text==null)return;LogCommand("change edit",change.Id);await api.Command(HttpMethod.Patch,"v1/changelists/"+Uri.EscapeDataString(change.Id),new{description=text});await Refresh();status.Text="Description updated.";}
	/// <summary>
	/// A changelist chosen in the change directory takes priority over the current one. Only an
	/// admin or the owner passes the first check. Busy is forced to false so the availability check
	/// ignores the busy state. When changeDeletionConfirmation is set, it replaces the Yes/No
	/// notice. After the DELETE, the directory selection is cleared and both views are reloaded.
	/// </summary>
	async Task CancelChange(){var change=directorySelectedChange??Change();if(catalog?.User.Admin!=true&&change.User!=api?.Username)throw new InvalidOperationException("Only the owner or Super can delete this changelist.");var disabled=CommandAvailability.DisabledReason(WorkspaceCommand.DeleteChange,CurrentCommands() with{Busy=false});if(disabled!=null)throw new InvalidOperationException(disabled);if(!(changeDeletionConfirmation?.Invoke(change)??Notice.Show(this,"Delete empty changelist '"+change.Description+"'?\n\nWorkspace files and checkouts are kept.","Delete changelist",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes))return;LogCommand("change delete",ChangeLogArgument(change));await api.Command(HttpMethod.Delete,"v1/changelists/"+Uri.EscapeDataString(change.Id),null);directorySelectedChange=null;await Refresh();await LoadChangeDirectory();status.Text="Empty changelist deleted: "+change.Description;}
	/// <summary>
	/// Throws when no workspace is selected. Changelists are listed newest first. The detail box is
	/// docked to the bottom before the grid is added, so the grid, as the last child, fills the
	/// remaining space. Each selected file shows its action padded to eight characters, its path
	/// and its base revision.
	/// </summary>
	async Task BrowseChanges(){if(WorkspaceName=="")throw new InvalidOperationException("Select a workspace first.");var changes=await api.Changes(WorkspaceName);var panel=new DockPanel{Margin=new Thickness(18)};var title=Heading("All changelists · "+WorkspaceName,18);DockPanel.SetDock(title,Dock.Top);panel.Children.Add(title);var grid=Table();Column(grid,"Change","DisplayName",-1);Column(grid,"User","User",110);Column(grid,"Workspace","Workspace",160);Column(grid,"Status","Status",100);Column(grid,"Created","CreatedAt",200);grid.ItemsSource=changes.OrderByDescending(c=>c.CreatedAt);var detail=new TextBox{IsReadOnly=true,Height=140,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(0,12,0,0)};DockPanel.SetDock(detail,Dock.Bottom);panel.Children.Add(detail);panel.Children.Add(grid);grid.SelectionChanged+=(_,_)=>{if(grid.SelectedItem is Changelist c)detail.Text=string.Join("\n",c.Files.Values.Select(f=>$"{f.Action,-8} {f.Path}   base #{f.BaseRevision}"));};DialogWindow("Changelist history",panel,1100,620).ShowDialog();}
}
