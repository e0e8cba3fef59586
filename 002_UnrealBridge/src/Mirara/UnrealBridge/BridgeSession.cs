/*
 * Serves Unreal's bridge commands against one linked Mirara workspace folder and the server behind
 * it. Execute handles workspace listing, connect and disconnect directly; every other command
 * needs both the Api and the LocalWorkspace that Connect set, and runs inside local.RunOperation.
 * ExecuteConnected first rebuilds the file table from settings, server status, a local scan and
 * lock owners. It then resolves the selection, validates it in full, mutates, and finally re-runs
 * status. The connection fields are set together by Connect and cleared together by Disconnect.
 */
using System.IO;
using System.Text.Json;
using Mirara.Core;

namespace Mirara.UnrealBridge;

/// <summary>
/// Keeps one bridge child process connected to one configured project.
/// Unreal starts the process once; individual commands reuse it so connecting
/// and syncing an entire project do not pay process startup costs repeatedly.
/// Separate GUI and background bridge instances use the same Mirara session
/// and workspace transaction lock.
/// </summary>
public sealed class BridgeSession : IAsyncDisposable
{
    /// <summary>
    /// Shared serializer options: property names are written in lower snake case and matched
    /// regardless of case when read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// api and local are both null while disconnected; Connect assigns both only after every check
    /// passes and clears both if anything fails.
    /// </summary>
    private Api? api;
    private LocalWorkspace? local;
    /// <summary>
    /// True when the catalog user is an admin or holds a writer, maintainer or admin role on the
    /// repository; only sync is allowed without it.
    /// </summary>
    private bool writer;
    /// <summary>
    /// project is the full project root without a trailing separator. prefix is that root relative
    /// to the workspace root, with a trailing '/', or "" when they are the same folder. changeTag
    /// is the description that marks this project's pending changelist.
    /// </summary>
    private string project = "", prefix = "", changeTag = "";

    public async Task<object?> Execute(BridgeRequest request)
    {
        // These three commands work without a connection; any other command reaches the null check
        // below.
        if (request.Command == "workspaces") return await Workspaces(request);
        if (request.Command == "connect") return await Connect(request);
        if (request.Command == "disconnect") { await Disconnect(); return new { }; }
        if (local is null || api is null) throw new IOException("Connect to Mirara first.");
        return await local.RunOperation(() => ExecuteConnected(request), api.Cancellation);
    }

