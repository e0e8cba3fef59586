using System.Net.Http.Json; using System.Text.Json; using System.Text.Json.Serialization;

namespace Mirara.Core;
public record WorkspaceSettings(string Name,string Repo,string Owner,string Root,string Host,bool SubmitUnchanged,string Description="",bool KeepCheckedOut=false,bool RemoveEmptyDirectories=false,bool ManualSyncBeforeCheckout=false,bool DisableAutoRefresh=false,WorkspaceView View=null);

public enum WorkspaceMode{Classic,Stream}
public enum WorkspaceStreamView{Full,Progressive}
public enum PresetKind{Basic}

public static class WorkspaceViews
{
	/// <summary>
	/// The basic preset: a stream workspace maps the whole stream, a classic one maps //repo/... onto the root.
	/// </summary>
	public static WorkspaceView Generate(WorkspaceMode mode,string repo,string workspace,PresetKind preset)=>
		Custom(mode,repo,workspace,[new("//"+repo+"/...","...")]);
	/// <summary>
	/// A stream view; the server downloads progressively or in full, the mapping is the same.
	/// </summary>
	public static WorkspaceView Stream(string repo,string workspace,WorkspaceStreamView view)=>Custom(WorkspaceMode.Stream,repo,workspace,[]);
	/// <summary>
	/// A classic view of rules chosen for repo; the current repository doesn't change them.
	/// </summary>
	public static WorkspaceView CustomClassicForRepository(string repo,string workspace,WorkspaceMappingRule[] rules,string currentRepo)=>
		Custom(WorkspaceMode.Classic,repo,workspace,rules);
	public static WorkspaceView Custom(WorkspaceMode mode,string repo,string workspace,WorkspaceMappingRule[] rules)=>
		mode==WorkspaceMode.Stream?new("stream",repo,[]):new("classic","",rules);
	/// <summary>
	/// Keeps files with a server head revision; deleted heads only when includeDeleted is set.
	/// </summary>
	public static IEnumerable<LocalFile> Server(IEnumerable<LocalFile> rows,bool includeDeleted=false)=>
		rows.Where(r=>r.Remote?.Head>0&&(includeDeleted||!r.Remote.Deleted));
	public static IEnumerable<LocalFile> Local(IEnumerable<LocalFile> rows)=>
		rows.Where(r=>r.Exists||(r.Have>0&&r.State!="Deleted")||r.Pending!="");
	/// <summary>
	/// Matches "smoke-" plus 12 hex digits, with workspace "source-" or "download-" plus the same
	/// suffix.
	/// </summary>
	public static bool IsSmokeFixture(string workspace,string repo)=>
		repo.StartsWith("smoke-",StringComparison.Ordinal)&&(workspace=="source-"+repo[6..]||workspace=="download-"+repo[6..])&&repo[6..].Length==12&&
		repo[6..].All(Uri.IsHexDigit);
}
