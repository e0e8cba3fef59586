// Stand-in for the Mirara server: what its administrators change. Accounts, groups, direct grants,
// the protection table (whose global super rows are the administrators), the sign-in policy,
// branding, the server's own five licence seats, workspace archives and the smoke clean-up, each
// change written to the audit log. Nothing here reaches a licence website.
using System.Text.Json;
using System.Text.Json.Nodes;
using Mirara.Core;
using SkiaSharp;

namespace MiraraServer;

public sealed partial class State
{
    const int Seats = 5;
    readonly Dictionary<string, AdminGroup> groups = [];
    readonly List<AuditEvent> audit = [];
    readonly List<ProtectionRevision> protections;
    readonly Dictionary<string, (string Workspace, Changelist[] Changes, Shelf[] Shelves)> archives = [];
    ServerBranding branding = new(0, null!);

    public static User Admin(User user) => user.Admin ? user : throw new Fail(403, "Administrator access is required.");
    void Audit(User actor, string action, string target, string detail = "") => audit.Add(new(NewId("a"), DateTimeOffset.UtcNow, actor.Name, action, target, detail));
    User Known(string name) => users.GetValueOrDefault(name) ?? throw new Fail(404, "No such user: " + name);
    static Account Account(User u) => new(u.Name, u.Admin, u.Disabled, u.FullName, u.Email, u.Licensed, u.Licensed ? "Assigned" : "No licence: source control refused");

    public Administration Snapshot() => new(users.Values.Select(Account).ToArray(),
        roles.Keys.Select(r => new AdminRepository(r, depot.Count(d => d.Key.Repo == r && !d.Value[^1].Deleted), workspaces.Values.Count(w => w.Repo == r),
            changes.Values.Count(c => c.Repo == r && c.Status == "pending" && c.Files.Count > 0))).ToArray(),
        roles.SelectMany(r => r.Value.Select(g => new RoleGrant(r.Key, g.Key, g.Value))).ToArray(),
        $"In memory: {blobs.Count} blobs, {blobs.Values.Sum(b => (long)b.Length)} bytes", groups.Values.ToArray(),
        tokens.Values.GroupBy(t => t.User.Name).Select(g => new AdminSession(g.Key, g.Count(), Policy.LifetimeHours == 0 ? DateTimeOffset.MaxValue : g.Max(t => t.Issued).AddHours(Policy.LifetimeHours))).ToArray(),
        workspaces.Values.Select(w => new AdminWorkspace(w.Name, w.Repo, w.Owner, w.Host, w.Root, Pending(w).Count())).ToArray(),
        locks.Values.ToArray(), audit.TakeLast(250).Reverse().ToArray());

    /// <summary>An account without a licence seat is refused source-control work.</summary>
    public static void SourceControl(User user, string path)
    {
        string[] routes = ["/v1/files", "/v1/file-rule", "/v1/history", "/v1/locks", "/v1/changelists", "/v1/changelist-directory", "/v1/shelves", "/v1/transfers",
            "/v1/workspaces/status", "/v1/workspaces/target", "/v1/workspaces/locks", "/v1/workspaces/sync", "/v1/workspaces/history"];
        if (!user.Licensed && (routes.Any(r => path.StartsWith(r, StringComparison.OrdinalIgnoreCase))
            || path.StartsWith("/v1/workspaces/", StringComparison.OrdinalIgnoreCase) && path.TrimEnd('/').EndsWith("/pending", StringComparison.OrdinalIgnoreCase)))
            throw new Fail(403, "This account has no server licence, so source-control work is refused. An administrator can assign one under Administration › Users.");
    }

