// Stand-in for the Mirara server: its whole state, in memory, and the rules it enforces.
// Revision numbers are per file, from 1, +1 per submit; blobs are kept by lowercase SHA-256; a
// workspace has a have revision per path; one lock per repository path. Workspace views are
// honoured where they map a client path onto the same path in the workspace's repository. A
// stream is a repository of the same name; a repository's typemap and a file's own rule give its
// type and whether edits need the caller's checkout.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Mirara.Core;

namespace MiraraServer;

public sealed partial class State
{
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly Dictionary<string, User> users = [];
    readonly Dictionary<string, Dictionary<string, string>> roles = [];
    readonly Dictionary<string, WorkspaceSettings> workspaces = [];
    readonly Dictionary<(string Repo, string Path), List<Rev>> depot = [];
    readonly Dictionary<string, byte[]> blobs = [];
    readonly Dictionary<(string Workspace, string Path), int> have = [];
    readonly Dictionary<string, Changelist> changes = [];
    readonly Dictionary<(string Repo, string Path), FileLock> locks = [];
    readonly Dictionary<string, Shelf> shelves = [];
    readonly Dictionary<string, Upload> uploads = [];
    readonly Dictionary<string, (User User, DateTimeOffset Issued)> tokens = [];
    readonly Dictionary<string, (string Hash, DateTimeOffset Expires)> recoveryKeys = [];
    readonly HashSet<string> workspaceNames = [];
    readonly Dictionary<string, RepositoryPolicy> policies = [];
    readonly Dictionary<(string Repo, string Path), (string Type, bool Exclusive)> fileRules = [];
    readonly Dictionary<string, StreamInfo> streams = [];
    long number;
    public SessionPolicy Policy { get; private set; }

    public State(JsonObject seed)
    {
        Policy = seed["session_policy"]?.Deserialize<SessionPolicy>(Api.Json) ?? new(1, 24, true);
        foreach (var u in seed["users"]!.AsArray()) users[Text(u!.AsObject(), "name")] = new(Text(u.AsObject(), "name"), Text(u.AsObject(), "password"), u["admin"]?.GetValue<bool>() == true, Licensed: u["licensed"]?.GetValue<bool>() == true);
        protections = [new(1, DateTimeOffset.UtcNow, "", "Super rows of the seed's administrators", users.Values.Where(u => u.Admin).Select(Super).ToArray())];
        foreach (var r in seed["repositories"]!.AsArray()) roles[Text(r!.AsObject(), "name")] = r["roles"]?.Deserialize<Dictionary<string, string>>() ?? [];
        foreach (var w in seed["workspaces"]!.Deserialize<WorkspaceSettings[]>(Api.Json)!) Add(w);
        foreach (var s in seed["streams"]?.Deserialize<StreamInfo[]>(Api.Json) ?? []) streams[s.Name] = s;
    }
    void Add(WorkspaceSettings w) { workspaces[w.Name] = w; workspaceNames.Add(w.Name); DefaultChange(w); }
    // Every workspace has a default changelist that can't be deleted.
    public Changelist DefaultChange(WorkspaceSettings w) => changes.TryGetValue("default-" + w.Name, out var c) ? c
        : changes["default-" + w.Name] = new("default-" + w.Name, w.Name, w.Repo, w.Owner, "Default", "pending", [], DateTimeOffset.UtcNow, true, 0, ++number);

