using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Mirara.Core;
using MessageBox = System.Windows.MessageBox;
namespace Mirara.Desktop
{
public sealed partial class MainWindow : Window
{
 private async Task<FrameworkElement> BuildPermissionsPanel(Api connection, Administration initial)
 {
  var saved = await connection.Get<ProtectionTable>("v1/admin/protections");
  var paths = new Dictionary<string,HashSet<string>>();
  async Task RefreshRepositoryFolders()
  {
   foreach(var repo in initial.Repositories)
   {
    var result=await connection.Execute(["dirs","-D",repo.Name,"//..."],Array.Empty<string>());
    // A failed listing leaves this depot out of paths, so its tree node shows no folders. After is
    // still called.
    if(!result.IsSuccessStatusCode){ await connection.After(); continue; }
    // Each refresh replaces the depot's folder set rather than adding to it.
    var set=paths[repo.Name]=new();
    foreach(var line in result.Lines)
    {
     // Only "text" lines carrying a "dir" field name a folder.
     if(line.Code=="text" && line.Fields.TryGetValue("dir",out var dir))set.Add(dir);
    }
    await connection.After();
   }
  }
  // Folders are read only here, once, when the panel is built.
  await RefreshRepositoryFolders();
  var rules = new ObservableCollection<RuleEditor>();
  bool dirty=false,working=false,loading=false;
  var root=new Grid{Margin=new Thickness(10)};
  root.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star),MinHeight=180});
  root.RowDefinitions.Add(new(){Height=new(6)});
  root.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star),MinHeight=220});
  var top=new Grid();
  top.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star),MinWidth=180});
  top.ColumnDefinitions.Add(new(){Width=new(6)});
  top.ColumnDefinitions.Add(new(){Width=new(2,GridUnitType.Star),MinWidth=350});
  root.Children.Add(top);
  var browser=new DockPanel();
  var search=new TextBox{ToolTip="Find users or groups",Margin=new(0,0,0,6)};
  DockPanel.SetDock(search,Dock.Top);
  browser.Children.Add(search);
  var subjects=new TabControl();
  var users=new ListBox{DisplayMemberPath="Username"}; 
  var groups=new ListBox{DisplayMemberPath="Name"};
  subjects.Items.Add(new TabItem{Header="Users",Content=users});
  subjects.Items.Add(new TabItem{Header="Groups",Content=groups});
  browser.Children.Add(subjects);
  top.Children.Add(browser);
  var divider=new GridSplitter{Width=6,HorizontalAlignment=HorizontalAlignment.Stretch};
  Grid.SetColumn(divider,1);
  top.Children.Add(divider);
  var detail=new DockPanel{Margin=new(8,0,0,0)};
  Grid.SetColumn(detail,2);
  top.Children.Add(detail);
  TextBlock caption=new(){FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,6),TextWrapping=TextWrapping.Wrap}; DockPanel.SetDock(caption,Dock.Top); detail.Children.Add(caption);
  var treeHeader=new StackPanel{Orientation=Orientation.Horizontal,Background=Theme.Background,Margin=new(0,0,0,3)};
  treeHeader.Children.Add(new TextBlock{Text="Depot / folder / file",Width=260,Padding=new(4)});
  treeHeader.Children.Add(new TextBlock{Text="Access level",Width=90,Padding=new(4)});
  treeHeader.Children.Add(new TextBlock{Text="Granted through",Padding=new(4)});
  DockPanel.SetDock(treeHeader,Dock.Top);
  detail.Children.Add(treeHeader);
  var tree=new TreeView{Background=Theme.Surface,BorderBrush=Theme.Border};
  detail.Children.Add(tree);
  var targets=new Dictionary<string,(string Repo,string Folder)>();
  var bottom=new DockPanel();
  Grid.SetRow(bottom,2);
  root.Children.Add(bottom);
  TextBlock note=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,5,0,0)}; DockPanel.SetDock(note,Dock.Bottom); bottom.Children.Add(note);
  var editors=new TabControl(); bottom.Children.Add(editors);
  var default_edit_rules_tab=new DockPanel();
  editors.Items.Add(new TabItem{Header="Access rules",Content=default_edit_rules_tab});var toolbar=new DockPanel{Margin=new(0,3,0,4)};DockPanel.SetDock(toolbar,Dock.Top);default_edit_rules_tab.Children.Add(toolbar);

  var saveTools=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(saveTools,Dock.Right);toolbar.Children.Add(saveTools);

  var tools=new WrapPanel();toolbar.Children.Add(tools);

  var grid=Table(); grid.IsReadOnly=false; grid.FontSize=11; grid.RowHeight=22; grid.MinRowHeight=22; grid.CanUserResizeRows=false; grid.RowHeaderWidth=0; grid.HeadersVisibility=DataGridHeadersVisibility.Column; grid.GridLinesVisibility=DataGridGridLinesVisibility.All; grid.SelectionMode=DataGridSelectionMode.Single; grid.CanUserSortColumns=false; grid.ItemsSource=rules;
  default_edit_rules_tab.Children.Add(grid);
  grid.ToolTip="Ordered access rules: last matching row wins within repository grants. Names support *, ?, comma-separated matches and ! exclusions. Folder/File uses //depot/path; ... matches descendants. Super uses an exact user and //... . Host * means any host; host restrictions are not supported.";
  // Comments on super rows cannot be edited.
  grid.BeginningEdit += (_,e)=>{var r=e.Row.Item as RuleEditor;if(r!=null&&r.Role=="super"&&e.Column.Header as string=="Comment")e.Cancel=true;};
  var headerStyle=new Style(typeof(DataGridColumnHeader),(Style)FindResource(typeof(DataGridColumnHeader)));
  headerStyle.Setters.Add(new Setter(DataGridColumnHeader.PaddingProperty,new Thickness(4,2,4,2)));
  grid.ColumnHeaderStyle=headerStyle;
  var rowStyle=new Style(typeof(DataGridRow),(Style)FindResource(typeof(DataGridRow)));
  var noAccessTrigger=new DataTrigger{Binding=new Binding("Role"),Value="none"};
  noAccessTrigger.Setters.Add(new Setter(DataGridRow.ForegroundProperty,Theme.IconRed));
  rowStyle.Triggers.Add(noAccessTrigger);
  var superTrigger=new DataTrigger{Binding=new Binding("Role"),Value="super"};
  superTrigger.Setters.Add(new Setter(DataGridRow.FontWeightProperty,FontWeights.SemiBold));
  rowStyle.Triggers.Add(superTrigger);
  var selectedRowTrigger=new Trigger{Property=DataGridRow.IsSelectedProperty,Value=true};
  // This trigger comes after the others, so a selected row shows white even when its role is
  // "none".
  selectedRowTrigger.Setters.Add(new Setter(DataGridRow.ForegroundProperty,Brushes.White));
  rowStyle.Triggers.Add(selectedRowTrigger);
  grid.RowStyle=rowStyle;
  // Combo cells commit on selection rather than when the row is left.
  void Choice(string h,string b,IEnumerable<string> c,double w)=>grid.Columns.Add(new DataGridComboBoxColumn{Header=h,SelectedItemBinding=new Binding(b){UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged},ItemsSource=c,Width=w});
  void SubjectColumn()=>Column(grid,"Name","Subject",150);
  Choice("Access Level","AccessLevel","no access;read;write;super".Split(';'),100);
  Choice("User/Group","SubjectType","user;group".Split(';'),90);
  SubjectColumn();
  grid.Columns.Add(new DataGridTextColumn{Header="Host",Binding=new Binding("Host"),IsReadOnly=true,Width=75});

  Column(grid,"Folder/File","FolderFile",330); Column(grid,"Comment","Comment",-1); grid.Columns[grid.Columns.Count-1].MinWidth=160;
  // Editable text columns write back on every keystroke and report data errors.
  foreach(var col in grid.Columns.OfType<DataGridTextColumn>().Where(c=>!c.IsReadOnly))if(col.Binding is Binding{} b){b.Mode=BindingMode.TwoWay;b.UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged;b.ValidatesOnDataErrors=true;} 
  Button ToolButton(string text,string icon,string tip,Action action)
  {
   var button=new Button{Content=IconLabel(icon,text),Tag=text,ToolTip=tip,Margin=new(0,0,4,0)};
   button.Click+=(_,_)=>action();
   tools.Children.Add(button);
   return button;
  }
  Button SaveButton(string text,string icon,string tip)
  {
   var button=new Button{Content=IconLabel(icon,text),Tag=text,ToolTip=tip,Margin=new(4,0,0,0)};
   saveTools.Children.Add(button);
   return button;
  }
  var save=SaveButton("Save edits","Submit","Save the complete ordered table atomically. Stale edits are rejected.");
  var reload=SaveButton("Revert edits","Revert","Discard unsaved table edits and read the latest server rules.");
  var history=SaveButton("History…","History","Review saved server configurations and restore an earlier revision.");
  var undoHistory=new List<ProtectionRule[]>();var redoHistory=new List<ProtectionRule[]>();var lastDraft=Array.Empty<ProtectionRule>();
  // ScheduleRefresh reads these buttons, so nothing may trigger it before they are assigned below.
  // The CollectionChanged hookup comes after the buttons for this reason.
  Button undo=null,redo=null,add=null,duplicate=null,remove=null,up=null,down=null;
  ProtectionRule[] Snapshot()=>rules.Select(r=>r.ToRule()).ToArray();
  // Restores a draft without touching the undo or redo stacks. The loading flag stops every row
  // added from rebuilding the tree, and ScheduleRefresh at the end rebuilds it once. Setting
  // lastDraft makes the applied draft the base that the next edit pushes onto undo. The table is
  // marked dirty even when the draft equals the saved table.
  void Apply(ProtectionRule[] draft)
  {
   loading=true;
   rules.Clear();
   foreach(var r in draft)rules.Add(new(r));
   loading=false;
   lastDraft=draft;
   dirty=true;
   ScheduleRefresh();
  }
  void Resequence()
  {
   // Pushes the state before this edit, not the one after it. A new edit starts a new branch, so
   // redo entries no longer apply.
   undoHistory.Add(lastDraft);
   redoHistory.Clear();
   lastDraft=Snapshot();
   dirty=true;
   ScheduleRefresh();
  }
  void Move(int delta)
  {
   if(grid.SelectedItem is not RuleEditor selected)return;
   var index=rules.IndexOf(selected);var target=index+delta;
   // A move past either end does nothing and records no history step.
   if(target<0||target>=rules.Count)return;
   rules.Move(index,target);grid.SelectedItem=selected;Resequence();
  }
  TreeViewItem AccessNode(string label,string depot,string folder,string type,string name)
  {
   // The last matching row wins, so this scans from the end. A rule matches on "//..." or when its
   // path, with trailing dots trimmed, prefixes the folder plus "/". For example,
   // "//depot/src/..." becomes "//depot/src/", which matches folder "//depot/src" and
   // "//depot/src/lib".
   var rule=rules.LastOrDefault(r=>r.Depot==depot&&r.SubjectType==type&&r.Subject==name&&(r.FolderFile=="//..."||(!string.IsNullOrEmpty(r.FolderFile)&&(folder+"/").StartsWith(r.FolderFile.TrimEnd('.'),StringComparison.Ordinal))));
   var role=rule==null?"none":rule.Role;
   var row=new StackPanel{Orientation=Orientation.Horizontal};
   row.Children.Add(new TextBlock{Text=label,Width=260,Padding=new(4),VerticalAlignment=VerticalAlignment.Center});
   var level=new TextBlock{Text=role,Width=90,Padding=new(4),FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center};
   if(role=="none")level.Foreground=Theme.IconRed;
   row.Children.Add(level);
   row.Children.Add(new TextBlock{Text=rule==null?"no access":$"{rule.SubjectType} rule on {rule.FolderFile}",Padding=new(4),VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis});
   // Keyed by label, so a later node with the same label overwrites an earlier one.
   targets[label]=(depot,folder);
   return new TreeViewItem{Header=row,Tag=(depot,folder),IsExpanded=true};
  }
  void LoadAcl()
  {
   // While this runs, ScheduleRefresh will not start a nested rebuild.
   loading=true;
   try
   {
    caption.Text="";
    tree.Items.Clear();
    targets.Clear();
    string type,name;
    // Tab index 1 is Groups. The subject comes from the visible tab, and with nothing selected
    // there the panel stays empty.
    if(subjects.SelectedIndex==1){if(groups.SelectedItem is not UserGroup group)return;type="group";name=group.Name;}
    else{if(users.SelectedItem is not Account account)return;type="user";name=account.Username;}
    caption.Text=$"Access · {type} {name}";
    foreach(var repo in initial.Repositories)
    {
     var node=AccessNode(repo.Name,repo.Name,"//...",type,name);
     tree.Items.Add(node);
     if(!paths.TryGetValue(repo.Name,out var folders))continue;
     // Ordinal order keeps the folder list stable between rebuilds.
     foreach(var folder in folders.Order(StringComparer.Ordinal))node.Items.Add(AccessNode(folder,repo.Name,folder,type,name));
    }
   }
   finally{loading=false;}
  }
  void ScheduleRefresh()
  {
   undo.IsEnabled=undoHistory.Count>0;
   redo.IsEnabled=redoHistory.Count>0;
   save.IsEnabled=dirty&&!working;
   reload.IsEnabled=!working;
   if(dirty)note.Text="Unsaved edits. Save to apply them.";
   if(!loading)LoadAcl();
  }
  // Pushes the live snapshot rather than lastDraft, so redo also brings back cell edits that were
  // never recorded as a step.
  undo=ToolButton("Undo","Revert","Undo the last draft edit (Ctrl+Z).",()=>{if(undoHistory.Count==0)return;redoHistory.Add(Snapshot());var previous=undoHistory.Last();undoHistory.RemoveAt(undoHistory.Count-1);Apply(previous);});
  redo=ToolButton("Redo","Redo","Redo an undone draft edit (Ctrl+Y).",()=>{if(redoHistory.Count==0)return;undoHistory.Add(Snapshot());var next=redoHistory.Last();redoHistory.RemoveAt(redoHistory.Count-1);Apply(next);});
  // A new blank row goes at the end, where it has the highest precedence.
  add=ToolButton("Add row","Add","Add a rule for the selected user/group and depot, folder or file.",()=>{rules.Add(new());Resequence();});
  duplicate=ToolButton("Duplicate row","Copy","Duplicate the selected rule below it.",()=>{if(grid.SelectedItem is RuleEditor selected){var copy=new RuleEditor();copy.CopyFrom(selected);rules.Insert(rules.IndexOf(selected)+1,copy);}Resequence();});
  // If any selected row is a super row, nothing is removed.
  remove=ToolButton("Remove row","Delete","Remove the selected rule from the draft (Delete).",()=>{var selected=grid.SelectedItems.OfType<RuleEditor>().ToArray();if(selected.Length==0||selected.Any(r=>r.Role=="super"))return;foreach(var r in selected)rules.Remove(r);Resequence();});
  up=ToolButton("Move up","Up","Move earlier: lower precedence (Ctrl+Up).",()=>Move(-1));down=ToolButton("Move down","Down","Move later: higher precedence (Ctrl+Down).",()=>Move(1));
  tools.Children.Add(new TextBlock{Text="?",Foreground=Theme.IconBlue,FontWeight=FontWeights.SemiBold,FontSize=16,Width=24,TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Center,ToolTip=grid.ToolTip});
  rules.CollectionChanged+=(_,_)=>ScheduleRefresh();
  grid.SelectionChanged+=(_,_)=>{var selected=grid.SelectedItems.OfType<RuleEditor>().ToArray();duplicate.IsEnabled=selected.Length==1&&selected[0].Role!="super";remove.IsEnabled=selected.Length>0&&!selected.Any(r=>r.Role=="super");up.IsEnabled=selected.Length==1;down.IsEnabled=selected.Length==1;};
  // Ctrl+Enter fires with other modifiers held as well, but the other shortcuts need Control
  // alone. Delete is left to a cell's text box while a cell is being edited.
  grid.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter &&(Keyboard.Modifiers&ModifierKeys.Control)!=0){e.Handled=true;save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));return;}if(e.Key==Key.Delete&&e.OriginalSource is not TextBox){e.Handled=true;remove.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));return;}if(e.KeyboardDevice.Modifiers==ModifierKeys.Control&&e.Key==Key.Z){e.Handled=true;undo.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));return;}if(e.KeyboardDevice.Modifiers==ModifierKeys.Control&&e.Key==Key.Y){e.Handled=true;redo.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));return;}if(e.KeyboardDevice.Modifiers==ModifierKeys.Control&&e.Key==Key.Up){e.Handled=true;up.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));return;}if(e.KeyboardDevice.Modifiers==ModifierKeys.Control&&e.Key==Key.Down){e.Handled=true;down.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));}};
  var ruleMenu=new ContextMenu();
  // Each item copies its button's enabled state when the menu opens and checks it again on click.
  foreach(var button in new[]{add,duplicate,remove,up,down}){var item=new MenuItem{Header=button.Tag,ToolTip=button.ToolTip};ruleMenu.Opened+=(_,_)=>item.IsEnabled=button.IsEnabled;item.Click+=(_,_)=>{if(button.IsEnabled)button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));};ruleMenu.Items.Add(item);}
  // Handling the press stops the right click from changing the selected row, so menu actions apply
  // to the current selection.
  grid.PreviewMouseRightButtonDown+=(_,e)=>e.Handled=true;
  grid.ContextMenu=ruleMenu;
  var rights=new DockPanel{Margin=new(6)};editors.Items.Add(new TabItem{Header="Repository grants",Content=rights});
  var available=new WrapPanel{Margin=new(0,0,0,7)};DockPanel.SetDock(available,Dock.Top);rights.Children.Add(available);
  var repoChoice=new ComboBox{Width=200,ItemsSource=initial.Repositories.Select(r=>r.Name),SelectedIndex=0,ToolTip="Repository for the selected user or group."};
  var roleChoice=new ComboBox{Width=135,ItemsSource="none;reader;writer;maintainer".Split(';'),SelectedIndex=0,ToolTip="Maximum repository role. None removes this direct user or group grant."};
  var applyRepository=new Button{Content="Apply grant to selected user / group",ToolTip="Save the repository grant for the subject selected on the left."};
  available.Children.Add(repoChoice);available.Children.Add(roleChoice);available.Children.Add(applyRepository);
  var grants=Table();Column(grants,"Depot","Repo",200);Column(grants,"Type","Type",80);Column(grants,"Name","Subject",150);Column(grants,"Role","Role",120);rights.Children.Add(grants);
  // Lists only whole-depot rows. The array is a snapshot and does not follow later table edits
  // until this runs again.
  void RefreshGrants()=>grants.ItemsSource=rules.Where(r=>r.FolderFile=="//...").Select(r=>new{Repo=r.Depot,Type=r.SubjectType,r.Subject,Role=r.AccessLevel}).ToArray();
   void AddRepoRow(string depot,string type,string subject,string role){rules.Add(new(){Host="*",Depot=depot,FolderFile="//...",SubjectType=type,Subject=subject,AccessLevel=role, Path =$"//{depot}/..."});}
  applyRepository.Click+=(_,e)=>{if(repoChoice.SelectedItem is not string depot)return;string type,name;
   // Unlike the tree, this checks the user list first, whichever tab is showing.
   if(users.SelectedItem is Account u){type="user";name=u.Username;}
   else if(groups.SelectedItem is UserGroup ug){type="group";name=ug.Name;}
   else return;
   // Walks backwards so RemoveAt does not shift rows still to be visited. This drops every
   // whole-depot row for this subject that has an access level, and the new grant is then appended
   // last, where it has the highest precedence.
   for(int i=rules.Count-1;i>=0;i--){var r=rules[i];if(r.Depot==depot&&r.SubjectType==type&&r.Subject==name&&r.FolderFile=="//..."&&r.AccessLevel!="")rules.RemoveAt(i);}
   // "none" only removes the grant and adds no row.
   if ((string)roleChoice.SelectedItem!="none")
    AddRepoRow(depot,type,name,(string)roleChoice.SelectedItem);
   Resequence();
   RefreshGrants();
  };
  void LoadRules()
  {
   loading=true;
   // LoadRules never rebuilds the tree itself, so callers follow it with ScheduleRefresh.
   rules.Clear();
   foreach(var r in saved.Rules)rules.Add(new(r));
   loading=false;
   // The loaded table becomes the clean baseline: no undo or redo, nothing dirty.
   undoHistory.Clear();redoHistory.Clear();lastDraft=Snapshot();dirty=false;note.Text="";
   RefreshGrants();
  }
  void RefreshSubjects()
  {
   var text=search.Text;
   users.ItemsSource=initial.Users.Where(u=>u.Username.Contains(text,StringComparison.OrdinalIgnoreCase)).ToArray();
   groups.ItemsSource=initial.Groups.Where(g=>g.Name.Contains(text,StringComparison.OrdinalIgnoreCase)).ToArray();
  }
  save.Click+=async(_,_)=>
  {
   // Blocks a second save while one is in flight. Ctrl+Enter can also reach this handler.
   if(working)return;
   working=true;ScheduleRefresh();
   try
   {
    // Sends the revision of the table last read, so the server can reject the save if the table
    // changed since then. On failure the draft and its history stay as they were.
    saved=await connection.Put<ProtectionTable>("v1/admin/protections",new ProtectionTable{StateRevision=saved.StateRevision,Rules=Snapshot()});
    LoadRules();
    note.Text="Saved.";
   }
   catch(Exception ex){MessageBox.Show(this,ex.Message,"Mirara");}
   finally{working=false;ScheduleRefresh();}
  };
  // Reverting also clears undo and redo, because LoadRules resets them.
  history.Click+=async(_,_)=>await ShowProtectionHistory(connection,Window.GetWindow(this));users.SelectionChanged+=(_,_)=>LoadAcl();groups.SelectionChanged+=(_,_)=>LoadAcl();subjects.SelectionChanged+=(_,_)=>LoadAcl();search.TextChanged+=(_,_)=>RefreshSubjects();reload.Click+=async(_,_)=>{saved=await connection.Get<ProtectionTable>("v1/admin/protections");LoadRules();working=false;ScheduleRefresh();};
  var divider2=new GridSplitter{Height=6,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch};Grid.SetRow(divider2,1);root.Children.Add(divider2);
  // Tag holds a function that joins each row's fields with "|" and the rows with ",".
  root.Tag=(Func<string>)(()=>string.Join(",",rules.Select(r=>$"{r.Host}|{r.Depot}|{r.FolderFile}|{r.SubjectType}|{r.Subject}|{r.Path}|{r.AccessLevel}|{r.Comment}")));
  RefreshSubjects();
  // With no account matching the connected user, nothing is selected and the tree stays empty.
  users.SelectedItem=initial.Users.FirstOrDefault(u=>u.Username==connection.User);
  LoadRules();
  ScheduleRefresh();
  return root;
 }
 private async Task ShowProtectionHistory(Api source, Window owner = null)
 {
  var panel = new DockPanel { Margin = new(16) };
  var note = new TextBlock{Text="Saved permission configurations. Restoring creates a new revision and rechecks current Super and account safeguards.",TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,10)}; DockPanel.SetDock(note,Dock.Top); panel.Children.Add(note);
  var grid = Table();grid.SelectionMode=DataGridSelectionMode.Single;Column(grid,"Revision","Revision",65);Column(grid,"Saved","CreatedAt",185);Column(grid,"By","Actor",120);Column(grid,"Description","Description",-1);grid.Height=220;DockPanel.SetDock(grid,Dock.Top);panel.Children.Add(grid);
  var preview = new TextBox{IsReadOnly=true,AcceptsReturn=true,AcceptsTab=true,FontFamily=new("Consolas"),HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  var tools = new WrapPanel{Margin=new(0,10,0,0)}; DockPanel.SetDock(tools,Dock.Bottom); panel.Children.Add(tools);
  panel.Children.Add(preview);
  var restore=new Button{Content=IconLabel("Revert","Restore selected revision"),IsEnabled=false,ToolTip="Apply this saved configuration through normal validation and record a new revision."};tools.Children.Add(restore);
  var refresh=new Button{Content=IconLabel("Refresh","Refresh history")};
  tools.Children.Add(refresh);
  var dialog=DialogWindow("Permissions history · //spec/protections/rules.json",panel,1000,680);dialog.Owner=owner??this;
  ProtectionTable current=await source.Get<ProtectionTable>("v1/admin/protections");
  ProtectionHistory selected=null;
  int generation=0;
  // Restore stays disabled only when the server table has never been saved (revision 0) and the
  // selected revision has no rules. The preview shows one line per rule.
  grid.SelectionChanged+=(_,_)=>{selected=grid.SelectedItem as ProtectionHistory;restore.IsEnabled=selected!=null&&(current.StateRevision!=0||selected.Permissions.Any());preview.Text=selected==null?"":string.Join(Environment.NewLine,selected.Permissions.Select(ProtectionRuleText));};
  refresh.Click+=async(_,_)=>await load();restore.Click+=async(_,_)=>{if(selected==null||MessageBox.Show(owner??this,$"Restore revision {selected.Revision}? The server will validate it, check Super and the administrator's account, then append a new revision.","Mirara",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;try{await source.Put<ProtectionTable>("v1/admin/protections",new ProtectionTable{StateRevision=current.StateRevision,Rules=selected.Permissions.ToArray()});await load();}catch(Exception ex){MessageBox.Show(owner??this,ex.Message,"Mirara");}};
  // Loads before ShowDialog, which blocks until the dialog closes.
  await load();dialog.ShowDialog();

  // Each call bumps generation. A load that finishes after a newer one has started drops its
  // results and stays silent on errors, so only the latest load updates the grid or reports a
  // failure.
  async Task load(){var requested=++generation;try{
   var observed=await source.Get<ProtectionTable>("v1/admin/protections");
   var history=await source.Get<ProtectionHistory[]>("v1/admin/protections/history");
   // Refreshing current keeps the next restore's StateRevision in step with the history shown.
   if(requested!=generation)return;current=observed;
   grid.ItemsSource=history;grid.SelectedItem=history.FirstOrDefault();
  }catch(Exception ex){if(requested==generation)MessageBox.Show(owner??this,ex.Message,"Mirara");}}
 }
}}