    public void CreateUser(User actor, JsonObject body)
    {
        var name = Text(body, "username");
        if (name is not { Length: > 0 and <= 128 } || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) throw new Fail(400, "Use letters, numbers, dots, hyphens and underscores for the name.");
        if (users.ContainsKey(name)) throw new Fail(409, "The account " + name + " already exists.");
        CheckPassword(Text(body, "password"));
        users[name] = new(name, Text(body, "password"), false, Licensed: Flag(body, "provision_license") && users.Values.Count(u => u.Licensed) < Seats);
        Audit(actor, "user create", name, users[name].Licensed ? "licensed" : "");
    }
    public void ResetPassword(User actor, string name, JsonObject body)
    {
        CheckCurrent(actor, Text(body, "current_password")); Known(name);
        SetPassword(name, Text(body, "new_password"));
        Audit(actor, "password reset", name);
    }
    public void SetProfile(User actor, string name, string? fullName, string? email)
    {
        var user = Known(name);
        users[name] = user with { FullName = fullName ?? user.FullName, Email = fullName is null ? email ?? "" : user.Email };
        Audit(actor, fullName is null ? "user email" : "user profile", name);
    }
    /// <summary>Neither your own account nor the last enabled administrator can lose access.</summary>
    void Guard(User actor, string name)
    {
        if (Known(name).Name == actor.Name) throw new Fail(409, "Use another administrator to change your own account.");
        if (!users.Values.Any(u => u.Admin && !u.Disabled && u.Name != name)) throw new Fail(409, "This server requires at least one enabled administrator.");
    }
    /// <summary>Administrators are the global super rows of the protection table, so a change of
    /// role is saved as a new revision of it.</summary>
    public void SetAdmin(User actor, string name, bool admin)
    {
        Guard(actor, name);
        var rules = protections[^1].Rules.Where(r => !(IsSuper(r) && r.Subject == name));
        SaveProtections(actor, [.. rules, .. admin ? [Super(users[name])] : Array.Empty<ProtectionRule>()], (admin ? "Super granted to " : "Super removed from ") + name);
    }
    public void SetDisabled(User actor, string name, bool disabled)
    {
        Guard(actor, name);
        users[name] = users[name] with { Disabled = disabled };
        Revoke(name); Audit(actor, disabled ? "user disable" : "user enable", name);
    }
    public void RevokeSessions(User actor, string name) { Revoke(Known(name).Name); Audit(actor, "sessions revoke", name); }
    public void License(User actor, string name, bool licensed)
    {
        var user = Known(name);
        if (licensed && !user.Licensed && users.Values.Count(u => u.Licensed) >= Seats) throw new Fail(409, "All five server licences are assigned. Release one first.");
        if (!licensed && (user.Name == actor.Name || user.Admin)) throw new Fail(409, "A Super account keeps its licence.");
        users[name] = user with { Licensed = licensed };
        Audit(actor, licensed ? "licence assign" : "licence release", name);
    }
    /// <summary>The server's own seats; it is linked to no website account.</summary>
    public JsonObject LicenseInfo() => new()
    {
        ["server_id"] = serverId, ["active_users"] = users.Values.Count(u => u.Licensed), ["seats"] = Seats, ["linked"] = false, ["expires"] = 0,
        ["state"] = "Five free seats of this server. It is not linked to a website account.", ["portal"] = "", ["pair_code"] = "", ["write_paused"] = false,
        ["total_users"] = users.Count, ["unlicensed_users"] = users.Values.Count(u => !u.Licensed), ["admin_accounts"] = users.Values.Count(u => u.Admin && !u.Disabled),
        ["desktop_seats"] = Seats, ["authorized_accounts"] = Seats, ["active_seats"] = new JsonObject { ["used"] = users.Values.Count(u => u.Licensed) },
    };
    readonly string serverId = NewId("server-");

    public void SaveGroup(User actor, string name, JsonObject body)
    {
        groups[name] = new(name, Text(body, "description"), Field(body, "members")?.Deserialize<string[]>() ?? [],
            Field(body, "grants")?.Deserialize<Dictionary<string, string>>() ?? [], Flag(body, "all_users"));
        Audit(actor, "group save", name);
    }
    public void DeleteGroup(User actor, string name)
    {
        if (!groups.Remove(name)) throw new Fail(404, "No such group: " + name);
        Audit(actor, "group delete", name);
    }
    /// <summary>Sets or, with an empty role, removes a user's direct grant.</summary>
    public void Grant(User actor, JsonObject body)
    {
        var (repo, subject, role) = (Text(body, "repo"), Text(body, "subject"), Text(body, "role"));
        if (!roles.ContainsKey(repo)) throw new Fail(404, "Repository not found.");
        if (!Maintainer(actor, repo)) throw new Fail(403, "Maintainer access is required.");
        if (role is not ("" or "reader" or "writer" or "maintainer")) throw new Fail(400, "Choose reader, writer or maintainer.");
        Known(subject);
        if (role == "") roles[repo].Remove(subject); else roles[repo][subject] = role;
        Audit(actor, "grant", repo, subject + ": " + (role == "" ? "none" : role));
    }
    public void CreateDepot(User actor, string name) { CreateRepository(actor, name); Audit(actor, "depot create", name); }

