/*
 * Builds the window's connection features: the command context that decides which commands are
 * enabled, command binding with tooltips that carry a disabled reason, restoring a saved session
 * at startup, opening further connection windows, and the recent and favorite connection menus and
 * dialogs. BindCommand records each control, and RefreshCommands later rewrites its tooltip from
 * that command's current Reason. Recent and favorite lists are read from preferences each time a
 * menu or dialog is rebuilt, and edits are written back through preferences. Two dialogs show
 * connection and session-policy details and post user feedback as JSON to an HTTP endpoint.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using Mirara.Core;
namespace Mirara.Desktop
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Collects the window state that command availability is judged from. Having a change
        /// selected in the directory view counts as having both a repository and a workspace.
        /// </summary>
        private CommandContext CurrentCommands()
        {
            bool connected = api is not null && catalog is not null;
            bool busy=this.busy;
            bool administrator = catalog?.User.Admin==true;
            string role = WorkspaceRole;
            // Repo being empty means no repository is selected.
            bool repo=Repo!=""||directorySelectedChange!=null;
            bool work=WorkspaceName!=""||directorySelectedChange!=null;
            bool folder=local!=null;
            // The selected change comes from the directory view first, then from the pending list.
            // Files come from the pending change only while the pending list has focus and a
            // change is marked for deletion; otherwise they come from the tree. The last argument
            // is true when the directory change has shelves or any workspace shelf belongs to the
            // pending list's selected change.
            return new CommandContext(
                connected,busy,administrator,role,repo,work,folder,
                workspaceSettings,directorySelectedChange??pending.SelectedItem as Changelist,
                pendingSelectionActive&&selectedChangeForDelete is not null?PendingChangeFiles(Change()):SelectedTreeFiles(),
                rows,local?.State.Files??new(),workspaceShelves.Length,
                directorySelectedChange?.ShelfCount>0||workspaceShelves.Any(s=>s.ChangeId==(pending.SelectedItem as Changelist)?.Id)
            );
        }

        /// <summary>
        /// Maps a handler to its availability rule by the handler method's name, so renaming a
        /// handler changes its rule. A handler whose name is not listed here, such as a lambda,
        /// falls to Connected. DeleteSelected is the one case that is decided at call time through
        /// CurrentDeleteCommand.
        /// </summary>
        private WorkspaceCommand IdentifyCommand(Func<Task> action)=>action.Method.Name switch
        {
            nameof(SignIn)or nameof(About)or nameof(Help)or nameof(EditPreferences)=>WorkspaceCommand.Always,
            nameof(NewRepository)or nameof(CreateUser)or nameof(OpenAdministration)or nameof(CleanupSmoke)=>WorkspaceCommand.Administrator,
            nameof(SetRole)=>WorkspaceCommand.Maintainer,
            nameof(NewWorkspace)=>WorkspaceCommand.Connected,
            nameof(History)=>WorkspaceCommand.HistoryFile,
            nameof(DeleteWorkspace)or nameof(BrowseChanges)or nameof(ChooseFolder)or nameof(WorkspaceDetails)or nameof(EditWorkspaceSettings)=>WorkspaceCommand.Workspace,
            nameof(EditIgnoreRules)or nameof(OpenFolder)=>WorkspaceCommand.Local,
            nameof(Checkout)=>WorkspaceCommand.Checkout,
            nameof(Unlock)=>WorkspaceCommand.Unlock,
            nameof(Revert)=>WorkspaceCommand.Revert,
            nameof(ShelvePending)=>WorkspaceCommand.Shelve,
            nameof(BrowseShelves)=>WorkspaceCommand.Unshelve,
            nameof(Submit)=>WorkspaceCommand.Submit,
            nameof(NewChange)=>WorkspaceCommand.NewChange,
            nameof(EditDescription)=>WorkspaceCommand.Change,
            nameof(DeleteSelected)=>CurrentDeleteCommand(),
            nameof(CancelChange)=>WorkspaceCommand.DeleteChange,
            nameof(ResolveSelected)=>WorkspaceCommand.Resolve,
            nameof(MergeSelected)=>WorkspaceCommand.Merge,
            nameof(BranchFromStream)=>WorkspaceCommand.BranchFromStream,
            nameof(ShowRevisionGraph)=>WorkspaceCommand.HistoryFile,
            nameof(GetRevisions)=>WorkspaceCommand.GetRevision,
            nameof(UndoSubmittedChanges)=>WorkspaceCommand.Undo,
            nameof(RevisionBrowser)=>WorkspaceCommand.HistoryFile,
            nameof(CopyPaths)=>WorkspaceCommand.SelectFiles,
            nameof(CopyLocalPaths)or nameof(OpenContainingFolder)=>WorkspaceCommand.LocalFiles,
            nameof(VerifyLocalFiles)=>WorkspaceCommand.Verify,
            nameof(Reconcile)=>WorkspaceCommand.Reconcile,
            _=>WorkspaceCommand.Connected
        };

        /// <summary>
        /// An explicit kind overrides the name lookup. Each control is stored in commandControls so
        /// that RefreshCommands can rewrite its tooltip. ShowOnDisabled lets a disabled control
        /// still show the reason it is disabled.
        /// </summary>
        private UiCommand BindCommand(FrameworkElement element,string label,Func<Task> action,WorkspaceCommand? kind=null)
        { var command=new UiCommand(this,action,kind??IdentifyCommand(action),label); var help=ButtonHelp.Text(label); commandControls.Add((element,command,help)); ToolTipService.SetShowOnDisabled(element,true); element.ToolTip=help; return command; }

        /// <summary>
        /// Call this after state changes so that tooltips and enabled states catch up.
        /// </summary>
        private void RefreshCommands()
        {
            if(administrationButton is not null) administrationButton.Visibility=catalog?.User.Admin==true?Visibility.Visible:Visibility.Collapsed;
            foreach(var (element,command,help) in commandControls)
                element.ToolTip=command.Reason is {} reason?reason+"\n\n"+help:help;
            // Tells WPF to query every command's CanExecute again, which updates the enabled state
            // of bound controls.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Locks the menu and the workspace while an operation runs, leaving only Cancel usable.
        /// </summary>
        private void SetOperationControls(bool running)
        {
            mainMenu.IsEnabled=!running;
            workspaceContent.IsEnabled=!running;
            cancelButton.IsEnabled=running;
        }

        /// <summary>
        /// Tries once to resume a saved session, without asking for a password.
        /// </summary>
        private async Task RestoreConnection()
        {
            // Runs only on the first call, and only when no API is connected yet. A connection
            // must also be requested, either explicitly or by preferences that ask to reconnect on
            // startup and have a server set.
            if(attemptedRestore||!(explicitConnection||preferences.ReconnectOnStartup&&preferences.Server!="")||api is not null)return;
            attemptedRestore=true;
            login.Visibility=Visibility.Collapsed;connecting.Visibility=Visibility.Visible;
            try
            {
                await Run(async()=>
                {
                    // Run is expected to set operationCancellation before invoking this body,
                    // since the token is read here.
                    var connection=new Api(server.Text){Cancellation=operationCancellation!.Token};
                    AttachLog(connection);
                    try
                    {
                        // When no saved session can be resumed, the window stays on the sign-in
                        // screen with a hint.
                        if(!await connection.ResumeSession(username.Text.Trim()))
                        { status.Text="Sign in to connect."; return; }
                        api=connection;await FinishConnection();
                    }
                    finally { if(!ReferenceEquals(api,connection))connection.Dispose(); }
                });
            }
            finally
            {
                // The login panel comes back only when the connection did not reach the main
                // shell.
                connecting.Visibility=Visibility.Collapsed;
                if(shell.Visibility!=Visibility.Visible)login.Visibility=Visibility.Visible;
            }
        }

        /// <summary>
        /// Opens a window that connects automatically and may reuse a saved sign-in. Each omitted
        /// argument falls back to the live API's values, then to the sign-in fields.
        /// </summary>
        private MainWindow CreateConnectionWindow(string? address = null, string? user = null, Preferences? connectionPreferences = null) =>
            new(address ?? api?.Address ?? server.Text, connectionPreferences ?? preferences, true, user ?? api?.Username ?? username.Text,reuseSavedConnection:true);

        /// <summary>
        /// Opens a window prefilled from the current connection that neither connects on its own
        /// nor reuses a saved sign-in.
        /// </summary>
        private MainWindow CreateNewConnectionWindow() =>
            new(api?.Address ?? server.Text, preferences, autoConnect: false, initialUser: api?.Username ?? username.Text, reuseSavedConnection: false);

        /// <summary>
        /// With no target given, the user gets a blank new-connection window. With a target from
        /// the recent or favorites menus, the window connects to it.
        /// </summary>
        private void OpenConnection(string? address = null, string? user = null)
        {
            (address is null && user is null ? CreateNewConnectionWindow() : CreateConnectionWindow(address, user)).Show();
        }

        /// <summary>
        /// The user name also serves as the connection's display name.
        /// </summary>
        private FavoriteConnection CurrentConnection()=>
            new(api?.Username ?? username.Text,api?.Address ?? server.Text,api?.Username ?? username.Text);

        /// <summary>
        /// Inserts its items at positions 1 to 4, so the menu needs at least one existing item.
        /// </summary>
        private void AddConnectionMenus(MenuItem menu)
        {
            var recent=new MenuItem{Header="Open recent connections"};
            // SubmenuOpened bubbles up from nested submenus, so only the event raised by this item
            // itself triggers a rebuild.
            recent.SubmenuOpened+=(_,e)=>{ if(!ReferenceEquals(e.Source,recent))return; PopulateRecent(recent); };
            // Filled once now: a menu item without children is a leaf and never opens.
            PopulateRecent(recent);
            // The first three children, two actions and a separator, are fixed. PopulateFavorites
            // replaces only what comes after them.
            var favorites=new MenuItem{Header="Favorite connections"};
            favorites.Items.Add(MenuAction("Add favorite connection…",SaveFavorite,kind:WorkspaceCommand.Always));
            favorites.Items.Add(MenuAction("Manage favorite connections…",ManageFavorites,kind:WorkspaceCommand.Always));
            favorites.Items.Add(new Separator());
            favorites.SubmenuOpened+=(_,e)=>{ if(ReferenceEquals(e.Source,favorites)) PopulateFavorites(favorites); };
            menu.Items.Insert(1,recent); menu.Items.Insert(2,favorites);
            menu.Items.Insert(3,MenuAction("Connection / environment settings…",ConnectionEnvironment));
            menu.Items.Insert(4,MenuAction("Account recovery…",AccountRecovery));
        }

        /// <summary>
        /// The name goes inside a TextBlock, so an underscore in it shows as typed instead of
        /// becoming an access key.
        /// </summary>
        private MenuItem ConnectionItem(FavoriteConnection item)
        {
            var menu=new MenuItem{Header=new TextBlock{Text=item.Name},ToolTip=item.User+" @ "+item.Server};
            menu.Click+=(_,_)=>OpenConnection(item.Server,item.User);
            return menu;
        }

        private void PopulateFavorites(MenuItem menu)
        {
            while(menu.Items.Count>3)menu.Items.RemoveAt(3);
            // Iterates over a copy of the preferences list.
            foreach(var c in preferences.FavoriteConnections.ToArray())menu.Items.Add(ConnectionItem(c));
            // A count still at 3 means no favorites were added, so a disabled placeholder is
            // shown.
            if(menu.Items.Count==3)menu.Items.Add(new MenuItem{Header="No favorite connections",IsEnabled=false});
        }

        private void PopulateRecent(MenuItem menu)
        {
            menu.Items.Clear();
            foreach(var c in preferences.RecentConnections.ToArray())menu.Items.Add(ConnectionItem(c));
            if(menu.Items.Count==0)
            {
                menu.Items.Add(new MenuItem{Header="No recent connections",IsEnabled=false});
                return;
            }
            menu.Items.Add(new Separator());
            // Clearing saves right away. The menu itself is rebuilt the next time it opens.
            var clear=new MenuItem{Header="Clear recent connections",ToolTip="Clear this list only; saved sign-ins and favorites remain."};
            clear.Click+=(_,_)=>{preferences.RecentConnections.Clear();preferences.Save();};
            menu.Items.Add(clear);
        }

        /// <summary>
        /// Wraps the modal editor as a Task so it can be bound as a command.
        /// </summary>
        private Task SaveFavorite()
        {
            EditFavorite();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Passing null adds a new favorite prefilled from the current connection. Passing an entry
        /// edits that entry.
        /// </summary>
        private void EditFavorite(FavoriteConnection? original = null)
        {
            var announced=original??CurrentConnection();
            var panel=new StackPanel{Margin=new Thickness(16)};
            // A new entry's name defaults to "user @ server".
            var name=new TextBox{Text=original?.Name??announced.User+" @ "+announced.Server};
            var address=new TextBox{Text=announced.Server};
            var user=new TextBox{Text=announced.User};
            foreach(var (label,box)in new[]{("Name",name),("Server",address),("User",user)})
            {
                panel.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,8,0,4)});
                panel.Children.Add(box);
            }
            var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Theme.IconRed,Margin=new Thickness(0,8,0,8)};
            panel.Children.Add(error);
            var go=new Button{Content="Save",IsDefault=true,HorizontalAlignment=HorizontalAlignment.Right,ToolTip="Save this named connection without storing a password."};
            panel.Children.Add(go);
            var dialog=DialogWindow(original is null?"Add favorite connection":"Edit favorite connection", panel, 540, 330);
            go.Click+=(_,_)=>
            {
                // Validation or storage errors are shown inside the dialog and keep it open, so
                // the user can correct the fields. Any other exception type propagates.
                try { preferences.SaveFavorite(new(name.Text,address.Text,user.Text),original); dialog.Close(); }
                catch(Exception exception) when(exception is ArgumentException or UriFormatException or InvalidOperationException or IOException or UnauthorizedAccessException){error.Text=exception.Message;}
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// The local functions below share grid, actions and the buttons. Their order matters:
        /// actions must exist before Button adds to it, and UpdateState needs edit, open and remove
        /// already assigned.
        /// </summary>
        private Task ManageFavorites()
        {
            var panel=new DockPanel{Margin=new Thickness(16)};
            var grid=Table();
            StackPanel actions;
            Button? edit=null,open=null,remove=null;
            Column(grid,"Name","Name",180);
            // A width of -1 is passed for the server column, apparently letting it take the
            // remaining space.
            Column(grid,"Server","Server",-1);
            Column(grid,"User","User",100);
            Load();
            actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,0)};
            // Each dialog is modal, so Load runs after the editor closes and shows the saved
            // result.
            Button("Add…", () => { EditFavorite(); Load(); });
            edit=Button("Edit…", EditAction);
            open=Button("Open connection", OpenAction);
            remove=Button("Remove", RemoveAction);
            UpdateState();
            grid.SelectionChanged+=(_,_)=>UpdateState();
            // Double-clicking a row opens that connection, and does nothing when no row is
            // selected.
            grid.MouseDoubleClick+=(_,_)=>OpenAction();
            DockPanel.SetDock(actions, Dock.Bottom);
            panel.Children.Add(actions);
            panel.Children.Add(grid);
            DialogWindow("Favorite connections",panel,750,420).ShowDialog();
            return Task.CompletedTask;

            // Binds a fresh array copy, so the grid shows changes only after Load is called again.
            void Load()=>grid.ItemsSource=preferences.FavoriteConnections.ToArray();

            Button Button(string label,Action action)
            {
                var button=new Button{Content=label,Margin=new Thickness(0,0,8,0)};
                button.Click+=(_,_)=>action();
                actions.Children.Add(button);
                return button;
            }

            void EditAction()
            {
                if(grid.SelectedItem is not FavoriteConnection item)return;
                EditFavorite(item);
                Load();
            }

            void OpenAction()
            {
                if(grid.SelectedItem is FavoriteConnection item)OpenConnection(item.Server,item.User);
            }

            void RemoveAction()
            {
                if(grid.SelectedItem is not FavoriteConnection item)return;
                // Removes the entry and saves immediately, with no confirmation.
                preferences.FavoriteConnections.Remove(item);
                preferences.Save();
                Load();
            }

            // Edit, Open and Remove stay disabled until a favorite row is selected.
            void UpdateState()
            {
                var selected=grid.SelectedItem is FavoriteConnection;
                edit!.IsEnabled=selected;
                open!.IsEnabled=selected;
                remove!.IsEnabled=selected;
            }
        }

        /// <summary>
        /// Needs an active connection, because api is dereferenced without a check.
        /// </summary>
        private async Task ConnectionEnvironment()
        {
            // Uri.Port gives the scheme's default port when the address has no explicit one, for
            // example 443 for an https address.
            var address=new Uri(api!.Address);
            var policy=await api.GetSessionPolicy();
            // A lifetime of 0 hours is shown as no automatic expiry.
            var lifetime=policy.LifetimeHours==0?"No automatic expiry":$"Expire after {policy.LifetimeHours} hours";
            await TextWindow("Connection / environment settings",
            $"Server: {api.Address}\nNetwork port: {address.Port}\nProtocol: {address.Scheme.ToUpperInvariant()}\nUser: {api.Username}\nWorkspace: {WorkspaceName}\nLocal folder: {local?.Root??"None"}\n\nMetadata encoding: UTF-8\nFile content: preserved byte-for-byte, without character-set conversion.\n\nServer sign-in policy: {lifetime}. Saved sign-in: {(policy.AllowSavedSignIn?"Allowed":"Disabled by administrator")}.\nWindows protects session tickets; passwords are never saved. Closing a window keeps an allowed ticket; Sign out revokes it.\n\nNew, recent and favorite connections reuse an allowed valid ticket automatically. Settings → Preferences controls startup reconnection. Super users configure expiry and saved sign-in in Administration → Server. Custom HTTPS ports are supported when configured by the server operator.");
        }

        /// <summary>
        /// The dialog shows modally and returns a completed Task once it is closed, while sending
        /// happens in the button handler.
        /// </summary>
        private Task SendFeedback()
        {
            var panel=new DockPanel{Margin=new Thickness(20)};
            var fields=new StackPanel();
            fields.Children.Add(Heading("Send feedback",18));
            fields.Children.Add(new TextBlock{Text="Help improve Mirara. This sends only what you enter to Brightfield Software BV. No account is required.",TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted,Margin=new Thickness(0,8,0,12)});
            fields.Children.Add(new TextBlock{Text="Category"});var category=new ComboBox{ItemsSource=new[]{"Bug","Idea","Other"},SelectedIndex=0,Margin=new Thickness(0,4,0,10)};fields.Children.Add(category);
            // The length limits go into TextBox.MaxLength. A height turns the box into a wrapping
            // multi-line field.
            var email=Field("Reply email (optional)",254);var subject=Field("Subject",150);var message=Field("What happened, or what would you like to improve?",8000,130);
            var version=new CheckBox{Content="Include Mirara version "+ProductUpdates.Version,Margin=new Thickness(0,2,0,10)};fields.Children.Add(version);
            var logs=Field("Relevant diagnostics (optional; paste and redact them yourself)",12000,70);
            fields.Children.Add(new TextBlock{Text="Remove passwords, access tokens and private project paths. Feedback is emailed to contact@brightfield.example and stored privately for up to 90 days. Keep the reference if you want to request deletion.",TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted});
            var footer=new StackPanel();var result=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,8)};footer.Children.Add(result);var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
            var cancel=new Button{Content="Close",IsCancel=true};var send=new Button{Content="Send feedback",Margin=new Thickness(8,0,0,0)};buttons.Children.Add(cancel);buttons.Children.Add(send);footer.Children.Add(buttons);DockPanel.SetDock(footer,Dock.Bottom);panel.Children.Add(footer);panel.Children.Add(new ScrollViewer{Content=fields,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
            var dialog=DialogWindow("Feedback",panel,650,740);
            // The send button is disabled for the whole request and re-enabled in finally, whether
            // the request succeeds or fails.
            send.Click+=async(_,_)=>
            {
                send.IsEnabled=false;result.Foreground=Theme.Muted;result.Text="Sending…";
                try
                {
                    // App is null when the version box is unchecked, and the serializer then
                    // writes null for it.
                    var payload=new{message=message.Text,category=(string)category.SelectedItem,email=email.Text,subject=subject.Text,app=version.IsChecked==true?"Mirara "+ProductUpdates.Version:null,diagnostics=logs.Text};
                    // The reply body is parsed for a string property named "reference". A missing
                    // property raises KeyNotFoundException and a body that is not JSON raises
                    // JsonException, and both land in the catch below.
                    using var request=new StringContent(JsonSerializer.Serialize(payload),Encoding.UTF8,"application/json");using var http=new HttpClient();using var response=await http.PostAsync(ProductUpdates.FeedbackEndpoint,request);var text=await response.Content.ReadAsStringAsync();var reference=JsonDocument.Parse(text).RootElement.GetProperty("reference").GetString();
                    result.Foreground=Green;result.Text="Thank you. Reference: "+reference;
                }
                catch(Exception exception) when(exception is HttpRequestException or TimeoutException or TaskCanceledException or JsonException or IOException or KeyNotFoundException or InvalidOperationException)
                {result.Foreground=Theme.IconRed;result.Text="Mirara could not send it. Please try again.";}
                finally{send.IsEnabled=true;}
            };
            dialog.ShowDialog();
            return Task.CompletedTask;

            // Adds a label and a text box to the fields panel and returns the box. With height 0
            // the box stays single-line.
            TextBox Field(string label,int max,int height=0)
            {
                fields.Children.Add(new TextBlock{Text=label});
                var box=new TextBox{MaxLength=max,Margin=new Thickness(0,4,0,10)};
                if(height>0){box.Height=height;box.AcceptsReturn=true;box.TextWrapping=TextWrapping.Wrap;}
                fields.Children.Add(box);
                return box;
            }
        }
    }
}
