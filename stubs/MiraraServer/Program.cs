// Stand-in for the Mirara server, which is not in this repository. It keeps users, repositories,
// workspaces, revisions, blobs, changelists, locks, shelves and uploads in memory and answers the
// endpoints that Mirara.Core, the Unreal bridge and Mirara Desktop call. Start it with
//   dotnet run --project stubs/MiraraServer -- --urls http://127.0.0.1:5000 [--seed file.json]
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Net.Http.Headers;
using Mirara.Core;
using MiraraServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var seed = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var state = new State(JsonNode.Parse(File.ReadAllText(seed))!.AsObject());
var gate = new SemaphoreSlim(1);

// One request at a time; a Fail becomes {"error": …} with its status; every route but login,
// recovery and the session policy needs a bearer token, v1/admin an administrator, and
// source-control routes a licence seat.
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try
    {
        var path = context.Request.Path.Value!;
        if (path is not ("/v1/auth/login" or "/v1/auth/session-policy" or "/v1/auth/recover"))
        {
            var user = state.Authenticate(context.Request.Headers.Authorization.ToString());
            context.Items["user"] = path.StartsWith("/v1/admin", StringComparison.OrdinalIgnoreCase) ? State.Admin(user) : user;
            State.SourceControl(user, path);
        }
        await next();
    }
    catch (Fail e)
    {
        // A 401 carries no text, so the client shows its own "credentials are incorrect" message.
        context.Response.StatusCode = e.Status;
        if (e.Message != "") await context.Response.WriteAsJsonAsync(new { error = e.Message });
    }
    finally { gate.Release(); }
});

User Caller(HttpContext c) => (User)c.Items["user"]!;
async Task<JsonObject> Body(HttpRequest r) => JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync())?.AsObject() ?? [];
async Task<byte[]> Bytes(HttpRequest r) { using var m = new MemoryStream(); await r.Body.CopyToAsync(m); return m.ToArray(); }
string Q(HttpContext c, string name) => c.Request.Query[name].ToString();
int N(HttpContext c, string name) => int.TryParse(Q(c, name), out var n) ? n : 0;

app.MapPost("/v1/auth/login", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    return Results.Json(new { token = state.Login(State.Text(body, "username"), State.Text(body, "password")), session_policy = state.Policy });
});
app.MapGet("/v1/auth/session-policy", () => state.Policy);
app.MapPost("/v1/auth/logout", (HttpContext c) => { state.Logout(c.Request.Headers.Authorization.ToString()); return Results.Ok(); });
app.MapGet("/v1/catalog", (HttpContext c) => state.Catalog(Caller(c)));
app.MapPost("/v1/auth/password", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    state.ChangePassword(Caller(c), State.Text(body, "current_password"), State.Text(body, "new_password"));
    return Results.Ok();
});
app.MapPost("/v1/auth/recovery-key", async (HttpContext c) => { var body = await Body(c.Request); return state.CreateRecoveryKey(Caller(c), State.Text(body, "current_password")); });
app.MapDelete("/v1/auth/recovery-key", (HttpContext c) => { state.DeleteRecoveryKey(Caller(c)); return Results.Ok(); });
app.MapPost("/v1/auth/recover", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    state.Recover(State.Text(body, "username"), State.Text(body, "recovery_key"), State.Text(body, "new_password"));
    return Results.Ok();
});
foreach (var route in new[] { "/v1/repos", "/v1/admin/repositories" })
    app.MapPost(route, async (HttpContext c) => { state.CreateDepot(Caller(c), State.Text(await Body(c.Request), "name")); return Results.Ok(); });
app.MapGet("/v1/repository-policy", (HttpContext c) => state.Rules(state.Readable(Caller(c), Q(c, "repo"), "").Repo));
app.MapPut("/v1/repository-policy", async (HttpContext c) =>
{
    state.SavePolicy(Caller(c), Q(c, "repo"), (await Body(c.Request)).Deserialize<RepositoryPolicy>(State.Web)!);
    return Results.Ok();
});
app.MapGet("/v1/file-rule", (HttpContext c) => state.Rule(state.Readable(Caller(c), Q(c, "repo"), Q(c, "path"))));
app.MapPut("/v1/file-rule", async (HttpContext c) => { state.SaveRule(Caller(c), state.Readable(Caller(c), Q(c, "repo"), Q(c, "path")), await Body(c.Request)); return Results.Ok(); });
app.MapGet("/v1/streams", (HttpContext c) => state.Streams(Caller(c)));
// A stream's name may hold '/', which arrives escaped in its one path segment.
app.MapPost("/v1/streams/{name}", async (HttpContext c, string name) => { state.SaveStream(Caller(c), Uri.UnescapeDataString(name), await Body(c.Request), true); return Results.Ok(); });
app.MapPut("/v1/streams/{name}", async (HttpContext c, string name) => { state.SaveStream(Caller(c), Uri.UnescapeDataString(name), await Body(c.Request), false); return Results.Ok(); });
// No desktop update is published: nothing here can be signed with the publisher's key.
foreach (var part in new[] { "manifest", "package" })
    app.MapGet("/v1/updates/" + part, () => Results.Json(new { error = "No desktop update is published." }, statusCode: 404));

