/*
 * Builds two modal changelist dialogs. One shows a submitted changelist fetched from the server,
 * lists its files and lets its description be corrected when allowed. The other reviews a pending
 * changelist's files before submit. That review is read from the local workspace off the UI thread
 * and becomes one SubmitChoice row per file. A RefreshSelection closure, called by every checkbox,
 * button and description edit, keeps the rows, count and Submit button consistent. Closing the
 * review either saves only the description, submits the chosen files or does nothing; either
 * action refreshes the workspace view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow {
  private async Task ChangeDetails(string repo, string change)
  {
    // An empty change id returns before any request is made.
    if (string.IsNullOrEmpty(change)) return;
    SelectionHistory h = await api.Get<SelectionHistory>(
      "v1/workspaces/history"+Api.Query(("repo",repo),("change",change),("folder","true"))
    );
    // The first history entry stands for the whole changelist and fills the header, description
    // and title. With no entries, the dialog still opens with an empty, read-only description.
    DockPanel p = new() { Margin = new(12) }; HistoryEntry? e = h.Entries.FirstOrDefault(); StackPanel info = new();
    info.Children.Add(new TextBlock { Text = e==null?"No readable files in this changelist.":$"{e.User} · {e.Workspace} · {e.SubmittedLocal} · {h.Entries.Length} files", Margin = new(0,0,0,6) });
    // Editing is allowed to admins, or to the submitting user when the repo is in the catalog.
    // Both checks compare against true, so a null catalog leaves the description read-only.
    bool canEdit = e != null && ((catalog?.User.Admin==true) || (e.User==api.Username && catalog?.Repositories.Any(r=>r.Name==repo) == true));
    TextBox description = new() { Text = e?.Message ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, IsReadOnly = !canEdit,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto, ToolTip = canEdit?"Correct this submitted changelist description. File revisions remain unchanged.":"Changelist description" };
    info.Children.Add(description); DockPanel.SetDock(info, Dock.Top); p.Children.Add(info);
    Button save = new Button { Content="Save description", Visibility=canEdit?Visibility.Visible:Visibility.Collapsed, HorizontalAlignment=HorizontalAlignment.Right, Margin=new(0,8,0,0) };
    // The docked top and bottom children are added before the table, so the table, as the
    // DockPanel's last child, fills the remaining space.
    DockPanel.SetDock(save,Dock.Bottom); p.Children.Add(save); p.Children.Add(SubmittedFilesTable(h.Entries));
    Window? w = DialogWindow("Submitted changelist · "+(e?.ChangeLabel ?? change),p,1100,600);
    save.Click += (_,_) => new DescriptionEdit { owner=this, save=save, first=e, change=change, description=description, window=w }.Save();
    w.ShowDialog();
  }

  /// <summary>
  /// The files of a submitted changelist, one row each.
  /// </summary>
  private static DataGrid SubmittedFilesTable(HistoryEntry[] entries)
  {
    DataGrid grid = Table();
    ActionColumn(grid, nameof(HistoryEntry.Action)); Column(grid, "File", nameof(HistoryEntry.Path)); Column(grid, "Revision", nameof(HistoryEntry.Number), 70); Column(grid, "Size (bytes)", nameof(HistoryEntry.Size), 100);
    grid.ItemsSource = entries;
    return grid;
  }
  /// <summary>
  /// Opens the review for the current changelist, starting from the pending selection.
  /// </summary>
  private Task Submit() => SubmitSelection(Change(), PendingSelection());
  /// <summary>
  /// Empty paths mean every file starts included, and inspect mode keeps the dialog open even when
  /// the review has no files.
  /// </summary>
  private async void ViewChangelist(Changelist change) => await Run(() => SubmitSelection(change, [], true));

  private async Task SubmitSelection(Changelist change, IEnumerable<string> paths, bool inspect=false)
  {
    RequireWriter();
    LocalWorkspace w = Local();
    // Paths are matched case-sensitively. An empty set means "no restriction" throughout this
    // method, not "nothing selected".
    HashSet<string> selected=paths.ToHashSet(StringComparer.Ordinal);
    // Reading the review runs off the UI thread; it lists blocked and unchanged files too, each
    // with its problem.
    SubmitReview review = await Task.Run(() => w.ReviewSubmitChoices(api!, change));
    // An empty review only reports a status, unless the changelist is being inspected.
    if (review.Files.Length==0 && !inspect) { status.Text="No pending or checked-out files in this changelist. Refresh the workspace if files were changed by another application."; return; }
    DockPanel p = new() { Margin=new(18)}; StackPanel top = new(); top.Children.Add(Heading(inspect ? "Changelist · "+change.DisplayName : "Submit changes",18));
    top.Children.Add(new TextBlock { Text="Review which files receive new revisions together. Unchanged checkouts are listed too; their initial selection follows your workspace setting.", TextWrapping=TextWrapping.Wrap});
    TextBox description = new TextBox { Text=review.Change.Description, AcceptsReturn=true, Height=75, Margin=new(0,5,0,12), VerticalScrollBarVisibility=ScrollBarVisibility.Auto, ToolTip="Describe this change."};
    top.Children.Add(new TextBlock { Text="Description", Foreground=Theme.Muted, Margin=new(0,14,0,0)}); top.Children.Add(description); DockPanel.SetDock(top,Dock.Top); p.Children.Add(top);
    (string Source, string Target)[] pairs = review.Change.Files.Values.Where(f=>f.Source?.Kind=="move").Select(f=>(f.Source!.Path,f.Path)).ToArray();
    // Widens a partial selection so that both sides of a move are included. With selected {b} and
    // a move a→b, both a and b are added.
    if (selected.Count > 0) foreach ((string source, string target) in pairs) if (selected.Contains(source) || selected.Contains(target)) { selected.Add(source); selected.Add(target); }
    // Each row starts included when there was no selection or its path was selected.
    SubmitChoice[] choices=[.. review.Files.Select(f=>new SubmitChoice(f,selected.Count==0||selected.Contains(f.Path)))];
    // The handlers wired below call through this variable, so they run the real body assigned
    // further down. The true flag and the placeholder keep early calls from doing anything.
    bool updatingChoices=true; Action RefreshSelection=()=>{};
    CheckBox unchanged=new CheckBox { Content="Include unchanged checkouts for this submit", IsChecked=review.UnchangedByDefault, Margin=new(0,0,0,8), Visibility=review.Files.Any(f=>f.Unchanged)?Visibility.Visible:Visibility.Collapsed, ToolTip="Allow new revisions with identical contents for this submission only. Your workspace setting stays unchanged."};
    top.Children.Add(unchanged); updatingChoices=false; RefreshSelection();
    unchanged.Checked+=(_,_)=>RefreshSelection(); unchanged.Unchecked+=(_,_)=>RefreshSelection();
    DataGrid grid=Table(); grid.IsReadOnly=false;
    FrameworkElementFactory include=new(typeof(CheckBox));
    include.SetBinding(ToggleButton.IsCheckedProperty,new Binding("Include"){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});
    include.SetBinding(UIElement.IsEnabledProperty,new Binding("CanInclude"));
    include.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
    include.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);
    grid.Columns.Add(new DataGridTemplateColumn { Header="Include", Width=65, CellTemplate=new DataTemplate { VisualTree=include }});
    // Only the Include column (index 0) stays editable; Action, File, Review status and Upload
    // bytes are read-only.
    Column(grid,"Action","DisplayAction",150); Column(grid,"File","Path",-1); grid.Columns[1].IsReadOnly=true; grid.Columns[2].IsReadOnly=true;
    grid.ItemsSource=choices; Column(grid,"Review status","Problem",260); grid.Columns[3].IsReadOnly=true;
    Column(grid,"Upload bytes","Size",100); grid.Columns[^1].IsReadOnly=true;
    TextBlock count=new TextBlock { Margin=new(0,6,0,6) }; top.Children.Add(count);
    WrapPanel actions=new(); Button all=new(){Content="Include all",ToolTip="Include every listed file in this submit."}, none=new(){Content="Clear selection",ToolTip="Uncheck every file; then choose individual files."};
    actions.Children.Add(all); actions.Children.Add(none); top.Children.Add(actions);
    Button submit=new Button{Content="Submit changes",IsDefault=true,HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,14,0,0),ToolTip="Upload the reviewed file contents and publish this changelist atomically."};
    WrapPanel footer=new WrapPanel { HorizontalAlignment=HorizontalAlignment.Right }; submit.Background = Theme.Selection; submit.Foreground = Brushes.White;
    Button saveChange=new() { Content="Save description", Margin=new(0,14,8,0), ToolTip="Save the description without submitting files." };
    footer.Children.Add(new Button{Content="Cancel",IsCancel=true,Margin=new(0,14,8,0)}); footer.Children.Add(saveChange); footer.Children.Add(submit);
    Border actionBar=ReviewFooter(footer); DockPanel.SetDock(actionBar,Dock.Bottom); p.Children.Add(actionBar); p.Children.Add(grid);
    // Include all only turns on rows whose CanInclude is true, so blocked files stay excluded.
    all.Click+=(_,_)=>{for(int i=0;i<choices.Length;i++)choices[i].Include=choices[i].CanInclude;RefreshSelection();grid.Items.Refresh();};
    none.Click+=(_,_)=>{for(int i=0;i<choices.Length;i++)choices[i].Include=false;RefreshSelection();grid.Items.Refresh();};
    // Each row's Include change recomputes the totals and enabled state.
    foreach(SubmitChoice c in choices) c.PropertyChanged+=(_,e)=>{if(e.PropertyName=="Include")RefreshSelection();};
    unchanged.Checked+=(_,_)=>RefreshSelection(); unchanged.Unchecked+=(_,_)=>RefreshSelection();
    // Unchanged files follow the checkbox; the count, the rename pairing and a description decide
    // whether Submit is enabled.
    RefreshSelection=()=>{
      // The flag stops nested calls, triggered by the row updates below, from re-entering.
      if(updatingChoices)return;
      updatingChoices=true;
      // Only unchanged rows without a problem whose CanInclude disagrees with the checkbox are
      // switched. The second argument passes that row's initial selection.
      try{foreach(SubmitChoice c in choices)if(c.File.Unchanged&&c.File.Problem==null&&c.CanInclude!=(unchanged.IsChecked==true))c.SetUnchangedAllowed(unchanged.IsChecked==true,selected.Count==0||selected.Contains(c.Path));}
      finally{updatingChoices=false;}
      int included=choices.Count(c=>c.Include); long bytes=choices.Where(c=>c.Include).Sum(c=>c.Size);
      // For every move, the source and target must be both included or both excluded. Including
      // only a with a→b fails this check.
      bool paired=pairs.All(pair=>choices.Any(c=>c.Path==pair.Source&&c.Include)==choices.Any(c=>c.Path==pair.Target&&c.Include));
      count.Text=$"{included} of {choices.Length} files included · {bytes:N0} bytes to upload."+(paired?"":" Select both sides of each rename / move.")+(string.IsNullOrWhiteSpace(description.Text)?" Enter a description.":"");
      submit.IsEnabled=included>0&&paired&&!string.IsNullOrWhiteSpace(description.Text);
    };
    // When submitReviewDialog is set, a plain window is built and handed to that callback instead
    // of being shown modally.
    Window window=submitReviewDialog is null ? DialogWindow("Submit changelist",p,850,620) : new() { Content=p, Width=850, Height=620 };
    RefreshSelection(); description.TextChanged+=(_,_)=>RefreshSelection();
    submit.Click+=(_,_)=>{window.DialogResult=true;window.Close();};
    bool saveOnly = false;
    saveChange.Click+=(_,_)=>{ saveOnly = true; window.DialogResult=true; window.Close(); };
    bool? result=submitReviewDialog is null ? window.ShowDialog() : submitReviewDialog(window);
    // The window is closed here only on the callback path; the modal path is closed by its own
    // buttons.
    if (submitReviewDialog is not null) window.Close();
    // Save description also sets DialogResult to true, so saveOnly is checked first. It PATCHes
    // the trimmed description, refreshes and returns without submitting.
    if (saveOnly) { LogCommand("change edit",[change.DisplayName]); await api.Command(HttpMethod.Patch,$"v1/changelists/{Uri.EscapeDataString(change.Id)}",new{description=description.Text.Trim()});await Refresh(); return;}
    if (result!=true) return;
    // The review keeps only the included files. IncludeUnchanged is set only when the checkbox is
    // on and the workspace default was off.
    review=review with { Files=[.. choices.Where(c=>c.Include).Select(c=>c.File)],IncludeUnchanged=unchanged.IsChecked==true && !review.UnchangedByDefault};
    string message=description.Text.Trim();
    LogPaths("submit --change "+ChangeLogArgument(review.Change with { Description=message }), review.Files.Select(f=>f.Path));
    ShowSubmitActivity(true, review.Files.Length);
    bool submitted=false;
    try {
      // The submit runs off the UI thread. An exception propagates after the finally block has
      // hidden the activity and refreshed the view.
      await Task.Run(() => w.SubmitWorking(api!, review, message));
      submitted = true;
      CompleteSubmitActivity(review.Files.Length);
    } finally {
      if (!submitted)
        ShowSubmitActivity(false, 0);
      await Refresh();
    }
    // The wording depends on whether the workspace keeps submitted files checked out.
    status.Text=workspaceSettings?.KeepCheckedOut==true ? "Changes submitted. Live files remain checked out, as configured for this workspace." : "Changes submitted. Submitted file locks released.";
  }
}