    private async Task<object?> ExecuteConnected(BridgeRequest request)
    {
        // Status counts as workspace activity and keeps a long Unreal project
        // scan from locally idling the session while files are being reviewed.
        var settings = await api!.Get<WorkspaceSettings>($"v1/workspaces/{Uri.EscapeDataString(local!.State.Workspace)}/settings");
        local.ConfigureView(settings.View);
        var remote = await api.Status(local.State.Workspace);
        var rows = local.Scan(remote);
        // Lock ownership belongs to the server and is not saved in the local
        // state. Include current owners before command eligibility is computed.
        var locks = await api.WorkspaceLocks(local.State.Workspace);
        // Sets the Checkout column from server locks. No lock gives "". A lock by this user with
        // no workspace or this workspace gives "Checked out by you". Anything else gives "Locked
        // by <owner>", so this user's lock from another workspace counts as foreign.
        rows = rows.Select(f => { var l = locks.FirstOrDefault(l => l.Path == f.Path); var c = l?.User; return f with { Checkout = c is null ? "" : c == api.Username && (l!.Workspace == "" || l.Workspace == local.State.Workspace) ? "Checked out by you" : $"Locked by {c}" }; }).ToList();
        // Expansion runs before the status branch, so a path outside the project fails even for
        // status.
        var files = Expand(request.Files ?? [], rows);
        if (request.Command == "status")
            return await Snapshot(rows, request.Files ?? [], request.History);
        if (request.Command == "revision")
        {
            // Counted after expansion, so a folder that expands to exactly one file also
            // qualifies.
            if (files.Length != 1 || request.Revision < 1) throw new IOException("Select one numbered revision.");
            // Never hand one of the user's live project files to Unreal.
            var path = Path.Combine(local.Root, ".mirara", "transfers"); LocalWorkspace.CheckAncestors(path);
            var inspected = await api.DownloadFile($"v1/transfers/content{Api.Query(("workspace", local.State.Workspace), ("path", files[0]), ("revision", request.Revision.ToString()))}", path, files[0]);
            if (inspected.Deleted) throw new IOException("This revision is a deletion marker.");
            // A fresh GUID-named folder under the project's Saved directory keeps repeated opens
            // of the same file from overwriting each other.
            var saved = Path.Combine(project, "Saved", "Mirara", "Revisions", Guid.NewGuid().ToString("N")); LocalWorkspace.CheckAncestors(saved);
            Directory.CreateDirectory(saved);
            var copy = Path.Combine(saved, Path.GetFileName(files[0])); File.Copy(inspected.File, copy, true);
            return new { File = copy };
        }
        // Every command past this point needs at least one resolved file.
        if (files.Length == 0) throw new IOException("Select files inside this Unreal project.");
        // Sync is the only mutating command open to readers.
        if (request.Command != "sync" && !writer) throw new IOException("Writer access is required.");
        // Resolve every selection before the first command mutates anything.
        var selected = files.Select(f => rows.SingleOrDefault(r => r.Path == f) ?? throw new IOException($"File is ignored or unavailable: {f}")).ToArray();
        switch (request.Command)
        {
            case "checkout": await local.Checkout(api, files); break;
            case "sync":
                // Only rows that need syncing are considered. If any of them cannot sync, nothing
                // syncs at all.
                var syncRows = selected.Where(CommandAvailability.NeedsSync).ToArray();
                if (syncRows.Any(f => !CommandAvailability.CanSync(f))) throw new IOException("Resolve local edits or pending work before syncing.");
                await local.Sync(api, syncRows.Select(f => f.Remote!)); break;
            case "add": case "delete":
                // Add and delete stage into this project's tagged changelist, found or created by
                // PendingChange.
                var change = await PendingChange();
                foreach (var f in selected)
                {
                    // The checks run over all files before the staging loop, so one bad file stops
                    // the request with nothing staged.
                    if (f.Pending != "" && f.Pending != change.Id) throw new IOException($"File belongs to another pending changelist: {f.Path}");
                    // Add is refused when the file exists on the server and is not deleted there,
                    // or when it is absent on disk. For example, Head 0 with a local file passes,
                    // while Head 3 and not deleted fails.
                    if (request.Command == "add" && (f.Head > 0 && f.Remote?.Deleted != true || !f.Exists)) throw new IOException($"Only new local files can be added: {f.Path}");
                    if (f.Checkout.StartsWith("Locked by ", StringComparison.Ordinal)) throw new IOException($"{f.Path}: {f.Checkout}");
                }
                foreach (var f in selected) await local.Stage(api, change, f, request.Command == "delete");
                break;
            case "revert":
                foreach (var f in selected)
                {
                    // Pending files and files checked out by this user may always be reverted. For
                    // other files the base state is computed, and it must be Modified or Missing
                    // locally.
                    var state = f.Pending == "" && f.Checkout != "Checked out by you" ? CommandAvailability.BaseState(f) : "";
                    if (f.Pending == "" && f.Checkout != "Checked out by you" && state is not ("Modified" or "Missing locally")) throw new IOException($"No changes to revert: {f.Path}");
                }
                foreach (var f in selected) await local.RevertLocal(api, f.Path, RevertMode.KeepAddedFiles);
                break;
            case "submit": await Submit(request, selected); break;
            default: throw new IOException($"Unsupported Unreal operation: {request.Command}");
        }
        // Do not trust the preflight snapshot after a mutation.
        return await Execute(new(Command: "status", Files: request.Files));
    }