app.MapGet("/v1/admin", (HttpContext c) => state.Snapshot());
app.MapPost("/v1/users", async (HttpContext c) => { state.CreateUser(State.Admin(Caller(c)), await Body(c.Request)); return Results.Ok(); });
app.MapPost("/v1/users/{name}/password", async (HttpContext c, string name) => { state.ResetPassword(State.Admin(Caller(c)), name, await Body(c.Request)); return Results.Ok(); });
app.MapMethods("/v1/admin/users/{name}/profile", ["PATCH"], async (HttpContext c, string name) => { state.SetProfile(Caller(c), name, State.Text(await Body(c.Request), "full_name"), null); return Results.Ok(); });
app.MapMethods("/v1/admin/users/{name}/email", ["PATCH"], async (HttpContext c, string name) =>
{
    // The body is a one-element array: the address, or null to clear it.
    state.SetProfile(Caller(c), name, null, JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())!.AsArray()[0]?.GetValue<string>());
    return Results.Ok();
});
app.MapPut("/v1/admin/users/{name}/admin", async (HttpContext c, string name) => { state.SetAdmin(Caller(c), name, State.Flag(await Body(c.Request), "admin")); return Results.Ok(); });
app.MapPut("/v1/admin/users/{name}/disabled", async (HttpContext c, string name) => { state.SetDisabled(Caller(c), name, State.Flag(await Body(c.Request), "disabled")); return Results.Ok(); });
app.MapPost("/v1/admin/users/{name}/revoke-sessions", (HttpContext c, string name) => { state.RevokeSessions(Caller(c), name); return Results.Ok(); });
app.MapPost("/v1/admin/users/{name}/license", (HttpContext c, string name) => { state.License(Caller(c), name, true); return Results.Ok(); });
app.MapDelete("/v1/admin/users/{name}/license", (HttpContext c, string name) => { state.License(Caller(c), name, false); return Results.Ok(); });
app.MapGet("/v1/admin/license", () => state.LicenseInfo());
// There is no licence website: whatever would go through it is refused, and no seat is ever added.
foreach (var (method, route) in new[] { ("GET", "/v1/admin/license/management"), ("POST", "/v1/admin/license/link"), ("POST", "/v1/admin/license/refresh"),
    ("POST", "/v1/admin/license/allocation"), ("POST", "/v1/admin/users/{name}/license/allocate") })
    app.MapMethods(route, [method], () => Results.Json(new { error = "The licence website is not reachable from this server." }, statusCode: 403));
