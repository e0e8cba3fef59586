/*
 * Builds two settings screens for the main window: a panel for the sign-in session policy and a
 * modal dialog for one workspace's settings. SessionControls reads the policy from the server. A
 * local Update closure enables and disables its controls, and the save handler PUTs the edited
 * policy back. WorkspaceSettings checks the chosen workspace and loads its settings. Its tabbed
 * dialog enables Save only while some field differs from what was loaded, and after the dialog
 * closes the code PATCHes the edits and refreshes the window.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// If the server answers NotFound, the method returns the panel with only the heading and an
    /// explanatory message. Any other ApiException propagates to the caller.
    /// </summary>
    static async Task<FrameworkElement> SessionControls(Api source)
    {
        var panel = new StackPanel{Margin=new(20,20,20,12),MaxWidth=680,HorizontalAlignment=HorizontalAlignment.Left}; panel.Children.Add(Heading("Sign-in sessions",18));
        var message = new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted,Margin=new(0,8,0,8)}; panel.Children.Add(message);
        // These locals are declared before use so that the Update closure and the save handler
        // share them. The working flag keeps Save disabled while a request is in flight.
        SessionPolicy current;CheckBox saved,expires;TextBox hours;Button save;bool working;
        try { current=await source.Get<SessionPolicy>("v1/auth/session-policy"); }
        catch (ApiException e) when(e.Status==System.Net.HttpStatusCode.NotFound) { message.Text="Update the source server to configure sign-in sessions."; return panel; }
        saved=new CheckBox{Content="Allow saved sign-ins for new, recent and favorite connections",IsChecked=current.AllowSavedSignIn,Tag="session.saved",Margin=new(0,6,0,8),ToolTip="Windows protects the session ticket. Passwords are never saved."};
        // A LifetimeHours of 0 means sign-ins never expire, so the expiry box starts unchecked.
        expires=new CheckBox{Content="Expire sign-ins automatically",IsChecked=current.LifetimeHours>0,Tag="session.expires",Margin=new(0,6,0,8)};
        // When the lifetime is 0, the box shows 24 as a starting value in case the user turns
        // expiry on.
        var hourRow=new StackPanel{Orientation=Orientation.Horizontal}; hours=new TextBox{Text=(current.LifetimeHours==0?24:current.LifetimeHours).ToString(),Width=85,Tag="session.hours"}; hourRow.Children.Add(hours); hourRow.Children.Add(new TextBlock{Text="hours (1–8760)",VerticalAlignment=VerticalAlignment.Center,Margin=new(8,0,0,0)});
        save=new Button{Content="Save sign-in policy",Tag="session.save",HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,12,0,0),ToolTip="Apply to new and currently valid sessions. Expired tickets remain expired."};
        panel.Children.Add(saved);panel.Children.Add(expires);panel.Children.Add(hourRow);panel.Children.Add(save);
        // Save needs no request in progress and, when expiry is on, hours that parse to 1..8760.
        // For example, "0" with expiry on disables Save. "abc" with expiry off enables it, because
        // the hours are ignored.
        void Update(){hours.IsEnabled=expires.IsChecked==true;save.IsEnabled=!working&&(expires.IsChecked!=true||int.TryParse(hours.Text,out var value)&&value is >=1 and <=8760);}
        working=false;saved.Click+=(_,_)=>Update();expires.Click+=(_,_)=>Update();hours.TextChanged+=(_,_)=>Update();
        message.Text="Default: keep sign-ins until Sign out or administrator revocation. Enable expiry or require a password for each new connection if your team prefers.";save.Click+=async (_,_)=>{
            working=true;Update();
            try{
                // The first member of the anonymous body takes the name IsChecked from its
                // expression. Hours that fail to parse are sent as 0. After the PUT, the policy is
                // read again into current.
                var body=new{saved.IsChecked,useExpiry=expires.IsChecked,hours=int.TryParse(hours.Text,out int n)?n:0}; await source.Command(HttpMethod.Put,"v1/auth/session-policy",body);current=await source.GetSessionPolicy(); message.Text="Sign-in policy saved. Expired sign-ins were not restored.";
            }
            catch(Exception e){message.Text=e.Message;}
            finally{working=false;Update();}
        };
        // The first call makes the enabled states match the loaded policy before the user acts.
        Update();
        return panel;
    }
    async Task WorkspaceSettings(string name) {
        // The name must be non-empty and be found in the local catalog or the server directory.
        // The comparison with true treats a null collection as not found.
        if (api is null || name=="" || (catalog?.Workspaces.Any(w=>w.Name==name)!=true && serverWorkspaceDirectory?.Any(w=>w.Name==name)!=true)) throw new InvalidOperationException("Select a workspace first.");
        // The name is escaped so spaces or slashes stay inside one path segment.
        var path=$"v1/workspaces/{Uri.EscapeDataString(name)}/settings";
        var settings=await api.Get<WorkspaceSettings>(path);
        var content=new DockPanel{Margin=new(20)};
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,16,0,0)};
        var save=new Button{Content="Save workspace settings",IsDefault=true,ToolTip="Save these settings for this workspace on the server."};
        // IsDefault lets Enter press Save. IsCancel lets Escape close the dialog without a true
        // result.
        var cancel=new Button{Content="Cancel",IsCancel=true,ToolTip="Keep the current workspace settings."}; buttons.Children.Add(save);buttons.Children.Add(cancel);DockPanel.SetDock(buttons,Dock.Bottom);content.Children.Add(buttons);
        var tabs=new TabControl();content.Children.Add(tabs);
        var panel=new StackPanel{Margin=new(18)};
        panel.Children.Add(Heading(settings.Name,18)); panel.Children.Add(new TextBlock{Text="Owner: "+settings.Owner+"\n"+"Computer: "+settings.Host,TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,18)});
        panel.Children.Add(new TextBlock{Text="Description"});var description=new TextBox{Text=settings.Description,AcceptsReturn=true,Height=130,MaxLength=4096,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,ToolTip="Describe the purpose of this workspace (up to 4096 characters)."};panel.Children.Add(description);
        panel.Children.Add(new TextBlock{Text="Use Workspace > Set up / locate folder to move this workspace's local binding. Files are preserved. Owners can edit on the configured computer; Super accounts can manage other workspaces.",TextWrapping=TextWrapping.Wrap,Margin=new(0,18,0,0)});
        tabs.Items.Add(new TabItem{Header="Basic",Content=panel});

        // The local folder shows KnownFolder for a matching catalog entry and falls back to the
        // server's Root when there is no entry or the result is null. Classic views list each
        // include or exclude rule. Any other mode shows a single generated stream mapping.
        var repoView=new StackPanel{Margin=new(18)};repoView.Children.Add(Heading("Repository and local folder",18));repoView.Children.Add(new TextBlock{Text="Repository"});repoView.Children.Add(new TextBox{Text=settings.Repo,IsReadOnly=true,Margin=new(0,5,0,16),ToolTip="The repository bound to this workspace."});repoView.Children.Add(new TextBlock{Text="Local folder"});var folder=catalog?.Workspaces.FirstOrDefault(w=>w.Name==settings.Name);repoView.Children.Add(new TextBox{Text=(folder is null?null:KnownFolder(folder))??settings.Root,IsReadOnly=true,Margin=new(0,5,0,16),ToolTip="The workspace folder on this PC, or its saved server location."});repoView.Children.Add(new TextBlock{Text=settings.View?.Mode=="classic"?string.Join("\n",settings.View.Rules.Select(r=>(r.Exclude?"Exclude ":"Include ")+r.Depot+"  ->  "+r.Client))+"\n\nMappings are fixed for this workspace to preserve pending files and history. Create another workspace to use a different view.":"Generated stream view: //"+settings.Repo+"/...  ->  workspace root",TextWrapping=TextWrapping.Wrap});tabs.Items.Add(new TabItem{Header="Mapping",Content=repoView});
        // A SubmitUnchanged that is not false, including null, selects index 1. For example, null
        // shows "Submit unchanged checked-out files too".
        var advanced=new StackPanel{Margin=new(18)}; advanced.Children.Add(Heading("Submit behaviour",18));var mode=new ComboBox{ItemsSource=new[]{"Skip unchanged checked-out files","Submit unchanged checked-out files too"},SelectedIndex=settings.SubmitUnchanged!=false?1:0,MinHeight=32,ToolTip="Including unchanged checkouts creates another revision with identical contents. Skipped checkouts remain open."};
        advanced.Children.Add(mode);
        CheckBox Check(string text,bool value,string tip){var box=new CheckBox{Content=text,IsChecked=value,ToolTip=tip};advanced.Children.Add(box);return box;}
        var keep=Check("Keep files checked out after submit",settings.KeepCheckedOut,"Live submitted files stay locked to you in the same server transaction. Submitted deletions release their locks."); advanced.Children.Add(new Separator{Margin=new(0,12,0,12)}); advanced.Children.Add(Heading("Local workspace behaviour",18));
        var empty=Check("Remove empty folders after syncing deletions",settings.RemoveEmptyDirectories,"Remove only empty parent folders of files deleted by sync. Keep the workspace root, metadata and folders containing other files.");
        var manual=Check("Require an explicit sync before checkout",settings.ManualSyncBeforeCheckout,"Checkout waits until files are current. When off, checkout may safely download untouched files first.");
        // The box states the opposite of DisableAutoRefresh, so the value is inverted here and
        // again when sending.
        var watching=Check("Automatically refresh local changes",!settings.DisableAutoRefresh,"Detect saved edits and new files while this workspace is active. The View menu's global refresh switch must also be on.");
        var advancedTab=new TabItem{Header="Advanced"};
        var advancedScroll=new ScrollViewer{Content=advanced,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; advancedTab.Content=advancedScroll;tabs.Items.Add(advancedTab);
        // Each control is compared with its loaded value, and a null description counts as empty.
        // Save stays disabled until at least one field differs.
        void Update()=>save.IsEnabled=description.Text!=(settings.Description??"")||mode.SelectedIndex!=(settings.SubmitUnchanged!=false?1:0)||keep.IsChecked!=settings.KeepCheckedOut||empty.IsChecked!=settings.RemoveEmptyDirectories||manual.IsChecked!=settings.ManualSyncBeforeCheckout||watching.IsChecked!=!settings.DisableAutoRefresh;
        // The first Update runs while every control holds its loaded value, so Save starts
        // disabled.
        description.TextChanged+=(_,_)=>Update();mode.SelectionChanged+=(_,_)=>Update();foreach(var c in new[]{keep,empty,manual,watching}) c.Click+=(_,_)=>Update();Update();
        var dialog=DialogWindow("Workspace: "+settings.Name,content,760,760);
        // Save only sets DialogResult, which closes the dialog. The server call happens after
        // ShowDialog returns true.
        save.Click+=(_,_)=>dialog.DialogResult=true;
        if(dialog.ShowDialog()!=true)return;
        // All six fields are sent, changed or not, with the refresh box inverted back into
        // DisableAutoRefresh.
        LogCommand("workspace settings",name);await api.Command(HttpMethod.Patch,path,new{Description=description.Text,SubmitUnchanged=mode.SelectedIndex==1,KeepCheckedOut=keep.IsChecked==true,RemoveEmptyDirectories=empty.IsChecked==true,ManualSyncBeforeCheckout=manual.IsChecked==true,DisableAutoRefresh=watching.IsChecked!=true});
        // For the current workspace, a full Refresh runs. Otherwise only the catalog is reloaded
        // and the workspace panel and picker are redrawn.
        if(name==WorkspaceName)await Refresh();else{catalog=await api.Catalog();RefreshWorkspacePanel();RefreshWorkspacePicker();}status.Text="Workspace settings saved: "+name;
    }
}