    private async Task<object?> Connect(BridgeRequest request)
    {
        // Disconnecting first means a failed connect leaves the session disconnected rather than
        // attached to the previous project.
        await Disconnect();
        string root = WorkspaceFolders.Validate(request.Root);
        var identity = WorkspaceFolders.Read(root);
        string projectRoot = Path.GetFullPath(request.Project).TrimEnd(Path.DirectorySeparatorChar);
        // A separator is appended to both sides so that, with root C:\ws\Game, a project at
        // C:\ws\Game2 does not pass as being inside it. The comparison ignores case.
        if (!Directory.Exists(projectRoot) || !(projectRoot + Path.DirectorySeparatorChar).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The Unreal project must be inside this Mirara workspace.");
        LocalWorkspace.CheckAncestors(projectRoot);
        // An empty server or user in the request falls back to the folder's stored identity.
        var client = new Api(request.Server == "" ? identity.Server : request.Server);
        try
        {
            string user = request.User == "" ? identity.User : request.User;
            // Staying linked survives log out/in, but it cannot silently
            // retarget another account, another server or a different
            // Mirara workspace folder.
            if (client.Address != identity.Server || user != identity.User || (request.Workspace != "" && request.Workspace != identity.Workspace))
                throw new IOException("The selected workspace does not match this local folder. Choose the workspace containing this Unreal project.");
            // No password is taken here; the only way in is a resumed session for this user.
            if (!await client.ResumeSession(user)) throw new IOException("Sign in to Mirara Desktop once for this server and user, then refresh workspaces here. Your ticket may have expired.");
            var catalog = await client.Catalog();
            // The catalog must list a workspace with the stored name and repository.
            if (!catalog.Workspaces.Any(w => w.Name == identity.Workspace && w.Repo == identity.Repo)) throw new IOException("Workspace is missing or belongs to another account.");
            local = new(root, client.Address, identity.User, identity.Workspace, identity.Repo);
            api = client; project = projectRoot;
            // For example, root C:\ws with project C:\ws\Games\Shooter gives "Games/Shooter/". A
            // project at the root itself gives ".", which becomes "".
            prefix = Path.GetRelativePath(local.Root, projectRoot).Replace('\\', '/');
            prefix = prefix == "." ? "" : prefix + "/";
            // That example yields the tag "Unreal: Games/Shooter". A project at the root uses its
            // folder name instead.
            changeTag = "Unreal: " + (prefix == "" ? Path.GetFileName(projectRoot) : prefix.TrimEnd('/'));
            // Single throws when the repository is not in the catalog, and the catch below then
            // undoes the partial connection.
            writer = catalog.User.Admin || catalog.Repositories.Single(r => r.Name == identity.Repo).Role is "writer" or "maintainer" or "admin";
            // The connect result is the first status snapshot. A failure in that status also
            // clears the fields, because they are already set.
            return await Execute(new(Command: "status"));
        }
        catch { local?.Dispose(); local = null; api = null; client.Dispose(); throw; }
    }

    private async Task<object?> Workspaces(BridgeRequest request)
    {
        // Resume once during setup and persist the rotated session. After that
        // Mirara links every compatible folder without asking for the account
        // password again.
        using var client = new Api(request.Server);
        if (!await client.ResumeSession(request.User)) throw new IOException("Sign in to Mirara Desktop once for this server and user, then click Refresh workspaces. No password is needed in Unreal.");
        var catalog = await client.Catalog();
        string projectRoot = Path.GetFullPath(request.Project).TrimEnd(Path.DirectorySeparatorChar);
        return new { Workspaces = catalog.Workspaces.Select(w =>
        {
            // The caller's folder replaces the server-reported root for a workspace only when that
            // folder's stored identity matches it.
            string root = w.Root; if (request.Root != "" && WorkspaceFolders.Matches(request.Root, client.Address, request.User, w.Name, w.Repo)) root = request.Root;
            // Only a stored-folder match is compatible.  Deriving renamed
            // folders from names would make the dropdown disagree with
            // connection, which deliberately uses saved identity.
            bool compatible = root != "" && Directory.Exists(root) && WorkspaceFolders.Matches(root, client.Address, request.User, w.Name, w.Repo) && (projectRoot + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            return new { w.Name, w.Repo, Root = root, Compatible = compatible };
        }).OrderByDescending(w => w.Compatible).ThenBy(w => w.Name).ToArray() };
    }

    /// <summary>
    /// Turns a project-relative or absolute input into a workspace-relative path with forward
    /// slashes. The workspace root itself maps to "".
    /// </summary>
    private string Relative(string input)
    {
        // Accept project-relative and absolute paths.
        string absolute = Path.GetFullPath(Path.IsPathFullyQualified(input) ? input : Path.Combine(project, input));
        // Trimming before appending the separator lets an input naming the project root itself
        // pass the check.
        if (!(absolute.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(project + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException($"File is outside this Unreal project: {input}");
        LocalWorkspace.CheckAncestors(absolute);
        string path = Path.GetRelativePath(local!.Root, absolute).Replace('\\', '/');
        // Resolve's return value is discarded; it runs only on a non-root path.
        if (path != "." ) local.Resolve(path.TrimEnd('/'));
        return path == "." ? "" : path;
    }
    private string[] Expand(string[] inputs, List<LocalFile> rows)
    {
        var output = new HashSet<string>(StringComparer.Ordinal);
        foreach (string input in inputs)
        {
            string path = Relative(input);
            // Rebuilt without GetFullPath, only to test whether the input names a directory.
            string absolute = Path.IsPathFullyQualified(input) ? input : Path.Combine(project, input);
            if (Directory.Exists(absolute))
                foreach (var f in rows.Where(f => f.Path.StartsWith(path == "" ? "" : path.TrimEnd('/') + '/', StringComparison.Ordinal))) output.Add(f.Path);
            else output.Add(path);
        }
        // Duplicates from overlapping inputs collapse, and the result is sorted ordinally.
        return output.Order(StringComparer.Ordinal).ToArray();
    }
    private async Task<Changelist> PendingChange()
    {
        // The description tag identifies the changelist, so two Unreal projects in one workspace
        // keep separate pending changelists.
        var existing = (await api!.Changes(local!.State.Workspace)).FirstOrDefault(c => c.Status == "pending" && c.Description == changeTag);
        return existing ?? await api.Post<Changelist>("v1/changelists", new { Workspace = local.State.Workspace, Description = changeTag });
    }
    private async Task Submit(BridgeRequest request, LocalFile[] selected)
    {
        var settings = await api!.Get<WorkspaceSettings>($"v1/workspaces/{Uri.EscapeDataString(local!.State.Workspace)}/settings");
        // Asking to keep files checked out is refused unless the workspace setting allows it.
        if (request.KeepCheckedOut && !settings.KeepCheckedOut)
            throw new IOException("Enable Keep files checked out in Mirara workspace settings first.");
        // Collects the distinct pending changelists that the selected files already belong to.
        var ids = selected.Where(f => f.Pending != "").Select(f => f.Pending).Distinct().ToArray();
        // A Mirara changelist is the policy and review boundary. Never
        // combine files from another one or omit part of one from Unreal,
        // otherwise the submitted result can differ from the reviewed set.
        if (ids.Length > 1) throw new IOException("Submit one pending changelist at a time in Mirara Desktop.");
        var all = await api.Changes(local.State.Workspace);
        // With no pending files the change stays null, and a tagged changelist is created after
        // validation.
        var change = ids.Length == 1 ? all.Single(c => c.Id == ids[0]) : null;
        var selectedPaths = selected.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        // Selection must cover the whole existing changelist; extra unpending files may still be
        // added to it.
        if (change is not null && change.Files.Keys.Any(p => !selectedPaths.Contains(p)))
            throw new IOException("This changelist contains unselected files. Select all its files or submit it in Mirara Desktop.");
        foreach (var f in selected)
        {
            // A file already on the server that is neither pending nor checked out by this user
            // cannot be submitted.
            if (f.Head > 0 && f.Pending == "" && f.Checkout is not "Checked out by you") throw new IOException($"Check out this file before submitting: {f.Path}");
            if (f.Exists && new FileInfo(local.Resolve(f.Path)).Length > Api.MaximumFileSize) throw new IOException($"File exceeds the 64 GiB transfer limit: {f.Path}");
            if (f.Checkout.StartsWith("Locked by ", StringComparison.Ordinal)) throw new IOException($"{f.Path}: {f.Checkout}");
        }
        change ??= await api.Post<Changelist>("v1/changelists", new { Workspace = local.State.Workspace, Description = changeTag });
        // A file is staged as a delete when the remote action is delete or the file is gone
        // locally.
        foreach (var f in selected) await local.Stage(api, change, f, f.Remote?.Action == "delete" || !f.Exists);
        all = await api.Changes(local.State.Workspace);
        change = all.Single(c => c.Id == change.Id);
        // Equal counts plus every key being selected means the changelist holds exactly the
        // selected paths. For example, three selected files and a fourth staged elsewhere fail
        // here.
        if (change.Files.Count != selected.Length || change.Files.Keys.Any(p => !selectedPaths.Contains(p)))
            throw new IOException("Pending files changed during preparation; review in Mirara before retrying.");
        // The description from Unreal replaces the changelist description just before submitting.
        await api.Command(System.Net.Http.HttpMethod.Patch, $"v1/changelists/{change.Id}", new { Description = request.Description });
        await local.Submit(api, change);
    }
    private async Task<object> Snapshot(List<LocalFile> rows, string[] requested, bool history)
    {
        // History loads only for the click-selected file/single selection so a
        // high-latency whole-project preflight stays responsive.
        var paths = Expand(requested, rows).ToHashSet(StringComparer.Ordinal);
        bool all = requested.Length == 0;
        var settings = await api!.Get<WorkspaceSettings>($"v1/workspaces/{Uri.EscapeDataString(local!.State.Workspace)}/settings");
        // Only rows under this project's prefix are shown. An empty request selects all of them.
        var selected = rows.Where(f => f.Path.StartsWith(prefix, StringComparison.Ordinal) && (all || paths.Contains(f.Path))).ToArray();

        // Centralized eligibility means this table cannot disagree with a command's own validation.
        // Delete is judged against this project's changelist, or the one that PendingChange makes.
        var change = (await api.Changes(local.State.Workspace)).FirstOrDefault(c => c.Status == "pending" && c.Description == changeTag)
            ?? new("", local.State.Workspace, local.State.Repo, api.Username, changeTag, "pending", [], default);
        var entries = new List<object>();
        foreach (var f in selected)
        {
            string state = CommandAvailability.BaseState(f);
            // Each row gets its own context with only that file selected, so Revert and Delete
            // reflect single-file eligibility.
            var context = new CommandContext(true, false, false, writer ? "writer" : "reader", true, true, true, settings, change, [f], rows, local.State.Files);
            // A stored hash can validate itself. Until it has done so, opening
            // or saving a file must not look identical to a published change.
            bool storedMatch = local.State.Files.TryGetValue(f.Path, out var baseline) && !baseline.Deleted && baseline.Revision == f.Head && f.Remote?.Have == baseline.Revision;
            bool checkedOut = f.Checkout == "Checked out by you", available = f.Checkout is "" || checkedOut;
            // History costs a server call per row, so it is fetched only when requested and the
            // file exists on the server.
            Revision[] revisions = history && f.Head > 0 ? await api.WorkspaceHistory(local.State.Workspace, f.Path) : [];
            entries.Add(new {
                File = local.Resolve(f.Path), f.Path, DisplayState = f.DisplayState, f.Have, Head = f.Head, Exists = f.Exists, MissingRemote = f.Head > 0 && f.Remote?.Deleted != true,
                NewFile = f.Remote?.Action == "add", Deleted = f.Remote?.Action == "delete", WorkspaceDeleted = false, TransferBlocked = f.Checkout == "Checked out by you",
                LockOwner = f.Checkout is { } o && o.StartsWith("Locked by ", StringComparison.Ordinal) ? o[10..] : "",
                Dirty = state == "Modified", Synced = f.Have == f.Head, FileRevertable = f.Head > f.Have && state is "Modified" or "Missing locally" or "Unverified local file",
                Revert = CommandAvailability.DisabledReason(WorkspaceCommand.Revert, context) is null,
                Submit = writer && available && (f.Head == 0 || f.Remote?.Deleted == true || storedMatch) && (f.Pending != "" || checkedOut && (settings.SubmitUnchanged || state != "Up to date")),
                Add = writer && f.Exists && f.Pending == "" && (f.Head == 0 || f.Remote?.Deleted == true),
                Delete = CommandAvailability.DisabledReason(WorkspaceCommand.Delete, context) is null,
                Checkout = writer && available && storedMatch && f.Pending == "" && f.Remote?.Deleted == false && f.Remote?.Action != "delete",
                Lock = writer && available && f.Remote?.Action != "delete" && (checkedOut || f.Remote?.Action == "add" || f.Head == 0 || f.Remote?.Deleted == true),
                Revisions = revisions });
        }
        // Requested paths with no row in this project, including rows outside the prefix, are
        // reported as unavailable.
        foreach (var path in paths.Except(selected.Select(f => f.Path)))
            entries.Add(new { File = local.Resolve(path), Path = path, Message = "Ignored or unavailable", Unavailable = true });
        return new { api.Address, api.Username, local.State.Workspace, local.State.Repo, local.Root, project, Rows = entries, settings.SubmitUnchanged };
    }
    /// <summary>
    /// local is disposed before api. Calling this while already disconnected does nothing.
    /// </summary>
    private Task Disconnect() { local?.Dispose(); local = null; api?.Dispose(); api = null; return Task.CompletedTask; }
    public async ValueTask DisposeAsync() => await Disconnect();
}