app.MapPut("/v1/admin/groups/{name}", async (HttpContext c, string name) => { state.SaveGroup(Caller(c), name, await Body(c.Request)); return Results.Ok(); });
app.MapDelete("/v1/admin/groups/{name}", (HttpContext c, string name) => { state.DeleteGroup(Caller(c), name); return Results.Ok(); });
app.MapPut("/v1/permissions", async (HttpContext c) => { state.Grant(Caller(c), await Body(c.Request)); return Results.Ok(); });
app.MapPost("/v1/admin/locks/release", async (HttpContext c) => { state.ReleaseLock(Caller(c), await Body(c.Request)); return Results.Ok(); });
app.MapGet("/v1/admin/protections", () => state.Protections());
app.MapPut("/v1/admin/protections", async (HttpContext c) =>
{
    var table = (await Body(c.Request)).Deserialize<ProtectionTable>(State.Web)!;
    state.SaveProtections(Caller(c), table.Rules, "Saved by " + Caller(c).Name, table.Version);
    return Results.Ok();
});
app.MapGet("/v1/admin/protections/history", () => state.ProtectionHistory());
app.MapGet("/v1/admin/protections/history/{revision:int}", (int revision) => state.ProtectionRevision(revision));
app.MapPost("/v1/admin/protections/restore", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    state.SaveProtections(Caller(c), state.ProtectionRevision(State.Number(body, "revision")).Rules, "Restored revision " + State.Number(body, "revision"), State.Text(body, "base_version"));
    return Results.Ok();
});
app.MapGet("/v1/server/storage", (HttpContext c) =>
{
    // The stand-in keeps its data in memory; these are the figures of the disk its seed is on.
    var drive = new DriveInfo(Path.GetDirectoryName(Path.GetFullPath(seed))!); State.Admin(Caller(c));
    return new StorageUsage((ulong)drive.TotalSize, (ulong)(drive.TotalSize - drive.TotalFreeSpace), (ulong)drive.TotalFreeSpace, (ulong)drive.AvailableFreeSpace);
});
app.MapPut("/v1/admin/session-policy", async (HttpContext c) => { state.SaveSessionPolicy(Caller(c), await Body(c.Request)); return Results.Ok(); });
app.MapGet("/v1/server/branding", () => state.Branding);
app.MapPut("/v1/server/branding", async (HttpContext c) => { state.SaveBranding(Caller(c), await Body(c.Request)); return Results.Ok(); });
app.MapPost("/v1/server/branding/preview-svg", async (HttpContext c) => { var body = await Body(c.Request); return state.PreviewSvg(Caller(c), Convert.FromBase64String(State.Text(body, "file"))); });
app.MapPost("/v1/admin/workspaces/{name}/archive", (HttpContext c, string name) => { state.Archive(Caller(c), name); return Results.Ok(); });
app.MapPost("/v1/admin/workspace-archives/{id}/reload", (HttpContext c, string id) => { state.Reload(Caller(c), id); return Results.Ok(); });
app.MapGet("/v1/maintenance/smoke-cleanup", (HttpContext c) => state.Smoke(State.Admin(Caller(c)), false));
app.MapPost("/v1/maintenance/smoke-cleanup", (HttpContext c) => state.Smoke(State.Admin(Caller(c)), true));
app.MapPost("/v1/changelists/{id}/admin-revert", async (HttpContext c, string id) => { state.AdminRevert(State.Admin(Caller(c)), id, await Body(c.Request)); return Results.Ok(); });

app.MapGet("/v1/workspace-directory", (HttpContext c) => state.WorkspaceDirectory(Caller(c)));
app.MapPost("/v1/workspaces", async (HttpContext c) => { state.CreateWorkspace(Caller(c), await Body(c.Request)); return Results.Ok(); });
app.MapMethods("/v1/workspaces/{name}", ["PATCH"], async (HttpContext c, string name) => { state.LocateWorkspace(Caller(c), name, await Body(c.Request)); return Results.Ok(); });
app.MapDelete("/v1/workspaces/{name}", (HttpContext c, string name) => { state.DeleteWorkspace(Caller(c), name); return Results.Ok(); });
app.MapMethods("/v1/workspaces/{name}/settings", ["PATCH"], async (HttpContext c, string name) => { state.SaveWorkspaceSettings(Caller(c), name, await Body(c.Request)); return Results.Ok(); });
app.MapPost("/v1/workspaces/{name}/pending", (HttpContext c, string name) => state.DefaultChange(state.Workspace(Caller(c), name)));
app.MapGet("/v1/workspaces/history", (HttpContext c) => state.Selection(Caller(c),
    Q(c, "workspace") == "" ? (Q(c, "repo"), Q(c, "path")) : State.Target(state.Workspace(Caller(c), Q(c, "workspace")), Q(c, "path")), Q(c, "folder") == "true", Q(c, "change")));

app.MapGet("/v1/workspaces/{name}/settings", (HttpContext c, string name) => state.Workspace(Caller(c), name));
app.MapGet("/v1/workspaces/status", (HttpContext c) => state.Status(state.Workspace(Caller(c), Q(c, "workspace"))));
app.MapGet("/v1/workspaces/target", (HttpContext c) =>
{
    var (repo, path) = State.Target(state.Workspace(Caller(c), Q(c, "workspace")), Q(c, "path"));
    return new WorkspaceFileTarget(repo, path);
});
app.MapGet("/v1/workspaces/locks", (HttpContext c) => state.WorkspaceLocks(state.Workspace(Caller(c), Q(c, "workspace"))));
app.MapPost("/v1/workspaces/sync", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    state.Acknowledge(state.Workspace(Caller(c), State.Text(body, "workspace")), State.Text(body, "path"), State.Number(body, "revision"), State.Text(body, "blob_hash"));
    return Results.Ok();
});