    // Request bodies come camelCase or snake_case; names match with underscores and case ignored.
    public static JsonNode? Field(JsonObject o, string name) => o.FirstOrDefault(p => p.Key.Replace("_", "").Equals(name.Replace("_", ""), StringComparison.OrdinalIgnoreCase)).Value;
    public static string Text(JsonObject o, string name) => Field(o, name)?.GetValue<string>() ?? "";
    public static int Number(JsonObject o, string name) => Field(o, name)?.GetValue<int>() ?? 0;
    public static bool Flag(JsonObject o, string name) => Field(o, name)?.GetValue<bool>() == true;
    static string NewId(string kind) => kind + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    public string Login(string name, string password)
    {
        if (!users.TryGetValue(name, out var user) || user.Password != password) throw new Fail(401, "");
        if (user.Disabled) throw new Fail(403, "This account is disabled.");
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        tokens[token] = (user, DateTimeOffset.UtcNow);
        return token;
    }
    static string Bearer(string header) => header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
    public void Logout(string header) => tokens.Remove(Bearer(header));
    static void CheckPassword(string password)
    {
        if (Encoding.UTF8.GetByteCount(password) is < 12 or > 72) throw new Fail(400, "Use a password of 12 to 72 UTF-8 bytes.");
    }
    void Revoke(string name) { foreach (var t in tokens.Where(t => t.Value.User.Name == name).Select(t => t.Key).ToArray()) tokens.Remove(t); }
    /// <summary>Sets a password; the account's sessions and recovery key end with the old one.</summary>
    void SetPassword(string name, string password)
    {
        CheckPassword(password);
        users[name] = users[name] with { Password = password };
        Revoke(name); recoveryKeys.Remove(name);
    }
    void CheckCurrent(User user, string password)
    {
        if (users[user.Name].Password != password) throw new Fail(403, "The current password is incorrect.");
    }
    public void ChangePassword(User user, string current, string next) { CheckCurrent(user, current); SetPassword(user.Name, next); }
    public CreatedRecoveryKey CreateRecoveryKey(User user, string current)
    {
        CheckCurrent(user, current);
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
        recoveryKeys[user.Name] = (LocalWorkspace.Hash(Encoding.UTF8.GetBytes(key)), DateTimeOffset.UtcNow.AddYears(1));
        return new(key, recoveryKeys[user.Name].Expires);
    }
    public void DeleteRecoveryKey(User user) => recoveryKeys.Remove(user.Name);
    /// <summary>A valid key sets the new password once; using it consumes it.</summary>
    public void Recover(string name, string key, string password)
    {
        if (!recoveryKeys.TryGetValue(name, out var k) || k.Expires < DateTimeOffset.UtcNow || k.Hash != LocalWorkspace.Hash(Encoding.UTF8.GetBytes(key)))
            throw new Fail(403, "The user name or recovery key is not valid.");
        SetPassword(name, password);
    }
    public User Authenticate(string header)
    {
        if (!tokens.TryGetValue(Bearer(header), out var session)) throw new Fail(401, "");
        if (Policy.LifetimeHours > 0 && session.Issued.AddHours(Policy.LifetimeHours) < DateTimeOffset.UtcNow) { tokens.Remove(Bearer(header)); throw new Fail(401, ""); }
        return users[session.User.Name];
    }

    /// <summary>Direct and group grants, the strongest winning, narrowed by the protection table,
    /// as the desktop's effective-access view computes them; null for no access.</summary>
    string? Role(User user, string repo, string path = "") =>
        ProtectionAccess.ForPath(Snapshot(), protections[^1].Rules, "user", user.Name, repo, path).Role is ("reader" or "writer" or "maintainer" or "admin") and var role ? role : null;
    void Writer(User user, string repo, string path = "")
    {
        if (!user.Admin && Role(user, repo, path) is not ("writer" or "maintainer" or "admin")) throw new Fail(403, "Writer access is required.");
        if (streams.GetValueOrDefault(repo)?.Locked == true) throw new Fail(409, "The stream " + repo + " is locked against file changes.");
    }
    bool Maintainer(User user, string repo) => user.Admin || Role(user, repo) == "maintainer";
    public (string Repo, string Path) Readable(User user, string repo, string path) =>
        roles.ContainsKey(repo) && (user.Admin || Role(user, repo, path) != null) ? (repo, path) : throw new Fail(404, "Repository not found.");
    public WorkspaceSettings Workspace(User user, string name) =>
        workspaces.TryGetValue(name, out var w) && (w.Owner == user.Name || user.Admin) ? w : throw new Fail(404, "Workspace not found.");

    public Catalog Catalog(User user) => new(Account(user),
        roles.Where(r => user.Admin || Role(user, r.Key) != null).Select(r => new Repository(r.Key, Role(user, r.Key) ?? "admin",
            streams.ContainsKey(r.Key) ? RepositoryMode.Stream : RepositoryMode.Classic)).ToArray(),
        workspaces.Values.Where(w => w.Owner == user.Name).Select(w => Listed(user, w)).ToArray());
    Workspace Listed(User user, WorkspaceSettings w)
    {
        var archive = archives.FirstOrDefault(a => a.Value.Workspace == w.Name).Key;
        return new(w.Name, w.Repo, w.Root, w.Host, w.Owner, w.Owner == user.Name || user.Admin, Pending(w).Count(), shelves.Values.Count(s => s.Workspace == w.Name), archive != null, archive ?? "");
    }
    /// <summary>The workspaces the caller may see: an administrator sees all.</summary>
    public Workspace[] WorkspaceDirectory(User user) => workspaces.Values.Where(w => user.Admin || w.Owner == user.Name).Select(w => Listed(user, w)).ToArray();

    public void CreateRepository(User user, string name)
    {
        if (!user.Admin) throw new Fail(403, "Only administrators can create repositories.");
        if (string.IsNullOrWhiteSpace(name)) throw new Fail(400, "Enter a repository name.");
        if (!roles.TryAdd(name, [])) throw new Fail(409, "The repository " + name + " already exists.");
    }

