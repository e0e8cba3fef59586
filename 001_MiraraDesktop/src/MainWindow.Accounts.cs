/*
 * Builds the account dialogs in code: changing your own password, creating or revoking a recovery
 * key, resetting a password by recovery key or as a Super user, and creating users. It also sizes
 * the vertical rail of command buttons. Each dialog checks its input locally before calling the
 * server through the api connection or PasswordRecovery, and disables itself while a request runs.
 * Password and key boxes are cleared in finally blocks or after the modal dialog returns, so they
 * are emptied whether the request succeeds, fails or never starts.
 */
using Mirara.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
namespace Mirara.Desktop;public sealed partial class MainWindow:Window{
 /// <summary>
 /// Set by BuildActionRail; FitActionRail reads actionTools to resize the buttons inside this rail.
 /// </summary>
 ScrollViewer actionRail;
 StackPanel actionTools;
 Action<Window> administrationPresenter;
 Changelist directorySelectedChange;
 long directoryGeneration;
 bool rebuildingChangeFilters;
 bool rebuildingDirectoryTree;
 bool draggingPending;
 bool buildingChangeTree;
 bool updatingMetadata;
 WorkspaceSettings workspaceSettings;
 string selectedChangeForDelete;
 Button deleteButton;
 Button administrationButton;
 Grid workspaceContent;
 Button cancelButton;
 bool attemptedRestore;
 readonly bool explicitConnection;
 bool externalFileDrag;
 bool renderingSearch;
 CancellationTokenSource historyCancellation;
 (string Repo,string Path,bool Folder)? historyTarget;
 long historyGeneration;
 readonly Preferences preferences;
 Repository selectedRepository;
 Workspace selectedWorkspace;
 FrameworkElement login;
 /// <summary>
 /// Null while signed out: ChangePassword refuses to run without it, and the recovery dialog falls
 /// back to the sign-in form's server text.
 /// </summary>
 Api api;
 Catalog catalog;
 LocalWorkspace local;
 bool busy;
 readonly string restoreWorkspace;
 CancellationTokenSource operationCancellation;
 Func<CheckoutReview,bool> checkoutConfirmation;
 bool changedOnly;
 bool showDeleted;
 Func<Changelist,bool> changeDeletionConfirmation;
 bool rebuildingTree;
 bool unsyncedOnly;
 long feedbackStarted;
 int quietFeedback;
 int dialogFeedback;
 Border administrationLoading;
 bool rebuildingPending;
 const int InlinePendingLimit=100;
 bool pendingSelectionActive;
 string selectedPendingHeader;
 Func<Window,bool?> revertReviewDialog;
 Func<Window,bool?> submitReviewDialog;
 Border submitActivity;
 int submitMotionGeneration;
 TreeViewItem hoveredTreeNode;
 string treeAnchor;
 bool changingTreeSelection;
 int lastTreeIndex;
 string pendingUpdate;
 static bool updatePreparing;
 static bool updateHandoff;
 bool automaticUpdate;
 DispatcherTimer updateWait;
 WorkspaceWatcher watcher;
 Button refreshButton;
 Menu mainMenu;
 int openContextMenus;
 bool checkingWorkspace;
 bool refreshNeeded;
 Action deferredHistory;
 Workspace[] serverWorkspaceDirectory;
 bool rebuildingWorkspaceFilters;

