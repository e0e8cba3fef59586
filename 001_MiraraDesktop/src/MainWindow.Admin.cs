/*
 * Builds the administrator dialogs for editing an account, a repository's typemap policy and a
 * group, each built in code and shown modally over an owner window. Each dialog keeps edits in
 * local controls and only contacts the server after the user confirms. The account editor saves
 * through a cancellable Closing handler that sends one request per changed setting. The policy and
 * group editors send a single PUT after ShowDialog returns true. The account editor also reads the
 * license endpoint to describe seat capacity and offers a one-seat allocation.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Mirara.Core;

namespace Mirara.Desktop {
public sealed partial class MainWindow {
    /// <summary>
    /// Opens the account editor for one user, with controls starting from the user's current
    /// values. The signed-in user cannot toggle their own admin or disabled flags. Save stays off
    /// until a text field differs from the stored value or a checkbox is clicked. The seat summary
    /// is fetched before the dialog appears.
    /// </summary>
    private async Task AdminEditUser(Window owner, Account user) {
        StackPanel form=new() {Margin=new Thickness(22)}; form.Children.Add(Heading(user.Username,18));
        form.Children.Add(new TextBlock {Text="Full name"}); TextBox n=new() {Text=user.FullName,MaxLength=256}; form.Children.Add(n);
        form.Children.Add(new TextBlock {Text="Email (optional)",Margin=new Thickness(0,12,0,4)}); TextBox email=new() {Text=user.Email,MaxLength=254}; form.Children.Add(email);
        CheckBox admin=new() {Content="Super — server administrator",IsChecked=user.Admin,IsEnabled=user.Username!=api.Username,ToolTip="Server administrators can manage all accounts, groups and depots. Use another administrator to demote your own account.",Margin=new Thickness(0,18,0,10)};
        CheckBox disabled=new() {Content="Disable this account",IsChecked=user.Disabled,IsEnabled=user.Username!=api.Username,ToolTip="Block sign-in and revoke all active sessions. Existing history and workspaces remain saved.",Margin=new Thickness(0,0,0,15)};
        ToolTipService.SetShowOnDisabled(admin,true); ToolTipService.SetShowOnDisabled(disabled,true);
        form.Children.Add(admin); form.Children.Add(disabled);
        form.Children.Add(new TextBlock {Text="Changing administrator access or disabling the account signs the user out everywhere. Files, ownership and history remain intact.",TextWrapping=TextWrapping.Wrap});
        // An unlicensed account can always be ticked. A licensed one can only be unticked if it is
        // neither an administrator nor the signed-in user, so a licensed admin gets a locked,
        // ticked box.
        CheckBox license=new() {Content="Assign user license",IsChecked=user.Licensed,Margin=new Thickness(0,12,0,8),ToolTip=user.LicenseStatus,IsEnabled=!user.Licensed || (!user.Admin && user.Username!=api.Username)}; form.Children.Add(license);
        TextBlock capacity=new() {TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,8)}; form.Children.Add(capacity);
        Button allocate=new() {Content="Allocate 1 extra seat to this server",ToolTip="Use one extra seat from the website account, within its authorized desktop limit.",HorizontalAlignment=HorizontalAlignment.Left}; form.Children.Add(allocate);
        TextBlock error=new() {TextWrapping=TextWrapping.Wrap,Foreground=Theme.IconRed,Margin=new Thickness(0,8,0,0)}; form.Children.Add(error);
        Button save=new() {Content="Save account",IsDefault=true,IsEnabled=false,Margin=new Thickness(0,15,0,0),ToolTip="Save profile and access changes on the server."}; form.Children.Add(save);
        // seats and pool mirror the account's allocated seats and the website's unallocated seats
        // once loaded, and null means not yet known. saving lets the re-entrant close during a
        // save pass through instead of starting another save.
        int? seats=null,pool=null; bool saving=false;
        // Compares the normalized email, where blank text becomes null, so clearing an email that
        // is already null does not count as a change.
        bool EmailChanged()=>Blank(email.Text)!=user.Email;
        n.TextChanged+=(_,_)=>save.IsEnabled=Trim(n.Text)!=user.FullName || EmailChanged();
        email.TextChanged+=(_,_)=>save.IsEnabled=Trim(n.Text)!=user.FullName || EmailChanged();
        // Any click enables Save. Only when the box is being cleared does it query the license
        // endpoint. With more than one admin account it warns that access will be revoked,
        // otherwise it says one administrator must remain, and the text is copied to the error
        // line. Lookup failures are ignored.
        admin.Click+=async (_,_)=>{save.IsEnabled=true; if(admin.IsChecked==true) return; try {capacity.Text=(await api.Get<JsonObject>("v1/admin/license"))["admin_accounts"]?.GetValue<int>()>1 ? "This will revoke this administrator's server access. The server must retain at least one administrator." : "This server requires at least one administrator."; if(!admin.IsChecked==true) error.Text=capacity.Text;} catch {}};
        disabled.Click+=(_,_)=>save.IsEnabled=true;
        license.Click+=(_,_)=>save.IsEnabled=true;
        // Rebuilds the capacity text on the UI thread. Unwrap makes the returned task finish when
        // the inner async work ends, not when it is merely queued. A failed lookup leaves row null
        // and shows a checking message. Allocation needs the license box ticked, at least one seat
        // already allocated and a positive pool, so seats 1 with pool 0 leaves the button off.
        Task refreshCapacity() { return Dispatcher.InvokeAsync(async()=>{ try { JsonObject? row=null; try {row=await api.Get<JsonObject>("v1/admin/license");} catch {} string state=row==null?"Checking licensed capacity...":"Licensed desktop seats are "+row["active_seats"]?["used"]+" of "+row["desktop_seats"]+" used.\nActive licensed accounts are "+row["admin_accounts"]+" of "+row["authorized_accounts"]+" authorized; the service retries below authorized renewals until this server has at least one administrator after changes."; if(license.IsChecked==true && license.IsEnabled) state+="\nLicensing this account uses one seat."; if(row!=null && row["account"] is JsonObject seat) { seats=seat["seats"]?.GetValue<int>(); pool=seat["pool_remaining"]?.GetValue<int>(); state+=" This account has "+seats+" allocated "+(seats==1?"seat":"seats")+(user.Username==api.Username && user.Admin?" and this desktop requires one to remain active":"")+". The website account has "+pool+" unallocated "+(pool==1?"seat":"seats")+". Allocating one immediately enables this account on this server."; allocate.IsEnabled=license.IsChecked==true && seats!=null && seats>0 && pool>0; allocate.ToolTip=pool>0 && license.IsChecked==true ? "Use one extra seat from the website account, within its authorized desktop limit." : "The website account has no extra desktop seat available. Purchase another desktop invoice."; } else { allocate.IsEnabled=false; allocate.ToolTip="Allocated seats are loaded with the account."; } capacity.Text=state; } catch {capacity.Text="This account is licensed, but this server has not granted it a desktop seat.";}}).Task.Unwrap();}
        Window window=DialogWindow("Edit account",new ScrollViewer {Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},620,680); window.Owner=owner;
        // Requests one seat, then adjusts the local counts before redrawing the summary. Errors
        // are shown on the form rather than thrown.
        allocate.Click+=async (_,_)=>{try {JsonObject body=new() {["count"]=1}; await api.Command(HttpMethod.Post,Escape(user.Username)+"/license/allocate",body); seats++; if(pool!=null) pool--; await refreshCapacity();} catch(Exception x){error.Text=x.Message;}};
        // The first accepted close is cancelled while each changed setting is sent in turn:
        // profile, email, admin, disabled, then license. Afterwards the window is closed again.
        // Cancelled dialogs, unchanged forms and the repeat close during saving return at once. A
        // failure stops at that request, keeps the window open and shows its message, and earlier
        // requests are not undone.
        window.Closing+=async (_,e)=>{ if(!(window.DialogResult==true) || save.IsEnabled==false || saving) return; e.Cancel=true; saving=true; try { if(Trim(n.Text)!=user.FullName) await api.Command(HttpMethod.Patch,Escape(user.Username)+"/profile",new {full_name=Trim(n.Text)}); if(EmailChanged()) await api.Command(HttpMethod.Patch,Escape(user.Username)+"/email",new string?[] {Blank(email.Text)}); if(admin.IsChecked!=user.Admin) await api.Command(HttpMethod.Put,Escape(user.Username)+"/admin",new {admin=admin.IsChecked==true}); if(disabled.IsChecked!=user.Disabled) await api.Command(HttpMethod.Put,Escape(user.Username)+"/disabled",new {disabled=disabled.IsChecked==true}); if(license.IsChecked!=user.Licensed) {
                // Ticking sends POST for an unlicensed account and PUT otherwise. Unticking asks
                // for confirmation first and throws when declined, so the catch below reports it
                // and nothing further is sent.
                if(license.IsChecked==true) await api.Command(user.Licensed ? HttpMethod.Put : HttpMethod.Post,Escape(user.Username)+"/license",new {active=true,admin=false}); else {if(MessageBox.Show(window,"Remove this user's server-wide desktop licence? In a regular organization, they retain any direct repository grants and group roles and may continue on the web. Signed-out desktop users without WebView2 cannot sign in until it is restored.","Remove user licence", MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK) throw new InvalidOperationException("Desktop access change was not confirmed."); await api.Command(HttpMethod.Delete,Escape(user.Username)+"/license");}
            }
            // The license refresh runs on the thread pool without being awaited, so its result or
            // failure does not hold up the closed dialog. finally clears saving even after an
            // error, so the user can retry.
            window.DialogResult=true; window.Close(); _=Task.Run(()=>api.Post<LicenseInfo>("v1/admin/license/refresh",null)); } catch(Exception x){error.Text=x.Message;} finally {saving=false;} };
        // Only sets the result, which starts the close that the Closing handler turns into the
        // save.
        save.Click+=(_,_)=>{window.DialogResult=true;};
        await refreshCapacity(); window.ShowDialog();
    }
    /// <summary>
    /// Edits a repository's typemap (file patterns, their type and whether they need an exclusive
    /// checkout) and whether submits need a description. The whole policy is saved at once.
    /// </summary>
    private async Task EditRepositoryPolicy(string repo, Window owner) {
        // The same query path serves both the load and the final PUT.
        string path="v1/repository-policy"+Api.Query(("repo",repo));
        RepositoryPolicy policy=await api!.Get<RepositoryPolicy>(path);
        DockPanel body=new() {Margin=new Thickness(20)}; StackPanel details=new(); details.Children.Add(Heading("Typemaps and rules · "+repo,18));
        CheckBox describe=new() {Content="Require a description for every submit",IsChecked=policy.RequireDescription,Margin=new Thickness(0,0,0,10)}; details.Children.Add(describe);
        details.Children.Add(new TextBlock {Text="Later rows win. Patterns use * and ...; binary files need Exclusive to require a checkout before editing.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)}); DockPanel.SetDock(details,Dock.Top); body.Children.Add(details);
        Button save=new() {Content="Save rules",IsDefault=true,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)}; DockPanel.SetDock(save,Dock.Bottom); body.Children.Add(save);
        // Rules are copied into editable rows so the grid can change, add and delete them without
        // touching the loaded policy.
        var rules=new System.Collections.ObjectModel.ObservableCollection<TypeRuleRow>(policy.Typemap.Select(r=>new TypeRuleRow {Pattern=r.Pattern,Type=r.Type,Exclusive=r.Exclusive}));
        DataGrid grid=Table(); grid.IsReadOnly=false; grid.CanUserAddRows=true; grid.CanUserDeleteRows=true; grid.ItemsSource=rules;
        grid.Columns.Add(new DataGridTextColumn{Header="Pattern",Binding=new System.Windows.Data.Binding(nameof(TypeRuleRow.Pattern)),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        grid.Columns.Add(new DataGridComboBoxColumn{Header="Type",ItemsSource=new[]{"text","binary"},SelectedItemBinding=new System.Windows.Data.Binding(nameof(TypeRuleRow.Type)),Width=110});
        grid.Columns.Add(new DataGridCheckBoxColumn{Header="Exclusive",Binding=new System.Windows.Data.Binding(nameof(TypeRuleRow.Exclusive)),Width=80});
        body.Children.Add(grid);
        Window window=DialogWindow("Typemaps and rules",body,720,560); window.Owner=owner;
        // Commits any pending cell and row edit first; otherwise a value still being typed would
        // be missing from rules.
        save.Click+=(_,_)=>{grid.CommitEdit(DataGridEditingUnit.Cell,true); grid.CommitEdit(DataGridEditingUnit.Row,true); window.DialogResult=true;};
        // Nothing is sent when the dialog is cancelled or closed.
        if(window.ShowDialog()!=true) return;
        LogCommand("typemap save",repo);
        // Rows with blank patterns, such as an added row left empty, are dropped and patterns are
        // trimmed. Row order is kept, since later rows win.
        await api.Command(HttpMethod.Put,path,new RepositoryPolicy(rules.Where(r=>!string.IsNullOrWhiteSpace(r.Pattern)).Select(r=>new TypeRule(r.Pattern.Trim(),r.Type,r.Exclusive)).ToArray(),describe.IsChecked==true));
    }
    /// <summary>
    /// Mutable row bound two-way by the grid. The defaults give a newly added row an empty pattern
    /// and the text type.
    /// </summary>
    private sealed class TypeRuleRow { public string Pattern { get; set; } = ""; public string Type { get; set; } = "text"; public bool Exclusive { get; set; } }
    /// <summary>
    /// An account's administration path, with the name escaped as one segment.
    /// </summary>
    private static string Escape(string user) => "v1/admin/users/" + Uri.EscapeDataString(user);
    private static string Trim(string text) => text.Trim();
    /// <summary>
    /// Blank text means no value.
    /// </summary>
    private static string? Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    /// <summary>
    /// Creates a group when group is null and edits it otherwise. An existing group's name is
    /// read-only because it forms the request path. Membership and every repository role are sent
    /// together in one PUT after the dialog is accepted.
    /// </summary>
    private async Task AdminEditGroup(Window owner, Administration snapshot, AdminGroup? group) {
        DockPanel body=new() {Margin=new Thickness(20)}; StackPanel details=new(); details.Children.Add(new TextBlock {Text="Group name"});
        TextBox name=new() {Text=group?.Name??"",IsReadOnly=group!=null,MaxLength=128}; details.Children.Add(name);
        details.Children.Add(new TextBlock {Text="Description",Margin=new Thickness(0,10,0,4)});
        TextBox description=new() {Text=group?.Description??"",AcceptsReturn=true,Height=64,MaxLength=4096,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        CheckBox all=new() {Content="Include all authenticated users (including future accounts)",IsChecked=group?.AllUsers==true,Margin=new Thickness(0,8,0,4)}; details.Children.Add(description); details.Children.Add(all);
        details.Children.Add(new TextBlock {Text="Select members and set repository roles. None removes a grant. Direct and other group grants still apply.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)}); DockPanel.SetDock(details,Dock.Top); body.Children.Add(details);
        Button save=new() {Content=group==null ? "Create group" : "Save group",IsDefault=true,IsEnabled=false,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0),ToolTip="Save group membership and repository roles together."}; DockPanel.SetDock(save,Dock.Bottom); body.Children.Add(save);
        Grid layout=new(); layout.ColumnDefinitions.Add(new ColumnDefinition {Width=new GridLength(240)}); layout.ColumnDefinitions.Add(new ColumnDefinition {Width=new GridLength(1,GridUnitType.Star)}); body.Children.Add(layout);
        ListBox users=new() {SelectionMode=SelectionMode.Multiple,DisplayMemberPath="Username",ItemsSource=snapshot.Users,ToolTip="Click a user to toggle their group membership.",Margin=new Thickness(0,0,15,0)};
        // Preselects the group's current members; for a new group nothing is selected.
        foreach(Account user in snapshot.Users.Where(u=>group?.Members.Contains(u.Username)==true)) users.SelectedItems.Add(user);
        DockPanel people=new(); TextBlock members=Heading("Members",18); DockPanel.SetDock(members,Dock.Top); people.Children.Add(members); people.Children.Add(users); layout.Children.Add(people);
        DataGrid grants=Table(); grants.IsReadOnly=false; grants.SelectionMode=DataGridSelectionMode.Single; grants.RowHeight=36; grants.Columns.Add(new DataGridTextColumn{Header="Repository",Binding=new System.Windows.Data.Binding("Repo"),IsReadOnly=true,Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        // PropertyChanged pushes a role choice to its editor as soon as it is picked, without
        // waiting for the row edit to end.
        grants.Columns.Add(new DataGridComboBoxColumn{Header="Role",ItemsSource=new[]{"none","reader","writer","maintainer"},SelectedItemBinding=new System.Windows.Data.Binding("Role") {UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged},Width=145});
        // One editor per repository in the snapshot, starting at the group's current role, or none
        // when the group has no grant there.
        GroupGrantEditor[] editors=snapshot.Repositories.Select(repo=>new GroupGrantEditor(repo.Name,group?.Grants.GetValueOrDefault(repo.Name) ?? "none")).ToArray(); grants.ItemsSource=editors;
        DockPanel rights=new(); TextBlock repositories=Heading("Repository access",18); DockPanel.SetDock(repositories,Dock.Top); rights.Children.Add(repositories); rights.Children.Add(grants); Grid.SetColumn(rights,1); layout.Children.Add(rights);
        // Save follows the name's validity. It is also checked once up front, so an existing valid
        // name starts with Save enabled.
        name.TextChanged+=(_,_)=>save.IsEnabled=ValidIdentifier(name.Text); save.IsEnabled=ValidIdentifier(name.Text);
        Window window=DialogWindow(group==null ? "New group" : "Group: "+group.Name,body,850,690); window.Owner=owner;
        // The name is trimmed before it is used in the request path.
        save.Click+=(_,_)=>{name.Text=name.Text.Trim(); window.DialogResult=true; window.Close();}; if(window.ShowDialog()!=true) return;
        // Members go as sorted usernames and grants as a repository-to-role map. Entries set to
        // none are left out of the map.
        await api.Command(HttpMethod.Put,"v1/admin/groups/"+Uri.EscapeDataString(name.Text),new {Description=description.Text,AllUsers=all.IsChecked==true,Members=users.SelectedItems.Cast<Account>().Select(u=>u.Username).Order().ToArray(),Grants=editors.Where(g=>g.Role!="none").ToDictionary(g=>g.Repo,g=>g.Role)});
    }}
}