    /// <summary>Creates a workspace owned by the caller; a name once used stays taken.</summary>
    public void CreateWorkspace(User user, JsonObject body)
    {
        var name = Text(body, "name"); var repo = Text(body, "repo");
        if (string.IsNullOrWhiteSpace(name)) throw new Fail(400, "Enter a workspace name.");
        Readable(user, repo, "");
        var view = Field(body, "view")?.Deserialize<WorkspaceView>(Web);
        if (view?.ValidationError is { } error) throw new Fail(400, error);
        // Every repository the view reaches needs the same read access as repo.
        IEnumerable<string> reached = view is null ? [] : view.Mode == "stream" ? [view.Stream] : view.Rules.Where(r => !r.Exclude).Select(r => r.Depot[2..r.Depot.IndexOf('/', 2)]);
        foreach (var other in reached) Readable(user, other, "");
        if (workspaceNames.Contains(name)) throw new Fail(409, "The workspace name " + name + " is taken.");
        Add(new(name, repo, user.Name, Text(body, "root"), Text(body, "computer"), false, View: view));
    }
    public void LocateWorkspace(User user, string name, JsonObject body) =>
        workspaces[name] = Workspace(user, name) with { Root = Text(body, "root"), Host = Text(body, "computer") };
    public void SaveWorkspaceSettings(User user, string name, JsonObject body) => workspaces[name] = Workspace(user, name) with
    {
        Description = Text(body, "description"), SubmitUnchanged = Flag(body, "submit_unchanged"), KeepCheckedOut = Flag(body, "keep_checked_out"),
        RemoveEmptyDirectories = Flag(body, "remove_empty_directories"), ManualSyncBeforeCheckout = Flag(body, "manual_sync_before_checkout"), DisableAutoRefresh = Flag(body, "disable_auto_refresh"),
    };
    public void DeleteWorkspace(User user, string name)
    {
        var ws = Workspace(user, name);
        if (Pending(ws).Any() || shelves.Values.Any(s => s.Workspace == name) || locks.Values.Any(l => l.Workspace == name))
            throw new Fail(409, "Submit or revert pending files, delete shelves and release checkouts of " + name + " first.");
        Drop(name);
    }
    /// <summary>Removes a workspace with its pending changelists, shelves, checkouts and have
    /// revisions; its name stays taken.</summary>
    void Drop(string name)
    {
        workspaces.Remove(name);
        foreach (var c in changes.Values.Where(c => c.Workspace == name && c.Status == "pending").ToArray()) changes.Remove(c.Id);
        foreach (var k in shelves.Values.Where(s => s.Workspace == name).Select(s => s.Id).ToArray()) shelves.Remove(k);
        foreach (var k in locks.Values.Where(l => l.Workspace == name).Select(l => (l.Repo, l.Path)).ToArray()) locks.Remove(k);
        foreach (var k in have.Keys.Where(k => k.Workspace == name).ToArray()) have.Remove(k);
    }

    /// <summary>Client path to repository path through the workspace's view.</summary>
    public static (string Repo, string Path) Target(WorkspaceSettings ws, string client)
    {
        if (ws.View is null) return (ws.Repo, client);
        // A stream view maps the whole stream, whose name may hold '/'.
        if (ws.View.Mode == "stream") return (ws.View.Stream, client);
        var depot = ws.View.DepotPath(client) ?? throw new Fail(404, "Outside the workspace mappings: " + client);
        var slash = depot.IndexOf('/', 2);
        return (depot[2..slash], depot[(slash + 1)..]);
    }
    static bool Mapped(WorkspaceSettings ws, string path) => ws.View is null || ws.View.DepotPath(path) == "//" + ws.Repo + "/" + path;
    Rev? Head((string Repo, string Path) target) => depot.GetValueOrDefault(target)?[^1];
    IEnumerable<(Changelist Change, ChangeFile File)> Pending(WorkspaceSettings ws) =>
        changes.Values.Where(c => c.Workspace == ws.Name && c.Status == "pending").SelectMany(c => c.Files.Values.Select(f => (c, f)));

