/*
 * Binds one local folder to a server workspace and runs the folder's file operations: scan, sync,
 * checkout, staging, submit, shelve and restore, resolve, revert, copy and move, import and
 * compare. The verified baseline of each path (revision, hash, deleted flag) lives in State, a
 * JSON manifest under .mirara. Reload rereads that manifest at the start of each locked call, and
 * Save replaces it after changes. Public operations run through RunOperation or ReadLocked, which
 * hold an exclusive lease file, and an AsyncLocal scope lets nested operations run inside the
 * outer lease. Most changes first review, then recheck SHA-256 hashes of local files around each
 * server call, write through temporary files and keep displaced bytes under .mirara/recovery.
 */
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mirara.Core;

/// <summary>
/// Owns a local workspace root. Paths are normalized, confined to the root, and cannot contain symlinks/reparse ancestors.
/// Local state is a JSON manifest. File content and read-only baselines live on the server.
/// </summary>
public sealed class LocalWorkspace : IDisposable
{
    /// <summary>
    /// Both paths sit in Root/.mirara. manifestPath holds the serialized State. leasePath is opened
    /// with FileShare.None for the length of an operation, so it acts as a lock across processes
    /// and across separate async flows in this process.
    /// </summary>
    private readonly string manifestPath, leasePath;
    /// <summary>
    /// Marks the async flow that already holds the lease. Operations that call other public
    /// operations, such as CopyFiles calling Checkout or ApplyRevert calling ReviewRevert, then run
    /// directly. Without it, the inner call would hit a sharing violation on its own lease and
    /// RunOperation would keep retrying until its 30-second limit.
    /// </summary>
    private readonly AsyncLocal<Scope> currentScope = new();
    private bool disposed;
    /// <summary>
    /// A mutable reference type rather than a bool, because AsyncLocal hands the same Scope object
    /// to child tasks started inside an operation. RunOperation sets Active to false when it
    /// finishes, so a forked flow that outlives the operation can no longer bypass the lease.
    /// </summary>
    private sealed class Scope { public bool Active = true; }
    public string Root { get; }
    /// <summary>
    /// Replaced wholesale by Reload under the lease and changed in memory by the operations. The
    /// changes only reach disk through Save, so a change made without Save is lost at the next
    /// Reload.
    /// </summary>
    public Manifest State { get; private set; }


    /// <summary>Inspect a checkout without acquiring it or changing local files.</summary>
    public Task<CheckoutReview> ReviewCheckout(Api api, IEnumerable<string> paths) => RunOperation(async () =>
    {
        // Settings are read only to build the command context below. The review never locks, syncs
        // or writes anything.
        var settings = await api.Get<WorkspaceSettings>($"v1/workspaces/{Uri.EscapeDataString(State.Workspace)}/settings");
        // Duplicates are dropped so that each path gets exactly one allowed or skipped entry.
        var requested = paths.Distinct(StringComparer.Ordinal).ToArray();
        // ScanSelected hashes just the requested files but still checks the whole tree for case
        // and file/folder clashes, so a clash anywhere fails the review.
        var files = ScanSelected(await api.Status(State.Workspace), requested).ToDictionary(f => f.Path);
        var locks = (await api.WorkspaceLocks(State.Workspace)).ToDictionary(l => l.Path);
        // One context is built for the whole review and passed to CommandAvailability for every
        // path. It carries the workspace settings and the manifest baselines; the other positional
        // values are fixed here.
        var command = new CommandContext(true, false, false, "writer", true, true, true, settings, null,
            Array.Empty<LocalFile>(), Array.Empty<LocalFile>(), State.Files, 0, false);
        var allowed = new List<string>();
        var skipped = new List<CheckoutSkip>();
        foreach (var path in requested)
        {
            // A requested path with no scan row becomes a skip entry rather than failing the
            // review for the other paths.
            if (!files.TryGetValue(path, out var file)) { skipped.Add(new(path, "No longer present; refresh before retrying.")); continue; }
            // The server lock list overrides the row's Checkout text. A lock counts as the
            // caller's own when the user matches and its workspace is either unrecorded ("") or
            // this one. Example: a lock by the same user in another named workspace reads "Locked
            // by ... · Workspace: other".
            if (locks.TryGetValue(path, out var storedLock))
            {
                file = file with
                {
                    Checkout = storedLock.User == api.Username && (storedLock.Workspace == "" || storedLock.Workspace == State.Workspace)
                        ? "Checked out by you"
                        : "Locked by " + storedLock.User + " · Workspace: " + (storedLock.Workspace == "" ? "not recorded" : storedLock.Workspace)
                };
            }
            // CheckoutProblem returns null when checkout is allowed and otherwise a message, which
            // is kept as the skip reason.
            var problem = CommandAvailability.CheckoutProblem(file, command);
            if (problem is null) allowed.Add(path); else skipped.Add(new(path, problem));
        }
        // The review only lists paths. Checkout itself reruns every check through CheckoutCore,
        // because locks and files can change in the meantime.
        return new CheckoutReview(allowed.ToArray(), skipped.ToArray());
    }, api.Cancellation);