// Content: the revision, hash and deletion travel in headers; ranges and If-Match are served by
// ASP.NET's file result with the hash as the entity tag.
IResult Content(HttpContext c, (int Revision, string Hash, bool Deleted, byte[] Bytes) content, bool ranges)
{
    c.Response.Headers["X-Mirara-Revision"] = content.Revision.ToString();
    c.Response.Headers["X-Mirara-Blob-Hash"] = content.Hash;
    if (content.Deleted) { c.Response.Headers["X-Mirara-Deleted"] = "true"; return Results.Ok(); }
    return Results.File(content.Bytes, "application/octet-stream", enableRangeProcessing: ranges,
        entityTag: content.Hash == "" ? null : new EntityTagHeaderValue("\"" + content.Hash + "\""));
}
app.MapMethods("/v1/transfers/content", ["GET", "HEAD"], (HttpContext c) =>
{
    var user = Caller(c);
    if (Q(c, "shelf") != "") return Content(c, state.ShelfContent(user, Q(c, "shelf"), Q(c, "path")), true);
    if (Q(c, "workspace") != "") return Content(c, state.Revision(State.Target(state.Workspace(user, Q(c, "workspace")), Q(c, "path")), N(c, "revision")), true);
    return Content(c, state.Revision(state.Readable(user, Q(c, "repo"), Q(c, "path")), N(c, "revision")), true);
});
app.MapGet("/v1/files/content", (HttpContext c) => Content(c, state.Revision(state.Readable(Caller(c), Q(c, "repo"), Q(c, "path")), N(c, "revision")), false));
app.MapGet("/v1/files", (HttpContext c) => state.Files(state.Readable(Caller(c), Q(c, "repo"), "").Repo));
app.MapGet("/v1/history", (HttpContext c) => state.History(state.Readable(Caller(c), Q(c, "repo"), Q(c, "path"))));
app.MapGet("/v1/history/selection", (HttpContext c) => state.Selection(Caller(c), (Q(c, "repo"), Q(c, "path")), Q(c, "folder") == "true", Q(c, "change")));
app.MapGet("/v1/history/graph", (HttpContext c) => state.Graph(state.Readable(Caller(c), Q(c, "repo"), Q(c, "path"))));

app.MapPost("/v1/locks", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    state.Lock(Caller(c), State.Text(body, "repo"), State.Text(body, "path"), State.Text(body, "workspace"));
    return Results.Ok();
});
app.MapGet("/v1/locks", (HttpContext c) => state.FileLock(Caller(c), Q(c, "repo"), Q(c, "path")));
app.MapGet("/v1/locks/list", (HttpContext c) => state.Locks(Caller(c), Q(c, "repo")));
app.MapDelete("/v1/locks", (HttpContext c) => { state.Unlock(Caller(c), Q(c, "repo"), Q(c, "path")); return Results.Ok(); });