    public RemoteFile[] Status(WorkspaceSettings ws)
    {
        var pending = Pending(ws).ToDictionary(p => p.File.Path);
        return depot.Keys.Where(k => k.Repo == ws.Repo && Mapped(ws, k.Path)).Select(k => k.Path).Concat(pending.Keys).Distinct().Order(StringComparer.Ordinal).Select(path =>
        {
            var head = Head(Target(ws, path)); var at = have.GetValueOrDefault((ws.Name, path));
            var p = pending.GetValueOrDefault(path);
            return new RemoteFile(path, at, head?.Number ?? 0, head?.Deleted ?? false, at != (head?.Number ?? 0), p.Change?.Id ?? "", p.File?.Action ?? "", head?.Size ?? 0, head?.CreatedAt ?? default);
        }).ToArray();
    }
    public FileLock[] WorkspaceLocks(WorkspaceSettings ws) => locks.Values.Where(l => l.Repo == ws.Repo && Mapped(ws, l.Path)).ToArray();
    public FileLock FileLock(User user, string repo, string path) => locks.GetValueOrDefault(Readable(user, repo, path)) ?? throw new Fail(404, "Not locked.");
    public FileLock[] Locks(User user, string repo) => locks.Values.Where(l => l.Repo == Readable(user, repo, "").Repo).ToArray();
    public void Acknowledge(WorkspaceSettings ws, string path, int revision, string hash)
    {
        var rev = depot.GetValueOrDefault(Target(ws, path))?.FirstOrDefault(r => r.Number == revision);
        if (rev is null || rev.Hash != hash) throw new Fail(409, "No such revision: " + path);
        have[(ws.Name, path)] = revision;
    }

    public (int Revision, string Hash, bool Deleted, byte[] Bytes) Revision((string Repo, string Path) target, int revision)
    {
        var list = depot.GetValueOrDefault(target) ?? throw new Fail(404, "No such file: " + target.Path);
        var rev = revision == 0 ? list[^1] : list.FirstOrDefault(r => r.Number == revision) ?? throw new Fail(404, "No such revision: " + target.Path);
        return (rev.Number, rev.Hash, rev.Deleted, rev.Deleted ? [] : blobs[rev.Hash]);
    }
    public RemoteFile[] Files(string repo) => depot.Where(d => d.Key.Repo == repo).OrderBy(d => d.Key.Path, StringComparer.Ordinal)
        .Select(d => new RemoteFile(d.Key.Path, 0, d.Value[^1].Number, d.Value[^1].Deleted, true, "", "", d.Value[^1].Size, d.Value[^1].CreatedAt)).ToArray();
    public Revision[] History((string Repo, string Path) target) =>
        (depot.GetValueOrDefault(target) ?? []).Select(r => new Revision(r.Number, r.Hash, r.Size, r.User, r.Message, r.CreatedAt, r.Deleted)).ToArray();
    /// <summary>Every revision of the file and of each file it was copied, moved or merged from.</summary>
    public GraphNode[] Graph((string Repo, string Path) target)
    {
        var nodes = new List<GraphNode>();
        var seen = new HashSet<(string, string)>();
        var queue = new Queue<(string Repo, string Path)>([target]);
        while (queue.TryDequeue(out var file))
            if (seen.Add(file))
                foreach (var r in depot.GetValueOrDefault(file) ?? [])
                {
                    RevisionSource[] sources = [.. r.Number > 1 ? [new RevisionSource(file.Repo, file.Path, r.Number - 1, "previous")] : Array.Empty<RevisionSource>(), .. r.Source is { } s ? [s] : Array.Empty<RevisionSource>()];
                    if (r.Source is { } from) queue.Enqueue((from.Repo, from.Path));
                    nodes.Add(new(file.Repo, file.Path, r.Number, r.User, r.Message, r.CreatedAt, r.Deleted, sources));
                }
        return nodes.ToArray();
    }
    /// <summary>The newest entries of a file, of every file under a folder ("" is the whole
    /// repository), or of one submitted changelist.</summary>
    public SelectionHistory Selection(User user, (string Repo, string Path) target, bool folder, string change)
    {
        Readable(user, target.Repo, target.Path);
        var entries = depot.Where(d => d.Key.Repo == target.Repo && (change != "" || (folder ? target.Path == "" || d.Key.Path.StartsWith(target.Path.TrimEnd('/') + "/", StringComparison.Ordinal) : d.Key.Path == target.Path)))
            .SelectMany(d => d.Value.Where(r => change == "" || r.Change == change).Select(r => new HistoryEntry(d.Key.Path, r.Number, r.User, r.Message, r.CreatedAt, r.Deleted, r.Workspace, r.Action, r.Change, r.Size, r.Hash, r.ChangeNumber)))
            .OrderByDescending(e => e.CreatedAt).ToArray();
        return new(entries.Take(500).ToArray(), entries.Length > 500);
    }