    /// <summary>Releases a checkout only while its owner and time are still those shown.</summary>
    public void ReleaseLock(User actor, JsonObject body)
    {
        var key = (Text(body, "repo"), Text(body, "path"));
        if (locks.GetValueOrDefault(key) is not { } found || found.User != Text(body, "user") || found.CreatedAt != Field(body, "created_at")?.GetValue<DateTimeOffset>())
            throw new Fail(409, "The checkout changed since it was shown. Refresh and try again.");
        locks.Remove(key); Audit(actor, "checkout release", found.Repo + "/" + found.Path, found.User);
    }
    /// <summary>Reverts entries of another user's pending changelist on the server, keeping them in
    /// a recovery shelf, and releases the listed checkouts that still match.</summary>
    public void AdminRevert(User actor, string id, JsonObject body)
    {
        var change = Change(actor, id); var files = Field(body, "files")!.Deserialize<ChangeFile[]>(Web)!;
        foreach (var f in files) if (change.Files.GetValueOrDefault(f.Path) != f) throw new Fail(409, "The changelist changed: " + f.Path);
        var shelf = new Shelf(NewId("s"), change.Workspace, change.Repo, change.User, "Recovered from " + change.DisplayName + " by " + actor.Name, files.ToDictionary(f => f.Path), DateTimeOffset.UtcNow, change.Id);
        shelves[shelf.Id] = shelf;
        foreach (var f in files) change.Files.Remove(f.Path);
        foreach (var l in (Field(body, "allow_conflict") as JsonObject ?? []).Select(p => p.Value!.Deserialize<FileLock>(Api.Json)!))
            if (locks.GetValueOrDefault((l.Repo, l.Path)) == l) locks.Remove((l.Repo, l.Path));
        Audit(actor, "pending revert", change.Workspace, string.Join(", ", files.Select(f => f.Path)));
    }

    /// <summary>Moves a workspace's pending changelists and shelves into an archive and releases its
    /// checkouts; reloading brings them back, but not the checkouts.</summary>
    public void Archive(User actor, string name)
    {
        Workspace(actor, name);
        if (archives.Values.Any(a => a.Workspace == name)) throw new Fail(409, "This workspace is already archived.");
        var id = NewId("r");
        archives[id] = (name, changes.Values.Where(c => c.Workspace == name && c.Status == "pending").Select(c => c with { Files = new(c.Files) }).ToArray(), shelves.Values.Where(s => s.Workspace == name).ToArray());
        foreach (var c in archives[id].Changes) if (c.Default) changes[c.Id].Files.Clear(); else changes.Remove(c.Id);
        foreach (var s in archives[id].Shelves) shelves.Remove(s.Id);
        foreach (var k in locks.Values.Where(l => l.Workspace == name).Select(l => (l.Repo, l.Path)).ToArray()) locks.Remove(k);
        Audit(actor, "workspace archive", name, id);
    }
    public void Reload(User actor, string id)
    {
        var archive = archives.GetValueOrDefault(id);
        if (archive.Workspace is null) throw new Fail(404, "Archive not found.");
        if (Pending(Workspace(actor, archive.Workspace)).Any()) throw new Fail(409, "Submit or revert the workspace's new pending files first.");
        archives.Remove(id);
        foreach (var c in archive.Changes) if (c.Default) foreach (var f in c.Files) changes[c.Id].Files[f.Key] = f.Value; else changes[c.Id] = c;
        foreach (var s in archive.Shelves) shelves[s.Id] = s;
        Audit(actor, "workspace reload", archive.Workspace, id);
    }

