/*
 * Handles the permissions editor's save, reload and history actions against the admin API. Each
 * action runs through RunAsync and ends by re-reading the admin snapshot, and for rule changes the
 * saved protection table, before calling Filter, Populate and RenderRules. This way the lists show
 * the server's state rather than local edits. Reload and history ask before discarding unsaved
 * rule edits.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow: Window
{
  sealed partial class ProtectionsEditor
  {
  /// <summary>
  /// User rights go through the permissions endpoint, where the role "none" is sent as an empty
  /// string. Group rights re-read the group from a fresh snapshot, edit its Grants map and PUT the
  /// whole group back. Single throws unless exactly one group has that name.
  /// </summary>
  async void SaveRights(object sender,RoutedEventArgs e)=>await RunAsync(async()=>
  {var subject=SubjectName();if(subject==""||repoChoice.SelectedItem is not string repo||roleChoice.SelectedItem is not string role)return;
    if(SubjectKind()=="user")await connection.Command(HttpMethod.Put,"v1/permissions",new{repo,subject,role=role=="none"?"":role});
    else{var group=(await connection.Get<Administration>("v1/admin")).Groups.Single(g=>g.Name==subject);if(role=="none")group.Grants.Remove(repo);else group.Grants[repo]=role;await connection.Command(HttpMethod.Put,"v1/admin/groups/"+Uri.EscapeDataString(group.Name),new{group.Description,group.AllUsers,group.Members,group.Grants});}
  snapshot=await connection.Get<Administration>("v1/admin");Populate();});
  /// <summary>
  /// Keeps the selected user and group across a new search by matching on name. It falls back to
  /// the first match, or to no selection when nothing matches.
  /// </summary>
  void Filter(){string? user=(users.SelectedItem as Account)?.Username;string? group=(groups.SelectedItem as AdminGroup)?.Name;
  users.ItemsSource=snapshot.Users.Where(b=>b.Username.Contains(search.Text,StringComparison.OrdinalIgnoreCase)).ToArray();
  groups.ItemsSource=snapshot.Groups.Where(c=>c.Name.Contains(search.Text,StringComparison.OrdinalIgnoreCase)).ToArray();
  users.SelectedItem=users.Items.Cast<Account>().FirstOrDefault(a=>a.Username==user)??users.Items.Cast<Account>().FirstOrDefault();
  groups.SelectedItem=groups.Items.Cast<AdminGroup>().FirstOrDefault(a=>a.Name==group)??groups.Items.Cast<AdminGroup>().FirstOrDefault();}
  async void Reload(object sender,RoutedEventArgs e)
  {if(dirty&&Notice.Show(Window.GetWindow(root),"Discard unsaved folder rules?","Reload permissions",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
    await RunAsync(async()=>{snapshot=await connection.Get<Administration>("v1/admin");saved=await connection.Get<ProtectionTable>("v1/admin/protections");await FillRepos();Filter();Populate();RenderRules();});}
  async void SaveRules(object? sender,RoutedEventArgs e)
  {await RunAsync(async()=>
  {if(!grid.CommitEdit(DataGridEditingUnit.Cell,true)||!grid.CommitEdit(DataGridEditingUnit.Row,true)||rules.Any(r=>r.Error!=""))throw new InvalidOperationException("Correct the invalid rule before saving.");
    // The table is sent with the Version of the last loaded saved table.
    owner.LogCommand("protect save",["//spec/protections/rules.json"]);await connection.Command(HttpMethod.Put,"v1/admin/protections",new ProtectionTable(rules.Select(r=>r.Value).ToArray(),saved.Version));
    saved=await connection.Get<ProtectionTable>("v1/admin/protections");snapshot=await connection.Get<Administration>("v1/admin");Filter();Populate();RenderRules();});}
  async void ShowHistory(object? sender,RoutedEventArgs e)
  {
    if(dirty&&Notice.Show(Window.GetWindow(root),"Discard unsaved edits before opening saved history?","Permissions history",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
    // Open returns only after the modal dialog closes. The table and snapshot are then re-read
    // because a restore may have changed them.
    await RunAsync(async()=>{await ProtectionHistoryDialog.Open(owner,connection,Window.GetWindow(root));saved=await connection.Get<ProtectionTable>("v1/admin/protections");snapshot=await connection.Get<Administration>("v1/admin");Filter();Populate();RenderRules();});
  }
  void UsersChanged(object sender,SelectionChangedEventArgs e)=>ShowRights();
  void GroupsChanged(object sender,SelectionChangedEventArgs e)=>ShowRights();
  void RepoChanged(object sender,SelectionChangedEventArgs e)=>ShowRights();
  void SearchChanged(object sender,TextChangedEventArgs e)=>Filter();
  /// <summary>
  /// Working takes precedence over dirty.
  /// </summary>
  string State()=>working?"working":dirty?"dirty":"";
  bool IsSelf(Account u)=>u.Username==connection.Username;
  /// <summary>
  /// Only a super role for exactly this subject over every repo ("*") and path ("...") counts.
  /// </summary>
  static bool IsSuperGrant(ProtectionRule r,string subject)=>r.Role=="super"&&r.Subject==subject&&r.Repo=="*"&&r.Path=="...";
  static bool InRepo(RuleEditor r,AdminRepository repo)=>r.Repo==repo.Name;
  }
}