app.MapGet("/v1/changelists", (HttpContext c) => state.Changes(state.Workspace(Caller(c), Q(c, "workspace"))));
app.MapGet("/v1/changelist-directory", (HttpContext c) => state.ChangelistDirectory(Caller(c), Q(c, "user"), Q(c, "workspace")));
app.MapMethods("/v1/changelists/{id}/description", ["PATCH"], async (HttpContext c, string id) =>
{
    var body = await Body(c.Request);
    state.Redescribe(Caller(c), id, State.Text(body, "from"), State.Text(body, "to"));
    return Results.Ok();
});
app.MapPost("/v1/changelists", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    return state.CreateChange(Caller(c), State.Text(body, "workspace"), State.Text(body, "description"));
});
app.MapMethods("/v1/changelists/{id}", ["PATCH"], async (HttpContext c, string id) =>
{
    state.Describe(Caller(c), id, State.Text(await Body(c.Request), "description"));
    return Results.Ok();
});
app.MapDelete("/v1/changelists/{id}", (HttpContext c, string id) => { state.DeleteChange(Caller(c), id); return Results.Ok(); });
app.MapPut("/v1/changelists/{id}/files", async (HttpContext c, string id) =>
{
    state.Stage(Caller(c), id, Q(c, "path"), Q(c, "action"), N(c, "base"), await Bytes(c.Request));
    return Results.Ok();
});
app.MapDelete("/v1/changelists/{id}/files", (HttpContext c, string id) => { state.Unstage(Caller(c), id, Q(c, "path")); return Results.Ok(); });
app.MapPost("/v1/changelists/{id}/submit", (HttpContext c, string id) => state.Submit(Caller(c), id, null, null));
app.MapPost("/v1/changelists/{id}/submit-selected", async (HttpContext c, string id) =>
{
    var body = await Body(c.Request);
    return state.Submit(Caller(c), id, State.Text(body, "description"), State.Field(body, "files")!.Deserialize<ChangeFile[]>(State.Web)!);
});
app.MapPut("/v1/changelists/{id}/resolve", async (HttpContext c, string id) =>
{
    var source = Q(c, "source_repo") == "" ? null : new RevisionSource(Q(c, "source_repo"), Q(c, "source_path"), N(c, "source_revision"), "merge");
    state.Resolve(Caller(c), id, Q(c, "path"), N(c, "head"), N(c, "base"), Q(c, "pending_hash"), source, await Bytes(c.Request));
    return Results.Ok();
});
app.MapPost("/v1/changelists/{id}/copy", async (HttpContext c, string id) =>
{
    var body = await Body(c.Request);
    state.Copy(Caller(c), id, State.Text(body, "source_repo"), State.Field(body, "move")?.GetValue<bool>() == true,
        State.Field(body, "paths")!.AsArray().Select(p => (State.Text(p!.AsObject(), "source"), State.Text(p.AsObject(), "destination"), State.Number(p.AsObject(), "base_revision"))).ToArray());
    return Results.Ok();
});
app.MapPost("/v1/changelists/{id}/move", async (HttpContext c, string id) =>
{
    var body = await Body(c.Request);
    state.Move(Caller(c), id, State.Text(body, "target_id"), State.Field(body, "files")!.Deserialize<ChangeFile[]>(State.Web)!);
    return Results.Ok();
});
app.MapPost("/v1/changelists/{id}/shelves", async (HttpContext c, string id) =>
{
    var body = await Body(c.Request);
    return state.Shelve(Caller(c), id, State.Text(body, "description"), State.Field(body, "files")!.Deserialize<ChangeFile[]>(State.Web)!);
});
app.MapGet("/v1/shelves", (HttpContext c) => state.Shelves(state.Workspace(Caller(c), Q(c, "workspace"))));
app.MapGet("/v1/shelves/{id}/content", (HttpContext c, string id) => Results.Bytes(state.ShelfContent(Caller(c), id, Q(c, "path")).Bytes));
app.MapPost("/v1/shelves/{id}/restore", async (HttpContext c, string id) =>
{
    var body = await Body(c.Request);
    state.Restore(Caller(c), id, State.Text(body, "target_id"), State.Field(body, "paths")!.Deserialize<string[]>()!,
        State.Field(body, "replace_existing")?.GetValue<bool>() == true, State.Field(body, "allow_stale")?.GetValue<bool>() == true,
        State.Field(body, "update_baselines")?.Deserialize<Dictionary<string, int>>() ?? []);
    return Results.Ok();
});
app.MapPost("/v1/shelves/{id}/remove-files", async (HttpContext c, string id) =>
{
    state.RemoveShelfFiles(Caller(c), id, State.Field(await Body(c.Request), "paths")!.Deserialize<string[]>()!);
    return Results.Ok();
});

app.MapPost("/v1/transfers/uploads", async (HttpContext c) => { var body = await Body(c.Request); return state.StartUpload(Caller(c), body); });
app.MapPut("/v1/transfers/uploads/{id}", async (HttpContext c, string id) => state.Append(Caller(c), id, long.Parse(Q(c, "offset")), await Bytes(c.Request)));
app.MapPost("/v1/transfers/uploads/{id}/finish", (HttpContext c, string id) => { state.Finish(Caller(c), id); return Results.Ok(); });

// Whatever set the address (--urls, ASPNETCORE_URLS or _HTTP_PORTS), the addresses actually bound
// must all be loopback.
app.Start();
if (app.Urls.Any(u => !new Uri(u).IsLoopback)) { app.StopAsync().Wait(); throw new InvalidOperationException("The stand-in listens on loopback addresses only: " + string.Join(", ", app.Urls)); }
app.WaitForShutdown();

namespace MiraraServer
{
    public sealed class Fail(int status, string message) : Exception(message) { public int Status { get; } = status; }
    public sealed record User(string Name, string Password, bool Admin, bool Disabled = false, string FullName = "", string Email = "", bool Licensed = false);
    public sealed record SmokeCleanup(string[] Workspaces, string[] Repositories);
    public sealed record Rev(int Number, string Hash, long Size, string User, string Message, DateTimeOffset CreatedAt, bool Deleted, RevisionSource? Source,
        string Workspace = "", string Action = "", string Change = "", long ChangeNumber = 0);
    public sealed record FileRule(string Path, int Head, string Type, bool Exclusive, bool Override);
    public sealed class Upload
    {
        public required string Id, Change, Path, Action, Hash, User; public required int Base; public required long Size;
        public JsonObject? Resolution; public MemoryStream Data = new();
    }
}