    /// <summary>The test workspaces that Core names smoke fixtures, and their repositories unless a
    /// real workspace uses them; removing deletes both.</summary>
    public SmokeCleanup Smoke(User actor, bool remove)
    {
        var fixtures = workspaces.Values.Where(w => WorkspaceViews.IsSmokeFixture(w.Name, w.Repo)).ToArray();
        var repos = fixtures.Select(w => w.Repo).Distinct().Where(r => !workspaces.Values.Any(w => w.Repo == r && !fixtures.Contains(w))).ToArray();
        if (remove)
        {
            foreach (var w in fixtures) Drop(w.Name);
            foreach (var r in repos)
            {
                roles.Remove(r); policies.Remove(r); streams.Remove(r);
                foreach (var k in depot.Keys.Where(k => k.Repo == r).ToArray()) depot.Remove(k);
                foreach (var k in locks.Keys.Where(k => k.Repo == r).ToArray()) locks.Remove(k);
                foreach (var k in fileRules.Keys.Where(k => k.Repo == r).ToArray()) fileRules.Remove(k);
                foreach (var c in changes.Values.Where(c => c.Repo == r).ToArray()) changes.Remove(c.Id);
            }
            Audit(actor, "smoke cleanup", string.Join(", ", fixtures.Select(w => w.Name)), string.Join(", ", repos));
        }
        return new(fixtures.Select(w => w.Name).ToArray(), repos);
    }

    static ProtectionRule Super(User u) => new("user", u.Name, "*", "...", "super", "");
    /// <summary>A global super row: its user is an administrator.</summary>
    static bool IsSuper(ProtectionRule r) => r.Role == "super" && r.SubjectType == "user" && r.Repo == "*" && r.Path == "...";
    public ProtectionTable Protections() => new(protections[^1].Rules, protections[^1].Revision.ToString());
    public ProtectionRevision[] ProtectionHistory() => Enumerable.Reverse(protections).ToArray();
    public ProtectionRevision ProtectionRevision(int revision) => protections.FirstOrDefault(p => p.Revision == revision) ?? throw new Fail(404, "No such permission revision.");
    /// <summary>Saves a table at the version it was read; its global super rows decide who is an
    /// administrator, and an account whose role changes is signed out.</summary>
    public void SaveProtections(User actor, ProtectionRule[] rules, string description, string? version = null)
    {
        if (version is not null && version != Protections().Version) throw new Fail(409, "Another administrator changed the permissions. Reload them.");
        var admins = rules.Where(IsSuper).Select(r => r.Subject).ToHashSet();
        if (!admins.Contains(actor.Name)) throw new Fail(409, "Keep your own Super row.");
        foreach (var u in users.Values.Where(u => u.Admin != admins.Contains(u.Name)).ToArray()) { users[u.Name] = u with { Admin = !u.Admin }; Revoke(u.Name); }
        protections.Add(new(protections[^1].Revision + 1, DateTimeOffset.UtcNow, actor.Name, description, rules));
        Audit(actor, "protections", "revision " + protections[^1].Revision, description);
    }

    /// <summary>Valid sessions count their new lifetime from now.</summary>
    public void SaveSessionPolicy(User actor, JsonObject body)
    {
        if (Number(body, "version") != Policy.Version) throw new Fail(409, "Another administrator changed this policy.");
        var hours = Number(body, "lifetime_hours");
        if (hours is < 0 or > 8760) throw new Fail(400, "Choose 1 to 8760 hours, or no expiry.");
        Policy = new(Policy.Version + 1, hours, Flag(body, "allow_saved_sign_in"));
        foreach (var t in tokens.Keys.ToArray()) tokens[t] = tokens[t] with { Issued = DateTimeOffset.UtcNow };
        Audit(actor, "session policy", "", hours + " hours");
    }

    public ServerBranding Branding => branding;
    public void SaveBranding(User actor, JsonObject body)
    {
        Admin(actor);
        if (Number(body, "version") != branding.Version) throw new Fail(409, "Another administrator changed the server image.");
        var draft = Text(body, "draft"); var png = draft == "" ? null : Convert.FromBase64String(draft);
        if (png?.Length > 1 << 20) throw new Fail(400, "Choose an image no larger than 1 MiB.");
        branding = new(branding.Version + 1, png!, Text(body, "name"));
        Audit(actor, png is null ? "branding remove" : "branding save", "");
    }
    /// <summary>Rasterizes an SVG to PNG for the image editor, without storing it.</summary>
    public ServerBranding PreviewSvg(User actor, byte[] svg)
    {
        Admin(actor);
        try
        {
            using var image = new Svg.Skia.SKSvg();
            if (image.Load(new MemoryStream(svg)) is null) throw new InvalidDataException("no picture");
            using var png = new MemoryStream();
            image.Save(png, SKColors.Transparent, SKEncodedImageFormat.Png, 100, 1, 1);
            return new(branding.Version, png.ToArray());
        }
        catch (Exception e) when (e is not Fail) { throw new Fail(400, "The SVG image could not be read: " + e.Message); }
    }
}