 /// <summary>
 /// Collects the current password and the new one twice in a modal dialog, then posts the change
 /// and signs this window out.
 /// </summary>
 async Task ChangePassword(){
  if(api==null)throw new InvalidOperationException("Sign in first.");
  var panel=new StackPanel{Margin=new Thickness(24)};
  PasswordBox current=new(),next=new(),repeat=new();
  foreach(var field in new[]{("Current password",current),("New password",next),("Confirm new password",repeat)}){
   panel.Children.Add(new TextBlock{Text=field.Item1,Margin=new Thickness(0,8,0,4)});
   field.Item2.Padding=new Thickness(8);
   panel.Children.Add(field.Item2);
  }
  panel.Children.Add(new TextBlock{Text="Use 12–72 UTF-8 bytes. All your sessions, including this window, will be signed out. Your files and pending changes stay intact.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,10)});
  var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Firebrick};
  panel.Children.Add(error);
  var save=new Button{Content="Change password",IsDefault=true,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0),ToolTip="Verify your current password, change it and revoke all your existing sessions."};
  panel.Children.Add(save);
  var dialog=DialogWindow("Change your password",panel,500,450);

  // The checks run in order (mismatch, byte length, reuse), and only input that passes all three
  // sets DialogResult, which closes the dialog. Length counts UTF-8 bytes, not characters: six "é"
  // characters are 12 bytes and pass, while eleven ASCII letters fail.
  save.Click+=(_,_)=>{
    if(next.Password!=repeat.Password)error.Text="The new passwords do not match.";
    else if(Encoding.UTF8.GetByteCount(next.Password)is<12 or>72)error.Text="Use 12–72 UTF-8 bytes for the new password.";
    else if(next.Password==current.Password)error.Text="Choose a different password.";
    else dialog.DialogResult=true;
   };
  try{
   // A cancelled dialog returns here, but the finally block still clears all three boxes.
   if(!dialog.ShowDialog().GetValueOrDefault())return;
   // Signing out follows only a successful command; if Command throws, SignOut and the notice are
   // skipped, and the exception leaves after the boxes are cleared.
   await api.Command(HttpMethod.Post,"v1/auth/password",new{currentPassword=current.Password,newPassword=next.Password});
   await SignOut();
   status.Text="Password changed. Sign in with your new password.";
   Notice.Show(this,status.Text,"Mirara",MessageBoxButton.OK,MessageBoxImage.Information);
  }
  finally{current.Clear();next.Clear();repeat.Clear();}
 }

 /// <summary>
 /// Gives each input its caption as its automation name so assistive tools announce the field's
 /// purpose.
 /// </summary>
 static void RecoveryField(Panel panel,string caption,Control input){
  panel.Children.Add(new TextBlock{Text=caption,Margin=new Thickness(0,10,0,4)});
  AutomationProperties.SetName(input,caption);
  panel.Children.Add(input);
 }