    public RepositoryPolicy Rules(string repo) => policies.GetValueOrDefault(repo) ?? new([], false);
    public void SavePolicy(User user, string repo, RepositoryPolicy policy)
    {
        if (!user.Admin) throw new Fail(403, "Only administrators can change repository rules.");
        policies[Readable(user, repo, "").Repo] = policy;
        Audit(user, "typemap save", repo);
    }
    /// <summary>The file's own rule, else the last typemap row that matches its path or its
    /// //repo/path (* within a folder, ... across folders), else text.</summary>
    public FileRule Rule((string Repo, string Path) t)
    {
        var head = Head(t)?.Number ?? 0;
        if (fileRules.TryGetValue(t, out var own)) return new(t.Path, head, own.Type, own.Exclusive, true);
        bool Matches(string pattern) => new[] { t.Path, "//" + t.Repo + "/" + t.Path }.Any(p =>
            Regex.IsMatch(p, "^" + Regex.Escape(pattern).Replace(@"\.\.\.", ".*").Replace(@"\*", "[^/]*") + "$"));
        var typed = Rules(t.Repo).Typemap.LastOrDefault(r => Matches(r.Pattern));
        return new(t.Path, head, typed?.Type ?? "text", typed?.Exclusive ?? false, false);
    }
    public void SaveRule(User user, (string Repo, string Path) t, JsonObject body)
    {
        if (!user.Admin) throw new Fail(403, "Super access is required to change server file policy.");
        if (Flag(body, "reset")) fileRules.Remove(t); else fileRules[t] = (Text(body, "type"), Flag(body, "exclusive"));
    }

    public StreamInfo[] Streams(User user) => streams.Values.Where(s => user.Admin || Role(user, s.Name) != null).ToArray();
    /// <summary>Creates a stream as a repository holding its parent's live heads, with the
    /// parent's grants, or edits one at the version the client saw.</summary>
    public void SaveStream(User user, string name, JsonObject body, bool create)
    {
        if (!create)
        {
            var stream = streams.GetValueOrDefault(name) ?? throw new Fail(404, "Stream not found.");
            if (!Maintainer(user, name)) throw new Fail(403, "Maintainer access is required.");
            if (Number(body, "version") != stream.Version) throw new Fail(409, "Another administrator changed this stream. Reload it.");
            streams[name] = stream with { Type = Text(body, "type"), Description = Text(body, "description"), Locked = Flag(body, "locked"), Version = stream.Version + 1 };
            return;
        }
        var parent = Text(body, "parent");
        if (!roles.ContainsKey(parent)) throw new Fail(404, "Parent stream not found.");
        if (!Maintainer(user, parent)) throw new Fail(403, "Maintainer access to " + parent + " is required.");
        if (string.IsNullOrWhiteSpace(name) || roles.ContainsKey(name)) throw new Fail(409, "The repository " + name + " already exists.");
        roles[name] = new(roles[parent]);
        foreach (var (key, list) in depot.Where(d => d.Key.Repo == parent && !d.Value[^1].Deleted).ToArray())
            depot[(name, key.Path)] = [list[^1] with { Number = 1, User = user.Name, Message = "Snapshot of " + parent, CreatedAt = DateTimeOffset.UtcNow, Source = new(parent, key.Path, list[^1].Number, "copy"), Workspace = "", Action = "", Change = "", ChangeNumber = 0 }];
        streams[name] = new(name, parent, Text(body, "type"), Text(body, "description"), Flag(body, "locked"), 1);
    }

    void NoForeignLock(User user, string workspace, (string Repo, string Path) target)
    {
        if (locks.TryGetValue(target, out var l) && (l.User != user.Name || l.Workspace != "" && l.Workspace != workspace))
            throw new Fail(409, "Checked out by " + l.User + ": " + target.Path);
    }
    public void Lock(User user, string repo, string path, string workspace)
    {
        Writer(user, repo, path);
        if (workspace != "") Workspace(user, workspace);
        NoForeignLock(user, workspace, (repo, path));
        locks.TryAdd((repo, path), new(repo, path, user.Name, DateTimeOffset.UtcNow, workspace));
    }
    public void Unlock(User user, string repo, string path)
    {
        if (locks.TryGetValue((repo, path), out var l) && l.User != user.Name && !user.Admin) throw new Fail(409, "Checked out by " + l.User + ": " + path);
        locks.Remove((repo, path));
    }

