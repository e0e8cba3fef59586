/*
 * Unit tests for the Core rules that need no server, each building its inputs in memory or in a
 * fresh temporary folder and asserting exact results. Ignore patterns, diffs, merges, command
 * gating, folder binding, address checks, logs, search, access, views and signed updates each get
 * one test. Message texts and orderings are compared literally, so rewording a message in Core
 * fails these tests. The File and Context helpers build the rows and contexts the availability
 * test needs, and Admin builds the administration data shared by the two access tests.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Mirara.Core;

namespace Mirara.Tests;

/// <summary>The Core rules that the jobs rest on and that need no server.</summary>
public class CoreRuleTests
{
    /// <summary>
    /// The diff and merge APIs take byte arrays, so text inputs are turned into UTF-8 bytes first.
    /// </summary>
    static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void IgnoreRulesLastMatchWinsAndFoldersAnchor()
    {
        // The rules, in order: a comment, a glob, a negation that re-includes keep.log, a folder
        // rule, a root-anchored name and a recursive ** pattern with a one-character ? wildcard.
        var rules = new IgnoreRules("# build output\n*.log\n!keep.log\nbin/\n/top.txt\ndocs/**/draft?.md\n");
        Assert.True(rules.IsIgnored("a/b/run.log"));
        // keep.log matches *.log first, but the later !keep.log also matches and wins, so the last
        // matching rule decides.
        Assert.False(rules.IsIgnored("keep.log"));
        // A trailing slash rule matches that folder at any depth, so src/bin/x.dll is ignored.
        Assert.True(rules.IsIgnored("src/bin/x.dll"));
        Assert.True(rules.IsIgnored("top.txt"));
        // The leading slash anchors /top.txt to the root, so the same name one folder down stays
        // tracked.
        Assert.False(rules.IsIgnored("a/top.txt"));
        Assert.True(rules.IsIgnored("docs/a/b/draft1.md"));
        // ? stands for exactly one character, so draft12 does not match draft?.
        Assert.False(rules.IsIgnored("docs/draft12.md"));
        // Even a catch-all * leaves the ignore file itself tracked.
        Assert.False(new IgnoreRules("*").IsIgnored(".miraraignore"));
        // Expected true here, where the only include is the !keep.log rule.
        Assert.True(rules.HasIncludes);
        // Patterns that climb out of the root or use backslashes throw IOException when the rules
        // are built, rather than being skipped.
        Assert.Throws<IOException>(() => new IgnoreRules("../secret"));
        Assert.Throws<IOException>(() => new IgnoreRules("a\\b"));
    }

    [Fact]
    public void TextDiffListsLinesAndRefusesBinary()
    {
        // Before a,b,c against after a,x,c,d: b becomes x and d is appended, which counts as two
        // added lines and one removed.
        var diff = TextDiff.Compare(Utf8("a\nb\nc"), Utf8("a\nx\nc\nd"));
        Assert.True(diff.IsText);
        Assert.Equal("2 added lines · 1 removed lines", diff.Summary);
        // Kinds use diff markers, a space for kept, - for removed and + for added, and the removal
        // comes before the addition that replaces it.
        Assert.Equal(new[] { " ", "-", "+", " ", "+" }, diff.Lines.Select(l => l.Kind));
        Assert.Equal((int?)2, diff.Lines[1].BeforeLine);
        Assert.Equal((int?)4, diff.Lines[4].AfterLine);
        // CRLF against LF with equal text gives the line-ending summary instead of line counts.
        Assert.Equal("Text matches; byte differences are line endings.", TextDiff.Compare(Utf8("a\r\nb"), Utf8("a\nb")).Summary);
        // These byte inputs are reported as not text.
        Assert.False(TextDiff.Compare([0xff, 0xfe], [0x00]).IsText);
        // Identical input yields no lines at all, not a list of kept lines.
        Assert.Empty(TextDiff.Compare(Utf8("same"), Utf8("same")).Lines);
    }

    [Fact]
    public void ThreeWayMergeJoinsSeparateEditsAndStopsOnOverlap()
    {
        var baseline = Utf8("one\ntwo\nthree\nfour\n");
        // Ours edits the first line and theirs edits the fourth, so the edits do not touch and
        // both are applied.
        var merged = ThreeWayMerge.Merge(baseline, Utf8("ONE\ntwo\nthree\nfour\n"), Utf8("one\ntwo\nthree\nFOUR\n"));
        Assert.Equal("ONE\ntwo\nthree\nFOUR\n", Encoding.UTF8.GetString(merged.Bytes!));
        // Both sides change the second line differently, so the merge returns no bytes and a
        // summary naming the overlap.
        var conflict = ThreeWayMerge.Merge(baseline, Utf8("one\nmine\nthree\nfour\n"), Utf8("one\ntheirs\nthree\nfour\n"));
        Assert.Null(conflict.Bytes);
        Assert.Contains("overlapping", conflict.Summary);
        // When one side equals the base, the other side's bytes are the result.
        Assert.Equal(Utf8("x"), ThreeWayMerge.Merge(Utf8("b"), Utf8("b"), Utf8("x")).Bytes);
        // Inputs that are not text give no merged bytes.
        Assert.Null(ThreeWayMerge.Merge([1, 0], [2, 0xff], [3, 0xfe]).Bytes);
    }

    /// <summary>
    /// Builds a row whose remote side exists only when head is above zero; the remote gets have !=
    /// head as its fifth argument and, when a pending changelist is named, an edit action.
    /// </summary>
    static LocalFile File(string path, string state, int have, int head, string pending = "", string checkout = "") =>
        new(path, state, have, head, pending, "h", true, head == 0 ? null : new RemoteFile(path, have, head, false, have != head, pending, pending == "" ? "" : "edit")) { Checkout = checkout };

    /// <summary>
    /// Uses the selection for both file lists and adds a baseline for each selected file whose have
    /// revision is above zero.
    /// </summary>
    static CommandContext Context(string? role, IReadOnlyList<LocalFile> selection, Changelist? change = null, bool busy = false, WorkspaceSettings? settings = null) =>
        new(true, busy, false, role, true, true, true, settings, change, selection, selection,
            selection.Where(f => f.Have > 0).ToDictionary(f => f.Path, f => new Baseline(f.Have, "h", false)));

    [Fact]
    public void CommandAvailabilityGatesByTierRoleAndFileState()
    {
        var current = File("a.txt", "Up to date", 2, 2);
        var behind = File("b.txt", "Needs sync", 1, 3);
        // A busy workspace disables even commands of the Always tier.
        Assert.Equal("Wait for the current operation to finish.", CommandAvailability.DisabledReason(WorkspaceCommand.Always, Context("writer", [], busy: true)));
        // With Connected turned off, Connected-tier commands ask for a server connection.
        Assert.Equal("Connect to a server first.", CommandAvailability.DisabledReason(WorkspaceCommand.Connected, Context("writer", []) with { Connected = false }));
        // Checkout needs the writer role: a reader gets the role message, and a writer gets null,
        // which means enabled.
        Assert.Equal("Writer access is required.", CommandAvailability.DisabledReason(WorkspaceCommand.Checkout, Context("reader", [current])));
        Assert.Null(CommandAvailability.DisabledReason(WorkspaceCommand.Checkout, Context("writer", [current])));
        // Branching needs maintainer, so writer is not enough.
        Assert.Equal("Maintainer access is required to branch files.", CommandAvailability.DisabledReason(WorkspaceCommand.BranchFiles, Context("writer", [current])));
        // Sync needs only reader but is disabled when no selected file is behind: have 1 with head
        // 3 is behind, have 2 with head 2 is current.
        Assert.Null(CommandAvailability.DisabledReason(WorkspaceCommand.Sync, Context("reader", [behind])));
        Assert.Equal("Selected files are already up to date.", CommandAvailability.DisabledReason(WorkspaceCommand.Sync, Context("reader", [current])));
        // With ManualSyncBeforeCheckout set, a file behind its head cannot be checked out until it
        // is synced.
        Assert.Equal("This workspace requires Sync before checkout.", CommandAvailability.CheckoutProblem(behind,
            Context("writer", [behind], settings: new("w", "r", "u", "/", "h", false, ManualSyncBeforeCheckout: true))));
        // The problem text starts with the file's own Checkout text.
        Assert.StartsWith("Locked by bob", CommandAvailability.CheckoutProblem(current with { Checkout = "Locked by bob" }, Context("writer", [current])));
        // Submit needs a pending changelist in the context.
        Assert.Equal("Select a pending changelist first.", CommandAvailability.DisabledReason(WorkspaceCommand.Submit, Context("writer", [current])));
        // A pending changelist with one edit entry for a.txt; the next assertion marks the row as
        // pending in c1 to match it.
        var change = new Changelist("c1", "w", "r", "u", "", "pending", new() { ["a.txt"] = new("a.txt", "edit", 2, "h", 1) }, default);
        Assert.Null(CommandAvailability.DisabledReason(WorkspaceCommand.Submit, Context("writer", [current with { Pending = "c1" }], change)));
        // A changelist that still holds files cannot be deleted.
        Assert.Equal("Move or revert its files before deleting this changelist.", CommandAvailability.DisabledReason(WorkspaceCommand.DeleteChange, Context("writer", [], change)));
        Assert.Null(CommandAvailability.DisabledReason(WorkspaceCommand.Merge, Context("writer", [current], change)));
        // Merge is refused for each selected file that is behind, and the reason begins with that
        // file's path.
        Assert.StartsWith("b.txt: Sync to the latest revision", CommandAvailability.DisabledReason(WorkspaceCommand.Merge, Context("writer", [behind], change)));
        Assert.True(CommandAvailability.NeedsSync(behind));
        // A file that is behind can no longer be synced once it is pending in a changelist.
        Assert.False(CommandAvailability.CanSync(behind with { Pending = "c1" }));
        // Diff against have is open to readers on an up-to-date file.
        Assert.Null(CommandAvailability.DisabledReason(WorkspaceCommand.DiffHave, Context("reader", [current])));
    }

    [Fact]
    public void WorkspaceFoldersRefuseUnsafeRootsAndMatchTheirIdentity()
    {
        var root = Directory.CreateTempSubdirectory("mirara-folder-").FullName;
        // Relative paths are refused.
        Assert.Throws<IOException>(() => WorkspaceFolders.Validate("relative/path"));
        // A filesystem root is refused; any exception type is accepted here.
        Assert.ThrowsAny<Exception>(() => WorkspaceFolders.Validate(Path.GetPathRoot(root)!));
        // A trailing separator is trimmed, and the validated path is returned.
        Assert.Equal(root, WorkspaceFolders.Validate(root + Path.DirectorySeparatorChar));
        // Creating and disposing a LocalWorkspace binds the folder to this server, user, workspace
        // and repository.
        using (new LocalWorkspace(root, "http://127.0.0.1:1", "ann", "ws", "game")) { }
        // Matches is true for the same identity, false for another user and false for a folder
        // that does not exist.
        Assert.True(WorkspaceFolders.Matches(root, "http://127.0.0.1:1", "ann", "ws", "game"));
        Assert.False(WorkspaceFolders.Matches(root, "http://127.0.0.1:1", "bob", "ws", "game"));
        Assert.False(WorkspaceFolders.Matches(Path.Combine(root, "missing"), "http://127.0.0.1:1", "ann", "ws", "game"));
        // A folder inside an already bound workspace is refused.
        Assert.Throws<IOException>(() => WorkspaceFolders.Validate(Path.Combine(root, "inner")));
        // Binding the same folder for a different user throws.
        Assert.Throws<IOException>(() => new LocalWorkspace(root, "http://127.0.0.1:1", "bob", "ws", "game"));
    }

    [Fact]
    public void ApiTakesHttpsOrLoopbackHttpOnly()
    {
        // A trailing slash is dropped from the stored Address.
        Assert.Equal("https://mirara.example", new Api("https://mirara.example/").Address);
        Assert.Equal("http://127.0.0.1:5000", new Api("http://127.0.0.1:5000").Address);
        Assert.Equal("http://localhost:5000", new Api("http://localhost:5000").Address);
        Assert.Throws<InvalidOperationException>(() => new Api("http://mirara.example"));
        // A path after the host and credentials embedded in the address are both refused.
        Assert.Throws<InvalidOperationException>(() => new Api("https://mirara.example/sub"));
        Assert.Throws<InvalidOperationException>(() => new Api("https://user:pw@mirara.example"));
    }

    [Fact]
    public void ActivityLogKeepsTheNewestAndFilters()
    {
        var log = new ActivityLog();
        for (var i = 0; i < 502; i++) log.Add(LogLevel.Message, "line " + i);
        // The one-argument Add records a Warning.
        log.Add("Careful");
        Assert.Equal(500, log.Entries.Count);
        Assert.Equal("line 3", log.Entries[0].Text);
        Assert.Equal(LogLevel.Warning, log.Entries[^1].Level);
        // Rendering keeps only the chosen levels and applies a text filter without regard to case,
        // since care matches Careful.
        var text = log.Render(new HashSet<LogLevel> { LogLevel.Warning }, "care");
        Assert.EndsWith("[Warning] Careful", text);
        Assert.DoesNotContain("line", text);
        // When no entry has a chosen level, the result is an empty string.
        Assert.Equal("", log.Render(new HashSet<LogLevel> { LogLevel.Error }));
    }

    [Fact]
    public void FileSearchMatchesWildcardsAndScopes()
    {
        var rows = new[]
        {
            File("Content/Hero.uasset", "Up to date", 1, 1),
            File("Content/Maps/Level.umap", "Up to date", 1, 1),
            new LocalFile("Notes.txt", "New", 0, 0, "", "h", true, null),
            new LocalFile("Old.txt", "Deleted", 1, 2, "", "", false, new RemoteFile("Old.txt", 1, 2, true, true, "", "")),
        };
        // *.umap finds the map inside its subfolder, so the wildcard matches across folders.
        Assert.Equal(new[] { "Content/Maps/Level.umap" }, FileSearch.Find(rows, "*.umap", "All", false, false).Select(f => f.Path));
        // Plain text is matched without regard to case, so content/h finds Content/Hero.uasset.
        Assert.Equal(new[] { "Content/Hero.uasset" }, FileSearch.Find(rows, "content/h", "All", false, false).Select(f => f.Path));
        // With the last flag set, the same lower-case query finds nothing.
        Assert.Empty(FileSearch.Find(rows, "content/h", "All", false, true));
        // The Server scope leaves out rows with no remote file, such as the new Notes.txt.
        Assert.Empty(FileSearch.Find(rows, "Notes", "Server", false, false));
        // The deleted Old.txt is found only when the fourth argument is true.
        Assert.Empty(FileSearch.Find(rows, "Old", "All", false, false));
        Assert.Single(FileSearch.Find(rows, "Old", "Server", true, false));
        // A blank query returns nothing rather than every row.
        Assert.Empty(FileSearch.Find(rows, "  ", "All", true, false));
    }

    /// <summary>
    /// Three accounts: a plain user with direct grants and membership in one group, an admin and a
    /// disabled account, over two repositories.
    /// </summary>
    static Administration Admin() => new(
        [new Account("ann", false), new Account("root", true), new Account("gone", false, Disabled: true)],
        [new AdminRepository("game", 1, 1, 0), new AdminRepository("tools", 1, 1, 0)],
        [new RoleGrant("game", "ann", "reader"), new RoleGrant("tools", "ann", "maintainer")],
        "", [new AdminGroup("artists", "", ["ann"], new() { ["game"] = "writer", ["tools"] = "reader" })], null, null, null, null);

    [Fact]
    public void AccessSummaryTakesTheHighestGrant()
    {
        var admin = Admin();
        var ann = AccessSummary.ForUser(admin, admin.Users[0]);
        // In each repository the highest role wins: the group's writer beats the direct reader on
        // game, and the direct maintainer beats the group's reader on tools.
        Assert.Equal(new[] { "writer", "maintainer" }, ann.Select(p => p.Role));
        // Sources lists each contributing grant, here the direct grant first and then the group.
        Assert.Equal("Direct: reader; Group artists: writer", ann[0].Sources);
        // Without groups, only the direct grants remain.
        Assert.Equal(new[] { "reader", "maintainer" }, AccessSummary.ForUser(admin with { Groups = null }, admin.Users[0]).Select(p => p.Role));
        // Admin accounts show admin and disabled accounts show disabled in every repository
        // returned.
        Assert.All(AccessSummary.ForUser(admin, admin.Users[1]), p => Assert.Equal("admin", p.Role));
        Assert.All(AccessSummary.ForUser(admin, admin.Users[2]), p => Assert.Equal("disabled", p.Role));
    }

    [Fact]
    public void ProtectionAccessLastRuleWinsWithinTheRepositoryGrant()
    {
        var admin = Admin();
        // Makes protection rules for the game repository with an empty final field.
        ProtectionRule Rule(string type, string subject, string path, string role) => new(type, subject, "game", path, role, "");
        // The group rule covers groups starting with art, except artless, and sets Content/... to
        // reader; the later user rule sets Content/Maps to maintainer.
        var rules = new[] { Rule("group", "art*,!artless", "Content/...", "reader"), Rule("user", "ann", "Content/Maps", "maintainer") };
        // Under Content the group rule caps the user at reader, below the writer role the group
        // grants on the repository.
        Assert.Equal("reader", ProtectionAccess.ForPath(admin, rules, "user", "ann", "game", "Content/Hero.uasset").Role);
        // In Content/Maps the last matching rule asks for maintainer, but the repository grant is
        // writer, so the result is held at writer and says so.
        var limited = ProtectionAccess.ForPath(admin, rules, "user", "ann", "game", "Content/Maps/Level.umap");
        Assert.Equal("writer", limited.Role);
        Assert.EndsWith("(limited by repository grant)", limited.Sources);
        // A path no rule matches keeps the repository grant.
        Assert.Equal("writer", ProtectionAccess.ForPath(admin, rules, "user", "ann", "game", "Source/Main.cpp").Role);
        // A disabled account gets none.
        Assert.Equal("none", ProtectionAccess.ForPath(admin, rules, "user", "gone", "game", "Source/Main.cpp").Role);
        // Subjects are comma-separated globs with ! exclusions.
        Assert.True(ProtectionAccess.SubjectMatches("dev*,!devops", "developers"));
        Assert.False(ProtectionAccess.SubjectMatches("dev*,!devops", "devops"));
        // A plain path matches itself and anything beneath it, but not a longer name sharing its
        // prefix, and * stays within one folder.
        Assert.True(ProtectionAccess.PathMatches("src", "src/a.cs"));
        Assert.False(ProtectionAccess.PathMatches("src", "srcx/a.cs"));
        Assert.False(ProtectionAccess.PathMatches("src/*.cs", "src/a/b.cs"));
    }

    [Fact]
    public void WorkspaceViewMapsBothWaysAndHonoursExcludes()
    {
        // A classic view with a Content mapping, an exclusion for Content/Raw marked by the true
        // flag and a renaming *.ini mapping into Config.
        var view = new WorkspaceView("classic", "", [
            new("//game/Content/...", "Content/..."), new("//game/Content/Raw/...", "Content/Raw/...", true), new("//game/*.ini", "Config/*.ini")]);
        Assert.Equal("//game/Content/Hero.uasset", view.DepotPath("Content/Hero.uasset"));
        // The later exclusion removes Content/Raw, even though the first mapping covers it.
        Assert.Null(view.DepotPath("Content/Raw/hero.psd"));
        // Wildcards map back as well: Config/Default.ini goes to //game/Default.ini.
        Assert.Equal("//game/Default.ini", view.DepotPath("Config/Default.ini"));
        // A path outside every mapping has no depot path.
        Assert.Null(view.DepotPath("Source/Main.cpp"));
        // A stream view with no mappings places every path under //<stream>/, here main.
        Assert.Equal("//main/Source/Main.cpp", new WorkspaceView("stream", "main", []).DepotPath("Source/Main.cpp"));
        Assert.Null(view.ValidationError);
        // The basic preset maps the whole game repository one to one.
        Assert.Equal("//game/x.txt", WorkspaceViews.Generate(WorkspaceMode.Classic, "game", "ws", PresetKind.Basic).DepotPath("x.txt"));
        // A view made only of exclusions is invalid.
        Assert.Equal("Include at least one depot or folder.", WorkspaceViews.Custom(WorkspaceMode.Classic, "game", "ws", [new("//game/...", "...", true)]).ValidationError);
        // A client side that climbs out with .. and a depot side without the leading // are both
        // invalid.
        Assert.NotNull(WorkspaceViews.Custom(WorkspaceMode.Classic, "game", "ws", [new("//game/...", "../out/...")]).ValidationError);
        Assert.NotNull(WorkspaceViews.Custom(WorkspaceMode.Classic, "game", "ws", [new("game/...", "...")]).ValidationError);
    }

    [Fact]
    public void ProductUpdatesTrustOnlySignedCurrentReleasesAndSafeArchives()
    {
        // A fresh 2048-bit key signs the release documents, and its public key in PEM form is what
        // Verify receives.
        using var rsa = RSA.Create(2048);
        var key = rsa.ExportSubjectPublicKeyInfoPem();
        var folder = Directory.CreateTempSubdirectory("mirara-update-").FullName;
        var archive = Path.Combine(folder, "update.zip");
        // An archive holding exactly the two expected names, each containing its own name as text.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        foreach (var name in new[] { "Mirara.exe", "Mirara.Core.dll" })
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
        var bytes = System.IO.File.ReadAllBytes(archive);
        // Signs the JSON form of a release with PKCS#1 v1.5 and SHA-256, and returns the payload
        // and signature as base64.
        SignedDocument Sign(object release)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(release, Api.Json);
            return new(Convert.ToBase64String(payload), Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A release valid now: the size and upper-case hex SHA-256 of the archive, Expires an hour
        // ahead and the next time a minute back.
        var good = new DesktopRelease("9.0.0", "desktop-update", "windows-x64", "preview", bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)), now + 3600, now - 60, "Notes");
        var release = ProductUpdates.Verify(Sign(good), key);
        Assert.Equal("Notes", release.Notes);
        Assert.True(ProductUpdates.IsNewer(release));
        // Without the key argument, the signature made with this locally created key does not
        // verify.
        Assert.Equal("Update publisher signature is invalid.", Assert.Throws<IOException>(() => ProductUpdates.Verify(Sign(good))).Message);
        // An expired document and a changed channel are both refused, even though they are
        // correctly signed.
        Assert.Throws<IOException>(() => ProductUpdates.Verify(Sign(good with { Expires = now - 1 }), key));
        Assert.Throws<IOException>(() => ProductUpdates.Verify(Sign(good with { Channel = "stable" }), key));
        // A payload with a different Size paired with the old signature fails as an invalid
        // signature.
        var tampered = Sign(good) with { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(good with { Size = 1 }, Api.Json)) };
        Assert.Equal("Update publisher signature is invalid.", Assert.Throws<IOException>(() => ProductUpdates.Verify(tampered, key)).Message);
        // The archive's length and hash match the release, so this returns without throwing.
        ProductUpdates.VerifyArchive(archive, release);
        // A hash that differs from the archive's is refused.
        Assert.Throws<IOException>(() => ProductUpdates.VerifyArchive(archive, release with { Sha256 = new string('0', 64) }));
        // Extract returns the staging folder it filled.
        var staged = ProductUpdates.Extract(archive, Path.Combine(folder, "staged"), release);
        Assert.Equal("Mirara.exe", System.IO.File.ReadAllText(Path.Combine(staged, "Mirara.exe")));
        var unsafeArchive = Path.Combine(folder, "unsafe.zip");
        // This archive has an entry in a subfolder, outside the expected layout.
        using (var zip = ZipFile.Open(unsafeArchive, ZipArchiveMode.Create)) { zip.CreateEntry("Mirara.exe"); zip.CreateEntry("plugins/evil.dll"); }
        var unsafeBytes = System.IO.File.ReadAllBytes(unsafeArchive);
        // Size and hash are set to match, so only the layout check can fail.
        var unsafeRelease = release with { Size = unsafeBytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(unsafeBytes)) };
        Assert.Equal("Unsafe update archive layout.", Assert.Throws<IOException>(() => ProductUpdates.Extract(unsafeArchive, Path.Combine(folder, "other"), unsafeRelease)).Message);
        // A refused extraction leaves no target folder behind.
        Assert.False(Directory.Exists(Path.Combine(folder, "other")));
    }
}