 /// <summary>Self-service recovery key management for the signed-in account. The key and
 /// the copied kit are cleared from the dialog once it closes.</summary>
 Task AccountRecovery(){
  // Captured once, so every handler in this dialog talks to the connection that was active when
  // the dialog opened.
  var connection=api;
  var panel=new StackPanel{Margin=new Thickness(18)};
  panel.Children.Add(new TextBlock{Text="Create a recovery key now so you can reset this server account from the sign-in screen if you forget your password. Save it in a password manager: anyone holding it can reset this account. A key works once, expires after one year, and is invalidated by a password change or replacement key.",TextWrapping=TextWrapping.Wrap});
  var secret=new PasswordBox();RecoveryField(panel,"Current password",secret);
  var actions=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0,12,0,8)};
  var generate=new Button{Content="Create / replace key",ToolTip="Verify your password and replace any previous recovery key."};
  var revoke=new Button{Content="Revoke key",ToolTip="Invalidate your saved recovery key."};
  actions.Children.Add(generate);actions.Children.Add(revoke);panel.Children.Add(actions);
  var key=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,MinHeight=60};
  RecoveryField(panel,"Recovery key — shown only here",key);
  var info=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)};panel.Children.Add(info);
  var copy=new Button{Content="Copy recovery kit",IsEnabled=false,ToolTip="Copy server, username, expiry and key for your password manager."};panel.Children.Add(copy);
  // Stays empty until a key is created, and Copy stays disabled until then.
  string kit="";
  copy.Click+=(_,_)=>{Clipboard.SetText(kit);info.Text="Recovery kit copied. Clear your clipboard after storing it.";};
  var dialog=DialogWindow("Account recovery — "+connection.Username,panel,620,460);
  // Shared by both buttons and the Closing handler. It blocks overlapping requests and keeps the
  // window open until the current one finishes.
  bool running=false;
  dialog.Closing+=(_,args)=>{if(running){args.Cancel=true;info.Text="Wait for the recovery request to finish before closing.";}};
  generate.Click+=async(_,_)=>{
   // The old key is cleared and Copy disabled before the request, so a failed replacement shows no
   // stale key.
   if(running)return;running=true;generate.IsEnabled=revoke.IsEnabled=false;key.Clear();copy.IsEnabled=false;info.Text="Replacing the recovery key…";
   try{
    CreatedRecoveryKey created=await connection.CreateRecoveryKey(secret.Password);
    // The expiry uses the round-trip "O" format in the copied kit. The on-screen message uses the
    // local short date and time.
    kit=$"Mirara\nServer: {connection.Address}\nUsername: {connection.Username}\nExpires: {created.ExpiresAt:O}\nRecovery key: {created.Key}";
    key.Text=created.Key;copy.IsEnabled=true;info.Text=$"Store this key until {created.ExpiresAt.LocalDateTime:g}. Creating another key invalidates this one.";
   }catch(Exception exception){info.Text=exception.Message;}
   finally{secret.Clear();running=false;generate.IsEnabled=revoke.IsEnabled=true;}
  };
  // Revoking sends no password; it still clears the password box and drops the shown key on
  // success.
  revoke.Click+=async(_,_)=>{
   if(running)return;running=true;generate.IsEnabled=revoke.IsEnabled=false;
   try{await connection.DeleteRecoveryKey();key.Clear();copy.IsEnabled=false;info.Text="Recovery key revoked.";}
   catch(Exception exception){info.Text=exception.Message;}
   finally{secret.Clear();running=false;generate.IsEnabled=revoke.IsEnabled=true;}
  };
  // The modal call blocks until the window closes, then the key, kit and password are wiped. The
  // returned task is already complete.
  dialog.ShowDialog();secret.Clear();key.Clear();kit="";
  return Task.CompletedTask;
 }

 /// <summary>Self-service reset from the sign-in screen using a recovery key.</summary>
 Task ForgotPassword()=>PasswordRecoveryDialog(null,null);

 /// <summary>Administration → Users → "Reset password": a Super account resets another
 /// user's password, proving itself with its own current password.</summary>
 Task AdminResetUser(Window owner,Account target)=>PasswordRecoveryDialog(owner,target);

 /// <summary>
 /// A null target selects self-service recovery with a recovery key. A target selects an
 /// administrative reset proved by the caller's own password.
 /// </summary>
 Task PasswordRecoveryDialog(Window? owner,Account? target){
  var administrative=target!=null;
  var panel=new StackPanel{Margin=new Thickness(18)};
  panel.Children.Add(new TextBlock{Text=administrative
   ?$"Reset {target!.Username}'s password using your Super account. This revokes that user's sessions and recovery key."
   :"Use a recovery key previously created under Connection → Account recovery. If you have no key, another Super user can reset your password from Administration → Users. If all administrators are locked out, the server operator must use offline recovery.",
   TextWrapping=TextWrapping.Wrap});
  // In administrative mode the server and username are fixed to the signed-in connection and the
  // target. Otherwise they are prefilled from the active connection or the sign-in form and stay
  // editable.
  var address=new TextBox{Text=api?.Address??server.Text,IsReadOnly=administrative};
  var user=new TextBox{Text=target?.Username??username.Text,IsReadOnly=administrative};
  var proof=new PasswordBox();var next=new PasswordBox();var repeat=new PasswordBox();
  RecoveryField(panel,"Server",address);RecoveryField(panel,"Username",user);
  RecoveryField(panel,administrative?"Your current Super password":"Recovery key",proof);
  RecoveryField(panel,"New password (12–72 UTF-8 bytes)",next);RecoveryField(panel,"Confirm new password",repeat);
  var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,8)};panel.Children.Add(error);
  var submit=new Button{Content="Reset password",IsDefault=true,IsEnabled=false,ToolTip="Reset the password and revoke all previous sessions."};
  panel.Children.Add(submit);
  var dialog=DialogWindow(administrative?"Reset user password":"Recover server account",panel,590,590);
  if(owner!=null)dialog.Owner=owner;
  bool running=false;
  // This only enables the button. It checks for an address, a valid identifier, any proof and
  // matching passwords; the byte length is checked on click.
  void Validate(){submit.IsEnabled=!running&&address.Text.Trim().Length>0&&ValidIdentifier(user.Text)&&proof.Password.Length>0&&next.Password==repeat.Password;}
  proof.PasswordChanged+=(_,_)=>{error.Text="";Validate();};next.PasswordChanged+=(_,_)=>{error.Text="";Validate();};repeat.PasswordChanged+=(_,_)=>{error.Text="";Validate();};user.TextChanged+=(_,_)=>{error.Text="";Validate();};address.TextChanged+=(_,_)=>{error.Text="";Validate();};
  dialog.Closing+=(_,args)=>{if(running){args.Cancel=true;error.Text="Wait for the password reset to finish before closing.";}};
  // The click repeats every check in order. It shows the first failure in both the dialog and the
  // status bar and focuses that field.
  submit.Click+=async(_,_)=>{
   if(address.Text.Trim().Length==0){error.Text="Enter the server address.";status.Text=error.Text;address.Focus();return;}
   if(!ValidIdentifier(user.Text)){error.Text="Enter your username using letters, numbers, dot, hyphen or underscore.";status.Text=error.Text;user.Focus();return;}
   if(proof.Password.Length==0){error.Text=administrative?"Enter your current Super password.":"Enter your recovery key.";status.Text=error.Text;proof.Focus();return;}
   if(Encoding.UTF8.GetByteCount(next.Password)is<12 or>72){error.Text="Password must be 12–72 UTF-8 bytes.";status.Text=error.Text;next.Focus();return;}
   if(next.Password!=repeat.Password){error.Text="Passwords do not match.";status.Text=error.Text;repeat.Focus();return;}
   running=true;Validate();error.Text="Resetting password…";
   bool done=false;
   try{
    string normalized=PasswordRecovery.NormalizeServerAddress(address.Text);
    if(administrative){
     // The username is escaped for the URL path, and the request goes through the signed-in Super
     // connection.
     await api!.Command(HttpMethod.Post,$"v1/users/{Uri.EscapeDataString(target!.Username)}/password",new{currentPassword=proof.Password,newPassword=next.Password});
     error.Text="Password reset and all of the user's sessions revoked.";
    }else{
     await PasswordRecovery.RecoverPassword(normalized,user.Text,proof.Password,next.Password);
     // If the recovered account is the one this window is signed in as (same normalized address,
     // username compared ignoring case), that session is ended.
     if(api!=null&&normalized==api.Address&&string.Equals(user.Text,api.Username,StringComparison.OrdinalIgnoreCase))await SignOut();
     // The sign-in form is filled with the recovered server and username, and its password is
     // blanked, ready for the new one.
     server.Text=normalized;
     username.Text=user.Text;
     password.Clear();loginError.Text="";
     error.Text="Password reset and recovery key consumed. Sign in with your new password.";
    }
    status.Text=error.Text;done=true;
    Notice.Show(this,error.Text,"Mirara",MessageBoxButton.OK,MessageBoxImage.Information);
   }catch(Exception exception){
    error.Text=exception.Message;
    status.Text=error.Text;Notice.Show(this,error.Text,"Mirara",MessageBoxButton.OK,MessageBoxImage.Error);
   }finally{proof.Clear();next.Clear();repeat.Clear();running=false;Validate();}
   if(done)dialog.Close();
  };
  // Clears the secrets again in case the dialog was closed without submitting.
  dialog.ShowDialog();proof.Clear();next.Clear();repeat.Clear();
  return Task.CompletedTask;
 }

 /// <summary>
 /// Must run after administrationButton is assigned, or showing or hiding that button will not
 /// refit the rail.
 /// </summary>
 FrameworkElement BuildActionRail(StackPanel tools){
  actionTools=tools;
  tools.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;tools.Margin=new Thickness(0);
  actionRail=new ScrollViewer{Content=tools,
   VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
   Width=66,Margin=new Thickness(0,0,4,0)};
  actionRail.SizeChanged+=(_,_)=>FitActionRail(actionRail.ActualHeight);
  if(administrationButton!=null)administrationButton.IsVisibleChanged+=(_,_)=>FitActionRail(actionRail.ActualHeight);
  return actionRail;
 }

 /// <summary>Fit the complete command set into dynamically available space. Larger
 /// space expands labelled buttons; smaller space becomes an icon-only rail (with tooltips)
 /// or compact icon controls rather than clipping commands out of reach.</summary>
 void FitActionRail(double available){
  // Layout can report zero height before the rail is measured; sizing then is skipped.
  if(available<=0)return;
  var buttons=actionTools.Children.OfType<Button>().Where(button=>button.Visibility==Visibility.Visible).ToArray();
  // Splits the height evenly among visible buttons and clamps the result to 28–58. For example,
  // 600 over 8 buttons gives 75-2=73, clamped to 58; 300 over 8 gives 37-2=35; 100 over 8 gives
  // 10, raised to 28. The Max guard avoids dividing by zero when none are visible.
  double size=Math.Clamp(Math.Floor(available/Math.Max(1,buttons.Length))-2,28,58);
  // Hidden buttons are sized too, so one that reappears already matches before the next refit.
  foreach(var button in actionTools.Children.OfType<Button>()){
   button.Width=button.Height=size;button.Margin=new Thickness(0,0,0,2);
   if(button.Content is StackPanel panel){
    // Below 44 pixels a labelled button becomes icon-only with a 20-pixel icon; at 44 or more, the
    // icon is 23 pixels and the label shows.
    if(panel.Children[0] is FrameworkElement icon){icon.Width=icon.Height=size<44?20:23;icon.Margin=new Thickness(0,0,0,size<44?0:3);}
    if(panel.Children[1] is TextBlock text)text.Visibility=size<44?Visibility.Collapsed:Visibility.Visible;
   }
   else if(button.Content is Viewbox viewbox){viewbox.Width=viewbox.Height=Math.Min(33,size-8);}
  }
 }

 /// <summary>
 /// Nothing is posted unless the dialog closes with a true result, which only the enabled Create
 /// button sets.
 /// </summary>
 async Task AdminCreateUser(Window owner){
  var form=new StackPanel{Margin=new Thickness(22)};
  form.Children.Add(new TextBlock{Text="Username (letters, numbers, dots, hyphens, underscores)"});
  var name=new TextBox{MaxLength=128};form.Children.Add(name);
  form.Children.Add(new TextBlock{Text="Initial password (12–72 UTF-8 bytes)",Margin=new Thickness(0,12,0,5)});
  var secret=new PasswordBox{Padding=new Thickness(8)};form.Children.Add(secret);
  form.Children.Add(new TextBlock{Text="Confirm password",Margin=new Thickness(0,12,0,5)});
  var repeat=new PasswordBox{Padding=new Thickness(8)};form.Children.Add(repeat);
  var save=new Button{Content="Create user",IsDefault=true,IsEnabled=false,Margin=new Thickness(0,18,0,0)};form.Children.Add(save);
  var license=new CheckBox{Content="Assign an available user license",IsChecked=false,Margin=new Thickness(0,12,0,0)};
  // Inserted just before the Create button so the checkbox appears above it.
  form.Children.Insert(form.Children.Count-1,license);
  var window=DialogWindow("Create account",form,530,410);window.Owner=owner;
  name.TextChanged+=(_,_)=>Validate();
  secret.PasswordChanged+=(_,_)=>Validate();
  repeat.PasswordChanged+=(_,_)=>Validate();
  save.Click+=(_,_)=>window.DialogResult=true;
  // Create is enabled only for a valid username, matching passwords and 12–72 UTF-8 bytes.
  void Validate()=>save.IsEnabled=ValidIdentifier(name.Text)&&secret.Password==repeat.Password&&Encoding.UTF8.GetByteCount(secret.Password)is>=12 and<=72;
  try{
   // An unchecked or indeterminate checkbox sends false for the license request.
   if(window.ShowDialog()==true)await api!.Command(HttpMethod.Post,"v1/users",new{username=name.Text,password=secret.Password,provisionLicense=license.IsChecked==true});
  }
  finally{secret.Clear();repeat.Clear();}
 }
 /// <summary>
 /// Accepts 1–128 characters, using only ASCII letters, digits, hyphen, dot and underscore.
 /// "a.b-c_1" passes; "ü" fails because it is not an ASCII letter.
 /// </summary>
 static bool ValidIdentifier(string name)=>name.Length is>0 and<=128&&name.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='.'||c=='_');
}