    Changelist Change(User user, string id)
    {
        if (!changes.TryGetValue(id, out var change) || change.Status != "pending") throw new Fail(409, "Select a pending changelist.");
        Workspace(user, change.Workspace);
        return change;
    }
    public Changelist[] Changes(WorkspaceSettings ws) => changes.Values.Where(c => c.Workspace == ws.Name)
        .Select(c => c with { ShelfCount = shelves.Values.Count(s => s.ChangeId == c.Id) }).ToArray();
    public Changelist CreateChange(User user, string workspace, string description)
    {
        var ws = Workspace(user, workspace); Writer(user, ws.Repo);
        var change = new Changelist(NewId("c"), ws.Name, ws.Repo, user.Name, description, "pending", [], DateTimeOffset.UtcNow, false, 0, ++number);
        return changes[change.Id] = change;
    }
    public void Describe(User user, string id, string description) => changes[id] = Change(user, id) with { Description = description };
    /// <summary>Corrects a submitted changelist's description, and its revisions' messages, if it
    /// is still the one the client showed.</summary>
    public void Redescribe(User user, string id, string from, string to)
    {
        if (!changes.TryGetValue(id, out var change) || change.Status != "submitted") throw new Fail(404, "Submitted changelist not found.");
        if (!user.Admin && change.User != user.Name) throw new Fail(403, "Only the submitter or an administrator can edit this description.");
        if (change.Description != from) throw new Fail(409, "The description changed since it was shown. Reload it.");
        changes[id] = change with { Description = to };
        foreach (var list in depot.Values) for (var i = 0; i < list.Count; i++) if (list[i].Change == id) list[i] = list[i] with { Message = to };
    }
    /// <summary>Pending changelists in repositories the caller can read, of one user or workspace when named.</summary>
    public Changelist[] ChangelistDirectory(User user, string owner, string workspace) => changes.Values
        .Where(c => c.Status == "pending" && (user.Admin || Role(user, c.Repo) != null) && (owner == "" || c.User == owner) && (workspace == "" || c.Workspace == workspace))
        .Select(c => c with { ShelfCount = shelves.Values.Count(s => s.ChangeId == c.Id) }).ToArray();
    public void DeleteChange(User user, string id)
    {
        var change = Change(user, id);
        if (change.Default || change.Files.Count > 0 || shelves.Values.Any(s => s.ChangeId == id)) throw new Fail(409, "Only an empty changelist without shelves can be deleted.");
        changes.Remove(id);
    }

    string Store(byte[] bytes) { var hash = LocalWorkspace.Hash(bytes); blobs[hash] = bytes; return hash; }

    /// <summary>Stages one file: the base must be the head, adds need no live head, edits and
    /// deletes need one, and the path may be pending nowhere else in the workspace.</summary>
    void Put(User user, Changelist change, string path, string action, int @base, byte[] bytes, RevisionSource? source)
    {
        var ws = workspaces[change.Workspace]; var target = Target(ws, path); Writer(user, target.Repo, target.Path);
        var head = Head(target);
        if (@base != (head?.Number ?? 0)) throw new Fail(409, "The server revision changed: " + path);
        if (action == "add" ? head is { Deleted: false } : action is not ("edit" or "delete") || head is null or { Deleted: true })
            throw new Fail(409, (action == "add" ? "Already on the server: " : "Not live on the server: ") + path);
        if (Pending(ws).Any(p => p.File.Path == path && p.Change.Id != change.Id)) throw new Fail(409, "Pending in another changelist: " + path);
        NoForeignLock(user, ws.Name, target);
        if (action != "add" && Rule(target).Exclusive && locks.GetValueOrDefault(target)?.User != user.Name) throw new Fail(409, "Check out " + path + " first: its type needs an exclusive checkout.");
        change.Files[path] = new(path, action, @base, action == "delete" ? "" : Store(bytes), action == "delete" ? 0 : bytes.Length, source);
    }
    public void Stage(User user, string id, string path, string action, int @base, byte[] bytes) => Put(user, Change(user, id), path, action, @base, bytes, null);
    public void Unstage(User user, string id, string path) => Change(user, id).Files.Remove(path);

