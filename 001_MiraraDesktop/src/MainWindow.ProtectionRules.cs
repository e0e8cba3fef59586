/*
 * Drives the permissions editor, keeping a grid of editable protection rules in sync with a tree
 * that previews the effective access of the current user or group. Every rule edit, collection
 * change or history step passes through MarkDirty, which records undo history, recomputes the
 * dirty state, refreshes the buttons and rebuilds the preview tree from the proposed rules. Load
 * replaces the grid contents under a loading flag, so bulk changes add no history entries.
 * RunAsync guards asynchronous save or refresh work, and grid and keyboard handlers route into the
 * same add, remove, move and undo methods.
 */
using System.Collections.Specialized;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mirara.Core;
using OxyOrientation = System.Windows.Controls.Orientation;
namespace Mirara.Desktop;
/// <summary>Mirara administration desktop.</summary>
public sealed partial class MainWindow : Window
{
    // Captures target-editor state without creating mutable backing fields for every closure variable.
    sealed partial class ProtectionsEditor
    {
        internal void RemoveSelected() => Remove();
        internal void MoveUp() => Move(-1);
        internal void MoveDown() => Move(1);
        internal void RefreshCaption()
        {
            // A group caption warns that members may have more direct access, because the preview
            // only evaluates the group's own rules.
            var subject=SubjectName();caption.Text=$"{(dirty?"Unsaved preview":"Effective access")} for {SubjectKind()}: {subject}"+
                (SubjectKind()=="group"?" · members may have additional direct access":"");string? selected=(tree.SelectedItem as TreeViewItem)?.Tag?.ToString();
            // Selection and expansion are captured by tag before the tree is cleared, so the
            // rebuilt nodes can restore them.
            HashSet<string> expanded=TreeNodes(tree).Where(static node=>node.IsExpanded).Select(static node=>node.Tag?.ToString()??"").ToHashSet();
            bool firstBuild=tree.Items.Count==0;tree.Items.Clear();targets.Clear();if(subject=="")return;
            var proposed=rules.Select(static rule=>rule.Value).ToArray();
            // Repositories named "spec" or "unload" that are missing from the snapshot get a
            // synthesized root. It shows "super" for a user who matches any proposed user rule,
            // and "no access" otherwise. These roots are not added to targets, so Add ignores
            // them.
            foreach(var repo in new[]{"spec","unload"}.Where(n=>snapshot.Repositories.All(r=>r.Name!=n))){
                bool edit=SubjectKind()=="user"&&proposed.Any(rule=>rule.SubjectType==SubjectKind()&&ProtectionAccess.SubjectMatches(rule.Subject,subject));
                StackPanel panel=new(){Orientation=OxyOrientation.Horizontal};
                panel.Children.Add(new TextBlock{Text="//"+repo,Width=240});panel.Children.Add(new TextBlock{Text=edit?"super":"no access",Width=90,
                    Foreground=edit?Theme.IconGreen:Theme.IconRed});
                panel.Children.Add(new TextBlock{Text=repo=="spec"?"Administrative specifications":"Recoverable workspace archives",Foreground=Theme.Muted});
                var root=new TreeViewItem{Header=panel,Tag=repo+"/",ToolTip=repo=="spec"?"Super-only specifications and permission history. Use Administration → Specifications.":"Recoverable workspace archives. Use the Workspaces tab to archive or reload."};
                tree.Items.Add(root);
                if(repo=="spec")root.Items.Add(new TreeViewItem{Header="protections/rules.json",ToolTip="Versioned access-table configuration. Open saved history in Permissions."});
            }
            foreach(var repoName in snapshot.Repositories.Select(r=>r.Name)){
                // A repository with no listed check paths shows only its root, the empty path.
                var checkPaths=paths.GetValueOrDefault(repoName)??new(){""};
                var visible=new HashSet<string>(checkPaths,StringComparer.Ordinal);
                foreach(var rule in rules.Where(r=>r.Repo==repoName)){
                    var parts=rule.Path.Trim('/').Split('/',StringSplitOptions.RemoveEmptyEntries).TakeWhile(part=>part!="*").ToArray();
                    for(int i=1;i<=parts.Length;i++)visible.Add(string.Join('/',parts.Take(i)));
                }
                var nodes=new Dictionary<string,TreeViewItem>();
                // The last OrderBy sets the primary key to length, and the stable sort keeps depth
                // and ordinal order as tie-breakers. A parent path is a strict prefix of its
                // child, so it is shorter and its node exists before the child looks it up.
                foreach(var path in visible.OrderBy(static p=>p.Count(c=>c=='/')).ThenBy(static p=>p,StringComparer.Ordinal).OrderBy(static p=>p.Length)){
                    var effective=ProtectionAccess.ForPath(snapshot,proposed,SubjectKind(),subject,repoName,path);
                    string text=path==""?$"//{repoName}":path[(path.LastIndexOf('/')+1)..];
                    StackPanel row=new(){Orientation=OxyOrientation.Horizontal};
                    row.Children.Add(new TextBlock{Text=text,Width=240,TextTrimming=TextTrimming.CharacterEllipsis});
                    row.Children.Add(new TextBlock{Text=AccessLabel(effective.Role),Width=90,Foreground=effective.Role=="none"?Theme.IconRed:Theme.IconGreen});
                    row.Children.Add(new TextBlock{Text=effective.Sources,Foreground=Theme.Muted});
                    // Root tags take the form "repo/" and child tags "repo/path". This matches the
                    // synthesized roots, so selection and expansion restore across rebuilds.
                    string tag=repoName+"/"+path;
                    TreeViewItem item=new(){Header=row,Tag=tag,ToolTip=$"//{repoName}/{path}\n{effective.Role} · {effective.Sources}",
                        IsExpanded=expanded.Contains(tag)||(firstBuild&&path=="")};
                    nodes[path]=item;targets[tag]=(repoName,path);
                    if(path=="")tree.Items.Add(item);else{int i=path.LastIndexOf('/');(nodes[i<0?"":path[..i]].Items).Add(item);}
                    if(tag==selected)item.IsSelected=true;
                }
            }
        }
        /// <summary>
        /// Returns true when no snapshot repository has the given name.
        /// </summary>
        internal bool CheckPath(string n)=>snapshot.Repositories.All(r=>r.Name!=n);
        internal void UpdateButtons()
        {
            // Saving needs unsaved changes, no running operation and no rule with an error.
            save.IsEnabled=dirty&&!working&&rules.All(r=>r.Error=="");reload.IsEnabled=!working;undo.IsEnabled=!working&&undoHistory.Count>0;redo.IsEnabled=!working&&redoHistory.Count>0;add.IsEnabled=!working;
            // Rules with the super role cannot be duplicated or removed, which matches the guards
            // in Remove and Duplicate.
            duplicate.IsEnabled=remove.IsEnabled=!working&&grid.SelectedItem is RuleEditor{Role:not "super"};int i=grid.SelectedItem is RuleEditor r?rules.IndexOf(r):-1;
            up.IsEnabled=!working&&i>0;down.IsEnabled=!working&&i>=0&&i<rules.Count-1;
        }
        internal void MarkDirty()
        {
            // Skipped during Load, so the rule-by-rule clear and add does not flood the undo
            // history.
            if(loading)return;
            var current=rules.Select(static r=>r.Value).ToArray();
            // A changed draft pushes the previous draft onto undo and discards redo. Property
            // events that leave the values equal add no entry.
            if(!current.SequenceEqual(lastDraft)){RememberDraft(undoHistory,lastDraft);redoHistory.Clear();lastDraft=current;}
            // Invalid rules count as dirty even when their values equal the saved set.
            dirty=rules.Any(r=>r.Error!="")||!current.SequenceEqual(saved.Rules);
            note.Text=rules.FirstOrDefault(r=>r.Error!="")?.Error??(dirty?"Unsaved edits":"");
            // Row headers are renumbered through the dispatcher because the row containers may not
            // exist until the grid has laid out the changed items.
            UpdateButtons();RefreshCaption();grid.Dispatcher.BeginInvoke(()=>{for(int i=0;i<rules.Count;i++)if(grid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow row)row.Header=i+1;});
        }
        internal RuleEditor AddRule(ProtectionRule rule)
        {RuleEditor editor=new(rule);editor.PropertyChanged+=delegate{MarkDirty();};return editor;}
        internal void Load(ProtectionRule[] draft)
        {
            // The old selection index is clamped afterwards. For example, index 5 with 3 loaded
            // rules selects index 2.
            int selected=grid.SelectedIndex;loading=true;rules.Clear();foreach(var rule in draft)rules.Add(AddRule(rule));loading=false;
            if(selected>=0&&rules.Count>0)grid.SelectedIndex=Math.Min(selected,rules.Count-1);
            // Setting lastDraft here makes the next real edit push this draft onto undo. History
            // stacks are left alone so PreviewHistory can move between them.
            lastDraft=draft;dirty=!draft.SequenceEqual(saved.Rules);note.Text=dirty?"Unsaved edits":"";UpdateButtons();RefreshCaption();
        }
        internal void Load()
        {
            // Discards both history stacks, because the saved rules become the new baseline.
            undoHistory.Clear();redoHistory.Clear();Load(saved.Rules);
        }
        internal void PreviewHistory(bool forward)
        {
            if(working)return;
            // Pending cell and row edits are committed first, and a rejected commit aborts the
            // step.
            if(!grid.CommitEdit(DataGridEditingUnit.Cell,true)||!grid.CommitEdit(DataGridEditingUnit.Row,true))return;
            var source=forward?redoHistory:undoHistory;var destination=forward?undoHistory:redoHistory;
            if(source.Count==0)return;
            // With undo=[A] and lastDraft=B, undoing moves B to redo and loads A, which becomes
            // lastDraft.
            var proposed=source[^1];source.RemoveAt(source.Count-1);RememberDraft(destination,lastDraft);Load(proposed);
        }
        internal void Add()
        {
            // A new rule targets the selected tree node. Otherwise it targets the root of the
            // first repository, or an empty repository name when there is none.
            var target=tree.SelectedItem is TreeViewItem item&&item.Tag is string tag&&targets.TryGetValue(tag,out var found)?found
                :(snapshot.Repositories.FirstOrDefault()?.Name??"","");
            // The new rule belongs to the current subject with the reader role. Adding it raises a
            // collection change, which marks the draft dirty.
            var editor=AddRule(new(SubjectKind(),SubjectName(),target.Item1,target.Item2,"reader",""));rules.Add(editor);grid.SelectedItem=editor;grid.ScrollIntoView(editor);
        }
        internal void Remove()
        {if(!working&&grid.SelectedItem is RuleEditor editor&&editor.Role!="super")rules.Remove(editor);}
        internal void Duplicate()
        {
            if(working||grid.SelectedItem is not RuleEditor selected||selected.Role=="super")return;
            // The copy goes directly below the original and becomes the selection.
            var editor=AddRule(selected.Value);rules.Insert(rules.IndexOf(selected)+1,editor);grid.SelectedItem=editor;grid.ScrollIntoView(editor);
        }
        internal void Move(int delta)
        {
            if(working||grid.SelectedItem is not RuleEditor editor)return;
            // Moves past either end are ignored.
            int i=rules.IndexOf(editor);if(i+delta>=0&&i+delta<rules.Count)rules.Move(i,i+delta);
        }
        internal void RulesCollectionChanged(object? _,NotifyCollectionChangedEventArgs __)=>MarkDirty();
        internal void GridSelectionChanged(object _,SelectionChangedEventArgs __)=>UpdateButtons();
        internal void PreviewKeyDown(object _,KeyEventArgs e)
        {
            // Ctrl+Enter saves from anywhere in the grid. Other shortcuts are skipped inside text
            // and combo editors, so Delete and Ctrl+Z keep their editing meaning.
            if(e.Key==Key.Enter &&(Keyboard.Modifiers&ModifierKeys.Control)!=0){e.Handled=true;save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));return;}
            if(working||e.OriginalSource is TextBox or ComboBox)return;
            bool control=(Keyboard.Modifiers&ModifierKeys.Control)!=0;
            if(control&&e.Key==Key.Z)
            {PreviewHistory(false);e.Handled=true;}
            else if(control&&e.Key==Key.Y)
            {PreviewHistory(true);e.Handled=true;}
            else if(control&&e.Key==Key.Up)
            {Move(-1);e.Handled=true;}
            else if(control&&e.Key==Key.Down)
            {Move(1);e.Handled=true;}
            else if(e.Key==Key.Delete)
            {Remove();e.Handled=true;}
        }
        internal void GridPreviewMouseLeftButtonDown(object _,MouseButtonEventArgs e)
        {
            var row=ItemsControl.ContainerFromElement(grid,e.OriginalSource as DependencyObject) as DataGridRow;
            // Clicking outside any row clears the selection, which also disables the row-specific
            // buttons.
            if(row is not null)grid.SelectedItem=row.Item;
            else grid.SelectedItem=null;
        }
        internal async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task> action)
        {
            // The working flag rejects re-entry, and the tabs stay disabled until the action
            // finishes.
            if(working)return;working=true;editorTabs.IsEnabled=false;UpdateButtons();
            // The same success text is shown for saving and refreshing. A failure shows only the
            // exception message.
            try{await action();note.Text="Permissions saved / refreshed.";}catch(Exception e){note.Text=e.Message;}
            finally{working=false;editorTabs.IsEnabled=true;UpdateButtons();RefreshCaption();}
        }
        /// <summary>
        /// User permissions and group grants are flattened into one list sorted by repository, then
        /// subject.
        /// </summary>
        internal void GrantsBuild()=>grants.ItemsSource=snapshot.Permissions.Select(p=>new{Repo=p.Repo,Kind="user",Subject=p.User,Role=p.Role})
            .Concat(snapshot.Groups.SelectMany(g=>g.Grants.Select(p=>new{Repo=p.Key,Kind="group",Subject=g.Name,Role=p.Value})))
            .OrderBy(p=>p.Repo).ThenBy(p=>p.Subject).ToArray();
    }
}
