using System.Net.Http.Json; using System.Text.Json; using System.Text.Json.Serialization;

namespace Mirara.Core;
public record WorkspaceSettings(string Name,string Repo,string Owner,string Root,string Host,bool SubmitUnchanged,string Description="",bool KeepCheckedOut=false,bool RemoveEmptyDirectories=false,bool ManualSyncBeforeCheckout=false,bool DisableAutoRefresh=false,WorkspaceView View=null);

public static class WorkspaceViews
{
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
