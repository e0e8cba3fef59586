// Stand-in for the Mirara server, which is not in this repository. It keeps users, repositories,
// workspaces, revisions, blobs, changelists, locks, shelves and uploads in memory and answers the
// endpoints that Mirara.Core and the Unreal bridge call. Start it with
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
var urls = app.Urls.Count > 0 ? app.Urls : [.. (builder.Configuration["urls"] ?? "http://127.0.0.1:5000").Split(';')];
if (urls.Any(u => !new Uri(u.Replace("*", "x").Replace("+", "x")).IsLoopback)) throw new InvalidOperationException("The stand-in listens on 127.0.0.1 only.");
var seed = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var state = new State(JsonNode.Parse(File.ReadAllText(seed))!.AsObject());
var gate = new SemaphoreSlim(1);

// One request at a time; a Fail becomes {"error": …} with its status; every route but login and
// the session policy needs a bearer token.
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try
    {
        var path = context.Request.Path.Value!;
        if (path is not ("/v1/auth/login" or "/v1/auth/session-policy"))
            context.Items["user"] = state.Authenticate(context.Request.Headers.Authorization.ToString());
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
app.MapGet("/v1/sync", (HttpContext c) => Content(c, state.Revision(State.Target(state.Workspace(Caller(c), Q(c, "workspace")), Q(c, "path")), N(c, "revision")), false));
app.MapGet("/v1/files", (HttpContext c) => state.Files(state.Readable(Caller(c), Q(c, "repo"), "").Repo));
app.MapGet("/v1/history", (HttpContext c) => state.History(state.Readable(Caller(c), Q(c, "repo"), Q(c, "path"))));
app.MapGet("/v1/history/graph", (HttpContext c) => state.Graph(state.Readable(Caller(c), Q(c, "repo"), Q(c, "path"))));

app.MapPost("/v1/locks", async (HttpContext c) =>
{
    var body = await Body(c.Request);
    state.Lock(Caller(c), State.Text(body, "repo"), State.Text(body, "path"), State.Text(body, "workspace"));
    return Results.Ok();
});
app.MapDelete("/v1/locks", (HttpContext c) => { state.Unlock(Caller(c), Q(c, "repo"), Q(c, "path")); return Results.Ok(); });

app.MapGet("/v1/changelists", (HttpContext c) => state.Changes(state.Workspace(Caller(c), Q(c, "workspace"))));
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
app.MapDelete("/v1/shelves/{id}", (HttpContext c, string id) => { state.DeleteShelf(Caller(c), id); return Results.Ok(); });

app.MapPost("/v1/transfers/uploads", async (HttpContext c) => { var body = await Body(c.Request); return state.StartUpload(Caller(c), body); });
app.MapPut("/v1/transfers/uploads/{id}", async (HttpContext c, string id) => state.Append(Caller(c), id, long.Parse(Q(c, "offset")), await Bytes(c.Request)));
app.MapPost("/v1/transfers/uploads/{id}/finish", (HttpContext c, string id) => { state.Finish(Caller(c), id); return Results.Ok(); });

app.Run();

namespace MiraraServer
{
    public sealed class Fail(int status, string message) : Exception(message) { public int Status { get; } = status; }
    public sealed record User(string Name, string Password, bool Admin);
    public sealed record Rev(int Number, string Hash, long Size, string User, string Message, DateTimeOffset CreatedAt, bool Deleted, RevisionSource? Source);
    public sealed class Upload
    {
        public required string Id, Change, Path, Action, Hash, User; public required int Base; public required long Size;
        public JsonObject? Resolution; public MemoryStream Data = new();
    }
}
