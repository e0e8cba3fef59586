/*
 * Keeps the main window's history panel, server branding, workspace directory and pending
 * self-update in step with the current API connection. Each async method captures the connection
 * before awaiting, and history also captures a generation number; results are applied only if
 * these still match, so a reconnect or newer selection drops stale replies. History loading
 * cancels the previous request, waits briefly, shows entries, then adds lock status from a
 * separate bounded call. Update installation downloads and verifies an archive, copies a helper
 * set, writes a job file, polls for idleness and launches the helper when the window closes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using Mirara.Core;
namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
async Task ShowHistory(bool background = false)
{
// Cancelling the previous request and discarding its deferred apply, then bumping the generation,
// lets Current() reject any reply from an earlier call.
historyCancellation?.Cancel();
deferredHistory=null;
var cancellation=new CancellationTokenSource();
historyCancellation=cancellation;
var version=++historyGeneration;
var client=api;
var target=historyTarget;
// Without a client or target the fresh token is cleared and disposed here, since the finally block
// is not reached.
if(client==null||!target.HasValue)
{
historyCancellation=null;
cancellation.Dispose();
return;
}
var (repository,path,folder)=target.Value;
// Let keyboard movement and additional selections coalesce before waking the
// API/database. If a different target arrives first, this all-or-nothing
// request is cancelled and never produces a second compile/lock pass.
var historyWorkspace=WorkspaceName;
var title=$"{(folder?"Folder: ":"File: ")}//{repository}/{path}";
bool Current()=>version==historyGeneration&&ReferenceEquals(client,api);
try
{
await Task.Delay(180,cancellation.Token);
var history=await client.Get<SelectionHistory>((historyWorkspace==""?"v1/history/selection":"v1/workspaces/history")+Api.Query(("workspace",historyWorkspace),("repo",repository),("path",path),("folder",folder?"true":"false")),cancellation.Token);
var lockText="";
if(version!=historyGeneration||!ReferenceEquals(client,api))
return;
var applied=false;
// Details reads lockText when invoked, so a deferred apply that runs after the lock lookup already
// shows the lock status.
string Details()=>title+lockText;
var apply=new Action(()=>
{
historyGrid.ItemsSource=history.Entries;
details.Text=Details();
applied=true;
});
// A deferred apply leaves applied false, so the later lock update does not write into a panel
// still showing older history.
if(background&&InteractionBlocksRefresh(true))
deferredHistory=apply;
else
apply();
// Folders get no lock lookup; their details stay as the bare title.
if(folder||!Current())
return;
try
{
using var lockTimeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
// The lock lookup ends after five seconds or when this history request is cancelled, whichever
// comes first.
lockTimeout.CancelAfter(TimeSpan.FromSeconds(5));
WorkspaceFileTarget actual;
// A workspace path is first resolved to its repository and path, because locks are queried by
// those.
if(historyWorkspace!="")
actual=await client.WorkspaceTarget(historyWorkspace,path,lockTimeout.Token);
else actual=new(repository,path);
var fileLock=await client.Get<FileLock>("v1/locks"+Api.Query(("repo",actual.Repo),("path",actual.Path)),lockTimeout.Token);
lockText=$" · Locked by {fileLock.User}{(fileLock.Workspace==""?" · workspace not recorded":$" · Workspace: {fileLock.Workspace}")}";
}
catch(ApiException lockFailure) when(lockFailure.Status==HttpStatusCode.NotFound)
{
lockText=" · Not locked";
}
catch(Exception lockFailure) when(lockFailure is ApiException||lockFailure is HttpRequestException||lockFailure is OperationCanceledException)
{
lockText=" · Lock status unavailable";
}
if(Current()&&applied)
details.Text=Details();
}
catch (OperationCanceledException)
{
// A newer selection superseded this request.
}
catch(Exception failure)
{
if(version==historyGeneration&&ReferenceEquals(client,api))
details.Text=$"{title} · Cannot load history: {failure.Message}";
}
finally
{
// A newer call may already own the field; it is cleared only if it still holds this call's source.
if(ReferenceEquals(historyCancellation,cancellation))
historyCancellation=null;
cancellation.Dispose();
}
}
/// <summary>
/// With no connection, or a 404 from an older server, default branding (0, null) is applied; other
/// failures propagate to the caller.
/// </summary>
async Task BrandingRefreshTimerTick()
{
if(api != null)
{
Api connection=api;
try
{
ServerBranding branding=await connection.Get<ServerBranding>("v1/server/branding");
if(ReferenceEquals(api,connection))
ApplyServerBranding(branding);
}
catch(ApiException missing) when(missing.Status==HttpStatusCode.NotFound)
{
if(ReferenceEquals(api,connection))
ApplyServerBranding(new(0,null));
}
}
else
ApplyServerBranding(new(0,null));
}
async Task RefreshServerWorkspaceDirectory()
{
if(api != null)
{
Api connection=api;
try
{
Workspace[] workspaces=await connection.Get<Workspace[]>("v1/workspace-directory");
if(ReferenceEquals(api,connection))
{
serverWorkspaceDirectory=workspaces;
RefreshChangeFilters();
}
}
catch(ApiException missing) when(missing.Status==HttpStatusCode.NotFound)
{
// Older servers have no workspace directory. We do not fall back to /v1/workspaces,
// because expired leases remain there for Reclaim and must not be returned to the
// server's default-workspace path.
if(ReferenceEquals(api,connection))
serverWorkspaceDirectory=null;
}
}
}
async Task InstallUpdate(DesktopRelease release,SignedDocument signed)
{
// Download into the per-user data directory, never the machine-wide install.
string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Mirara","Updates",Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(folder);
string archive=Path.Combine(folder,"desktop.zip");
await api!.DownloadUpdate(archive,release.Size);
// Verification runs off the UI thread; if it throws, nothing is copied or scheduled.
await Task.Run(()=>ProductUpdates.VerifyArchive(archive,release));
string source=Path.GetDirectoryName(Environment.ProcessPath)!;
string helperDirectory=Path.Combine(folder,"helper");
Directory.CreateDirectory(helperDirectory);
// The running updater cannot replace itself while its process runs. Copy the
// small helper set to LocalAppData before starting it.
// A framework-dependent Mirara.exe also needs its runtimeconfig and deps files beside it.
foreach(var file in Directory.GetFiles(source).Where(f=>Path.GetExtension(f)==".exe" || Path.GetExtension(f)==".dll" || f.EndsWith(".runtimeconfig.json") || f.EndsWith(".deps.json")))
File.Copy(file,Path.Combine(helperDirectory,Path.GetFileName(file)));
UpdateJob job=new(source,archive,signed,Environment.ProcessId,api!.Address);
string jobPath=Path.Combine(folder,"job.json");
// The Closed handler compares against this path, so only the most recently prepared job is
// launched.
pendingUpdate=jobPath;
File.WriteAllText(jobPath,JsonSerializer.Serialize(job));
AddLog(LogLevel.Message,"Verified update ready. Waiting for all connections to be idle.");
// Unsubscribing before subscribing keeps one UpdateIdleTick handler across repeated installs.
updateWait ??= new(){Interval=TimeSpan.FromSeconds(2)};
updateWait.Tick-=UpdateIdleTick;updateWait.Tick+=UpdateIdleTick;updateWait.Start();
// On close, the helper copy of this executable is started with the job path; any start failure is
// ignored.
Closed+= (s,e) => {if(pendingUpdate == jobPath)try{Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(archive)!,"helper",Path.GetFileName(Environment.ProcessPath!)),"--apply-update \""+pendingUpdate+"\""){UseShellExecute=false,CreateNoWindow=true});}catch{}};
}
}