    /// <summary>Publishes the staged files, or the listed ones, as new revisions.</summary>
    public Changelist Submit(User user, string id, string? description, ChangeFile[]? selected)
    {
        var change = Change(user, id); var ws = workspaces[change.Workspace];
        var files = selected ?? change.Files.Values.ToArray();
        if (files.Length == 0) throw new Fail(409, "Nothing to submit.");
        foreach (var f in files)
        {
            if (change.Files.GetValueOrDefault(f.Path) != f) throw new Fail(409, "The changelist changed: " + f.Path);
            var target = Target(ws, f.Path); var head = Head(target);
            if (f.BaseRevision != (head?.Number ?? 0)) throw new Fail(409, "Resolve the newer server revision of " + f.Path);
            NoForeignLock(user, ws.Name, target); Writer(user, target.Repo, target.Path);
        }
        description ??= change.Description;
        if (string.IsNullOrWhiteSpace(description) && Rules(ws.Repo).RequireDescription) throw new Fail(409, "Describe this changelist: " + ws.Repo + " requires a description.");
        // A whole ordinary changelist is submitted as itself; the default one and a partial
        // submit hand the files to a new submitted changelist.
        var done = files.Length == change.Files.Count && !change.Default ? change : change with { Id = NewId("c"), Default = false, Number = ++number };
        foreach (var f in files)
        {
            var target = Target(ws, f.Path);
            if (!depot.TryGetValue(target, out var list)) depot[target] = list = [];
            list.Add(new(f.BaseRevision + 1, f.BlobHash, f.Size, user.Name, description, DateTimeOffset.UtcNow, f.Action == "delete", f.Source, ws.Name, f.Action, done.Id, done.Number));
            have[(ws.Name, f.Path)] = f.BaseRevision + 1;
            if (!ws.KeepCheckedOut && locks.GetValueOrDefault(target)?.User == user.Name) locks.Remove(target);
            change.Files.Remove(f.Path);
        }
        return changes[done.Id] = done with { Status = "submitted", Description = description, Files = files.ToDictionary(f => f.Path) };
    }

    /// <summary>Stages a resolved result on the head; the base and staged hash must be what the
    /// client reviewed. The workspace then has the head.</summary>
    public void Resolve(User user, string id, string path, int head, int expectedBase, string pendingHash, RevisionSource? source, byte[] bytes)
    {
        var change = Change(user, id); var ws = workspaces[change.Workspace]; var target = Target(ws, path); Writer(user, target.Repo, target.Path);
        if (Head(target) is not { Deleted: false } current || current.Number != head) throw new Fail(409, "The server revision changed again: " + path);
        var entry = change.Files.GetValueOrDefault(path);
        if ((entry?.BlobHash ?? "") != pendingHash || (entry?.BaseRevision ?? have.GetValueOrDefault((ws.Name, path))) != expectedBase) throw new Fail(409, "The pending file changed since review: " + path);
        if (Pending(ws).Any(p => p.File.Path == path && p.Change.Id != change.Id)) throw new Fail(409, "Pending in another changelist: " + path);
        NoForeignLock(user, ws.Name, target);
        change.Files[path] = new(path, "edit", head, Store(bytes), bytes.Length, source);
        have[(ws.Name, path)] = head;
    }

    public void Copy(User user, string id, string sourceRepo, bool move, (string Source, string Destination, int Base)[] paths)
    {
        var change = Change(user, id); var ws = workspaces[change.Workspace];
        foreach (var (source, destination, @base) in paths)
        {
            var from = sourceRepo == "" ? Target(ws, source) : Readable(user, sourceRepo, source);
            if (Head(from) is not { Deleted: false } rev || rev.Number != @base) throw new Fail(409, "The source changed: " + source);
            Put(user, change, destination, "add", Head(Target(ws, destination))?.Number ?? 0, blobs[rev.Hash], new(from.Repo, from.Path, @base, move ? "move" : "copy"));
            if (move) Put(user, change, source, "delete", @base, [], null);
        }
    }
    public void Move(User user, string id, string targetId, ChangeFile[] files)
    {
        var source = Change(user, id); var target = Change(user, targetId);
        if (source.Workspace != target.Workspace) throw new Fail(409, "Move files within one workspace.");
        foreach (var f in files) if (source.Files.GetValueOrDefault(f.Path) != f) throw new Fail(409, "The changelist changed: " + f.Path);
        foreach (var f in files) { target.Files[f.Path] = f; source.Files.Remove(f.Path); }
    }

