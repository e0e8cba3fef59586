/*
 * Wraps one HttpClient bound to a checked server base address and gives typed JSON calls, sign-in,
 * saved-session handling, revision and shelf reads with integrity checks, chunked uploads and
 * resumable downloads. Most requests go through Send, which adds the client headers, reports each
 * request to RequestObserved and turns a failed status into an ApiException that carries the
 * server's message and a description of the operation. The bearer token on the client's default
 * headers is shared state: Login or ResumeSession set it, and every later call sends it until
 * Logout or a failed resume clears it. DownloadUpdate and DownloadFile call the client directly so
 * they can stream bodies and check sizes, ranges and hashes themselves.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mirara.Core;

public sealed class Api : IDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// 64L &lt;&lt; 30 is 68,719,476,736 bytes (64 GiB). The long literal keeps the shift from
    /// overflowing the 32-bit int it would otherwise be done in.
    /// </summary>
    public const long MaximumFileSize = 64L << 30;

    /// <summary>
    /// Used when reading responses in Get, Post and upload acknowledgements, so a response key like
    /// blob_hash maps to a property named BlobHash. Request bodies made with JsonContent.Create
    /// don't use these options, so the anonymous bodies spell names such as blob_hash and
    /// current_password directly.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public string Address { get; }
    public string Username { get; private set; } = "";
    /// <summary>
    /// Holds this value until Login, ResumeSession or GetSessionPolicy replaces it.
    /// </summary>
    public SessionPolicy SignInPolicy { get; private set; } = new(0, 0, true);
    /// <summary>
    /// Default token for every call that is not given its own; Post, Command and the transfer
    /// methods always use it.
    /// </summary>
    public CancellationToken Cancellation { get; set; }
    /// <summary>
    /// Receives strings like "HTTP GET /v1/catalog". The query is cut off, so paths and workspace
    /// names passed as parameters are not reported.
    /// </summary>
    public event Action<string>? RequestObserved;

    public Api(string address)
    {
        var uri = new Uri(address.TrimEnd('/') + "/");
        // Plain HTTP is accepted only when the host is loopback; every other scheme is refused.
        if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback))
            throw new InvalidOperationException("Use HTTPS for a remote server, or HTTP for localhost.");
        if (uri.AbsolutePath != "/" || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "")
            throw new InvalidOperationException("Enter the server address without a path or credentials.");
        // Stored without the trailing slash; this string is the key passed to SessionTickets.
        Address = uri.AbsoluteUri.TrimEnd('/');
        // With redirects turned off, a 3xx reply reaches Send as a non-success status and goes
        // through its error path. The three-minute timeout applies to each request separately.
        http = new(new HttpClientHandler { AllowAutoRedirect = false })
        { BaseAddress = uri, Timeout = TimeSpan.FromMinutes(3) };
    }

    /// <summary>
    /// Escapes each name and value. For example, Query(("path", "a b/c")) gives "?path=a%20b%2Fc".
    /// Called with no pairs, it returns just "?".
    /// </summary>
    public static string Query(params (string Name, string Value)[] values) => "?" +
        string.Join("&", values.Select(v => Uri.EscapeDataString(v.Name) + "=" + Uri.EscapeDataString(v.Value)));

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? body = null, CancellationToken? cancellation = null)
    {
        RequestObserved?.Invoke("HTTP " + method.Method + " /" + path.Split('?')[0].TrimStart('/'));
        using var request = new HttpRequestMessage(method, path) { Content = body };
        request.Headers.Add("X-Mirara-Host", Environment.MachineName);
        request.Headers.Add("X-Mirara-Workspace-Views", "1");
        // On success the response is returned undisposed; each caller owns it and disposes it with
        // using.
        var response = await http.SendAsync(request, cancellation ?? Cancellation);
        if (response.IsSuccessStatusCode) return response;
        var message = response.StatusCode == HttpStatusCode.Unauthorized
            ? "Your session expired or the credentials are incorrect. Sign in again."
            : $"Server returned {(int)response.StatusCode}.";
        // A JSON body with a string "error" property replaces the default message. A body that
        // isn't JSON is ignored and the default message stays.
        try
        {
            using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (error.RootElement.TryGetProperty("error", out var e)) message = e.GetString() ?? message;
        }
        catch (JsonException) { }
        var status = response.StatusCode;
        // The response is disposed here because it is not handed back on failure.
        response.Dispose();
        var clean = path.Split('?')[0];
        // Matched on the path without its query, as callers pass it with no leading slash, and on
        // the method. For example, POST "v1/locks" gives "check out the selected file", and a PUT
        // to an unlisted path gives "perform this operation".
        var operation = clean switch
        {
            "v1/locks" when method == HttpMethod.Post => "check out the selected file",
            "v1/locks" when method == HttpMethod.Delete => "unlock the selected file",
            "v1/locks" or "v1/workspaces/locks" or "v1/locks/list" => "read checkout information",
            "v1/workspaces/target" => "resolve the selected file's depot mapping",
            "v1/history/selection" or "v1/workspaces/history" or "v1/history" => "read revision history",
            "v1/files" or "v1/workspaces/status" => "read the file list",
            "v1/changelists" when method == HttpMethod.Get => "read pending changelists",
            _ => method == HttpMethod.Get ? "read server data" : "perform this operation",
        };
        throw new ApiException(status, message, operation);
    }

    public async Task<T> Get<T>(string path, CancellationToken? cancellation = null)
    {
        using var r = await Send(HttpMethod.Get, path, cancellation: cancellation);
        // A body of JSON null deserializes to null and becomes an IOException.
        return await r.Content.ReadFromJsonAsync<T>(Json, cancellation ?? Cancellation)
            ?? throw new IOException("Empty server response.");
    }

    public async Task<T> Post<T>(string path, object? body = null)
    {
        var content = body is null ? null : JsonContent.Create(body);
        using var r = await Send(HttpMethod.Post, path, content);
        return await r.Content.ReadFromJsonAsync<T>(Json)
            ?? throw new IOException("Empty server response.");
    }

    /// <summary>
    /// The response body is discarded; only a success status matters, and a failure throws from
    /// Send.
    /// </summary>
    public async Task Command(HttpMethod method, string path, object? body = null)
    {
        using var r = await Send(method, path, body is null ? null : JsonContent.Create(body));
    }

    public async Task Login(string user, string password)
    {
        // GetProperty throws KeyNotFoundException if the reply has no "token", and then the header
        // and Username are left unchanged.
        var session = await Post<JsonElement>("v1/auth/login", new { username = user, password });
        http.DefaultRequestHeaders.Authorization = new("Bearer", session.GetProperty("token").GetString());
        Username = user;
        // A reply without "session_policy" falls back to the same default that GetSessionPolicy
        // uses for a 404.
        SignInPolicy = session.TryGetProperty("session_policy", out var policy)
            ? JsonSerializer.Deserialize<SessionPolicy>(policy, Json)!
            : new(0, 24, true);
    }

    public void RememberSession()
    {
        // When the policy forbids saved sign-in, any stored ticket for this user is removed
        // instead of a new one being saved.
        if (!SignInPolicy.AllowSavedSignIn) { ForgetSavedSignIn(Username); return; }
        // Needs a prior Login or ResumeSession; with no bearer header it throws.
        var token = http.DefaultRequestHeaders.Authorization?.Parameter
            ?? throw new InvalidOperationException("Sign in first.");
        SessionTickets.Save(Address, Username, token);
    }

    public void ForgetSavedSignIn(string user)
    {
        var token = SessionTickets.Load(Address, user);
        if (token != null) SessionTickets.Forget(Address, user, token);
    }

    /// <summary>
    /// The order matters. The ticket is loaded, the policy is refreshed before the token goes on
    /// the client, and then the token is checked by reading the catalog as that account. The method
    /// returns false when there is no ticket, when the policy forbids saved sign-in, or when the
    /// server answers 401. Other failures propagate.
    /// </summary>
    public async Task<bool> ResumeSession(string user)
    {
        var token = SessionTickets.Load(Address, user);
        if (token == null) return false;
        SignInPolicy = await GetSessionPolicy();
        if (!SignInPolicy.AllowSavedSignIn) { SessionTickets.Forget(Address, user, token); return false; }
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Username = user;
        try
        {
            // The server's view of the account must match the requested user name exactly.
            if ((await Catalog()).User.Username != user)
            {
                // A ticket of another account is forgotten and taken off the client before the refusal.
                SessionTickets.Forget(Address, user, token); http.DefaultRequestHeaders.Authorization = null; Username = "";
                throw new IOException("Saved ticket belongs to another user. Sign in again.");
            }
            return true;
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.Unauthorized)
        {
            // A 401 means the server rejected the ticket, so it is dropped locally and the client
            // goes back to signed-out.
            SessionTickets.Forget(Address, user, token);
            http.DefaultRequestHeaders.Authorization = null;
            Username = "";
            return false;
        }
    }

    public async Task<SessionPolicy> GetSessionPolicy()
    {
        // A 404 is taken as a server without this endpoint and gives the same default policy that
        // Login uses. The result is stored as well as returned.
        try { SignInPolicy = await Get<SessionPolicy>("v1/auth/session-policy"); }
        catch (ApiException e) when (e.Status == HttpStatusCode.NotFound)
        { SignInPolicy = new(0, 24, true); }
        return SignInPolicy;
    }

    public async Task Logout()
    {
        // The token is captured before the call so it can still be forgotten after the header is
        // cleared.
        var token = http.DefaultRequestHeaders.Authorization?.Parameter;
        try { await Command(HttpMethod.Post, "v1/auth/logout"); }
        finally
        {
            if (token != null) SessionTickets.Forget(Address, Username, token);
            http.DefaultRequestHeaders.Authorization = null;
        }
    }

    /// <summary>
    /// Thin typed wrappers over Get; each builds its query with Query.
    /// </summary>
    public Task<Catalog> Catalog() => Get<Catalog>("v1/catalog");
    public Task<RemoteFile[]> Status(string workspace) =>
        Get<RemoteFile[]>("v1/workspaces/status" + Query(("workspace", workspace)));
    public Task<Changelist[]> Changes(string workspace) =>
        Get<Changelist[]>("v1/changelists" + Query(("workspace", workspace)));
    public Task<Revision[]> History(string repo, string path) =>
        Get<Revision[]>("v1/history" + Query(("repo", repo), ("path", path)));

    public Task<Shelf[]> Shelves(string workspace) =>
        Get<Shelf[]>("v1/shelves" + Query(("workspace", workspace)));

    /// <summary>
    /// Fetches one file of a shelf by escaped shelf id and file path, then checks the bytes against
    /// the file's recorded action, size and hash before returning them.
    /// </summary>
    public async Task<byte[]> ReadShelf(Shelf shelf, ChangeFile file)
    {
        using var r = await Send(HttpMethod.Get, $"v1/shelves/{Uri.EscapeDataString(shelf.Id)}/content" +
            Query(("path", file.Path)));
        var bytes = await r.Content.ReadAsByteArrayAsync(Cancellation);
        // ?: binds looser than ||. A "delete" entry must come back empty; any other entry must
        // have exactly file.Size bytes and a hash equal to file.BlobHash.
        if (file.Action == "delete" ? bytes.Length != 0 : bytes.Length != file.Size ||
            LocalWorkspace.Hash(bytes) != file.BlobHash)
            throw new IOException("Shelved content failed its integrity check: " + file.Path);
        return bytes;
    }

    /// <summary>
    /// Revision 0 is sent as "0" when the caller gives none.
    /// </summary>
    public Task<Download> ReadRevision(string repo, string path, int revision = 0) =>
        ReadDownload("v1/files/content" + Query(("repo", repo), ("path", path), ("revision", revision.ToString())));

    public Task<WorkspaceFileTarget> WorkspaceTarget(string workspace, string path,
        CancellationToken? cancellation = null) =>
        Get<WorkspaceFileTarget>("v1/workspaces/target" +
            Query(("workspace", workspace), ("path", path)), cancellation);
    public Task<FileLock[]> WorkspaceLocks(string workspace) =>
        Get<FileLock[]>("v1/workspaces/locks" + Query(("workspace", workspace)));

    /// <summary>
    /// WorkspaceRevision, WorkspaceHistory, WorkspaceLock and WorkspaceUnlock first ask the server
    /// to map a workspace path to a repo and depot path, then call the repo-based endpoint with the
    /// result.
    /// </summary>
    public async Task<Download> WorkspaceRevision(string workspace, string path, int revision = 0)
    {
        var t = await WorkspaceTarget(workspace, path);
        return await ReadRevision(t.Repo, t.Path, revision);
    }

    public async Task<Revision[]> WorkspaceHistory(string workspace, string path)
    {
        var t = await WorkspaceTarget(workspace, path);
        return await History(t.Repo, t.Path);
    }

    public async Task WorkspaceLock(string workspace, string path)
    {
        var t = await WorkspaceTarget(workspace, path);
        await Command(HttpMethod.Post, "v1/locks", new { repo = t.Repo, path = t.Path, workspace });
    }

    public async Task WorkspaceUnlock(string workspace, string path)
    {
        var t = await WorkspaceTarget(workspace, path);
        await Command(HttpMethod.Delete, "v1/locks" + Query(("repo", t.Repo), ("path", t.Path)));
    }

    public async Task<Download> Download(string workspace, string path, int revision = 0) =>
        await ReadDownload("v1/sync" + Query(("workspace", workspace), ("path", path), ("revision", revision.ToString())));

    /// <summary>
    /// Shared by ReadRevision and Download. The revision and blob-hash headers are required:
    /// GetValues throws if either is missing, and Single throws if a header repeats.
    /// </summary>
    private async Task<Download> ReadDownload(string path)
    {
        using var r = await Send(HttpMethod.Get, path);
        var deleted = r.Headers.TryGetValues("X-Mirara-Deleted", out var values) &&
            values.Single() == "true";
        var revision = int.Parse(r.Headers.GetValues("X-Mirara-Revision").Single());
        var hash = r.Headers.GetValues("X-Mirara-Blob-Hash").Single();
        var bytes = await r.Content.ReadAsByteArrayAsync();
        // && binds tighter than ||. The call fails when revision is below 1, when a live file's
        // hash doesn't match, or when a deleted file has a body or a non-empty hash. For example,
        // revision 3 with deleted "true", an empty body and an empty hash passes.
        if (revision < 1 || (!deleted && LocalWorkspace.Hash(bytes) != hash ||
            deleted && (bytes.Length != 0 || hash != "")))
            throw new IOException("Download failed its integrity check.");
        return new(revision, hash, deleted, bytes);
    }

    /// <summary>
    /// Reports back to the server the revision and hash that were actually written for this path.
    /// </summary>
    public Task Acknowledge(string workspace, string path, Download d) =>
        Command(HttpMethod.Post, "v1/workspaces/sync", new { workspace, path, revision = d.Revision, blob_hash = d.Hash });

    public async Task Stage(string change, string path, string action, int revision, byte[] bytes)
    {
        // 64 << 20 is 67,108,864 bytes. The whole body is sent as one in-memory PUT, so larger
        // files have to go through StageFile's upload session.
        if (bytes.Length > 64 << 20)
            throw new IOException("This server currently supports files up to 64 MiB.");
        using var r = await Send(HttpMethod.Put,
            $"v1/changelists/{Uri.EscapeDataString(change)}/files" +
            Query(("path", path), ("action", action), ("base", revision.ToString())),
            new ByteArrayContent(bytes));
    }

    /// <summary>
    /// The plan's head revision, expected base and pending hash travel as query parameters. A null
    /// Source sends the three source parameters as empty strings.
    /// </summary>
    public async Task Resolve(ResolvePlan plan, byte[] result)
    {
        if (result.Length > 64 << 20) throw new IOException("Files must be 64 MiB or smaller.");
        using var response = await Send(HttpMethod.Put,
            $"v1/changelists/{Uri.EscapeDataString(plan.Change)}/resolve" +
            Query(("path", plan.Path), ("head", plan.Head.Revision.ToString()),
                ("base", plan.ExpectedBase.ToString()), ("pending_hash", plan.PendingHash),
                ("source_repo", plan.Source?.Repo ?? ""), ("source_path", plan.Source?.Path ?? ""),
                ("source_revision", plan.Source?.Revision.ToString() ?? "")),
            new ByteArrayContent(result));
    }

    public void Dispose() => http.Dispose();

    /// <summary>Replaces the signed-in account's recovery key, after checking its password.</summary>
    public Task<CreatedRecoveryKey> CreateRecoveryKey(string currentPassword) =>
        Post<CreatedRecoveryKey>("v1/auth/recovery-key", new { current_password = currentPassword });

    public Task DeleteRecoveryKey() => Command(HttpMethod.Delete, "v1/auth/recovery-key");

    /// <summary>
    /// Bypasses Send, so it adds no client headers and any failure status becomes a plain
    /// IOException. The body is streamed and counted against expectedSize: a stated Content-Length
    /// must match, the running total may never pass it, and the final total must equal it.
    /// FileMode.CreateNew fails if the destination already exists.
    /// </summary>
    public async Task DownloadUpdate(string destination, long expectedSize, IProgress<long>? progress = null)
    {
        RequestObserved?.Invoke("HTTP GET /v1/updates/package");
        using var request = new HttpRequestMessage(HttpMethod.Get, "v1/updates/package");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, Cancellation);
        if (!response.IsSuccessStatusCode)
            throw new IOException("Update package unavailable. An administrator must link this server to a private-preview account first.");
        if (response.Content.Headers.ContentLength is { } length && length != expectedSize)
            throw new IOException("Update package size changed. Check again.");
        await using var source = await response.Content.ReadAsStreamAsync(Cancellation);
        await using var file = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[64 * 1024];
        long total = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, Cancellation)) > 0)
        {
            total += count;
            if (total > expectedSize) throw new IOException("Update exceeded its signed size.");
            await file.WriteAsync(buffer.AsMemory(0, count), Cancellation);
            progress?.Report(total);
        }
        if (total != expectedSize) throw new IOException("Incomplete update download.");
    }

    /// <summary>
    /// Reports a path with bytes done and total bytes, once at the start and again after each chunk
    /// or segment.
    /// </summary>
    public event Action<TransferProgress>? TransferObserved;

    /// <summary>
    /// A delete stages an empty body. Other files are hashed in full with SHA-256, which can be
    /// compared with a hash the caller reviewed. Files up to 4 MiB with no resolution go through
    /// Stage; the rest use a resumable upload session.
    /// </summary>
    public async Task StageFile(string change, string path, string action, int revision, string file,
        string? expectedHash = null, ResolvePlan? resolution = null)
    {
        if (action == "delete") { await Stage(change, path, action, revision, []); return; }
        await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (source.Length > MaximumFileSize)
            throw new IOException("File exceeds the 64 GiB transfer limit: " + path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(source, Cancellation)).ToLowerInvariant();
        if (expectedHash is not null && hash != expectedHash)
            throw new IOException("File changed since review: " + path);
        // 4 << 20 is 4,194,304 bytes. The bytes are read again and rehashed, so a file that
        // changed after it was hashed is refused.
        if (source.Length <= 4 << 20 && resolution is null)
        {
            source.Position = 0;
            var bytes = new byte[source.Length];
            await source.ReadExactlyAsync(bytes, Cancellation);
            if (LocalWorkspace.Hash(bytes) != hash)
                throw new IOException("File changed during upload: " + path);
            TransferObserved?.Invoke(new(path, 0, source.Length));
            await Stage(change, path, action, revision, bytes);
            TransferObserved?.Invoke(new(path, source.Length, source.Length));
            return;
        }
        var request = new { change, path, action, @base = revision, hash,
            size = source.Length, resolution = resolution is null ? null :
            new { head_revision = resolution.ExpectedBase, pending_hash = resolution.PendingHash,
                source = resolution.Source } };
        // The server replies with the session id and the offset where it wants the data to
        // continue; a nonzero offset resumes an earlier upload.
        var upload = await Post<UploadState>("v1/transfers/uploads", request);
        if (upload.Offset < 0 || upload.Offset > source.Length) throw new IOException("Invalid upload position.");
        source.Position = upload.Offset;
        var buffer = new byte[4 << 20];
        TransferObserved?.Invoke(new(path, upload.Offset, source.Length));
        // Sends 4 MiB chunks, each with its starting offset. For a 10 MiB file starting at 0, the
        // acknowledged offsets must be 4,194,304, then 8,388,608, then 10,485,760.
        while (source.Position < source.Length)
        {
            var offset = source.Position;
            var count = (int)Math.Min(buffer.Length, source.Length - offset);
            await source.ReadExactlyAsync(buffer.AsMemory(0, count), Cancellation);
            using var response = await Send(HttpMethod.Put,
                $"v1/transfers/uploads/{Uri.EscapeDataString(upload.Id)}" + Query(("offset", offset.ToString())),
                new ByteArrayContent(buffer, 0, count));
            upload = await response.Content.ReadFromJsonAsync<UploadState>(Json, Cancellation)
                ?? throw new IOException("Missing upload acknowledgement.");
            // Each acknowledgement must advance exactly by the bytes sent; anything else stops the
            // upload.
            if (upload.Offset != offset + count) throw new IOException("Invalid upload acknowledgement.");
            TransferObserved?.Invoke(new(path, upload.Offset, source.Length));
        }
        // Only after every byte is acknowledged is the session finished.
        await Command(HttpMethod.Post, $"v1/transfers/uploads/{Uri.EscapeDataString(upload.Id)}/finish");
    }

    /// <summary>
    /// A HEAD request gives the revision, hash and size. The body is then fetched in ranges of at
    /// most 4 MiB into a cache file named by the hash, so a later call for the same content resumes
    /// where the last one stopped. Returns the path of the checked file, which keeps its .part
    /// name, or an empty path for a deleted file.
    /// </summary>
    public async Task<DiskDownload> DownloadFile(string endpoint, string cache, string displayPath)
    {
        Directory.CreateDirectory(cache);
        using var metadataRequest = new HttpRequestMessage(HttpMethod.Head, endpoint);
        metadataRequest.Headers.Add("X-Mirara-Workspace-Views", "1");
        using var metadata = await http.SendAsync(metadataRequest, HttpCompletionOption.ResponseHeadersRead,
            Cancellation);
        if (!metadata.IsSuccessStatusCode) throw new ApiException(metadata.StatusCode,
            "Cannot read file transfer metadata.", "perform this operation");
        // These headers are parsed before the deleted check, so a deleted answer must still carry
        // them.
        var revision = int.Parse(metadata.Headers.GetValues("X-Mirara-Revision").Single());
        var hash = metadata.Headers.GetValues("X-Mirara-Blob-Hash").Single();
        if (metadata.Headers.TryGetValues("X-Mirara-Deleted", out var values) &&
            values.Single() == "true")
            return new(revision, "", true, "");
        var total = metadata.Content.Headers.ContentLength
            ?? throw new IOException("Missing download size.");
        // The hash must be 64 hex characters, since it becomes a file name and is compared with a
        // SHA-256 digest in hex.
        if (total < 0 || total > MaximumFileSize || hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            throw new IOException("Invalid download metadata.");
        var path = Path.Combine(cache, hash + ".part");
        // A cache entry that is a reparse point, such as a symbolic link, is refused rather than
        // opened.
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Unsafe transfer cache.");
        using (var partial = new FileStream(path, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None, 1 << 20, FileOptions.Asynchronous))
        {
            // A partial file longer than the stated size can't be a prefix of it, so it starts
            // over from zero.
            if (partial.Length > total) partial.SetLength(0);
            partial.Position = partial.Length;
            TransferObserved?.Invoke(new(displayPath, partial.Position, total));
            const int segment = 4 << 20;
            // For total 10,000,000 with 4,194,304 bytes already cached, the requests are
            // 4,194,304–8,388,607 and then 8,388,608–9,999,999.
            while (partial.Position < total)
            {
                var from = partial.Position;
                var to = Math.Min(total - 1, from + segment - 1);
                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Range = new(from, to);
                // The If-Match value ties each range to the hash read in the HEAD, and the 206 and
                // exact Content-Range checks refuse any other answer.
                request.Headers.TryAddWithoutValidation("If-Match", "\"" + hash + "\"");
                request.Headers.Add("X-Mirara-Workspace-Views", "1");
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                    Cancellation);
                if (response.StatusCode != HttpStatusCode.PartialContent ||
                    response.Content.Headers.ContentRange?.From != from ||
                    response.Content.Headers.ContentRange?.To != to ||
                    response.Content.Headers.ContentRange?.Length != total)
                    throw new IOException("File changed or the server could not resume this download. Refresh and retry.");
                try
                {
                    using var range = await response.Content.ReadAsStreamAsync(Cancellation);
                    var buffer = new byte[128 * 1024];
                    var remaining = to - from + 1;
                    while (remaining > 0)
                    {
                        var received = await range.ReadAsync(buffer.AsMemory(0,
                            (int)Math.Min(buffer.Length, remaining)), Cancellation);
                        if (received == 0) throw new IOException("Interrupted download.");
                        await partial.WriteAsync(buffer.AsMemory(0, received), Cancellation);
                        remaining -= received;
                    }
                    // One more read must return nothing, so a body longer than the requested range
                    // is refused.
                    if (await range.ReadAsync(buffer.AsMemory(0, 1), Cancellation) != 0)
                        throw new IOException("Download exceeded requested range.");
                    partial.Flush(true);
                }
                catch
                {
                    // Cutting back to the segment start keeps only complete segments on disk, so
                    // the next attempt resumes at a clean boundary.
                    partial.SetLength(from);
                    throw;
                }
                TransferObserved?.Invoke(new(displayPath, partial.Position, total));
            }
            partial.Position = 0;
            // The whole file is rehashed; on a mismatch it is truncated to zero so the retry
            // downloads everything again.
            if (!Convert.ToHexString(await SHA256.HashDataAsync(partial, Cancellation)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            {
                partial.SetLength(0);
                throw new IOException("Download integrity check failed; retry to download a clean copy.");
            }
        }
        // Sets the last-write time to now once the file passes its hash check.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        return new(revision, hash, false, path);
    }

}
