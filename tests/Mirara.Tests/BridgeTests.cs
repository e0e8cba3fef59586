/*
 * Runs the bridge executable as a child process and checks its line-by-line JSON replies. The
 * first test writes to the process streams directly. The others sign users in through TestServer
 * and send commands through Bridge: Ok returns the parsed reply, Error returns the error text, and
 * Bridge.Row picks one file row from a reply. The tests cover workspace listing, connecting,
 * adding, submitting, syncing, checkout, deleting, older revisions, revert and error messages. A
 * session must connect before any file command; until then every such command is refused.
 */
using System.Diagnostics;

namespace Mirara.Tests;

/// <summary>The Unreal bridge as Unreal runs it, against the server stand-in: one JSON request a
/// line on stdin, one reply a line.</summary>
public class BridgeTests
{
    [Fact]
    public async Task BridgeAnswersEachLineAndEndsWithItsInput()
    {
        // The bridge is started with dotnet from the test output folder. Both streams are
        // redirected so the test can write requests and read the replies in order.
        using var bridge = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Mirara.UnrealBridge.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        // A malformed line is sent first. It gets its own error reply, and the next line is still
        // answered, so one bad request does not stop the bridge.
        await bridge.StandardInput.WriteLineAsync("{not json");
        await bridge.StandardInput.WriteLineAsync("{\"command\":\"status\"}");
        // Stdin is closed before any reply is read. The bridge must therefore finish with its
        // input still buffered, and WaitForExitAsync below returns only once it exits on end of
        // input.
        bridge.StandardInput.Close();
        Assert.Equal("{\"ok\":false,\"error\":\"Invalid request.\"}", await bridge.StandardOutput.ReadLineAsync());
        // A status request with no earlier connect gets this refusal. A fresh bridge starts with
        // no session.
        Assert.Equal("{\"ok\":false,\"error\":\"Connect to Mirara first.\"}", await bridge.StandardOutput.ReadLineAsync());
        await bridge.WaitForExitAsync();
        Assert.Equal(0, bridge.ExitCode);
    }

    [Fact]
    public async Task WorkspacesListTheSignedInUsersWithTheMatchingFolderFirst()
    {
        using var server = new TestServer();
        // SignIn takes a user, a workspace name and a folder name, and returns the workspace root
        // as used here. The user's other workspace, ann-main, still appears in the list below.
        var root = await server.SignIn("ann", "ann-second", "second");
        using var bridge = new Bridge();
        var list = (await bridge.Ok(new { command = "workspaces", server = server.Address, user = "ann", root, project = root + "/Game" }))["workspaces"]!.AsArray();
        // The workspace whose root equals the requested root is listed first, even though
        // ann-second follows ann-main in alphabetical order.
        Assert.Equal(new[] { "ann-second", "ann-main" }, list.Select(w => w!["name"]!.GetValue<string>()));
        Assert.True(list[0]!["compatible"]!.GetValue<bool>());
        Assert.Equal(root, list[0]!["root"]!.GetValue<string>());
        // The second entry has a different root, so it is reported as not compatible with this
        // project.
        Assert.False(list[1]!["compatible"]!.GetValue<bool>());
        // The second user never signed in on this server, so listing workspaces for them fails
        // with a sign-in hint.
        Assert.StartsWith("Sign in to Mirara Desktop once", await bridge.Error(new { command = "workspaces", server = server.Address, user = "bob", root, project = root + "/Game" }));
    }

    [Fact]
    public async Task ConnectStatusAndDisconnect()
    {
        using var server = new TestServer();
        var root = await server.SignIn("ann", "ann-main", "main");
        await File.WriteAllTextAsync(Path.Combine(root, "Game", "new.txt"), "new");
        using var bridge = new Bridge();
        // server.Folder is not under root, so connecting with it as the project is rejected.
        Assert.Equal("The Unreal project must be inside this Mirara workspace.", await bridge.Error(new { command = "connect", root, project = server.Folder }));
        var status = await bridge.Ok(new { command = "connect", root, project = root + "/Game" });
        Assert.Equal("ann-main", status["workspace"]!.GetValue<string>());
        // Rows are keyed by paths relative to the workspace root ("Game/new.txt"), while request
        // files are relative to the project folder ("new.txt").
        Assert.Equal("New", Bridge.Row(status, "Game/new.txt")["display_state"]!.GetValue<string>());
        // Passing files restricts status to those paths. The add flag says the new file may be
        // marked for add.
        Assert.True(Bridge.Row(await bridge.Ok(new { command = "status", files = new[] { "new.txt" } }), "Game/new.txt")["add"]!.GetValue<bool>());
        await bridge.Ok(new { command = "disconnect" });
        Assert.Equal("Connect to Mirara first.", await bridge.Error(new { command = "status" }));
    }