    public Shelf Shelve(User user, string id, string description, ChangeFile[] files)
    {
        var change = Change(user, id);
        foreach (var f in files) if (change.Files.GetValueOrDefault(f.Path) != f) throw new Fail(409, "The changelist changed: " + f.Path);
        var shelf = new Shelf(NewId("s"), change.Workspace, change.Repo, user.Name, description, files.ToDictionary(f => f.Path), DateTimeOffset.UtcNow, change.Id);
        return shelves[shelf.Id] = shelf;
    }
    Shelf OwnShelf(User user, string id)
    {
        if (!shelves.TryGetValue(id, out var shelf)) throw new Fail(404, "Shelf not found.");
        Workspace(user, shelf.Workspace);
        return shelf;
    }
    public Shelf[] Shelves(WorkspaceSettings ws) => shelves.Values.Where(s => s.Workspace == ws.Name).ToArray();
    public (int Revision, string Hash, bool Deleted, byte[] Bytes) ShelfContent(User user, string id, string path)
    {
        var file = OwnShelf(user, id).Files.GetValueOrDefault(path) ?? throw new Fail(404, "Not in this shelf: " + path);
        return (file.BaseRevision, file.BlobHash, file.Action == "delete", file.Action == "delete" ? [] : blobs[file.BlobHash]);
    }
    /// <summary>Copies shelved entries into a pending changelist. A stale entry (its base is no
    /// longer the head) needs allowStale and the head the client saw; the workspace then has the
    /// shelf's base, so the entry resolves like any other.</summary>
    public void Restore(User user, string id, string targetId, string[] paths, bool replaceExisting, bool allowStale, Dictionary<string, int> updateBaselines)
    {
        var shelf = OwnShelf(user, id); var target = Change(user, targetId); var ws = workspaces[shelf.Workspace];
        if (target.Workspace != shelf.Workspace) throw new Fail(409, "Restore into a changelist of the shelf's workspace.");
        foreach (var path in paths)
        {
            var file = shelf.Files.GetValueOrDefault(path) ?? throw new Fail(404, "Not in this shelf: " + path);
            if (!replaceExisting && Pending(ws).Any(p => p.File.Path == path)) throw new Fail(409, "Already pending: " + path);
            var head = Head(Target(ws, path))?.Number ?? 0;
            if (updateBaselines.TryGetValue(path, out var seen) ? !allowStale || seen != head : head != file.BaseRevision) throw new Fail(409, "The server revision changed since shelving: " + path);
            NoForeignLock(user, ws.Name, Target(ws, path));
        }
        foreach (var path in paths)
        {
            foreach (var (change, _) in Pending(ws).Where(p => p.File.Path == path).ToArray()) change.Files.Remove(path);
            target.Files[path] = shelf.Files[path];
            if (updateBaselines.ContainsKey(path)) have[(ws.Name, path)] = shelf.Files[path].BaseRevision;
        }
    }
    /// <summary>Removes entries from a shelf; a shelf left empty is deleted.</summary>
    public void RemoveShelfFiles(User user, string id, string[] paths)
    {
        var shelf = OwnShelf(user, id);
        foreach (var path in paths) shelf.Files.Remove(path);
        if (shelf.Files.Count == 0) shelves.Remove(id);
    }

    /// <summary>Starts a resumable upload, or resumes the same one, at the bytes already held.</summary>
    public UploadState StartUpload(User user, JsonObject body)
    {
        var change = Change(user, Text(body, "change"));
        var resolution = Field(body, "resolution") as JsonObject;
        var upload = uploads.Values.FirstOrDefault(u => u.User == user.Name && u.Change == change.Id && u.Path == Text(body, "path") && u.Action == Text(body, "action")
            && u.Base == Number(body, "base") && u.Hash == Text(body, "hash") && u.Size == Field(body, "size")!.GetValue<long>() && JsonNode.DeepEquals(u.Resolution, resolution));
        upload ??= new Upload
        {
            Id = NewId("u"), Change = change.Id, Path = Text(body, "path"), Action = Text(body, "action"), Base = Number(body, "base"),
            Hash = Text(body, "hash"), Size = Field(body, "size")!.GetValue<long>(), User = user.Name, Resolution = resolution?.DeepClone().AsObject(),
        };
        uploads[upload.Id] = upload;
        return new(upload.Id, upload.Data.Length);
    }
    Upload OwnUpload(User user, string id) => uploads.TryGetValue(id, out var u) && u.User == user.Name ? u : throw new Fail(404, "Upload not found.");
    public UploadState Append(User user, string id, long offset, byte[] bytes)
    {
        var upload = OwnUpload(user, id);
        if (offset != upload.Data.Length || offset + bytes.Length > upload.Size) throw new Fail(409, "Resume the upload at " + upload.Data.Length + ".");
        upload.Data.Write(bytes);
        return new(upload.Id, upload.Data.Length);
    }
    /// <summary>Checks the whole upload, then stages it; a resolution's head_revision carries the
    /// base the client reviewed and base the head it resolved onto.</summary>
    public void Finish(User user, string id)
    {
        var upload = OwnUpload(user, id); var bytes = upload.Data.ToArray();
        if (bytes.Length != upload.Size || LocalWorkspace.Hash(bytes) != upload.Hash) throw new Fail(409, "The upload is incomplete or corrupt.");
        uploads.Remove(id);
        if (upload.Resolution is null) Put(user, Change(user, upload.Change), upload.Path, upload.Action, upload.Base, bytes, null);
        else Resolve(user, upload.Change, upload.Path, upload.Base, Number(upload.Resolution, "head_revision"), Text(upload.Resolution, "pending_hash"),
            Field(upload.Resolution, "source")?.Deserialize<RevisionSource>(Web), bytes);
    }
}
