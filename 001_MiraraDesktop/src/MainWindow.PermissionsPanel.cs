/*
 * Builds the access-control panel of the main window. The top half holds a searchable user/group
 * browser beside an effective-access tree, and the bottom half has tabs for an editable ordered
 * rule grid and a repository-grants table. The saved protection table is fetched from
 * "v1/admin/protections" before any control exists. Every control, column, toolbar button and
 * context-menu item is then created and its events routed to one ProtectionsEditor. All control
 * references are assigned to that editor before editor.Start is awaited, and only after Start
 * completes is the root grid returned to the caller.
 */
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
 /// <summary>
 /// The protection table is awaited once, so a failing Get faults this task before any control is
 /// built; initial supplies the repository names for the grants tab.
 /// </summary>
 private async Task<FrameworkElement> BuildPermissionsPanel(Api connection, Administration initial)
 {
  // One editor holds the table, its draft history, the subject lists and the effective-access
  // tree; this method lays out its controls and joins its handlers.
  var editor=new ProtectionsEditor{owner=this,connection=connection,snapshot=initial,saved=await connection.Get<ProtectionTable>("v1/admin/protections"),paths=new(),targets=new(),rules=new(),undoHistory=new(),redoHistory=new(),lastDraft=[]};
  // This is the same collection the grid binds to below, so grid edits and editor changes act on
  // one instance.
  var rules=editor.rules;
  // The two star rows split the height equally around a 6-pixel splitter row (index 1, added near
  // the end), and each MinHeight stops a half from being dragged below 180 or 220 pixels.
  var root=new Grid{Margin=new Thickness(10)};
  root.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star),MinHeight=180});
  root.RowDefinitions.Add(new(){Height=new(6)});
  root.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star),MinHeight=220});
  var top=new Grid();
  // Star weights 1 and 2 split the width after the 6-pixel splitter: at 906 pixels the browser
  // gets 300 and the detail 600.
  top.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star),MinWidth=180});
  top.ColumnDefinitions.Add(new(){Width=new(6)});
  top.ColumnDefinitions.Add(new(){Width=new(2,GridUnitType.Star),MinWidth=350});
  root.Children.Add(top);
  var browser=new DockPanel();
  var search=new TextBox{ToolTip="Find users or groups",Margin=new(0,0,0,6)};
  DockPanel.SetDock(search,Dock.Top);
  browser.Children.Add(search);
  var subjects=new TabControl();
  // Each list shows the Username or Name property of the items the editor puts in it.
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
  // The fixed widths of 260 and 90 line these labels up over the tree's columns.
  var treeHeader=new StackPanel{Orientation=Orientation.Horizontal,Background=Theme.Background,Margin=new(0,0,0,3)};
  treeHeader.Children.Add(new TextBlock{Text="Depot / folder / file",Width=260,Padding=new(4)});
  treeHeader.Children.Add(new TextBlock{Text="Access level",Width=90,Padding=new(4)});
  treeHeader.Children.Add(new TextBlock{Text="Granted through",Padding=new(4)});
  DockPanel.SetDock(treeHeader,Dock.Top);
  detail.Children.Add(treeHeader);
  var tree=new TreeView{Background=Theme.Surface,BorderBrush=Theme.Border};
  detail.Children.Add(tree);
  var bottom=new DockPanel();
  Grid.SetRow(bottom,2);
  root.Children.Add(bottom);
  // The note is docked before the TabControl is added, because a DockPanel's last child fills the
  // remaining space.
  TextBlock note=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,5,0,0)}; DockPanel.SetDock(note,Dock.Bottom); bottom.Children.Add(note);
  var editors=new TabControl(); bottom.Children.Add(editors);
  var default_edit_rules_tab=new DockPanel();
  editors.Items.Add(new TabItem{Header="Access rules",Content=default_edit_rules_tab});var toolbar=new DockPanel{Margin=new(0,3,0,4)};DockPanel.SetDock(toolbar,Dock.Top);default_edit_rules_tab.Children.Add(toolbar);

  // Docked right, the save buttons stay at the toolbar's right edge while the WrapPanel of tools
  // takes the rest of the width and wraps.
  var saveTools=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(saveTools,Dock.Right);toolbar.Children.Add(saveTools);

  var tools=new WrapPanel();toolbar.Children.Add(tools);

  // Column sorting is turned off because row order is precedence, as the tooltip states, and a
  // sorted view would hide that order.
  var grid=Table(); grid.IsReadOnly=false; grid.FontSize=11; grid.RowHeight=22; grid.MinRowHeight=22; grid.CanUserResizeRows=false; grid.RowHeaderWidth=0; grid.HeadersVisibility=DataGridHeadersVisibility.Column; grid.GridLinesVisibility=DataGridGridLinesVisibility.All; grid.SelectionMode=DataGridSelectionMode.Single; grid.CanUserSortColumns=false; grid.ItemsSource=rules;
  default_edit_rules_tab.Children.Add(grid);
  grid.ToolTip="Ordered access rules: last matching row wins within repository grants. Names support *, ?, comma-separated matches and ! exclusions. Folder/File uses //depot/path; ... matches descendants. Super uses an exact user and //... . Host * means any host; host restrictions are not supported.";
  // A row whose Role is "super" cannot have its Comment cell edited; its other cells stay
  // editable.
  grid.BeginningEdit += (_,e)=>{var r=e.Row.Item as RuleEditor;if(r!=null&&r.Role=="super"&&e.Column.Header as string=="Comment")e.Cancel=true;};
  // Each style is based on the current theme style, so it adds setters instead of replacing the
  // theme.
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
  // The selected-row trigger comes last, and later triggers win for the same property, so a
  // selected "none" row shows white instead of red.
  var selectedRowTrigger=new Trigger{Property=DataGridRow.IsSelectedProperty,Value=true};
  selectedRowTrigger.Setters.Add(new Setter(DataGridRow.ForegroundProperty,Brushes.White));
  rowStyle.Triggers.Add(selectedRowTrigger);
  grid.RowStyle=rowStyle;
  // Each combo column writes its choice to the row as soon as the selection changes, not when the
  // cell is committed.
  void Choice(string h,string b,IEnumerable<string> c,double w)=>grid.Columns.Add(new DataGridComboBoxColumn{Header=h,SelectedItemBinding=new Binding(b){UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged},ItemsSource=c,Width=w});
  void SubjectColumn()=>Column(grid,"Name","Subject",150);
  Choice("Access Level","AccessLevel","no access;read;write;super".Split(';'),100);
  Choice("User/Group","SubjectType","user;group".Split(';'),90);
  SubjectColumn();
  // Host has a plain read-only binding, so the loop below leaves it out.
  grid.Columns.Add(new DataGridTextColumn{Header="Host",Binding=new Binding("Host"),IsReadOnly=true,Width=75});

  // The final MinWidth of 160 applies to the Comment column, the last one added.
  Column(grid,"Folder/File","FolderFile",330); Column(grid,"Comment","Comment",-1); grid.Columns[grid.Columns.Count-1].MinWidth=160;
  // Each editable text column is made two-way, updates on every keystroke, and reports errors
  // through IDataErrorInfo on the row.
  foreach(var col in grid.Columns.OfType<DataGridTextColumn>().Where(c=>!c.IsReadOnly))if(col.Binding is Binding{} b){b.Mode=BindingMode.TwoWay;b.UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged;b.ValidatesOnDataErrors=true;} 
  // The button's Tag keeps its plain text so the context menu can reuse it as a header.
  Button ToolButton(string text,string icon,string tip,Action action)
  {
   var button=new Button{Content=IconLabel(icon,text),Tag=text,ToolTip=tip,Margin=new(0,0,4,0)};
   button.Click+=(_,_)=>action();
   tools.Children.Add(button);
   return button;
  }
  // Save buttons get no click handler here; only history is passed on, to Start.
  Button SaveButton(string text,string icon,string tip)
  {
   var button=new Button{Content=IconLabel(icon,text),Tag=text,ToolTip=tip,Margin=new(4,0,0,0)};
   saveTools.Children.Add(button);
   return button;
  }
  var save=SaveButton("Save edits","Submit","Save the complete ordered table atomically. Stale edits are rejected.");
  var reload=SaveButton("Revert edits","Revert","Discard unsaved table edits and read the latest server rules.");
  var history=SaveButton("History…","History","Review saved server configurations and restore an earlier revision.");
  Button undo=null,redo=null,add=null,duplicate=null,remove=null,up=null,down=null;
  // Undo and redo step through earlier drafts; a new row goes at the end, where it has the
  // highest precedence, aimed at the folder selected in the tree.
  undo=ToolButton("Undo","Revert","Undo the last draft edit (Ctrl+Z).",()=>editor.PreviewHistory(false));
  redo=ToolButton("Redo","Redo","Redo an undone draft edit (Ctrl+Y).",()=>editor.PreviewHistory(true));
  add=ToolButton("Add row","Add","Add a rule for the selected user/group and depot, folder or file.",editor.Add);
  duplicate=ToolButton("Duplicate row","Copy","Duplicate the selected rule below it.",editor.Duplicate);
  remove=ToolButton("Remove row","Delete","Remove the selected rule from the draft (Delete).",editor.RemoveSelected);
  up=ToolButton("Move up","Up","Move earlier: lower precedence (Ctrl+Up).",editor.MoveUp);down=ToolButton("Move down","Down","Move later: higher precedence (Ctrl+Down).",editor.MoveDown);
  tools.Children.Add(new TextBlock{Text="?",Foreground=Theme.IconBlue,FontWeight=FontWeights.SemiBold,FontSize=16,Width=24,TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Center,ToolTip=grid.ToolTip});
  // Collection changes, selection changes and grid key presses all go to the editor.
  rules.CollectionChanged+=editor.RulesCollectionChanged;
  grid.SelectionChanged+=editor.GridSelectionChanged;
  grid.PreviewKeyDown+=editor.PreviewKeyDown;
  var ruleMenu=new ContextMenu();
  // Each menu item mirrors one toolbar button: its enabled state is copied from the button
  // whenever the menu opens, and a click raises the button's Click so the same action runs,
  // checked again against IsEnabled.
  foreach(var button in new[]{add,duplicate,remove,up,down}){var item=new MenuItem{Header=button.Tag,ToolTip=button.ToolTip};ruleMenu.Opened+=(_,_)=>item.IsEnabled=button.IsEnabled;item.Click+=(_,_)=>{if(button.IsEnabled)button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));};ruleMenu.Items.Add(item);}
  // A right press is marked handled so it does not change the grid's selection, and the menu acts
  // on the row already selected.
  grid.PreviewMouseRightButtonDown+=(_,e)=>e.Handled=true;
  grid.ContextMenu=ruleMenu;
  var rights=new DockPanel{Margin=new(6)};editors.Items.Add(new TabItem{Header="Repository grants",Content=rights});
  var available=new WrapPanel{Margin=new(0,0,0,7)};DockPanel.SetDock(available,Dock.Top);rights.Children.Add(available);
  // The first repository is preselected; with an empty list nothing is selected.
  var repoChoice=new ComboBox{Width=200,ItemsSource=initial.Repositories.Select(r=>r.Name),SelectedIndex=0,ToolTip="Repository for the selected user or group."};
  var roleChoice=new ComboBox{Width=135,ItemsSource="none;reader;writer;maintainer".Split(';'),SelectedIndex=0,ToolTip="Maximum repository role. None removes this direct user or group grant."};
  var applyRepository=new Button{Content="Apply grant to selected user / group",ToolTip="Save the repository grant for the subject selected on the left."};
  available.Children.Add(repoChoice);available.Children.Add(roleChoice);available.Children.Add(applyRepository);
  // The grants table reads the Repo, Kind, Subject and Role properties of its rows.
  var grants=Table();Column(grants,"Depot","Repo",200);Column(grants,"Type","Kind",80);Column(grants,"Name","Subject",150);Column(grants,"Role","Role",120);rights.Children.Add(grants);
  // Controls are handed to the editor only after all of them exist, and before Start runs.
  editor.subjects=subjects;editor.users=users;editor.groups=groups;editor.search=search;editor.grid=grid;editor.tools=tools;editor.saveTools=saveTools;editor.caption=caption;editor.tree=tree;editor.note=note;
  editor.save=save;editor.reload=reload;editor.undo=undo;editor.redo=redo;editor.add=add;editor.duplicate=duplicate;editor.remove=remove;editor.up=up;editor.down=down;
  editor.editorTabs=editors;editor.grants=grants;editor.repoChoice=repoChoice;editor.roleChoice=roleChoice;editor.root=root;
  // The horizontal splitter is added last, so it draws above both halves in row 1.
  var divider2=new GridSplitter{Height=6,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch};Grid.SetRow(divider2,1);root.Children.Add(divider2);
  // The panel is returned only after the editor's startup completes.
  await editor.Start(applyRepository,history);
  return root;
 }
}}