    /// <summary>
    /// Works in two passes. First every path is validated and any failure throws before anything is
    /// synced or locked. Only then does each file get synced (when needed) and locked.
    /// </summary>
    private async Task CheckoutCore(Api api, IEnumerable<string> paths)
    {
        var settings = await api.Get<WorkspaceSettings>($"v1/workspaces/{Uri.EscapeDataString(State.Workspace)}/settings");
        var requested = paths.Distinct(StringComparer.Ordinal).ToArray();
        var rows = ScanSelected(await api.Status(State.Workspace), requested).ToDictionary(f => f.Path);
        // Unlike the review, a path with no scan row aborts the whole checkout.
        var selected = requested.Select(p => rows.GetValueOrDefault(p) ?? throw new IOException("Refresh before checking out: " + p)).ToArray();
        var locks = (await api.WorkspaceLocks(State.Workspace)).ToDictionary(l => l.Path);
        foreach (var file in selected)
        {
            // Operator precedence makes this "other user, or same user with a recorded workspace
            // that is not this one". A lock with an unrecorded workspace and the same user is
            // treated as the caller's own.
            if (locks.TryGetValue(file.Path, out var l) && (l.User != api.Username || l.Workspace != "" && l.Workspace != State.Workspace))
                throw new ApiException(HttpStatusCode.Conflict, "Checked out by " + l.User + ": " + file.Path + ". Their lock was kept.", "perform this operation");
            // The marked-for-add test runs before the not-on-server test, so a pending add gets
            // its own message rather than the generic new-file one.
            if (file.Remote?.Action == "add") throw new IOException("This file is marked for add: " + file.Path);
            // Head 0, a missing server row or a deleted head all mean there is no live revision to
            // lock against.
            if (file.Remote is null || file.Head == 0 || file.Remote.Deleted) throw new IOException("New files do not need checkout. Use Add files to include them: " + file.Path);
            if (file.Remote.Action == "delete") throw new IOException("This file is marked for deletion: " + file.Path);
            // Rows that are not synced or need sync pass unless the workspace requires a manual
            // Sync first; the second pass syncs them. Every other row must exist locally and have
            // a live baseline equal to the server head and to the server's recorded Have revision.
            if (file.State is "Not synced" or "Needs sync")
            {
                if (settings.ManualSyncBeforeCheckout)
                    throw new IOException("This workspace requires Sync before checkout: " + file.Path);
            }
            else if (!file.Exists || !State.Files.TryGetValue(file.Path, out var baseline) || baseline.Deleted || baseline.Revision != file.Head || file.Remote.Have != baseline.Revision)
                throw new IOException("Resolve the missing, unverified or out-of-date local file before checkout: " + file.Path + ". Local edits were kept.");
        }
        // Sync is nested inside this operation's lease through currentScope. Locks are taken one
        // path at a time, after that path's sync.
        foreach (var file in selected)
        {
            if (file.State is "Not synced" or "Needs sync") await Sync(api, new[] { file.Remote! });
            await api.WorkspaceLock(State.Workspace, file.Path);
        }
    }
    /// <summary>
    /// Copies dropped files and folders from outside into the workspace under folder and stages
    /// each as an add in a pending changelist. Sources are first expanded into a flat plan, then
    /// each planned path is filtered and copied through a staging file. Each item that cannot be
    /// imported becomes an ImportIssue instead of failing the whole import.
    /// </summary>
    public Task<ImportResult> ImportFiles(Api api, Changelist change, IEnumerable<string> sources, string folder, IProgress<string>? progress = null) => RunOperation(async () =>
    {
        if (change.Workspace != State.Workspace || change.Status != "pending") throw new IOException("Select a pending changelist in this workspace.");
        // An empty folder means the workspace root. A non-empty one is passed through Resolve only
        // to reject invalid segments before any copying.
        folder = folder.TrimEnd('/');
        if (folder != "") Resolve(folder);
        var settings = await api.Get<WorkspaceSettings>($"v1/workspaces/{Uri.EscapeDataString(State.Workspace)}/settings");
        // Stores the server view on first use and throws if it differs from the view already
        // recorded, so imports are filtered by the current mappings.
        ConfigureView(settings.View);
        // Keyed case-insensitively so that a dropped name differing only in case still matches an
        // existing server path.
        var remote = (await api.Status(State.Workspace)).ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // RMTSignore takes precedence. .miraraignore is read only when it is absent.
        var ignorePath = Resolve("RMTSignore");
        if (!File.Exists(ignorePath)) ignorePath = Resolve(".miraraignore");
        var ignoreText = File.Exists(ignorePath) ? File.ReadAllText(ignorePath) : "";
        var ignores = new IgnoreRules(ignoreText);
        var allowed = new List<string>();
        var plan = new List<(string source, string path)>();
        var skipped = new List<ImportIssue>();
        // Case-insensitive so that two sources landing on the same destination on a
        // case-insensitive file system are caught.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Recursive, depth-first walk. Folder children are sorted case-insensitively, so the plan
        // order does not depend on enumeration order. Each entry's destination is validated with
        // Resolve.
        void Expand(string source, string path)
        {
            api.Cancellation.ThrowIfCancellationRequested();
            // The check runs on every entry, folders included. Once 100,000 files are planned, any
            // further entry aborts the import. The catch filter below lets this exception pass
            // through nested calls instead of turning it into a skip row.
            if (plan.Count >= 100000) throw new IOException("Drop at most 100,000 files at a time.");
            try
            {
                // The source is checked for symlink or junction ancestors as well as the
                // destination.
                CheckAncestors(source); Resolve(path);
                if (Directory.Exists(source)) foreach (var child in Directory.EnumerateFileSystemEntries(source).Order(StringComparer.OrdinalIgnoreCase))
                    Expand(child, path + "/" + Path.GetFileName(child));
                else if (File.Exists(source)) plan.Add((source, path)); else skipped.Add(new(path, "Source file is no longer available."));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && plan.Count < 100000) { skipped.Add(new(path, e.Message)); }
        }
        // Duplicate drops are removed case-insensitively before expansion.
        foreach (var input in sources.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Trimming the trailing separator lets GetFileName return a folder's own name. A drive
            // root such as C:\ trims to C:, whose file name is empty and is rejected below.
            var source = Path.GetFullPath(input).TrimEnd(Path.DirectorySeparatorChar);
            var name = Path.GetFileName(source);
            if (name.Length == 0) throw new IOException("Drop files or folders, not a drive root.");
            Expand(source, folder == "" ? name : folder + "/" + name);
        }
        // Second phase: each planned file is filtered and copied. Each failure is recorded per
        // file so the rest still import.
        foreach (var pair in plan)
        {
            api.Cancellation.ThrowIfCancellationRequested();
            var path = pair.path;
            if (!seen.Add(path)) { skipped.Add(new(path, "Another dropped file has the same destination.")); continue; }
            if (ignores.IsIgnored(path)) { skipped.Add(new(path, "Excluded by workspace ignore rules.")); continue; }
            // Applies only once a view is stored; DepotPath returning null means no mapping covers
            // the path.
            if (State.View is not null && State.View.DepotPath(path) == null) { skipped.Add(new(path, "Outside the workspace mappings.")); continue; }
            var existing = remote.GetValueOrDefault(path);
            // Skips a path that is live on the server or already pending in any changelist. A
            // server path whose head is deleted and has no pending change can be added again.
            if (existing is { Head: > 0, Deleted: false } || !string.IsNullOrEmpty(existing?.PendingChange))
            { skipped.Add(new(path, "Already on the server or in a pending changelist.")); continue; }
            string? staged = null;
            try
            {
                var full = Resolve(path);
                CheckAncestors(pair.source);
                // When the source already is the destination file (dropped from its own place
                // inside the workspace), nothing is copied and the existing file is staged as it
                // is.
                if (!string.Equals(full, pair.source, StringComparison.OrdinalIgnoreCase))
                {
                    // Existing local files or folders are never overwritten by an import.
                    if (File.Exists(full) || Directory.Exists(full)) { skipped.Add(new(path, "A local file or folder already exists here.")); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    // Checked again after CreateDirectory, since the destination folders may only
                    // now exist.
                    CheckAncestors(full);
                    // Staging inside .mirara keeps partial copies out of the working tree and on
                    // the workspace volume, so the later move is a rename.
                    staged = Path.Combine(Root, ".mirara", "import-" + Guid.NewGuid().ToString("N") + ".tmp");
                    // The staging file gets a fresh GUID name in .mirara.
                    CheckAncestors(staged);
                    // 1 MiB buffers with async I/O. CreateNew makes a name collision fail instead
                    // of overwriting. The source is shared for reading only while it is copied.
                    await using (var input = new FileStream(pair.source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true))
                    await using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                    {
                        // The size is checked before any bytes are copied, so an oversized file
                        // leaves only an empty staging file, which the finally block removes.
                        if (input.Length > Api.MaximumFileSize) throw new IOException("File exceeds the supported transfer size.");
                        await input.CopyToAsync(output, api.Cancellation);
                        await output.FlushAsync(api.Cancellation);
                    }
                    // Rechecked right before the rename. Move with overwrite false refuses a file
                    // that appeared at the destination during the copy.
                    CheckAncestors(full);
                    File.Move(staged, full, false);
                    // Clearing staged marks the staging file as consumed, so finally only deletes
                    // copies that never reached the tree.
                    staged = null;
                }
                progress?.Report(path);
                // The base revision is the server head of an earlier, now-deleted file, or 0 when
                // the path never existed.
                await api.StageFile(change.Id, path, "add", existing?.Head ?? 0, full);
                allowed.Add(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ApiException)
            {
                // A file already moved into the tree stays there even when staging fails, so the
                // user keeps the copied bytes.
                skipped.Add(new(path, e.Message + " Any completed local copy has been kept."));
            }
            finally
            {
                // Removes a partial or unmoved staging copy in every exit path, including
                // cancellation.
                if (staged is not null && File.Exists(staged)) File.Delete(staged);
            }
        }
        return new ImportResult(allowed.ToArray(), skipped.ToArray());
    }, api.Cancellation);
    /// <summary>
    /// Copies or moves files to new workspace paths, mapping each source (key) to a destination
    /// (value). The source is either this workspace or, when sourceRepo is given, another
    /// repository. Every source is downloaded and every destination checked before the server
    /// records the copy. Only after the server accepts are destinations written and, for a move,
    /// sources backed up and deleted.
    /// </summary>
    public Task CopyFiles(Api api, Changelist change, IReadOnlyDictionary<string, string> paths, bool move, string? sourceRepo = null) => RunOperation(async () =>
    {
        // Source rows come from this workspace's status or, for another repository, from its file
        // listing.
        var remote = sourceRepo is null ? await api.Status(State.Workspace) : await api.Get<RemoteFile[]>("v1/files" + Api.Query(("repo", sourceRepo)));
        // Destination checks always use this workspace's scan, even when copying from another
        // repository.
        var local = Scan(await api.Status(State.Workspace));
        var downloads = new Dictionary<string, DiskDownload>();
        // Two sources cannot map to destinations differing only by case.
        if (paths.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Count) throw new IOException("Destination paths collide.");
        foreach (var pair in paths)
        {
            var target = Resolve(pair.Value);
            // A destination is refused if it exists on disk or is live on the server, matched
            // case-insensitively.
            if (File.Exists(target) || Directory.Exists(target) || local.Any(f => f.Path.Equals(pair.Value, StringComparison.OrdinalIgnoreCase) && f.Head > 0 && f.Remote?.Deleted != true)) throw new IOException("Destination already exists: " + pair.Value);
            if (sourceRepo is null)
            {
                var f = local.Single(x => x.Path == pair.Key);
                // Workspace sources must be unchanged baselines with no pending change, so the
                // downloaded head bytes equal the local file.
                if (f.Pending != "" || CommandAvailability.BaseState(f) != "Up to date") throw new IOException("Sync/resolve before copying or moving: " + pair.Key);
            }
            // Single throws if the source path is missing from the listing.
            var source = remote.Single(f => f.Path == pair.Key);
            // Workspace sources are downloaded at their server head into the transfer cache, and
            // the DiskDownload keeps the cached file path, hash and revision for later steps.
            var download = sourceRepo is null
                ? await DownloadWorkspaceFile(api, pair.Key, source.Head)
                : await api.DownloadFile(
                    "v1/transfers/content" + Api.Query(("repo", sourceRepo), ("path", pair.Key), ("revision", source.Head.ToString())),
                    TransferCache(), pair.Key);
            if (download.Deleted) throw new IOException("Source is deleted.");
            downloads[pair.Key] = download;
        }
        // Validate the workspace layout with the destinations added before anything is recorded.
        Scan(local.Where(f => f.Remote is not null && !paths.Values.Contains(f.Path)).Select(f => f.Remote!)
            .Concat(paths.Values.Select(p => new RemoteFile(p, 0, 0, false, false, null, null, 0, default))).ToArray());
        // A move first checks out the sources. Checkout runs nested inside this lease.
        if (move) await Checkout(api, paths.Keys);
        // Local sources must still hash to the downloaded head, or the server would record a copy
        // of bytes other than those on disk.
        foreach (var pair in paths)
            if (sourceRepo is null && FileHash(Resolve(pair.Key)) != downloads[pair.Key].Hash)
                throw new IOException("Source changed during preparation: " + pair.Key);
        // Records the copy or move on the server, with each source's downloaded revision as its
        // base revision.
        await api.Command(HttpMethod.Post, "v1/changelists/" + Uri.EscapeDataString(change.Id) + "/copy", new
        {
            SourceRepo = sourceRepo ?? "", Move = move,
            Paths = paths.Select(p => new { Source = p.Key, Destination = p.Value, BaseRevision = downloads[p.Key].Revision }).ToArray()
        });
        // Destinations are filled from the cached downloads without overwrite, so a file that
        // appeared in the meantime makes Copy throw.
        foreach (var pair in paths)
        {
            var target = Resolve(pair.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            CheckAncestors(target);
            File.Copy(downloads[pair.Key].File, target, false);
            if (move)
            {
                var sourcePath = Resolve(pair.Key);
                // If the moved source changed after the server call, it is left on disk. The
                // server already holds the pending move, as the message says.
                if (FileHash(sourcePath) != downloads[pair.Key].Hash) throw new IOException("Source changed after server preparation. Pending move is saved; local source was kept: " + pair.Key);
                // The source is copied to a recovery snapshot before it is deleted.
                BackupLocal(pair.Key); File.Delete(sourcePath);
            }
        }
    }, api.Cancellation);
    /// <summary>
    /// Builds a conflict-resolution plan for one pending edit without changing files. The incoming
    /// side is the workspace head, or a revision from another stream when source is given. The base
    /// side is the local baseline revision, or the nearest common ancestor in the history graphs.
    /// Small files get a three-way merge preview.
    /// </summary>
    public Task<ResolvePlan> ReviewResolve(Api api, Changelist change, string path, RevisionSource? source = null) => RunOperation(async () =>
    {
        var full = Resolve(path);
        // Requires a local file and a live baseline, since the baseline hash and revision anchor
        // the merge base.
        if (!File.Exists(full) || !State.Files.TryGetValue(path, out var baseline) || baseline.Deleted)
            throw new IOException("A local file and verified base are required.");
        var changes = await api.Changes(State.Workspace);
        // Single throws if the changelist is not in this workspace's list.
        var current = changes.Single(c => c.Id == change.Id);
        var record = current.Files.GetValueOrDefault(path);
        var remote = await api.Status(State.Workspace);
        var selectedRemote = remote.Single(f => f.Path == path);
        var owner = selectedRemote.PendingChange;
        // The file must be pending in this changelist or in none.
        if (!string.IsNullOrEmpty(owner) && owner != change.Id) throw new IOException("Select the file's pending changelist first.");
        // Only edits can be merged; staged adds and deletes are refused.
        if (record?.Action is "add" or "delete") throw new IOException("Resolve edit conflicts here. Revert an add/delete conflict before choosing another action.");
        var remoteDownload = await DownloadWorkspaceFile(api, path, selectedRemote.Head);
        // Only the revision, hash and deleted flag are kept here. The bytes stay in the cached
        // file, so the byte array is empty.
        var incoming = new Download(remoteDownload.Revision, remoteDownload.Hash, remoteDownload.Deleted, Array.Empty<byte>());
        if (incoming.Deleted) throw new IOException("The server deleted this file. Keep a recovery copy, then reconcile the deletion explicitly.");
        DiskDownload incomingFile, baseFile;
        // For a plain conflict, the incoming side is the head and the base is the revision the
        // local edit started from.
        if (source is null)
        {
            incomingFile = remoteDownload;
            baseFile = await DownloadWorkspaceFile(api, path, baseline.Revision);
        }
        else
        {
            // Merging from another stream requires the workspace to be at head in both the
            // manifest and the server's Have record, so the target side is the head revision.
            if (baseline.Revision != incoming.Revision || selectedRemote.Have != baseline.Revision)
                throw new IOException("Sync or resolve the latest workspace revision before merging another stream.");
            // Collects every ancestor of the target head as (repo, path, number) keys. The
            // source's ancestors are then walked in breadth-first order, and the first one also in
            // the target set becomes the merge base. That can be the source revision itself.
            var target = await api.WorkspaceTarget(State.Workspace, path);
            var targetAncestors = LocalWorkspace.AncestorNodes(await api.Get<GraphNode[]>("v1/history/graph" + Api.Query(("repo", target.Repo), ("path", target.Path))), target.Repo, target.Path, incoming.Revision)
                .Select(n => (n.Repo, n.Path, n.Number)).ToHashSet();
            var common = LocalWorkspace.AncestorNodes(await api.Get<GraphNode[]>("v1/history/graph" + Api.Query(("repo", source.Repo), ("path", source.Path))), source.Repo, source.Path, source.Revision)
                .FirstOrDefault(n => targetAncestors.Contains((n.Repo, n.Path, n.Number)));
            // Without a shared ancestor no base exists for a three-way merge.
            if (common is null) throw new IOException("No common ancestor in the available history. Branch the file first or use an external merge.");
            incomingFile = await api.DownloadFile("v1/transfers/content" + Api.Query(("repo", source.Repo), ("path", source.Path), ("revision", source.Revision.ToString())), TransferCache(), path);
            if (incomingFile.Deleted) throw new IOException("Incoming deletions must be reviewed with Mark for delete.");
            baseFile = await api.DownloadFile("v1/transfers/content" + Api.Query(("repo", common.Repo), ("path", common.Path), ("revision", common.Number.ToString())), TransferCache(), path);
        }
        // All three files must be at most 512 KiB for the preview. Example: a 600 KiB local file
        // skips reading and merging, and the plan carries a null merge with the large-asset
        // message.
        var sizes = new[] { full, incomingFile.File, baseFile.File };
        var withinPreviewLimit = sizes.All(f => new FileInfo(f).Length <= 512 * 1024);
        var local = withinPreviewLimit ? await File.ReadAllBytesAsync(full, api.Cancellation) : Array.Empty<byte>();
        var other = withinPreviewLimit ? await File.ReadAllBytesAsync(incomingFile.File, api.Cancellation) : Array.Empty<byte>();
        var baseBytes = withinPreviewLimit ? await File.ReadAllBytesAsync(baseFile.File, api.Cancellation) : Array.Empty<byte>();
        var merge = withinPreviewLimit ? ThreeWayMerge.Merge(baseBytes, local, other) :
            new MergeResult(null, "Large asset: choose the local or incoming version, or resolve in your external editor before keeping the local version.");
        // The base revision comes from the staged record when one exists, otherwise from the
        // baseline. The local hash is taken from the bytes already read or, for large files, by
        // hashing the file.
        return new ResolvePlan(path, change.Id, record?.BaseRevision ?? baseline.Revision, record?.BlobHash ?? "", incoming,
            withinPreviewLimit ? Hash(local) : FileHash(full), local, other, merge, source, incomingFile.File, incomingFile.Hash);
    }, api.Cancellation);
    /// <summary>
    /// Finishes a resolve by keeping either the local or the incoming version. The server lock and
    /// a recovery copy come first, then the chosen bytes are staged. Only then is the local file
    /// replaced, and each step rechecks the reviewed local hash.
    /// </summary>
    public Task ApplyResolveVersion(Api api, ResolvePlan plan, bool incoming) => RunOperation(async () =>
    {
        var full = Resolve(plan.Path);
        // The plan is stale once the local bytes differ from the hash taken at review.
        if (!File.Exists(full) || FileHash(full) != plan.LocalHash) throw new IOException("Local file changed after review. Review again.");
        // Keeping local stages the working file itself; taking incoming stages the cached incoming
        // file recorded in the plan.
        var selected = incoming ? plan.IncomingFile ?? throw new IOException("Review the incoming version again.") : full;
        var selectedHash = incoming ? plan.IncomingHash : plan.LocalHash;
        // Lock, recovery copy and staging all happen before any local bytes are replaced.
        await api.WorkspaceLock(State.Workspace, plan.Path);
        var backup = BackupLocal(plan.Path);
        await api.StageFile(plan.Change, plan.Path, "edit", plan.Head.Revision, selected, selectedHash, plan);
        // If the file changed while staging, it is left as is; the backup path is reported for
        // recovery.
        if (FileHash(full) != plan.LocalHash) throw new IOException("Local edits changed during resolve. Server preparation is saved; local bytes were kept. Recovery: " + backup);
        if (incoming)
        {
            // The temp file sits beside the target, so the final Move is a rename on the same
            // volume.
            var temp = full + ".mirara-resolve-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(selected, temp, false);
                // The temp copy must hash to the reviewed incoming hash, which catches a cached
                // file that changed after review.
                if (FileHash(temp) != selectedHash) throw new IOException("Incoming content changed after review.");
                CheckAncestors(full);
                if (FileHash(full) != plan.LocalHash) throw new IOException("Local file changed during replacement.");
                File.Move(temp, full, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // The baseline moves to the incoming head revision, so later staging and submit checks
        // treat the file as an edit on head.
        State.Files[plan.Path] = new(plan.Head.Revision, plan.Head.Hash, false);
        Save();
    }, api.Cancellation);

    /// <summary>
    /// Finishes a resolve with caller-supplied merged bytes. The server receives the result through
    /// api.Resolve before the local file is replaced. The local hash is rechecked after the server
    /// call and again just before the rename.
    /// </summary>
    public Task ApplyResolve(Api api, ResolvePlan plan, byte[] result) => RunOperation(async () =>
    {
        var full = Resolve(plan.Path);
        if (!File.Exists(full) || FileHash(full) != plan.LocalHash) throw new IOException("Local file changed after review. Review the conflict again.");
        // Write the merged candidate first, but only replace the destination after
        // the server has accepted and preserved the prepared revision.
        await api.WorkspaceLock(State.Workspace, plan.Path);
        var backup = BackupLocal(plan.Path);
        // api.Resolve receives the whole plan and the merged bytes.
        await api.Resolve(plan, result);
        // If the file changed while the server prepared the result, the local bytes stay; the
        // server keeps the prepared revision.
        if (FileHash(full) != plan.LocalHash) throw new IOException("Local file changed during resolve. Server preparation succeeded; local bytes were kept. Recovery: " + backup);
        var temp = full + ".mirara-resolve-" + Guid.NewGuid().ToString("N");
        // Merged bytes are written beside the target and renamed over it only if the local hash
        // still matches the review. The finally removes the temp file on any failure.
        try { await File.WriteAllBytesAsync(temp, result); CheckAncestors(full); if (FileHash(full) != plan.LocalHash) throw new IOException("Local file changed before resolve replacement; prepared content remains pending."); File.Move(temp, full, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // The resolved file now counts as based on the head revision from the plan.
        State.Files[plan.Path] = new(plan.Head.Revision, plan.Head.Hash, false); Save();
    }, api.Cancellation);
    /// <summary>
    /// Lowercase hex SHA-256, 64 characters. Hashes are compared as strings throughout, so case
    /// must match the server's form.
    /// </summary>
    public static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    public static string FileHash(string path)
    {
        // FileShare.Read lets other readers in but refuses writers while the stream is open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    public LocalWorkspace(string root, string server, string user, string workspace, string repo)
    {
        // Root is normalized to exactly one trailing separator. Example: for root C:\work, the
        // StartsWith test in Resolve cannot accept C:\work2\x, because Root is C:\work\.
        Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The ancestors are checked before the root is created, so a root reached through a
        // junction is refused.
        CheckAncestors(Root);
        Directory.CreateDirectory(Root);
        var dir = Path.Combine(Root, ".mirara"); CheckAncestors(dir); Directory.CreateDirectory(dir);
        manifestPath = Path.Combine(dir, "workspace.json"); CheckAncestors(manifestPath);
        leasePath = Path.Combine(dir, "workspace.lock"); CheckAncestors(leasePath);
        // Opens the lease directly, without RunOperation's retry loop, so a lease held elsewhere
        // makes the constructor throw.
        using (OpenLease())
        {
            // An existing manifest is loaded; otherwise a new one bound to the given server, user,
            // workspace and repo is created.
            State = File.Exists(manifestPath) ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath), Api.Json)
                ?? throw new IOException("Invalid workspace metadata.") : new() { Server = server, User = user, Workspace = workspace, Repo = repo };
            // A folder stays bound to the identity it was first opened with.
            if (State.Server != server || State.User != user || State.Workspace != workspace || State.Repo != repo)
                throw new IOException("This folder is bound to a different server, user, or workspace. Choose another folder.");
            // Every cached path is passed through Resolve, so a manifest holding an invalid or
            // escaping path fails to open.
            foreach (var cached in State.Files.Keys) Resolve(cached);
            // Writes the manifest immediately, which creates workspace.json on first use.
            Save();
        }
    }
    public static void CheckAncestors(string path)
    {
        // Walks from the full path up through each parent until GetDirectoryName returns null at
        // the volume root.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            // Components that do not exist yet are ignored, so the check can run before files or
            // folders are created.
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Symlinks and junctions are not supported in a workspace: " + current); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }
    public string Resolve(string path)
    {
        var parts = path.Split('/');
        foreach (var part in parts)
        {
            // The stem is the text before the first dot, upper-cased. Example: con.txt gives CON
            // and COM1.log gives COM1; both are refused as Windows device names. COMX is allowed
            // because its fourth character is not a digit.
            var stem = part.Split('.')[0].ToUpperInvariant();
            // A segment is rejected if it is empty (from a leading, trailing or doubled slash, or
            // an empty path) or is a dot segment. It is also rejected if it ends in a dot or
            // space, because Windows strips these and two names could reach one file. Segments
            // with a backslash or invalid character, or named .mirara or .git at any depth, are
            // refused too.
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.Contains('\\') || part.Equals(".mirara", StringComparison.OrdinalIgnoreCase) || part.Equals(".git", StringComparison.OrdinalIgnoreCase)
                || stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])))
                throw new IOException("Unsupported Windows workspace path: " + path);
        }
        // Combines the checked segments and normalizes the result; the prefix test uses Root with
        // its trailing separator.
        var full = Path.GetFullPath(Path.Combine(Root, Path.Combine(parts)));
        if (!full.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Path leaves the workspace.");
        // Each existing ancestor of the resolved path is checked, not only the new segments.
        CheckAncestors(full);
        return full;
    }
    private void Save()
    {
        CheckAncestors(manifestPath);
        // The manifest is written to a unique temp file and moved over workspace.json. An
        // interrupted write leaves the old manifest in place, and the finally removes an unmoved
        // temp.
        var temp = manifestPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(State, Api.Json)); File.Move(temp, manifestPath, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Lazily yields workspace-relative paths with forward slashes. .mirara and .git are skipped at
    /// every depth.
    /// </summary>
    private IEnumerable<string> LocalPaths(string dir, IgnoreRules ignores)
    {
        CheckAncestors(dir);
        foreach (var child in Directory.EnumerateFileSystemEntries(dir))
        {
            if (Path.GetFileName(child).Equals(".mirara", StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(child).Equals(".git", StringComparison.OrdinalIgnoreCase)) continue;
            var relative = Path.GetRelativePath(Root, child).Replace('\\', '/');
            // An ignored entry is pruned only when the rules have no includes. With includes,
            // ignored folders are still entered, since an include can admit a child, and ignored
            // files are dropped at the yield.
            if (ignores.IsIgnored(relative) && !ignores.HasIncludes) continue;
            CheckAncestors(child);
            // Files are returned only when not ignored and, once a view is set, mapped by it.
            if (Directory.Exists(child)) { foreach (var path in LocalPaths(child, ignores)) yield return path; }
            else if (!ignores.IsIgnored(relative) && (State.View is null || State.View.DepotPath(relative) != null)) yield return relative;
        }
    }
    /// <summary>
    /// Lists workspace folders as relative paths with a trailing slash, sorted case-insensitively,
    /// under a read lease.
    /// </summary>
    public string[] Directories() => ReadLocked(() =>
    {
        var ignorePath = Resolve("RMTSignore");
        if (!File.Exists(ignorePath)) ignorePath = Resolve(".miraraignore");
        var ignores = new IgnoreRules(File.Exists(ignorePath) ? File.ReadAllText(ignorePath) : "");
        var result = new List<string>();
        void Walk(string parent)
        {
            CheckAncestors(parent);
            foreach (var child in Directory.EnumerateDirectories(parent))
            {
                var name = Path.GetFileName(child);
                if (name.Equals(".mirara", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(".git", StringComparison.OrdinalIgnoreCase)) continue;
                var relative = Path.GetRelativePath(Root, child).Replace('\\', '/');
                if (ignores.IsIgnored(relative) && !ignores.HasIncludes) continue;
                CheckAncestors(child);
                // A folder is listed when a file name inside it would map through the view; the
                // view-probe name is only a test child. Walking continues into unlisted folders,
                // since deeper ones can still map.
                if (State.View is null || State.View.DepotPath(relative + "/view-probe") != null) result.Add(relative + "/");
                Walk(child);
            }
        }
        Walk(Root);
        return result.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    });
    /// <summary>
    /// Full scan under a read lease. Several mutating operations call it inside their own lease,
    /// where it runs directly.
    /// </summary>
    public List<LocalFile> Scan(RemoteFile[] remote) => ReadLocked(() => ScanCore(remote, null));

    /// <summary>Hash only the requested paths.</summary>
    public List<LocalFile> ScanSelected(RemoteFile[] remote, IEnumerable<string> paths) =>
        ReadLocked(() => ScanCore(remote, paths));
    /// <summary>
    /// Builds the path set from local files, server rows, manifest entries and any selected paths,
    /// and checks it for layout conflicts. It then returns one LocalFile row per path, or per
    /// selected path when a selection is given. Only those returned rows are hashed.
    /// </summary>
    private List<LocalFile> ScanCore(RemoteFile[] remote, IEnumerable<string>? selectedPaths = null)
    {
        var ignorePath = Resolve("RMTSignore");
        if (!File.Exists(ignorePath)) ignorePath = Resolve(".miraraignore");
        var ignores = new IgnoreRules(File.Exists(ignorePath) ? File.ReadAllText(ignorePath) : "");
        var paths = LocalPaths(Root, ignores).Concat(remote.Select(f => f.Path)).Concat(State.Files.Keys).Concat(selectedPaths ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();
        // Example: Docs/a.txt and docs/a.txt together throw, since Windows would map both to one
        // file.
        if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length) throw new IOException("Paths differ only by letter case. This repository cannot be safely mapped to this Windows folder.");
        var directoryNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var files = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            var parts = path.Split('/');
            // Every proper prefix of each path is a folder. Example: a and a/b.txt together throw
            // because a is both a file and a folder.
            for (var i = 1; i < parts.Length; i++)
            {
                var folder = string.Join('/', parts.Take(i));
                if (files.Contains(folder)) throw new IOException("A file and directory share the same path: " + folder);
                // The first spelling of a folder is stored. Example: Art/x then art/y throws
                // because Art and art differ only by case.
                if (directoryNames.TryGetValue(folder, out var existing) && folder != existing) throw new IOException("Directory names differ only by letter case: " + folder);
                directoryNames[folder] = folder;
            }
        }
        var server = remote.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Rows come back in case-insensitive order. For a selection, only those paths are resolved
        // and hashed.
        return (selectedPaths ?? paths).Distinct(StringComparer.Ordinal).Order(StringComparer.OrdinalIgnoreCase).Select(path =>
        {
            var full = Resolve(path); var exists = File.Exists(full); var hash = exists ? FileHash(full) : null;
            server.TryGetValue(path, out var rem); State.Files.TryGetValue(path, out var b);
            // No baseline: an existing file is New when the server has no live head, else
            // Unverified local file; no file is Not synced. Deleted baseline: New if the file
            // exists, else Deleted. Live baseline: Missing locally, Modified on hash mismatch,
            // Needs sync when the server head differs, otherwise Up to date.
            var state = b is null ? exists ? rem is null || rem.Head == 0 || rem.Deleted ? "New" : "Unverified local file" : "Not synced" : b.Deleted ? exists ? "New" : "Deleted" : !exists ? "Missing locally" : hash != b.Hash ? "Modified" : rem is not null && rem.Head != b.Revision ? "Needs sync" : "Up to date";
            // The suffix makes a staged row's state differ from the bare values above, so exact
            // state tests elsewhere do not match it.
            if (rem?.PendingChange is { Length: > 0 }) state += " · staged " + rem.Action;
            return new LocalFile(path, state, b?.Revision ?? 0, rem?.Head ?? 0,
                rem?.PendingChange ?? "", hash, exists, rem);
        }).ToList();
    }
    /// <summary>
    /// Guards a sync write. It throws if a folder sits at the path, or if an existing file has no
    /// live baseline or differs from the baseline hash. It also throws if the file is gone while
    /// the baseline is live.
    /// </summary>
    private void RequireClean(string path)
    {
        var full = Resolve(path); State.Files.TryGetValue(path, out var baseline);
        if (Directory.Exists(full)) throw new IOException("A folder occupies this file path: " + path);
        // baseline?.Deleted != false is true both for a missing baseline and for a deleted one.
        if (File.Exists(full) && (baseline?.Deleted != false || FileHash(full) != baseline.Hash)) throw new IOException("Sync would overwrite local work: " + path + ". Submit or revert your changes, or move the file aside first.");
        if (!File.Exists(full) && baseline is { Deleted: false }) throw new IOException("The file was deleted locally: " + path + ". Submit the deletion or restore the file before syncing.");
    }
    /// <summary>
    /// Downloads each selected record and replaces or deletes the local file, then records the new
    /// baseline and acknowledges it to the server. Plain Sync sends revision 0; GetRevision sends
    /// the chosen revision and may force. Force skips the cleanliness checks but backs up any
    /// existing file first.
    /// </summary>
    private async Task SyncCore(Api api, IEnumerable<RemoteFile> selected, IProgress<string>? progress, int revision = 0, bool force = false)
    {
        var records = selected.ToArray();
        var settings = await api.Get<WorkspaceSettings>($"v1/workspaces/{Uri.EscapeDataString(State.Workspace)}/settings");
        // The scan result is discarded; it runs only to reject layout conflicts among the records.
        var remote = await api.Status(State.Workspace); Scan(records);
        foreach (var f in records)
        {
            // Every record is checked before any download starts, so a pending change or a dirty
            // file aborts the sync with nothing replaced.
            if (!string.IsNullOrEmpty(remote.SingleOrDefault(r => r.Path == f.Path)?.PendingChange)) throw new IOException("Resolve the pending change before syncing: " + f.Path);
            if (!force) RequireClean(f.Path);
        }
        foreach (var r in records)
        {
            api.Cancellation.ThrowIfCancellationRequested();
            progress?.Report("Syncing " + r.Path);
            var full = Resolve(r.Path);
            if (Directory.Exists(full)) throw new IOException("A folder occupies the target: " + r.Path);
            // The pre-download hash lets AbortIfChanged detect edits made while the download runs.
            var before = File.Exists(full) ? FileHash(full) : null;
            var temp = TransferCache();
            // The sync=true query flag marks this download as a sync.
            var d = await api.DownloadFile("v1/transfers/content" + Api.Query(("workspace", State.Workspace), ("path", r.Path), ("revision", revision.ToString()), ("sync", "true")), temp, r.Path);
            void AbortIfChanged()
            {
                CheckAncestors(full);
                if (Directory.Exists(full) || (File.Exists(full) ? FileHash(full) : null) != before)
                    throw new IOException("Local file changed during download: " + r.Path);
                // The optimistic scan can become stale while transferring.
                // Re-scan immediately before replacement or deletion so a race
                // cannot overwrite content that used to be synchronized.
                if (!force) RequireClean(r.Path);
            }
            // Runs before any backup or delete, and again just before the rename below.
            AbortIfChanged();
            // With force, the local bytes go to a recovery snapshot before being replaced or
            // deleted.
            if (force && File.Exists(full)) BackupLocal(r.Path);
            if (d.Deleted) { if (File.Exists(full)) File.Delete(full); }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full)!); CheckAncestors(full);
                AbortIfChanged(); File.Move(d.File, full, true);
            }
            // The manifest is saved before the server acknowledgment. If acknowledgment fails, the
            // local baseline already records the downloaded revision.
            State.Files[r.Path] = new(d.Revision, d.Hash, d.Deleted); Save();
            await api.Acknowledge(State.Workspace, r.Path, new(d.Revision, d.Hash, d.Deleted, Array.Empty<byte>()));
            // Remove empty stale ancestors only after the server acknowledgment
            // has recorded the deletion.
            if (d.Deleted && settings.RemoveEmptyDirectories) RemoveEmptyParents(full);
        }
    }
    /// <summary>
    /// Stages one file in a pending changelist. The action is delete when requested, add when the
    /// server has no live head, and edit otherwise. Edits and deletes require a baseline at the
    /// current head that matches the server's Have. A staged delete moves the working file into
    /// recovery.
    /// </summary>
    private async Task StageCore(Api api, Changelist change, LocalFile file, bool delete)
    {
        if (change.Workspace != State.Workspace || change.Status != "pending") throw new IOException("Select a pending changelist in this workspace.");
        var full = Resolve(file.Path); var remote = (await api.Status(State.Workspace)).SingleOrDefault(r => r.Path == file.Path); State.Files.TryGetValue(file.Path, out var baseline);
        var action = delete ? "delete" : remote is null || remote.Head == 0 || remote.Deleted ? "add" : "edit";
        // Example: baseline revision 3 with server head 4 is refused; the file must sync to 4
        // first.
        if (action != "add" && (baseline is null || baseline.Revision != remote!.Head || remote.Have != baseline.Revision || baseline.Deleted)) throw new IOException("Sync this file to the latest revision before including an edit or deletion.");
        if (delete && (remote is null || remote.Head == 0 || remote.Deleted)) throw new IOException("This file is not live on the server.");
        // The hash comes from the caller's scan row, so staging records the bytes that the scan
        // saw.
        await api.StageFile(change.Id, file.Path, action, remote?.Head ?? 0, full, file.Hash);
        if (delete) RemoveWorkingFile(file.Path);
    }
    private async Task SubmitCore(Api api, Changelist change)
    {
        if (change.Workspace != State.Workspace || change.Status != "pending" || change.Files.Count == 0) throw new IOException("Select a nonempty pending changelist.");
        // Never trust a UI snapshot after the upload preflight has completed:
        // a concurrent client may still write to this tree before Submit.
        foreach (var staged in change.Files.Values)
        { var file = Resolve(staged.Path); if (staged.Action != "delete" && (!File.Exists(file) || FileHash(file) != staged.BlobHash)) throw new IOException("Local content changed after upload: " + staged.Path + ". Review and submit again."); }
        // RecordSubmittedChange moves local baselines to the submitted revisions and removes files
        // deleted by the submit.
        var submitted = await api.Post<Changelist>("v1/changelists/" + Uri.EscapeDataString(change.Id) + "/submit");
        RecordSubmittedChange(submitted);
    }
    /// <summary>
    /// Deletes empty folders upward from a removed file and never deletes Root itself. Example: for
    /// Root W\ and W\a\b\c.txt it tries W\a\b, then W\a. It stops at the first missing or non-empty
    /// folder, or when a delete fails.
    /// </summary>
    private void RemoveEmptyParents(string file)
    {
        var directory = Path.GetDirectoryName(file);
        while (directory != null && (directory + Path.DirectorySeparatorChar).StartsWith(Root, StringComparison.OrdinalIgnoreCase) && !string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar), Root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            CheckAncestors(directory);
            if (!Directory.Exists(directory) || Directory.EnumerateFileSystemEntries(directory).Any()) break;
            try { Directory.Delete(directory, false); } catch (IOException) { break; }
            directory = Path.GetDirectoryName(directory);
        }
    }
    /// <summary>
    /// Only sets the flag: the lease is opened per operation, so nothing stays open. Later calls
    /// throw ObjectDisposedException.
    /// </summary>
    public void Dispose() => disposed = true;
    /// <summary>
    /// Gathers the server records for pending paths before they are moved or shelved. Each path
    /// must belong to the changelist, or be checked out here by the caller with no other
    /// changelist. Paths not yet staged are staged, and every path is restaged when contents are
    /// captured. The refreshed records are then returned.
    /// </summary>
    private async Task<ChangeFile[]> CapturePending(Api api, Changelist change, string[] paths, bool captureContents)
    {
        if (paths.Length == 0 || paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length) throw new IOException("Select distinct pending files first.");
        // Single throws unless the changelist is still pending.
        var current = (await api.Changes(State.Workspace)).Single(c => c.Id == change.Id && c.Status == "pending");
        if (current.Workspace != State.Workspace || current.Repo != State.Repo) throw new IOException("The changelist belongs to another workspace.");
        var files = Scan(await api.Status(State.Workspace));
        var locks = await api.WorkspaceLocks(State.Workspace);
        foreach (var path in paths)
        {
            var file = files.Single(f => f.Path == path);
            // A file pending in a different changelist cannot be captured.
            if (file.Pending is { Length: > 0 } && file.Pending != current.Id) throw new IOException("This file moved to another changelist: " + path);
            // Membership is either a staged record or the caller's own lock in this workspace or
            // an unrecorded one.
            if (!current.Files.ContainsKey(path) && !locks.Any(l => l.Path == path && l.User == api.Username && (l.Workspace == "" || l.Workspace == State.Workspace)))
                throw new IOException("This file is no longer pending or checked out: " + path);
        }
        foreach (var path in paths)
        {
            if (!captureContents && current.Files.ContainsKey(path)) continue;
            // Restaging keeps a staged delete as a delete; everything else is staged from the
            // current bytes.
            await Stage(api, current, files.Single(f => f.Path == path), current.Files.GetValueOrDefault(path)?.Action == "delete");
        }
        var refreshed = (await api.Changes(State.Workspace)).Single(c => c.Id == change.Id && c.Status == "pending");
        // Every path must now be in the refreshed changelist, or the capture is abandoned.
        var result = paths.Select(p => refreshed.Files.GetValueOrDefault(p) ?? throw new IOException("Pending membership changed. Refresh and retry.")).ToArray();
        if (captureContents) foreach (var staged in result.Where(f => f.Action != "delete"))
        {
            // Shelving only: each staged blob must still equal the local file, so the shelf holds
            // the bytes on disk.
            var file = Resolve(staged.Path); if (FileHash(file) != staged.BlobHash) throw new IOException("The file changed while shelving. Save it and retry: " + staged.Path);
        }
        return result;
    }
    public Task MovePending(Api api, Changelist source, Changelist target, string[] paths) => RunOperation(async () =>
    {
        // Contents are not restaged for a move, so the current staged records are moved as they
        // are.
        var moved = await CapturePending(api, source, paths, false);
        await api.Command(HttpMethod.Post, "v1/changelists/" + Uri.EscapeDataString(source.Id) + "/move", new { TargetId = target.Id, Files = moved });
    }, api.Cancellation);
    public Task<Shelf> Shelve(Api api, Changelist change, string[] paths, string description) => RunOperation(async () =>
    {
        // Contents are recaptured and verified, so the shelf holds the current local bytes.
        var files = await CapturePending(api, change, paths, true);
        return await api.Post<Shelf>("v1/changelists/" + Uri.EscapeDataString(change.Id) + "/shelves", new { Description = description, Files = files });
    }, api.Cancellation);
    /// <summary>
    /// Restores selected shelved files into a target changelist and onto disk. force allows
    /// replacing different local content. replaceExisting allows paths already pending or checked
    /// out. allowStale lets an edit shelved on an older revision come back as a resolve against
    /// head. Every path is checked and downloaded before any file is touched, and local replacement
    /// happens only after the server accepts the restore.
    /// </summary>
    public Task RestoreShelf(Api api, Shelf shelf, Changelist target, string[] paths, bool force = false,
        bool replaceExisting = false, bool allowStale = false) => RunOperation(async () =>
    {
        if (shelf.Workspace != State.Workspace || shelf.Repo != State.Repo || target.Workspace != State.Workspace)
            throw new IOException("Select a shelf from this workspace.");
        if (paths.Length == 0 || paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length)
            throw new IOException("Select distinct shelved files first.");
        // The scan result is discarded; it runs only to reject layout conflicts.
        var remote = await api.Status(State.Workspace); Scan(remote);
        var locks = await api.WorkspaceLocks(State.Workspace);
        // Pending records for the selected paths across every changelist. They are sent to the
        // server as Conflicts and mark paths that can be replaced.
        var changes = (await api.Changes(State.Workspace)).Where(c => c.Status == "pending")
            .SelectMany(c => c.Files.Values).Where(f => paths.Contains(f.Path))
            .ToDictionary(f => f.Path);
        var downloads = new Dictionary<string, DiskDownload>();
        var hashes = new Dictionary<string, string?>();
        var baselines = new Dictionary<string, Baseline>();
        var latestRevisionConflicts = new Dictionary<string, int>();
        foreach (var path in paths)
        {
            var full = Resolve(path); var file = shelf.Files[path];
            if (locks.Any(l => l.Path == path && (l.User != api.Username || l.Workspace != "" && l.Workspace != State.Workspace)))
                throw new IOException("Another user or workspace holds this checkout: " + path);
            var remotePath = remote.SingleOrDefault(v => v.Path == path);
            if (!replaceExisting && !string.IsNullOrEmpty(remotePath?.PendingChange))
                throw new IOException("Revert or move existing pending work before restoring: " + path);
            // Stale means the server head moved since shelving. Example: shelf base 5 and head 7
            // is stale. With allowStale, only an edit not from a copy and with 1 <= 5 < 7 passes;
            // 7 is recorded for the server, and the baseline becomes revision 5 with its old hash.
            var stale = (remotePath?.Head ?? 0) != file.BaseRevision;
            if (stale)
            {
                if (!allowStale) throw new IOException("The server revision changed since shelving: " + path +
                    ". Enable Restore older edit revisions for Resolve, or delete the saved shelf if you no longer need it.");
                if (file.Action != "edit" || file.Source is not null || remotePath is null || remotePath.Deleted || file.BaseRevision < 1 || file.BaseRevision >= remotePath.Head)
                    throw new IOException("This older add/delete/move shelf cannot be restored as an edit. Save its contents separately or delete the shelf: " + path);
                latestRevisionConflicts[path] = remotePath.Head;
                var oldBase = await DownloadWorkspaceFile(api, path, file.BaseRevision);
                if (oldBase.Deleted) throw new IOException("The shelf base was deleted: " + path);
                baselines[path] = new(file.BaseRevision, oldBase.Hash, false);
            }
            var exists = File.Exists(full); var hash = exists ? FileHash(full) : null;
            // A replacement counts as a resolve when the path is already pending or checked out by
            // the caller here.
            var resolve = replaceExisting && (changes.ContainsKey(path) || locks.Any(l => l.Path == path && l.User == api.Username && (l.Workspace == "" || l.Workspace == State.Workspace)));
            // An add is blocked by different local content unless forced or resolving. For other
            // actions on a fresh base, the manifest baseline and the server Have must both equal
            // the shelf base. Unless forced or resolving, an existing local file must also match
            // its stored baseline hash.
            if (file.Action == "add")
            {
                if (!force && !resolve && exists && hash != file.BlobHash) throw new IOException("A different local file already exists: " + path);
            }
            else if (!stale && (!State.Files.TryGetValue(path, out var b) || b.Revision != file.BaseRevision || b.Deleted || remotePath?.Have != file.BaseRevision)
                || !force && !resolve && hash != null && !(State.Files.TryGetValue(path, out var stored) && hash == stored.Hash))
                throw new IOException("Sync or resolve local edits before restoring: " + path);
            // The shelf blob must match the shelf record in both hash (null counts as empty) and
            // deleted flag.
            downloads[path] = await api.DownloadFile("v1/transfers/content" + Api.Query(("shelf", shelf.Id), ("path", path)), TransferCache(), path);
            if (downloads[path].Hash != (file.BlobHash ?? "") || downloads[path].Deleted != (file.Action == "delete")) throw new IOException("Shelf changed during download: " + path);
            hashes[path] = hash;
        }
        // One recovery snapshot holds every path of this restore, keeping their relative layout.
        var backup = Path.Combine(Root, ".mirara", "recovery", Guid.NewGuid().ToString("N")); CheckAncestors(backup);
        var stage = new Dictionary<string, string>();
        try
        {
            foreach (var path in paths)
            {
                var full = Resolve(path);
                // Reject a change that landed after the preflight, then copy the current file to recovery.
                if ((File.Exists(full) ? FileHash(full) : null) != hashes[path]) throw new IOException("A file changed during restore: " + path);
                var copy = Path.Combine(backup, path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                if (File.Exists(full)) File.Copy(full, copy, false);
                if (shelf.Files[path].Action != "delete")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    // Staged beside the target, so the later Move is a rename on the same volume.
                    var temp = full + ".mirara-shelf-" + Guid.NewGuid().ToString("N"); stage[path] = temp;
                    File.Copy(downloads[path].File, temp, false);
                }
            }
            // Preserve the original local edit up to the write acknowledgment.
            await api.Command(HttpMethod.Post, "v1/shelves/" + Uri.EscapeDataString(shelf.Id) + "/restore", new
            {
                TargetId = target.Id, Paths = paths, ReplaceExisting = replaceExisting, Conflicts = changes, AllowStale = allowStale,
                UpdateBaselines = latestRevisionConflicts
            });
            try
            {
                foreach (var path in paths)
                {
                    // Rechecked after the server call, just before replacement.
                    var full = Resolve(path); if ((File.Exists(full) ? FileHash(full) : null) != hashes[path]) throw new IOException("A file changed during restore: " + path);
                    // A read-only attribute would block Move and Delete, so it is cleared first.
                    if (File.Exists(full) && File.GetAttributes(full).HasFlag(FileAttributes.ReadOnly))
                        File.SetAttributes(full, File.GetAttributes(full) & ~FileAttributes.ReadOnly);
                    if (shelf.Files[path].Action == "delete") File.Delete(full);
                    else File.Move(stage[path], full, true);
                }
                // Older baselines for stale edits are written only after every file has been
                // replaced.
                foreach (var updated in baselines) State.Files[updated.Key] = updated.Value;
                if (baselines.Count > 0) Save();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The server already holds the restore; the message points to the snapshot folder.
                throw new IOException("The shelf is saved in the pending changelist, but some local files could not be restored. Recovery copies: " + backup + ". " + e.Message, e);
            }
        }
        finally { foreach (var left in stage.Values) if (File.Exists(left)) File.Delete(left); }
    }, api.Cancellation);
    /// <summary>Build a side-effect-free plan so destructive reverts can be reviewed exactly.</summary>
    public Task<RevertFile[]> ReviewRevert(Api api, IEnumerable<string> paths, string? changeId = null) => RunOperation(async () =>
    {
        // Snapshots of server files, changelists and locks are taken once, so every row is judged
        // against the same state.
        var remote = await api.Status(State.Workspace);
        var changes = (await api.Changes(State.Workspace)).ToArray();
        var locks = await api.WorkspaceLocks(State.Workspace);
        var requested = paths.Distinct(StringComparer.Ordinal).ToArray();
        // Whole-changelist revert must act on the server's atomic full-file list, not only visible rows.
        if (changeId is not null)
        {
            // For a whole changelist, the paths come from the server record. The default
            // changelist also takes the caller's own locks on paths with no pending change.
            var pending = changes.Single(c => c.Id == changeId && c.Status == "pending");
            requested = pending.Files.Keys
                .Concat(pending.Default ? locks.Where(l => l.User == api.Username && (l.Workspace == "" || l.Workspace == State.Workspace) && string.IsNullOrEmpty(remote.SingleOrDefault(r => r.Path == l.Path)?.PendingChange)).Select(l => l.Path) : Array.Empty<string>())
                .Distinct(StringComparer.Ordinal).ToArray();
        }
        var files = ScanSelected(remote, requested).ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Rows are sorted by ordinal path; ApplyRevert compares a fresh review against the
        // reviewed rows in this order.
        return requested.Order(StringComparer.Ordinal).Select(path =>
        {
            files.TryGetValue(path, out var file);
            State.Files.TryGetValue(path, out var baseline);
            var pending = file?.Pending ?? "";
            var change = changes.FirstOrDefault(c => c.Id == pending);
            var staged = change?.Files.GetValueOrDefault(path);
            var checkout = locks.SingleOrDefault(l => l.Path == path);
            // A path with no staged record, such as a checkout only, is treated as an edit.
            var action = staged?.Action ?? "edit";
            var problem = checkout is not null && (checkout.User != api.Username || checkout.Workspace != "" && checkout.Workspace != State.Workspace)
                ? "Checked out in another user or workspace" : null;
            if (problem is null && baseline is null && file?.Remote is { Head: > 0, Deleted: false })
                problem = "No verified local baseline; sync this file first";
            // Unchanged needs a plain edit (not a copy or move) whose existing file still hashes
            // to a live baseline.
            var unchanged = action == "edit" && staged?.Source is null && file?.Exists == true && baseline is not null && !baseline.Deleted && baseline.Hash == file.Hash;
            return new RevertFile(path, action, file?.Hash, file?.Exists ?? false, baseline, pending, staged, checkout, unchanged, problem);
        }).ToArray();
    }, api.Cancellation);
    /// <summary>Apply only the already-reviewed set. Errors leave local changes and locks untouched.</summary>
    public Task<RevertResult[]> ApplyRevert(Api api, RevertFile[] reviewed, bool onlyUnchanged, bool removeAdded, bool deleteLocal) => RunOperation(async () =>
    {
        // An empty selection returns immediately, without any server calls.
        if (reviewed.Length == 0) return Array.Empty<RevertResult>();
        // Nested review of the same paths, run inside this lease without a changelist id.
        var current = (await ReviewRevert(api, reviewed.Select(f => f.Path))).ToArray();
        // Any difference from the reviewed rows, including checkouts and hashes, aborts before the
        // first file is reverted.
        if (!current.SequenceEqual(reviewed.OrderBy(f => f.Path, StringComparer.Ordinal)))
            throw new IOException("Files or checkouts changed since the revert review. Review again; no files were reverted.");
        if (current.Any(f => f.Problem is not null)) throw new IOException("A selected file cannot be reverted. Review the file list.");
        var results = new List<RevertResult>();
        // With onlyUnchanged, only rows whose bytes still equal their baseline are reverted.
        foreach (var file in current.Where(f => !onlyUnchanged || f.Unchanged))
        {
            api.Cancellation.ThrowIfCancellationRequested();
            var full = Resolve(file.Path);
            // Each file is checked right before its revert. Files reverted earlier in the loop
            // stay reverted.
            if (File.Exists(full) != file.Exists || (file.Exists && FileHash(full) != file.Hash)) throw new IOException("File changed during revert; remaining files were left untouched: " + file.Path);
            // Added files are deleted only when removeAdded is set. Otherwise the baseline is
            // restored, and an added file stays on disk.
            results.Add(await RevertLocalCore(api, file.Path, deleteLocal || (removeAdded && file.Action == "add") ? RevertMode.DeleteLocalFiles : RevertMode.KeepAddedFiles));
        }
        return results.ToArray();
    }, api.Cancellation);
    // Each recovery gets its own snapshot directory.
    private string? BackupLocal(string path)
    {
        // Returns null when there is no file. Otherwise it copies the file under its own name into
        // a fresh GUID folder, so backups of files with the same name never collide. The path is
        // returned for recovery messages.
        var full = Resolve(path); if (!File.Exists(full)) return null;
        var backup = Path.Combine(Root, ".mirara", "recovery", Guid.NewGuid().ToString("N")); CheckAncestors(backup); Directory.CreateDirectory(backup);
        var recovery = Path.Combine(backup, Path.GetFileName(full)); File.Copy(full, recovery, false); return recovery;
    }
    /// <summary>
    /// Brings back an older revision's content as a new edit. The file must be clean; it is checked
    /// out, backed up, replaced through a temp file and staged. The local hash is compared to its
    /// pre-checkout value twice, so edits during the checkout abort the undo.
    /// </summary>
    public Task UndoRevision(Api api, Changelist change, string path, int revision) => RunOperation(async () =>
    {
        var remote = await api.Status(State.Workspace);
        var local = Scan(remote).Single(f => f.Path == path);
        // The file must have no pending change and an up-to-date base, so nothing local is lost.
        if (local.Pending != "" || CommandAvailability.BaseState(local) != "Up to date") throw new IOException("Sync and resolve local changes before undoing a revision.");
        var file = await DownloadWorkspaceFile(api, path, revision);
        // A deleted revision has no bytes to restore.
        if (file.Deleted) throw new IOException("Select a revision containing file content.");
        var target = Resolve(path); var before = FileHash(target);
        // Checkout runs nested inside this lease.
        await Checkout(api, new[] { path }); if (FileHash(target) != before) throw new IOException("Local file changed during undo. No bytes were replaced.");
        BackupLocal(path);
        var temp = target + ".mirara-undo-" + Guid.NewGuid().ToString("N");
        // The temp copy is renamed over the target only if the local hash is still unchanged.
        try { File.Copy(file.File, temp, false); if (FileHash(target) != before) throw new IOException("Local file changed during undo; no replacement made."); CheckAncestors(target); File.Move(temp, target, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // Staged as the revision's bytes now on disk, not the hash scanned before replacing them.
        await Stage(api, change, local with { Hash = file.Hash }, false);
    }, api.Cancellation);
    /// <summary>
    /// Returns the transfer cache folder. On each call it prunes .part files named by a 64-digit
    /// hex hash and older than 48 hours; other files are left alone.
    /// </summary>
    private string TransferCache()
    {
        var cache = Path.Combine(Root, ".mirara", "transfers"); CheckAncestors(cache);
        if (Directory.Exists(cache))
            foreach (var partial in Directory.EnumerateFiles(cache, "*.part"))
            {
                var hash = Path.GetFileNameWithoutExtension(partial);
                if (hash.Length == 64 && hash.All(Uri.IsHexDigit) && File.GetLastWriteTimeUtc(partial) < DateTime.UtcNow.AddHours(-48)) { CheckAncestors(partial); File.Delete(partial); }
            }
        return cache;
    }
    /// <summary>
    /// Downloads a workspace path at a revision into the transfer cache; revision 0 is the default.
    /// </summary>
    private Task<DiskDownload> DownloadWorkspaceFile(Api api, string path, int revision = 0) =>
        api.DownloadFile("v1/transfers/content" + Api.Query(("workspace", State.Workspace), ("path", path), ("revision", revision.ToString())), TransferCache(), path);

    /// <summary>
    /// Builds the submit list for a changelist, with the files it holds plus the caller's own locks
    /// on paths that have a baseline. Each path is validated and gets an add, edit or delete
    /// action. With includeBlocked, a failing path becomes a row with its error message instead of
    /// aborting the review. Unchanged edits are left out unless the caller or the workspace
    /// settings include them.
    /// </summary>
    private async Task<SubmitReview> ReviewSubmitCore(Api api, Changelist change, bool includeBlocked = false, string[]? selectedPaths = null, bool includeUnchanged = false)
    {
        if (change.Workspace != State.Workspace || change.Status != "pending") throw new IOException("Select a pending changelist in this workspace.");
        // The changelist is reread from the server, so the caller's copy only supplies the id.
        change = (await api.Changes(State.Workspace)).Single(c => c.Id == change.Id);
        var settings = await api.Get<WorkspaceSettings>($"v1/workspaces/{Uri.EscapeDataString(State.Workspace)}/settings");
        var remote = await api.Status(State.Workspace);
        var locks = await api.WorkspaceLocks(State.Workspace);
        var candidates = change.Files.Keys
            .Concat(locks.Where(l => l.User == api.Username && (l.Workspace == "" || l.Workspace == State.Workspace) && State.Files.ContainsKey(l.Path)).Select(l => l.Path))
            .Distinct(StringComparer.Ordinal);
        var requested = selectedPaths?.ToHashSet(StringComparer.Ordinal);
        var paths = candidates.Where(p => requested is null || requested.Contains(p)).Order(StringComparer.Ordinal).ToArray();
        var files = ScanSelected(remote, paths).ToDictionary(f => f.Path, StringComparer.Ordinal);
        var result = new List<SubmitFile>();
        foreach (var path in paths)
        {
            try
            {
                if (!files.TryGetValue(path, out var file)) throw new IOException("Refresh the workspace before submitting: " + path);
                // Paths pending in another changelist are left out silently.
                if (file.Pending != "" && file.Pending != change.Id) continue;
                change.Files.TryGetValue(path, out var staged);
                // A checkout-only path whose deletion is already recorded in the baseline has
                // nothing to submit.
                if (staged is null && file.State == "Deleted") continue;
                var isNew = file.Remote is null || file.Remote.Head == 0 || file.Remote.Deleted;
                if (!file.Exists && isNew) throw new IOException("Restore this missing new file before submitting: " + path);
                // A staged base revision that differs from the current head means the server moved
                // since staging.
                if (staged is not null && staged.BaseRevision != file.Head) throw new IOException("The server revision changed. Review this pending file before submitting: " + path);
                // Example: a staged delete, or any missing file, becomes delete. A present file
                // with no live server head becomes add, and the rest become edit.
                var action = staged?.Action == "delete" || !file.Exists ? "delete" : isNew ? "add" : "edit";
                if (action != "add" && (file.Remote is null || file.Remote.Deleted || !State.Files.TryGetValue(path, out var baseline) || baseline.Deleted ||
                    baseline.Revision != file.Head || file.Remote.Have != baseline.Revision))
                    throw new IOException("This file needs its revision conflict resolved before submitting: " + path);
                if (action != "delete" && new FileInfo(Resolve(path)).Length > Api.MaximumFileSize)
                    throw new IOException("File exceeds the 64 GiB limit: " + path);
                var unchanged = action == "edit" && State.Files.TryGetValue(path, out var stored) && stored.Hash == file.Hash;
                if (unchanged && !includeUnchanged && !settings.SubmitUnchanged) continue;
                // Deletes carry an empty hash and zero size; other rows carry the local hash and
                // file length.
                result.Add(new SubmitFile(path, action, file.Head, action == "delete" ? "" : file.Hash, unchanged, null,
                    action == "delete" ? 0 : new FileInfo(Resolve(path)).Length));
            }
            catch (IOException e) when (includeBlocked)
            {
                var staged = change.Files.GetValueOrDefault(path);
                result.Add(new SubmitFile(path, staged?.Action ?? "edit", staged?.BaseRevision ?? 0, "", false, e.Message, 0));
            }
        }
        return new SubmitReview(change, result.ToArray(), settings.SubmitUnchanged, includeUnchanged);
    }
    /// <summary>
    /// Publishes a reviewed selection. It re-reviews and requires the same rows, then stages them
    /// with up to 4 in parallel. It then checks that the server records match the review and that
    /// the local bytes still match, and submits only those records.
    /// </summary>
    private async Task SubmitWorkingCore(Api api, SubmitReview review, string description)
    {
        if (review.Files.Length == 0) throw new IOException("No changed files to submit.");
        var current = await ReviewSubmitCore(api, review.Change, false, review.Files.Select(f => f.Path).ToArray(), review.IncludeUnchanged);
        var selected = review.Files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        // A count mismatch means the review held duplicate paths; otherwise the fresh rows must
        // equal the reviewed ones in order.
        if (selected.Count != review.Files.Length || !current.Files.Where(f => selected.Contains(f.Path)).SequenceEqual(review.Files))
            throw new IOException("Files changed since the submit review. Review them again; nothing was published.");
        await Parallel.ForEachAsync(review.Files, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = api.Cancellation },
            async (file, _) => await api.StageFile(review.Change.Id, file.Path, file.Action, file.BaseRevision, Resolve(file.Path), file.Hash));
        var prepared = (await api.Changes(State.Workspace)).Single(c => c.Id == review.Change.Id);
        // Each staged record must carry the reviewed action, base revision and hash (null treated
        // as empty).
        if (review.Files.Any(f => !prepared.Files.TryGetValue(f.Path, out var staged) || staged.Action != f.Action || staged.BaseRevision != f.BaseRevision || (staged.BlobHash ?? "") != f.Hash))
            throw new IOException("The changelist changed during preparation. Review it again before submitting.");
        foreach (var file in review.Files.Where(f => f.Action != "delete"))
            if (FileHash(Resolve(file.Path)) != file.Hash) throw new IOException("Local file changed during preparation: " + file.Path);
        var submitted = await api.Post<Changelist>("v1/changelists/" + Uri.EscapeDataString(prepared.Id) + "/submit-selected",
            new { Description = description, Files = review.Files.Select(f => prepared.Files[f.Path]).ToArray() });
        RecordSubmittedChange(submitted);
    }
    /// <summary>
    /// FileShare.None makes this an exclusive lease. A second holder, in another process or another
    /// flow of this one, gets a sharing violation. OpenOrCreate creates the file on first use.
    /// </summary>
    private FileStream OpenLease()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        CheckAncestors(leasePath);
        return new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Rereads the manifest under the lease, since another client may have changed it between
    /// operations. The identity must be unchanged and every cached path must pass Resolve before
    /// the loaded state replaces State.
    /// </summary>
    private void Reload()
    {
        CheckAncestors(manifestPath);
        var loaded = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath), Api.Json) ?? throw new IOException("Invalid workspace metadata.");
        if (loaded.Server != State.Server || loaded.User != State.User || loaded.Workspace != State.Workspace || loaded.Repo != State.Repo)
            throw new IOException("The workspace binding changed. Reconnect before continuing.");
        foreach (var cached in loaded.Files.Keys) Resolve(cached);
        State = loaded;
    }
    /// <summary>
    /// The low 16 bits of HResult carry the Win32 error code: 32 is a sharing violation and 33 a
    /// lock violation.
    /// </summary>
    private static bool SharingViolation(IOException e) => (e.HResult & 0xFFFF) is 32 or 33;
    /// <summary>
    /// Runs a read under the lease. Unlike RunOperation it does not wait for a held lease: it fails
    /// at once with a refresh message. Inside an active operation it runs directly, without
    /// reloading.
    /// </summary>
    private T ReadLocked<T>(Func<T> read)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (currentScope.Value?.Active ?? false) return read();
        FileStream lease;
        try { lease = OpenLease(); }
        catch (IOException e) when (SharingViolation(e))
        {
            throw new IOException("Another Mirara client is updating this workspace. Refresh when it finishes.", e);
        }
        using (lease)
        {
            Reload();
            return read();
        }
    }
    /// <summary>
    /// Waits for the lease by retrying every 50 ms, gives up after 30 seconds and honors
    /// cancellation between tries. It then marks the async flow as inside the lease, reloads the
    /// manifest and runs the operation. Nested calls from inside skip all of this.
    /// </summary>
    public async Task<T> RunOperation<T>(Func<Task<T>> operation, CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (currentScope.Value?.Active ?? false) return await operation();
        var wait = Stopwatch.StartNew();
        FileStream lease;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            try { lease = OpenLease(); break; }
            catch (IOException e) when (SharingViolation(e))
            {
                if (wait.Elapsed > TimeSpan.FromSeconds(30))
                    throw new IOException("Another client is still updating this workspace. Retry after it finishes. Older clients must be updated to share a workspace.", e);
                await Task.Delay(50, cancellation);
            }
        }
        using (lease)
        {
            var scope = new Scope();
            currentScope.Value = scope;
            try
            {
                Reload();
                return await operation();
            }
            finally
            {
                // Deactivating the shared Scope object reaches child flows that still hold a copy
                // of the AsyncLocal value.
                scope.Active = false;
                currentScope.Value = null!;
            }
        }
    }
    /// <summary>
    /// Adapts a void operation to the generic form; the true result is discarded.
    /// </summary>
    public Task RunOperation(Func<Task> operation, CancellationToken cancellation = default) =>
        RunOperation(async () => { await operation(); return true; }, cancellation);
    /// <summary>
    /// Plain sync: revision 0 and no force, so local work blocks the sync.
    /// </summary>
    public Task Sync(Api api, IEnumerable<RemoteFile> selected, IProgress<string>? progress = null) =>
        RunOperation(() => SyncCore(api, selected, progress, 0, false), api.Cancellation);
    public Task GetRevision(Api api, IEnumerable<RemoteFile> selected, int revision, bool force, IProgress<string>? progress = null) =>
        RunOperation(() => SyncCore(api, selected, progress, revision, force), api.Cancellation);
    public Task Stage(Api api, Changelist change, LocalFile file, bool delete) =>
        RunOperation(() => StageCore(api, change, file, delete), api.Cancellation);
    public Task Submit(Api api, Changelist change) =>
        RunOperation(() => SubmitCore(api, change), api.Cancellation);
    public Task Checkout(Api api, IEnumerable<string> paths) =>
        RunOperation(() => CheckoutCore(api, paths), api.Cancellation);
    public Task<SubmitReview> ReviewSubmit(Api api, Changelist change) =>
        RunOperation(() => ReviewSubmitCore(api, change, false, null, false), api.Cancellation);
    /// <summary>
    /// Includes blocked and unchanged files, limited to the given paths when any are given.
    /// </summary>
    public Task<SubmitReview> ReviewShelfChoices(Api api, Changelist change, string[]? paths = null) =>
        RunOperation(() => ReviewSubmitCore(api, change, true, paths, true), api.Cancellation);
    /// <summary>
    /// Same as the shelf review, but always over the whole changelist.
    /// </summary>
    public Task<SubmitReview> ReviewSubmitChoices(Api api, Changelist change) =>
        RunOperation(() => ReviewSubmitCore(api, change, true, null, true), api.Cancellation);
    public Task SubmitWorking(Api api, SubmitReview review, string description) =>
        RunOperation(() => SubmitWorkingCore(api, review, description), api.Cancellation);
    public Task VerifyExisting(Api api, IEnumerable<string> selected) =>
        RunOperation(() => VerifyExistingCore(api, selected), api.Cancellation);

    /// <summary>
    /// Compares each local file with a server revision: the head when head is true, otherwise the
    /// revision this workspace has. It reports hashes, sizes and one of five states.
    /// </summary>
    public Task<WorkspaceComparison[]> CompareFiles(Api api, IEnumerable<string> paths, bool head, IProgress<string>? progress = null) => RunOperation(async () =>
    {
        var selected = paths.Distinct(StringComparer.Ordinal).ToArray();
        var remote = await api.Status(State.Workspace);
        var current = Scan(remote).ToDictionary(f => f.Path, StringComparer.Ordinal);
        var result = new List<WorkspaceComparison>();
        foreach (var path in selected)
        {
            api.Cancellation.ThrowIfCancellationRequested();
            // Progress counts from 1: the first of 3 paths reports "Comparing 1 of 3".
            progress?.Report($"Comparing {result.Count + 1} of {selected.Length}: {path}");
            if (!current.TryGetValue(path, out var file)) throw new IOException("File disappeared from this workspace: " + path);
            // Revision 0 means there is no server revision to fetch, so the server side is treated
            // as absent.
            var number = head ? file.Head : file.Have;
            Revision? revision = null;
            // Single throws if the history has no entry with that number.
            if (number > 0) revision = (await api.WorkspaceHistory(State.Workspace, path)).Single(r => r.Number == number);
            // A deleted revision has no server content, so its hash is null.
            var serverHash = revision is { Deleted: false } ? revision.BlobHash : null;
            // Content is Absent only if the selected side is absent here and on disk.
            // An empty byte stream still has an actual SHA-256 and is therefore Identical when both hashes match.
            var state = file.Hash is null && serverHash is null ? "Absent on both sides"
                : serverHash is null ? "Local only"
                : file.Hash is null ? "Missing locally"
                : file.Hash == serverHash ? "Identical" : "Different";
            // Sizes are 0 for an absent side.
            result.Add(new(path, number, state, file.Exists ? new FileInfo(Resolve(path)).Length : 0,
                revision is { Deleted: false } ? revision.Size : 0, file.Hash, serverHash));
        }
        return result.ToArray();
    }, api.Cancellation);
    /// <summary>
    /// Produces a text diff for one comparison row, with the server revision as the before side and
    /// the local file as the after side.
    /// </summary>
    public Task<TextComparison> CompareFileContents(Api api, WorkspaceComparison reviewed) => RunOperation(async () =>
    {
        var full = Resolve(reviewed.Path); var local = File.Exists(full) ? FileHash(full) : null;
        // Refuse a stale review row instead of silently comparing to changed local bytes.
        if (local != reviewed.LocalHash) throw new IOException("Local file changed since the comparison. Refresh the comparison first.");
        // Either side over 512 KiB returns only the message, without fetching bytes.
        if (reviewed.LocalSize > 512 * 1024 || reviewed.ServerSize > 512 * 1024)
            return new TextComparison(false, "Large file: content preview is limited to 512 KiB per side. The summary compares full SHA-256 hashes.", Array.Empty<DiffLine>());
        // An absent side is compared as empty bytes.
        var before = reviewed.ServerHash is null ? Array.Empty<byte>()
            : (await api.WorkspaceRevision(State.Workspace, reviewed.Path, reviewed.Revision)).Bytes;
        var after = local is null ? Array.Empty<byte>()
            : await File.ReadAllBytesAsync(full, api.Cancellation);
        // Both sides must hash to the values in the review row, so the diff matches the summary.
        if ((reviewed.ServerHash is not null && Hash(before) != reviewed.ServerHash) || (local is not null && Hash(after) != local))
            throw new IOException("File content changed during comparison. Review again.");
        return TextDiff.Compare(before, after);
    }, api.Cancellation);
    /// <summary>
    /// Moves, rather than deletes, the working file into a fresh recovery folder, so a deletion can
    /// be undone from there. A missing file is a no-op.
    /// </summary>
    private void RemoveWorkingFile(string path)
    {
        var full = Resolve(path); CheckAncestors(full); if (!File.Exists(full)) return;
        var backup = Path.Combine(Root, ".mirara", "recovery", Guid.NewGuid().ToString("N")); CheckAncestors(backup);
        Directory.CreateDirectory(backup); File.Move(full, Path.Combine(backup, Path.GetFileName(full)));
    }
    /// <summary>
    /// Applies a submitted changelist locally. Each path's baseline becomes base revision + 1 with
    /// the submitted hash; example: base 4 becomes revision 5. Deleted paths have their working
    /// files moved to recovery.
    /// </summary>
    private void RecordSubmittedChange(Changelist submitted)
    {
        var cleanupErrors = new List<string>();
        foreach (var path in submitted.Files.Values)
        {
            // A failed local removal is collected, so every baseline is still updated.
            if (path.Action == "delete")
            {
                try { RemoveWorkingFile(path.Path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { cleanupErrors.Add(path.Path + ": " + e.Message); }
            }
            // The server has already advanced every submitted path.
            State.Files[path.Path] = new(path.BaseRevision + 1, path.BlobHash ?? "", path.Action == "delete");
        }
        // The manifest is saved before reporting cleanup errors, so local baselines match the
        // server even when some files could not be removed.
        Save();
        if (cleanupErrors.Count > 0) throw new IOException("Submit succeeded on the server, but these local deletions need attention. Close programs holding the files and remove them locally; do not resubmit:\n" + string.Join("\n", cleanupErrors));
    }

    /// <summary>
    /// Returns the nearest existing folder for a selection. A file selection starts at its parent,
    /// and missing folders are walked up towards Root.
    /// </summary>
    public string ContainingFolder(string? selection, bool file)
    {
        // An empty selection starts at Root; trailing slashes of either kind are trimmed before
        // Resolve.
        var folder = string.IsNullOrWhiteSpace(selection) ? Root : Resolve(selection.TrimEnd('/', '\\'));
        CheckAncestors(folder); if (file) folder = Path.GetDirectoryName(folder)!;
        while (!Directory.Exists(folder) && !string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), Root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            folder = Path.GetDirectoryName(folder) ?? Root;
        // Reached only when even Root does not exist on disk.
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("The workspace folder is not available on this computer.");
        return folder;
    }

    /// <summary>
    /// Views are compared by their JSON form. Example: a stored null view accepts any view once,
    /// but a stored view refuses any different one, null included.
    /// </summary>
    public void ConfigureView(WorkspaceView? view)
    {
        ReadLocked(() =>
        {
            if (JsonSerializer.Serialize(State.View, Api.Json) == JsonSerializer.Serialize(view, Api.Json)) return true;
            // A changed view would change the apparent workspace contents. Refuse that
            // rather than deleting or silently reinterpreting existing local bindings;
            // users can create a new workspace/folder for an intentionally different view.
            if (State.View is not null && JsonSerializer.Serialize(State.View, Api.Json) != JsonSerializer.Serialize(view, Api.Json))
                throw new IOException("This workspace's depot mapping changed. Create a separate workspace to preserve the existing files.");
            State.View = view; Save(); return true;
        });
    }
    /// <summary>
    /// Adopts files already on disk as synced. Each selected path must equal the server head byte
    /// for byte, or be absent when the head is deleted. The baseline is then recorded and
    /// acknowledged, and nothing is overwritten.
    /// </summary>
    private async Task VerifyExistingCore(Api api, IEnumerable<string> selected)
    {
        var remote = await api.Status(State.Workspace);
        // The scan result is discarded; it runs only to reject layout conflicts.
        Scan(remote);
        foreach (var path in selected)
        {
            api.Cancellation.ThrowIfCancellationRequested();
            var server = remote.SingleOrDefault(f => f.Path == path) ?? throw new IOException("No server revision for " + path);
            if (!string.IsNullOrEmpty(server.PendingChange)) throw new IOException("Resolve the pending change before verifying: " + path);
            var download = await DownloadWorkspaceFile(api, path, server.Head);
            var full = Resolve(path);
            // A deleted head must be absent locally; a live head must exist and match its hash.
            if (download.Deleted ? File.Exists(full) : !File.Exists(full) || FileHash(full) != download.Hash)
                throw new IOException("Local file differs from server head: " + path + ". Nothing was overwritten.");
            // Saved before acknowledging, as in SyncCore.
            State.Files[path] = new(download.Revision, download.Hash, download.Deleted); Save();
            await api.Acknowledge(State.Workspace, path, new(download.Revision, download.Hash, download.Deleted, Array.Empty<byte>()));
        }
    }
    /// <summary>Classify every working-tree discrepancy without changing files.</summary>
    public List<ReconcileItem> Reconcile(RemoteFile[] remote) =>
        Scan(remote).Where(f => string.IsNullOrEmpty(f.Pending) && f.State is "New" or "Modified" or "Missing locally")
            .Select(f => new ReconcileItem(f.Path, f.State == "New" ? "add" : f.State == "Missing locally" ? "delete" : "edit", f.State, f)).ToList();

    /// <summary>
    /// Stages reviewed reconcile items: new files as adds, modified files as edits and missing
    /// files as deletes. The items must still match a fresh reconcile exactly. Non-add paths are
    /// locked before anything is staged.
    /// </summary>
    public Task ApplyReconcile(Api api, Changelist change, IEnumerable<ReconcileItem> reviewed) => RunOperation(async () =>
    {
        var selected = reviewed.ToArray();
        // An empty selection or duplicate paths are refused.
        if (selected.Length == 0 || selected.Select(f => f.Path).Distinct(StringComparer.Ordinal).Count() != selected.Length)
            throw new IOException("Select unique changes to reconcile.");
        // The dialog from the caller was shown before the network round trip. Authorize
        // the exact working tree change being recorded so a file edited in that window
        // is rejected instead of being recorded from a newer local hash than the review.
        var changelists = await api.Changes(State.Workspace);
        var pending = changelists.Single(c => c.Id == change.Id);
        if (pending.Status != "pending" || pending.Workspace != State.Workspace) throw new IOException("Select a pending changelist in this workspace.");
        var remote = await api.Status(State.Workspace);
        // A fresh reconcile under this lease, keyed by path, to compare with the reviewed items.
        var current = Reconcile(remote).ToDictionary(f => f.Path);
        foreach (var item in selected)
        {
            // Action, hash, head, Have and existence must all be unchanged since the review.
            if (!current.TryGetValue(item.Path, out var actual) || actual.Action != item.Action || actual.File.Hash != item.File.Hash ||
                actual.File.Head != item.File.Head || actual.File.Have != item.File.Have || actual.File.Exists != item.File.Exists)
                throw new IOException("Reconcile preview is out of date. Review again: " + item.Path);
            // Edits and deletes need a live baseline at the current head that the server also
            // records as Have.
            if (item.Action != "add" && (!State.Files.TryGetValue(item.Path, out var baseline) || baseline.Deleted ||
                baseline.Revision != actual.File.Head || actual.File.Remote?.Have != baseline.Revision))
                throw new IOException("Sync or resolve before reconciling: " + item.Path);
            // Size is checked for adds and edits only; a delete has no file to measure.
            if (item.Action != "delete" && new FileInfo(Resolve(item.Path)).Length > Api.MaximumFileSize)
                throw new IOException("File exceeds the 64 GiB limit: " + item.Path);
        }
        var locks = await api.WorkspaceLocks(State.Workspace);
        // Any selected path locked by another user, or by the caller in another recorded
        // workspace, aborts before any lock is taken.
        if (locks.FirstOrDefault(l => (l.User != api.Username || l.Workspace != "" && l.Workspace != State.Workspace) && selected.Any(f => f.Path == l.Path)) is { } held)
            throw new IOException("Checked out by " + held.User + ": " + held.Path);
        // Adds are not locked.
        foreach (var item in selected.Where(f => f.Action != "add")) await api.WorkspaceLock(State.Workspace, item.Path);
        foreach (var item in selected)
        {
            api.Cancellation.ThrowIfCancellationRequested();
            var full = Resolve(item.Path);
            // The whole-tree preview is optimistic. Recheck the exact local state
            // immediately before recording it, so a restored/deleted file cannot be
            // submitted as the previewed non-existent file.
            if (item.Action == "delete" && File.Exists(full)) throw new IOException("File was restored after review: " + item.Path);
            // Each item is staged with its reviewed hash and head.
            await api.StageFile(change.Id, item.Path, item.Action, item.File.Head, full, item.File.Hash);
        }
    }, api.Cancellation);
    /// <summary>
    /// Breadth-first walk from (repo, file, revision) over each node's Sources. Each reachable node
    /// is yielded once, starting with the start node itself. Keys missing from the graph are
    /// skipped, and their sources are not followed.
    /// </summary>
    internal static IEnumerable<GraphNode> AncestorNodes(
        GraphNode[] graph, string repo, string file, int revision)
    {
        var nodes = graph.ToDictionary(n => (n.Repo, n.Path, n.Number));
        var seen = new HashSet<(string Repo, string Path, int Number)>();
        var queue = new Queue<(string Repo, string Path, int Number)>();
        queue.Enqueue((repo, file, revision));
        while (queue.TryDequeue(out var key))
            if (seen.Add(key) && nodes.TryGetValue(key, out var node))
            {
                yield return node;
                foreach (var source in node.Sources) queue.Enqueue((source.Repo, source.Path, source.Revision));
            }
    }
    /// <summary>
    /// Reverts one file to its verified baseline, keeping a recovery copy of the local bytes.
    /// </summary>
    public Task<RevertResult> RevertLocal(Api api, string path, RevertMode mode = RevertMode.Restore) =>
        RunOperation(() => RevertLocalCore(api, path, mode), api.Cancellation);

    /// <summary>
    /// Reverts one path. It checks locks and the baseline, downloads and verifies the baseline
    /// revision, backs up the local file and removes the path from any pending changelist. It then
    /// restores or deletes the working file per mode and releases the caller's lock.
    /// </summary>
    private async Task<RevertResult> RevertLocalCore(Api api, string path, RevertMode mode)
    {
        var full = Resolve(path); State.Files.TryGetValue(path, out var baseline);
        var foreignLocks = await api.WorkspaceLocks(State.Workspace);
        // Only the caller's own lock recorded in another workspace blocks the revert here.
        if (foreignLocks.Any(l => l.Path == path && l.User == api.Username && l.Workspace != "" && l.Workspace != State.Workspace))
            throw new IOException("This checkout belongs to another workspace; no file was changed: " + path);
        var remote = await api.Status(State.Workspace);
        var remoteRow = remote.SingleOrDefault(f => f.Path == path);
        // A live server file without a local baseline has no verified content to restore.
        if (baseline is null && remoteRow is { Head: > 0, Deleted: false }) throw new IOException("No verified local baseline. Move this file aside and sync instead.");
        DiskDownload? original = null;
        // The baseline bytes are downloaded and verified before anything changes, so a bad
        // baseline leaves the file and the server untouched.
        if (baseline is not null && !baseline.Deleted)
        {
            original = await DownloadWorkspaceFile(api, path, baseline.Revision);
            if (original.Hash != baseline.Hash || original.Deleted) throw new IOException("The baseline does not match the stored revision. No file was changed.");
        }
        string? backup = null;
        // The current local bytes are copied to a fresh recovery folder before any change.
        if (File.Exists(full))
        { var backupDirectory = Path.Combine(Root, ".mirara", "recovery", Guid.NewGuid().ToString("N")); CheckAncestors(backupDirectory);
          Directory.CreateDirectory(backupDirectory);
            backup = Path.Combine(backupDirectory, Path.GetFileName(full)); File.Copy(full, backup, false); }
        // The server removes the path from its pending changelist before the local file changes.
        if (!string.IsNullOrEmpty(remoteRow?.PendingChange))
            await api.Command(HttpMethod.Delete, "v1/changelists/" + Uri.EscapeDataString(remoteRow.PendingChange) + "/files" + Api.Query(("path", path)));
        CheckAncestors(full);
        // Example: DeleteLocalFiles always deletes an existing file. With no live baseline,
        // KeepAddedFiles keeps the file and Restore deletes it. Otherwise the baseline is written
        // back through a temp file.
        if (mode == RevertMode.DeleteLocalFiles || original is null)
        { if (File.Exists(full) && (mode != RevertMode.KeepAddedFiles || original != null)) File.Delete(full); }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            var temp = full + ".mirara-revert-" + Guid.NewGuid().ToString("N");
            try { File.Copy(original.File, temp, false); File.Move(temp, full, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // The lock list is reread, and only the caller's lock here or with an unrecorded workspace
        // is released.
        if ((await api.WorkspaceLocks(State.Workspace)).Any(l => l.Path == path && l.User == api.Username && (l.Workspace == "" || l.Workspace == State.Workspace)))
            await api.WorkspaceUnlock(State.Workspace, path);
        return new(path, backup);
    }
}