    [Fact]
    public async Task RoundTripOverTwoWorkspaceFolders()
    {
        using var server = new TestServer();
        var one = await server.SignIn("ann", "ann-main", "one");
        var two = await server.SignIn("bob", "bob-main", "two");
        Directory.CreateDirectory(Path.Combine(one, "Game", "Content"));
        await File.WriteAllTextAsync(Path.Combine(one, "Game", "Content", "a.txt"), "alpha");
        await File.WriteAllTextAsync(Path.Combine(one, "Game", "b.txt"), "beta");
        using var ann = new Bridge();
        await ann.Ok(new { command = "connect", root = one, project = one + "/Game" });
        // Naming the folder "Content" marks every file under it, so a.txt shows as marked add.
        var added = await ann.Ok(new { command = "add", files = new[] { "Content", "b.txt" } });
        Assert.Equal("New · marked add", Bridge.Row(added, "Game/Content/a.txt")["display_state"]!.GetValue<string>());
        await ann.Ok(new { command = "submit", files = new[] { "Content/a.txt", "b.txt" }, description = "First" });
        var submitted = await ann.Ok(new { command = "status", files = new[] { "b.txt" }, history = true });
        var b = Bridge.Row(submitted, "Game/b.txt");
        Assert.Equal("Up to date", b["display_state"]!.GetValue<string>());
        // After submit the file is up to date and delete becomes available. history = true adds
        // the revisions, newest message first as read here.
        Assert.True(b["delete"]!.GetValue<bool>());
        Assert.Equal("First", b["revisions"]![0]!["message"]!.GetValue<string>());

        using var bob = new Bridge();
        // The server has the file but the second folder has no local copy yet, so it reads "Not
        // synced".
        Assert.Equal("Not synced", Bridge.Row(await bob.Ok(new { command = "connect", root = two, project = two + "/Game" }), "Game/b.txt")["display_state"]!.GetValue<string>());
        await bob.Ok(new { command = "sync", files = new[] { "Content/a.txt", "b.txt" } });
        Assert.Equal("alpha", await File.ReadAllTextAsync(Path.Combine(two, "Game", "Content", "a.txt")));
        Assert.Equal("beta", await File.ReadAllTextAsync(Path.Combine(two, "Game", "b.txt")));
        Assert.True(Bridge.Row(await bob.Ok(new { command = "checkout", files = new[] { "b.txt" } }), "Game/b.txt")["transfer_blocked"]!.GetValue<bool>());
        // The checkout by the second user is visible to the first as lock_owner.
        Assert.Equal("bob", Bridge.Row(await ann.Ok(new { command = "status" }), "Game/b.txt")["lock_owner"]!.GetValue<string>());
        await File.WriteAllTextAsync(Path.Combine(two, "Game", "b.txt"), "beta 2");
        // The second submit of b.txt moves its head revision from 1 to 2.
        Assert.Equal(2, Bridge.Row(await bob.Ok(new { command = "submit", files = new[] { "b.txt" }, description = "Edit" }), "Game/b.txt")["head"]!.GetValue<int>());
        Assert.Equal("Missing locally · marked delete", Bridge.Row(await bob.Ok(new { command = "delete", files = new[] { "Content/a.txt" } }), "Game/Content/a.txt")["display_state"]!.GetValue<string>());
        // Submitting a file marked delete turns its state into "Deleted".
        Assert.Equal("Deleted", Bridge.Row(await bob.Ok(new { command = "submit", files = new[] { "Content/a.txt" } }), "Game/Content/a.txt")["display_state"]!.GetValue<string>());

        // Syncing the first folder removes the deleted a.txt from disk and brings in the edited
        // b.txt.
        var synced = await ann.Ok(new { command = "sync", files = new[] { "Content/a.txt", "b.txt" } });
        Assert.False(File.Exists(Path.Combine(one, "Game", "Content", "a.txt")));
        Assert.Equal("beta 2", await File.ReadAllTextAsync(Path.Combine(one, "Game", "b.txt")));
        // lock_owner is empty again after the second user's submit.
        Assert.Equal("", Bridge.Row(synced, "Game/b.txt")["lock_owner"]!.GetValue<string>());
    }

