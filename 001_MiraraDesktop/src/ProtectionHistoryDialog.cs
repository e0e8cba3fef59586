/*
 * Shows a modal list of saved protection table revisions, previews the rules of the selected one
 * and can restore it. Load fetches the current table and the history and selects the first row,
 * which drives Show. Show fetches the full revision and enables restoring only when its rules
 * differ from the current table. Restore posts the revision with the current table's Version, then
 * reloads so the new revision appears.
 */
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Net.Http;

using Mirara.Core;

namespace Mirara.Desktop;

sealed class ProtectionHistoryDialog
{
  /// <summary>
  /// current holds the latest fetched table. Its Rules decide whether restore is offered, and its
  /// Version is sent as baseVersion.
  /// </summary>
  readonly MainWindow main; readonly Api source; ProtectionTable current; readonly DataGrid grid=new() { AutoGenerateColumns=false,IsReadOnly=true,SelectionMode=DataGridSelectionMode.Single };
  readonly TextBox preview=new() { IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Width=420,Height=160 };
  readonly TextBlock note=new(); readonly Window dialog; readonly WrapPanel tools=new() { Orientation=Orientation.Horizontal };
  readonly Button restore=new() { Content="Restore this version",IsEnabled=false,Margin=new(0,6,6,0),Padding=new(8,3,8,3) };
  /// <summary>
  /// generation counts selection changes so that a late response for an earlier selection is
  /// dropped.
  /// </summary>
  ProtectionRevision? selected; int generation;

  ProtectionHistoryDialog(MainWindow main,Api source,ProtectionTable current,Window owner)
  { this.main=main;this.source=source;this.current=current; dialog=new() { Title="Saved permission history",Width=460,Height=255,Owner=owner }; }

  /// <summary>
  /// Opens the history of the protection table; a restore appends a new revision on the server.
  /// </summary>
  public static async Task Open(MainWindow main,Api source,Window? owner)
  {
    // The current table is fetched here so the constructor has one, and fetched again by Load.
    var history=new ProtectionHistoryDialog(main,source,await source.Get<ProtectionTable>("v1/admin/protections"),owner??main);
    history.grid.Columns.Add(new DataGridTextColumn{Header="Revision",Binding=new System.Windows.Data.Binding(nameof(ProtectionRevision.Revision)),Width=65});
    history.grid.Columns.Add(new DataGridTextColumn{Header="Saved",Binding=new System.Windows.Data.Binding(nameof(ProtectionRevision.CreatedAt)),Width=150});
    history.grid.Columns.Add(new DataGridTextColumn{Header="By",Binding=new System.Windows.Data.Binding(nameof(ProtectionRevision.Actor)),Width=90});
    history.grid.Columns.Add(new DataGridTextColumn{Header="Description",Binding=new System.Windows.Data.Binding(nameof(ProtectionRevision.Description)),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
    var refresh=new Button{Content="Refresh",Margin=new(0,6,6,0),Padding=new(8,3,8,3)};
    history.tools.Children.Add(history.restore);history.tools.Children.Add(refresh);
    var panel=new StackPanel{Margin=new(10)};
    foreach(UIElement element in new UIElement[]{history.grid,history.preview,history.tools,history.note})panel.Children.Add(element);
    // The window is built at height 255 and enlarged to 560 once the scrollable content is in
    // place.
    history.dialog.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};history.dialog.Height=560;
    history.grid.SelectionChanged+=history.Show;refresh.Click+=history.Reload;history.restore.Click+=history.Restore;
    // A failed first load leaves the grid empty with the error in note, and the dialog still
    // opens.
    try{await history.Load();}catch(Exception x){history.note.Text=x.Message;}
    history.dialog.ShowDialog();
  }

  async Task Load()
  {
    current=await source.Get<ProtectionTable>("v1/admin/protections");
    grid.ItemsSource=await source.Get<ProtectionRevision[]>("v1/admin/protections/history");
    // Selecting the first row raises SelectionChanged, so Show loads that revision's rules. With
    // no rows there is nothing to show.
    grid.SelectedIndex=0;
  }
  async void Show(object sender,SelectionChangedEventArgs e)
  {
    // The preview is cleared and restore disabled before awaiting, so a pending fetch never leaves
    // an earlier revision restorable.
    int request=++generation;selected=null;restore.IsEnabled=false;preview.Clear();
    if(grid.SelectedItem is not ProtectionRevision r)return;
    try
    {
      var second=await source.Get<ProtectionRevision>($"v1/admin/protections/history/{r.Revision}");
      // A newer selection happened during the await, and its own call now owns the preview.
      if(request!=generation)return;
      selected=second;preview.Text=JsonSerializer.Serialize(second.Rules,Api.Json);
      // Restore is offered only when the revision carries rules that differ, element by element,
      // from the current table.
      restore.IsEnabled=second.Rules!=null&&!current.Rules.SequenceEqual(second.Rules);
    }
    catch(Exception x){if(request==generation)note.Text=x.Message;}
  }
  async void Reload(object sender,RoutedEventArgs e)
  {try{await Load();}catch(Exception x){note.Text=x.Message;}}
  async void Restore(object? sender,RoutedEventArgs e)
  {
    if(selected==null)return;
    var message=$"Restore permission revision {selected.Revision}?\n\nThis replaces the saved access table and may change other users' Super roles. Their sessions are revoked if roles change. Your current Super access and the last enabled Super are protected.";
    if(Notice.Show(dialog,message,"Restore permissions",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
    // Tools and grid stay disabled during the request so no second restore or selection starts.
    // The finally block re-enables them even on failure.
    tools.IsEnabled=grid.IsEnabled=false;
    try
    {
      main.LogCommand("protect restore --revision",[selected.Revision.ToString()]);
      await source.Command(HttpMethod.Post,"v1/admin/protections/restore",new{revision=selected.Revision,baseVersion=current.Version});
      await Load();note.Text="Restored successfully as a new saved revision.";
    }
    catch(Exception x){note.Text=x.Message;}
    finally{tools.IsEnabled=grid.IsEnabled=true;}
  }
}