    [Fact]
    public async Task RevisionCopiesAnOlderRevisionAwayFromTheWorkingFile()
    {
        using var server = new TestServer();
        var root = await server.SignIn("ann", "ann-main", "main");
        var file = Path.Combine(root, "Game", "b.txt");
        await File.WriteAllTextAsync(file, "one");
        using var bridge = new Bridge();
        await bridge.Ok(new { command = "connect", root, project = root + "/Game" });
        // b.txt is submitted here without an earlier add.
        await bridge.Ok(new { command = "submit", files = new[] { "b.txt" } });
        // A submitted file must be checked out before a further submit; the last test shows the
        // refusal when it is not.
        await bridge.Ok(new { command = "checkout", files = new[] { "b.txt" } });
        await File.WriteAllTextAsync(file, "two");
        await bridge.Ok(new { command = "submit", files = new[] { "b.txt" } });
        // Revision 1 is written to a separate path, which the reply returns in "file". The working
        // copy keeps revision 2's text.
        var copy = (await bridge.Ok(new { command = "revision", files = new[] { "b.txt" }, revision = 1 }))["file"]!.GetValue<string>();
        Assert.NotEqual(file, copy);
        Assert.Equal("one", await File.ReadAllTextAsync(copy));
        Assert.Equal("two", await File.ReadAllTextAsync(file));
        // Omitting the revision number is refused.
        Assert.Equal("Select one numbered revision.", await bridge.Error(new { command = "revision", files = new[] { "b.txt" } }));
    }

    [Fact]
    public async Task RevertRestoresEditsReleasesTheCheckoutAndKeepsAddedFiles()
    {
        using var server = new TestServer();
        var root = await server.SignIn("ann", "ann-main", "main");
        var file = Path.Combine(root, "Game", "b.txt");
        await File.WriteAllTextAsync(file, "kept");
        using var bridge = new Bridge();
        await bridge.Ok(new { command = "connect", root, project = root + "/Game" });
        await bridge.Ok(new { command = "submit", files = new[] { "b.txt" } });
        // Reverting an unchanged, unchecked-out file is an error.
        Assert.Equal("No changes to revert: Game/b.txt", await bridge.Error(new { command = "revert", files = new[] { "b.txt" } }));
        await bridge.Ok(new { command = "checkout", files = new[] { "b.txt" } });
        await File.WriteAllTextAsync(file, "changed");
        var reverted = Bridge.Row(await bridge.Ok(new { command = "revert", files = new[] { "b.txt" } }), "Game/b.txt");
        Assert.Equal("kept", await File.ReadAllTextAsync(file));
        // After revert, the checkout flag is true again: the file can be checked out anew.
        Assert.True(reverted["checkout"]!.GetValue<bool>());
        await File.WriteAllTextAsync(Path.Combine(root, "Game", "c.txt"), "new");
        await bridge.Ok(new { command = "add", files = new[] { "c.txt" } });
        // Reverting a file marked add only drops the mark. The file stays "New" and its contents
        // are kept.
        Assert.Equal("New", Bridge.Row(await bridge.Ok(new { command = "revert", files = new[] { "c.txt" } }), "Game/c.txt")["display_state"]!.GetValue<string>());
        Assert.Equal("new", await File.ReadAllTextAsync(Path.Combine(root, "Game", "c.txt")));
    }

    [Fact]
    public async Task MistakesGetTheirOwnErrorLine()
    {
        using var server = new TestServer();
        var root = await server.SignIn("ann", "ann-main", "main");
        foreach (var name in new[] { "b.txt", "c.txt", "d.txt" }) await File.WriteAllTextAsync(Path.Combine(root, "Game", name), name);
        using var bridge = new Bridge();
        await bridge.Ok(new { command = "connect", root, project = root + "/Game" });
        // An absolute path outside the project is refused, and the message quotes the path as it
        // was sent.
        Assert.Equal("File is outside this Unreal project: " + root, await bridge.Error(new { command = "status", files = new[] { root } }));
        await bridge.Ok(new { command = "submit", files = new[] { "b.txt" } });
        // b.txt already has a submitted revision, so it cannot be added.
        Assert.Equal("Only new local files can be added: Game/b.txt", await bridge.Error(new { command = "add", files = new[] { "b.txt" } }));
        await bridge.Ok(new { command = "add", files = new[] { "c.txt", "d.txt" } });
        // c.txt and d.txt were added together, and submitting only c.txt is refused while d.txt
        // stays pending in that changelist.
        Assert.StartsWith("This changelist contains unselected files.", await bridge.Error(new { command = "submit", files = new[] { "c.txt" } }));
        // b.txt was never checked out after its first submit, so the submit is refused.
        Assert.Equal("Check out this file before submitting: Game/b.txt", await bridge.Error(new { command = "submit", files = new[] { "b.txt" } }));

        // A third user signs in to a new folder. Checkout is refused for this user, so the account
        // lacks writer access.
        var reader = await server.SignIn("rita", "rita-main", "reader");
        using var rita = new Bridge();
        await rita.Ok(new { command = "connect", root = reader, project = reader + "/Game" });
        Assert.Equal("Writer access is required.", await rita.Error(new { command = "checkout", files = new[] { "b.txt" } }));
    }
}
