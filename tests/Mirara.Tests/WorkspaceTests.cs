/*
 * End-to-end tests of Core's workspace operations against a server that TestServer starts for each
 * test. Each Client pairs a signed-in Api with one bound folder, and tests make several to act as
 * different users, or as a second workspace of the same user. A test usually publishes files
 * through Client.Publish, runs one operation and then checks the files on disk, the changelists,
 * the locks and the history. Status rows are rebuilt on every Row call by scanning the folder
 * against fresh server status.
 */
using System.Text;
using Mirara.Core;

namespace Mirara.Tests;

/// <summary>Core's workspace operations as the desktop calls them, against the server stand-in.</summary>
public class WorkspaceTests
{
    /// <summary>A signed-in client with one workspace folder, as the desktop holds them.</summary>
    sealed class Client : IDisposable
    {
        public readonly Api Api;
        public readonly LocalWorkspace Local;
        public string Root => Local.Root;
        /// <summary>
        /// Signs in synchronously, then binds the folder to the given workspace in the game
        /// repository.
        /// </summary>
        public Client(TestServer server, string user, string workspace, string folder)
        {
            Api = new Api(server.Address);
            Api.Login(user, user + "-password").GetAwaiter().GetResult();
            Local = new LocalWorkspace(Path.Combine(server.Folder, folder), Api.Address, user, workspace, "game");
        }
        public string Full(string path) => Path.Combine(Root, path);
        public void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Full(path))!); File.WriteAllText(Full(path), text); }
        public string Read(string path) => File.ReadAllText(Full(path));
        /// <summary>
        /// Creates a changelist on the server for this workspace, with an optional description.
        /// </summary>
        public Task<Changelist> NewChange(string description = "") => Api.Post<Changelist>("v1/changelists", new { workspace = Local.State.Workspace, description });
        /// <summary>
        /// Fetches the changelist again by id so the test sees files staged since it was created.
        /// </summary>
        public async Task<Changelist> Current(Changelist change) => (await Api.Changes(Local.State.Workspace)).Single(c => c.Id == change.Id);
        /// <summary>
        /// Scans the folder against fresh server status and returns the single row for the path.
        /// </summary>
        public async Task<LocalFile> Row(string path) => Local.Scan(await Api.Status(Local.State.Workspace)).Single(f => f.Path == path);
        public async Task<RemoteFile[]> Remote(params string[] paths) => (await Api.Status(Local.State.Workspace)).Where(f => paths.Contains(f.Path)).ToArray();
        /// <summary>Adds and submits files with the given contents.</summary>
        public async Task Publish(params (string Path, string Text)[] files)
        {
            var change = await NewChange();
            // Empty text means delete: the file is removed before it is staged.
            foreach (var (path, text) in files) { if (text == "") File.Delete(Full(path)); else Write(path, text); }
            // Each row is read after all the writes, so it reflects the final content, and an
            // empty text is staged as a deletion.
            foreach (var (path, text) in files) await Local.Stage(Api, change, await Row(path), text == "");
            // Submits the fetched changelist so that it holds every staged file.
            await Local.Submit(Api, await Current(change));
        }
        public void Dispose() { Local.Dispose(); Api.Dispose(); }
    }

    [Fact]
    public async Task SignInSavesResumesAndForgetsTheTicket()
    {
        using var server = new TestServer();
        using var api = new Api(server.Address);
        // A wrong password throws with a message about incorrect credentials.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.Login("ann", "nope"));
        Assert.Contains("credentials are incorrect", wrong.Message);
        await api.Login("ann", "ann-password");
        // The session policy this test server reports.
        Assert.Equal(new SessionPolicy(3, 12, true), await api.GetSessionPolicy());
        api.RememberSession();
        // A second client resumes from the saved ticket and can read the catalog, and forgetting
        // then removes the ticket.
        using (var later = new Api(server.Address))
        {
            Assert.True(await later.ResumeSession("ann"));
            Assert.Equal("ann", (await later.Catalog()).User.Username);
            later.ForgetSavedSignIn("ann");
        }
        Assert.Null(SessionTickets.Load(api.Address, "ann"));
        api.RememberSession();
        // Copies the first user's ticket under another user's name.
        SessionTickets.Save(api.Address, "bob", SessionTickets.Load(api.Address, "ann")!);
        using (var foreign = new Api(server.Address))
        {
            // Resuming with a ticket issued to a different user throws, deletes that saved ticket
            // and leaves the client signed out.
            await Assert.ThrowsAsync<IOException>(() => foreign.ResumeSession("bob"));
            Assert.Null(SessionTickets.Load(api.Address, "bob"));
            await Assert.ThrowsAsync<ApiException>(() => foreign.Catalog());
        }
        // Logout also removes the saved ticket, and the server no longer accepts the session.
        await api.Logout();
        Assert.Null(SessionTickets.Load(api.Address, "ann"));
        await Assert.ThrowsAsync<ApiException>(() => api.Catalog());
        using var another = new Api(server.Address);
        // With no ticket saved, ResumeSession returns false instead of throwing.
        Assert.False(await another.ResumeSession("ann"));
    }

    [Fact]
    public void SavedTicketsAreForgottenOnlyWhileTheyAreStillTheSame()
    {
        // Forget takes the ticket value it expects to remove: forgetting the old value after it
        // was replaced keeps the new one.
        SessionTickets.Save("http://127.0.0.1:9", "ann", "old");
        SessionTickets.Save("http://127.0.0.1:9", "ann", "new");
        SessionTickets.Forget("http://127.0.0.1:9", "ann", "old");
        Assert.Equal("new", SessionTickets.Load("http://127.0.0.1:9", "ann"));
        SessionTickets.Forget("http://127.0.0.1:9", "ann", "new");
        Assert.Null(SessionTickets.Load("http://127.0.0.1:9", "ann"));
    }

    [Fact]
    public async Task CheckoutReviewSkipsWhatCannotBeCheckedOutAndCheckoutLocksTheRest()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        using var bob = new Client(server, "bob", "bob-main", "bob");
        await ann.Publish(("a.txt", "a"), ("b.txt", "b"), ("c.txt", "c"));
        ann.Write("new.txt", "new");
        // The other user syncs and checks out c.txt, so it cannot be eligible for the first user.
        await bob.Local.Sync(bob.Api, await bob.Remote("c.txt"));
        await bob.Local.Checkout(bob.Api, ["c.txt"]);
        // The review splits the request into eligible files and skipped ones with reasons, in
        // request order: locked elsewhere, never submitted and not on the server.
        var review = await ann.Local.ReviewCheckout(ann.Api, ["a.txt", "b.txt", "c.txt", "new.txt", "gone.txt"]);
        Assert.Equal(new[] { "a.txt", "b.txt" }, review.Eligible);
        Assert.Equal(new[] { "c.txt", "new.txt", "gone.txt" }, review.Skipped.Select(s => s.Path));
        Assert.StartsWith("Locked by bob · Workspace: bob-main.", review.Skipped[0].Reason);
        Assert.Equal("Not a live server file; use Add for new files.", review.Skipped[1].Reason);
        await ann.Local.Checkout(ann.Api, review.Eligible);
        // The locks listed for this workspace include c.txt as well as the two new checkouts.
        Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, (await ann.Api.WorkspaceLocks("ann-main")).Select(l => l.Path).Order());
        // Checking out a file locked elsewhere fails on the server with the holder named in the
        // message.
        Assert.Contains("Checked out by bob", (await Assert.ThrowsAsync<ApiException>(() => ann.Local.Checkout(ann.Api, ["c.txt"]))).Message);
    }

    [Fact]
    public async Task SyncGetRevisionAndVerifyExisting()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        using var bob = new Client(server, "bob", "bob-main", "bob");
        await ann.Publish(("Art/a.txt", "one"), ("b.txt", "bee"));
        await ann.Local.Checkout(ann.Api, ["Art/a.txt"]);
        await ann.Publish(("Art/a.txt", "two"));
        // The other client syncs to the head, revision 2 with text two.
        await bob.Local.Sync(bob.Api, await bob.Remote("Art/a.txt"));
        Assert.Equal("two", bob.Read("Art/a.txt"));
        // GetRevision with 1 fetches the older revision, after which the row reports Needs sync.
        await bob.Local.GetRevision(bob.Api, await bob.Remote("Art/a.txt"), 1, false);
        Assert.Equal("one", bob.Read("Art/a.txt"));
        Assert.Equal("Needs sync", (await bob.Row("Art/a.txt")).State);
        bob.Write("Art/a.txt", "mine");
        // Sync refuses to overwrite a local edit and leaves it on disk.
        await Assert.ThrowsAsync<IOException>(() => bob.Local.Sync(bob.Api, bob.Remote("Art/a.txt").Result));
        Assert.Equal("mine", bob.Read("Art/a.txt"));
        // Revision 0 together with the true flag brings back the head text two, over the local
        // edit.
        await bob.Local.GetRevision(bob.Api, await bob.Remote("Art/a.txt"), 0, true);
        Assert.Equal("two", bob.Read("Art/a.txt"));
        Assert.Equal("Up to date", (await bob.Row("Art/a.txt")).State);
        bob.Write("b.txt", "wasp");
        // A file changed without checkout shows as Unverified local file.
        Assert.Equal("Unverified local file", (await bob.Row("b.txt")).State);
        // VerifyExisting throws and keeps the bytes when they differ from the server's, and once
        // the bytes match it turns the row back to Up to date.
        await Assert.ThrowsAsync<IOException>(() => bob.Local.VerifyExisting(bob.Api, ["b.txt"]));
        Assert.Equal("wasp", bob.Read("b.txt"));
        bob.Write("b.txt", "bee");
        await bob.Local.VerifyExisting(bob.Api, ["b.txt"]);
        Assert.Equal("Up to date", (await bob.Row("b.txt")).State);
    }

    [Fact]
    public async Task SubmitReviewsFollowTheUnchangedSettingAndSubmitWorkingPublishesThem()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        await ann.Publish(("a.txt", "a"), ("b.txt", "b"), ("d.txt", "d"));
        // a.txt and b.txt are checked out, but only a.txt is edited; c.txt is new and gets staged.
        await ann.Local.Checkout(ann.Api, ["a.txt", "b.txt"]);
        ann.Write("a.txt", "a2");
        ann.Write("c.txt", "c");
        var change = await ann.NewChange("Work");
        await ann.Local.Stage(ann.Api, change, await ann.Row("c.txt"), false);
        change = await ann.Current(change);
        // The plain review leaves out b.txt, which is checked out with unchanged content.
        var review = await ann.Local.ReviewSubmit(ann.Api, change);
        Assert.Equal(new[] { "a.txt:edit", "c.txt:add" }, review.Files.Select(f => f.Path + ":" + f.DisplayAction));
        // Choices lists b.txt too, marked as an unchanged edit.
        var choices = await ann.Local.ReviewSubmitChoices(ann.Api, change);
        Assert.Equal(new[] { "a.txt:edit", "b.txt:edit (unchanged)", "c.txt:add" }, choices.Files.Select(f => f.Path + ":" + f.DisplayAction));
        // Shelf choices are limited to the given paths.
        Assert.Equal(new[] { "a.txt" }, (await ann.Local.ReviewShelfChoices(ann.Api, change, ["a.txt"])).Files.Select(f => f.Path));
        // Submitting the review publishes its files with the new description and releases their
        // locks, so only b.txt stays locked.
        await ann.Local.SubmitWorking(ann.Api, review, "Described");
        Assert.Equal("Described", (await ann.Api.History("game", "a.txt"))[^1].Message);
        Assert.Equal(new[] { "b.txt" }, (await ann.Api.WorkspaceLocks("ann-main")).Select(l => l.Path));
        Assert.Equal("Up to date", (await ann.Row("c.txt")).State);
        // The choices of an empty changelist still include the unchanged b.txt, and submitting
        // them publishes it.
        await ann.Local.SubmitWorking(ann.Api, await ann.Local.ReviewSubmitChoices(ann.Api, await ann.NewChange("Same")), "Same bytes");
        Assert.Equal("Same bytes", (await ann.Api.History("game", "b.txt"))[^1].Message);

        // A second workspace of the same user checks out d.txt without editing it.
        using var second = new Client(server, "ann", "ann-second", "second");
        await second.Local.Sync(second.Api, await second.Remote("d.txt"));
        await second.Local.Checkout(second.Api, ["d.txt"]);
        var kept = await second.Local.ReviewSubmit(second.Api, await second.NewChange());
        // Here the plain review lists the unchanged checkout, flagged as Unchanged.
        Assert.True(kept.Files.Single().Unchanged);
    }

    [Fact]
    public async Task SubmitRefusesContentChangedAfterStaging()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        ann.Write("a.txt", "staged");
        var change = await ann.NewChange();
        // Staging uploads the current bytes, so an edit made afterwards makes Submit refuse, and
        // no revision reaches history.
        await ann.Local.Stage(ann.Api, change, await ann.Row("a.txt"), false);
        ann.Write("a.txt", "edited later");
        var error = await Assert.ThrowsAsync<IOException>(() => ann.Local.Submit(ann.Api, ann.Current(change).Result));
        Assert.StartsWith("Local content changed after upload", error.Message);
        Assert.Empty(await ann.Api.History("game", "a.txt"));
    }

    [Fact]
    public async Task ImportFilesCopiesAndStagesDroppedFilesAndReportsSkips()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        // This ignore rule is applied to imported files as well.
        ann.Write(".miraraignore", "*.log");
        var dropped = Path.Combine(server.Folder, "Drop");
        Directory.CreateDirectory(Path.Combine(dropped, "Sub"));
        File.WriteAllText(Path.Combine(dropped, "Sub", "mesh.fbx"), "mesh");
        File.WriteAllText(Path.Combine(dropped, "build.log"), "log");
        var change = await ann.NewChange();
        // Dropped folders are copied under Content with their own name kept, so mesh.fbx lands at
        // Content/Drop/Sub/mesh.fbx and is staged as an add, while the log file is skipped.
        var result = await ann.Local.ImportFiles(ann.Api, change, [dropped], "Content");
        Assert.Equal(new[] { "Content/Drop/Sub/mesh.fbx" }, result.Added);
        Assert.Equal("Content/Drop/build.log", result.Skipped.Single().Path);
        Assert.Equal("Excluded by workspace ignore rules.", result.Skipped.Single().Reason);
        Assert.Equal("mesh", ann.Read("Content/Drop/Sub/mesh.fbx"));
        Assert.Equal("add", (await ann.Current(change)).Files["Content/Drop/Sub/mesh.fbx"].Action);
    }

    [Fact]
    public async Task CopyFilesBranchesAndMovesWithTheirSources()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        await ann.Publish(("a.txt", "alpha"), ("b.txt", "beta"));
        var change = await ann.NewChange();
        // With false the file is copied and the source kept; with true it is moved, so the local
        // original is deleted and a delete is staged.
        await ann.Local.CopyFiles(ann.Api, change, new Dictionary<string, string> { ["a.txt"] = "Branch/a.txt" }, false);
        await ann.Local.CopyFiles(ann.Api, change, new Dictionary<string, string> { ["b.txt"] = "Moved/b.txt" }, true);
        Assert.Equal("alpha", ann.Read("a.txt"));
        Assert.Equal("alpha", ann.Read("Branch/a.txt"));
        Assert.False(File.Exists(ann.Full("b.txt")));
        Assert.Equal("beta", ann.Read("Moved/b.txt"));
        var files = (await ann.Current(change)).Files;
        // Each target records its source path, its revision and copy or move.
        Assert.Equal(new RevisionSource("game", "a.txt", 1, "copy"), files["Branch/a.txt"].Source);
        Assert.Equal(new RevisionSource("game", "b.txt", 1, "move"), files["Moved/b.txt"].Source);
        Assert.Equal("delete", files["b.txt"].Action);
        await ann.Local.Submit(ann.Api, await ann.Current(change));
        // After submit, the history graph of the moved file reaches back to b.txt revision 1, and
        // the latest revision of b.txt is a deletion.
        Assert.Contains((await ann.Api.Get<GraphNode[]>("v1/history/graph" + Api.Query(("repo", "game"), ("path", "Moved/b.txt")))), n => n.Path == "b.txt" && n.Number == 1);
        Assert.True((await ann.Api.History("game", "b.txt"))[^1].Deleted);
    }

    [Fact]
    public async Task MovePendingMovesStagedAndCheckedOutFiles()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        await ann.Publish(("a.txt", "a"));
        await ann.Local.Checkout(ann.Api, ["a.txt"]);
        ann.Write("a.txt", "a2");
        ann.Write("new.txt", "n");
        var first = await ann.NewChange("First");
        var second = await ann.NewChange("Second");
        await ann.Local.Stage(ann.Api, first, await ann.Row("new.txt"), false);
        // Moves both the checked-out edit and the staged add from the first changelist to the
        // second, leaving the first empty.
        await ann.Local.MovePending(ann.Api, await ann.Current(first), await ann.Current(second), ["a.txt", "new.txt"]);
        Assert.Empty((await ann.Current(first)).Files);
        Assert.Equal(new[] { "a.txt", "new.txt" }, (await ann.Current(second)).Files.Keys.Order());
        // The moved edit carries the hash of the current bytes a2.
        Assert.Equal(LocalWorkspace.Hash(Encoding.UTF8.GetBytes("a2")), (await ann.Current(second)).Files["a.txt"].BlobHash);
    }

    [Fact]
    public async Task ShelveReadAndRestoreIntoAnotherChangelist()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        await ann.Publish(("a.txt", "a"));
        await ann.Local.Checkout(ann.Api, ["a.txt"]);
        ann.Write("a.txt", "shelved");
        ann.Write("new.txt", "new");
        var change = await ann.NewChange("Shelving");
        await ann.Local.Stage(ann.Api, change, await ann.Row("new.txt"), false);
        // Shelving stores both files with the description, and ReadShelf returns the shelved
        // bytes.
        var shelf = await ann.Local.Shelve(ann.Api, await ann.Current(change), ["a.txt", "new.txt"], "Half done");
        Assert.Equal("Half done", (await ann.Api.Shelves("ann-main")).Single().Description);
        Assert.Equal("shelved", Encoding.UTF8.GetString(await ann.Api.ReadShelf(shelf, shelf.Files["a.txt"])));
        // Reverting restores a.txt to its synced text and removes the never-submitted new.txt.
        await ann.Local.RevertLocal(ann.Api, "a.txt");
        await ann.Local.RevertLocal(ann.Api, "new.txt");
        Assert.Equal("a", ann.Read("a.txt"));
        Assert.False(File.Exists(ann.Full("new.txt")));
        var target = await ann.NewChange("Restored");
        // Restoring writes the shelved bytes back and stages both files in the target changelist.
        await ann.Local.RestoreShelf(ann.Api, shelf, target, ["a.txt", "new.txt"]);
        Assert.Equal("shelved", ann.Read("a.txt"));
        Assert.Equal("new", ann.Read("new.txt"));
        Assert.Equal(new[] { "a.txt", "new.txt" }, (await ann.Current(target)).Files.Keys.Order());
    }

    [Fact]
    public async Task ResolveMergesOrTakesAVersionAndTheResultReachesTheServer()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        using var bob = new Client(server, "bob", "bob-main", "bob");
        await ann.Publish(("a.txt", "one\ntwo\nthree\n"), ("b.txt", "base"));
        var change = await ann.NewChange();
        ann.Write("a.txt", "ONE\ntwo\nthree\n");
        ann.Write("b.txt", "mine");
        // a.txt is staged against revision 1 before the other user publishes revision 2, so it
        // needs resolving.
        await ann.Local.Stage(ann.Api, change, await ann.Row("a.txt"), false);
        await bob.Local.Sync(bob.Api, await bob.Remote("a.txt", "b.txt"));
        await bob.Local.Checkout(bob.Api, ["a.txt", "b.txt"]);
        await bob.Publish(("a.txt", "one\ntwo\nTHREE\n"), ("b.txt", "theirs"));

        change = await ann.Current(change);
        // The local change to the first text line and the remote change to the third merge
        // cleanly.
        var plan = await ann.Local.ReviewResolve(ann.Api, change, "a.txt");
        Assert.Equal("ONE\ntwo\nTHREE\n", Encoding.UTF8.GetString(plan.Merge.Bytes!));
        await ann.Local.ApplyResolve(ann.Api, plan, plan.Merge.Bytes!);
        Assert.Equal("ONE\ntwo\nTHREE\n", ann.Read("a.txt"));
        // b.txt has its one line changed on both sides, so there is no merge, and taking the
        // incoming version writes theirs.
        var version = await ann.Local.ReviewResolve(ann.Api, change, "b.txt");
        Assert.Null(version.Merge.Bytes);
        await ann.Local.ApplyResolveVersion(ann.Api, version, incoming: true);
        Assert.Equal("theirs", ann.Read("b.txt"));
        // Submitting makes revision 3 with the resolved contents of both files.
        await ann.Local.Submit(ann.Api, await ann.Current(change));
        Assert.Equal("ONE\ntwo\nTHREE\n", Encoding.UTF8.GetString((await ann.Api.ReadRevision("game", "a.txt", 3)).Bytes!));
        Assert.Equal("theirs", Encoding.UTF8.GetString((await ann.Api.ReadRevision("game", "b.txt", 3)).Bytes!));
        Assert.Equal("Up to date", (await ann.Row("a.txt")).State);
    }

    [Fact]
    public async Task ApplyRevertRevertsOnlyWhatItsOptionsSay()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        await ann.Publish(("a.txt", "a"), ("b.txt", "b"), ("d.txt", "d"));
        await ann.Local.Checkout(ann.Api, ["a.txt", "b.txt", "d.txt"]);
        ann.Write("b.txt", "b2");
        ann.Write("d.txt", "d2");
        ann.Write("c.txt", "c");
        var change = await ann.NewChange();
        await ann.Local.Stage(ann.Api, change, await ann.Row("c.txt"), false);
        // The review marks a.txt, checked out but untouched, as unchanged; the edited b.txt and
        // the added c.txt are not.
        var review = await ann.Local.ReviewRevert(ann.Api, ["a.txt", "b.txt", "c.txt"]);
        Assert.Equal(new[] { true, false, false }, review.Select(f => f.Unchanged));
        // Editing after the review makes ApplyRevert refuse and keep the edit, so a review holds
        // only for the content it saw.
        ann.Write("b.txt", "b3");
        await Assert.ThrowsAsync<IOException>(() => ann.Local.ApplyRevert(ann.Api, review, false, false, false));
        Assert.Equal("b3", ann.Read("b.txt"));
        review = await ann.Local.ReviewRevert(ann.Api, ["a.txt", "b.txt", "c.txt"]);
        // The first flag limits reverting to unchanged files: only a.txt is reverted and its lock
        // released.
        Assert.Equal(new[] { "a.txt" }, (await ann.Local.ApplyRevert(ann.Api, review, true, false, false)).Select(r => r.Path));
        Assert.Equal(new[] { "b.txt", "d.txt" }, (await ann.Api.WorkspaceLocks("ann-main")).Select(l => l.Path).Order());
        // Without flags, b.txt gets its synced text back and the added c.txt is unstaged but kept
        // on disk.
        await ann.Local.ApplyRevert(ann.Api, await ann.Local.ReviewRevert(ann.Api, ["b.txt", "c.txt"]), false, false, false);
        Assert.Equal("b", ann.Read("b.txt"));
        Assert.Equal("c", ann.Read("c.txt"));
        Assert.Empty((await ann.Current(change)).Files);
        await ann.Local.Stage(ann.Api, change, await ann.Row("c.txt"), false);
        // The second flag also deletes an added file from disk.
        await ann.Local.ApplyRevert(ann.Api, await ann.Local.ReviewRevert(ann.Api, ["c.txt"]), false, true, false);
        Assert.False(File.Exists(ann.Full("c.txt")));
        // The third flag removes the file and returns a backup path that holds the edited bytes;
        // after this no lock is left.
        var result = (await ann.Local.ApplyRevert(ann.Api, await ann.Local.ReviewRevert(ann.Api, ["d.txt"]), false, false, true)).Single();
        Assert.False(File.Exists(ann.Full("d.txt")));
        Assert.Equal("d2", File.ReadAllText(result.Backup));
        Assert.Empty(await ann.Api.WorkspaceLocks("ann-main"));
    }

    [Fact]
    public async Task RevertLocalAndUndoRevisionLeaveTheFileWhenRefused()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        using var second = new Client(server, "ann", "ann-second", "second");
        using var bob = new Client(server, "bob", "bob-main", "bob");
        await ann.Publish(("a.txt", "v1"), ("b.txt", "b"));
        await ann.Local.Checkout(ann.Api, ["a.txt"]);
        await ann.Publish(("a.txt", "v2"));
        var change = await ann.NewChange();
        // UndoRevision stages the text of revision 1 over the head, and submitting it makes
        // revision 3.
        await ann.Local.UndoRevision(ann.Api, change, "a.txt", 1);
        Assert.Equal("v1", ann.Read("a.txt"));
        await ann.Local.Submit(ann.Api, await ann.Current(change));
        Assert.Equal("v1", Encoding.UTF8.GetString((await ann.Api.ReadRevision("game", "a.txt", 3)).Bytes!));

        await bob.Local.Sync(bob.Api, await bob.Remote("a.txt"));
        await bob.Local.Checkout(bob.Api, ["a.txt"]);
        // With the file checked out by another user, the undo is refused and the local file is
        // left as it was.
        await Assert.ThrowsAsync<ApiException>(() => ann.Local.UndoRevision(ann.Api, change, "a.txt", 2));
        Assert.Equal("v1", ann.Read("a.txt"));

        await second.Local.Sync(second.Api, await second.Remote("b.txt"));
        await second.Local.Checkout(second.Api, ["b.txt"]);
        ann.Write("b.txt", "edited");
        // While b.txt is checked out in the same user's second workspace, RevertLocal here throws
        // and keeps the edit; it succeeds once the second workspace reverts.
        await Assert.ThrowsAsync<IOException>(() => ann.Local.RevertLocal(ann.Api, "b.txt"));
        Assert.Equal("edited", ann.Read("b.txt"));
        await second.Local.RevertLocal(second.Api, "b.txt");
        await ann.Local.RevertLocal(ann.Api, "b.txt");
        Assert.Equal("b", ann.Read("b.txt"));
    }

    [Fact]
    public async Task CompareAgainstHaveAndHeadThenShowTheLines()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        using var bob = new Client(server, "bob", "bob-main", "bob");
        await ann.Publish(("a.txt", "one\ntwo"), ("n.txt", "n"));
        await bob.Local.Sync(bob.Api, await bob.Remote("a.txt"));
        await ann.Local.Checkout(ann.Api, ["a.txt"]);
        await ann.Publish(("a.txt", "one\nTWO"));
        bob.Write("a.txt", "one\ntwo\nthree");
        // Against have, a.txt at revision 1 differs, and n.txt, never synced here, reports Absent
        // on both sides.
        var have = (await bob.Local.CompareFiles(bob.Api, ["a.txt", "n.txt"], head: false));
        Assert.Equal(new[] { "Different", "Absent on both sides" }, have.Select(c => c.State));
        Assert.Equal(1, have[0].Revision);
        var lines = await bob.Local.CompareFileContents(bob.Api, have[0]);
        // The local text appends three to one and two, which is one added line.
        Assert.Equal("1 added lines · 0 removed lines", lines.Summary);
        // Against head revision 2, whose text is one and TWO, the result is two added lines and
        // one removed.
        var head = (await bob.Local.CompareFiles(bob.Api, ["a.txt"], head: true)).Single();
        Assert.Equal(2, head.Revision);
        Assert.Equal("2 added lines · 1 removed lines", (await bob.Local.CompareFileContents(bob.Api, head)).Summary);
        bob.Write("a.txt", "changed again");
        // Changing the file after the comparison makes the content comparison refuse.
        await Assert.ThrowsAsync<IOException>(() => bob.Local.CompareFileContents(bob.Api, head));
    }

    [Fact]
    public async Task ReconcileStagesNewEditedAndDeletedFiles()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        await ann.Publish(("edit.txt", "e"), ("gone.txt", "g"), ("same.txt", "s"));
        ann.Write("edit.txt", "e2");
        File.Delete(ann.Full("gone.txt"));
        ann.Write("new.txt", "n");
        // Reconcile finds edited, deleted and new files by comparing the disk with status, without
        // staging anything itself.
        var items = ann.Local.Reconcile(await ann.Api.Status("ann-main"));
        Assert.Equal(new[] { "edit.txt:edit", "gone.txt:delete", "new.txt:add" }, items.Select(i => i.Path + ":" + i.Action).Order());
        var change = await ann.NewChange();
        // Applying stages them all and locks the edited and deleted files, after which nothing is
        // left to reconcile.
        await ann.Local.ApplyReconcile(ann.Api, change, items);
        var files = (await ann.Current(change)).Files;
        Assert.Equal(new[] { "edit.txt:edit", "gone.txt:delete", "new.txt:add" }, files.Values.Select(f => f.Path + ":" + f.Action).Order());
        Assert.Equal(new[] { "edit.txt", "gone.txt" }, (await ann.Api.WorkspaceLocks("ann-main")).Select(l => l.Path).Order());
        Assert.Empty(ann.Local.Reconcile(await ann.Api.Status("ann-main")));
    }

    [Fact]
    public async Task LargeFilesUploadInChunksAndDownloadsResumeTheirPartialFile()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        using var bob = new Client(server, "bob", "bob-main", "bob");
        // 9 MiB of random bytes from a fixed seed.
        var bytes = new byte[9 << 20];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(ann.Full("big.bin"), bytes);
        var uploaded = new List<long>();
        ann.Api.TransferObserved += p => uploaded.Add(p.Completed);
        var change = await ann.NewChange();
        await ann.Local.Stage(ann.Api, change, await ann.Row("big.bin"), false);
        // Upload progress reports 0, then 4, 8 and 9 MiB, so chunks are 4 MiB.
        Assert.Equal(new long[] { 0, 4 << 20, 8 << 20, 9 << 20 }, uploaded);
        await ann.Local.Submit(ann.Api, await ann.Current(change));

        var hash = LocalWorkspace.Hash(bytes);
        Directory.CreateDirectory(bob.Full(".mirara/transfers"));
        // A 5 MiB partial file named by the content hash sits where the download looks, so the
        // sync resumes from it and progress starts at 5 MiB.
        File.WriteAllBytes(bob.Full(".mirara/transfers/" + hash + ".part"), bytes[..(5 << 20)]);
        var downloaded = new List<long>();
        bob.Api.TransferObserved += p => downloaded.Add(p.Completed);
        await bob.Local.Sync(bob.Api, await bob.Remote("big.bin"));
        Assert.Equal(new long[] { 5 << 20, 9 << 20 }, downloaded);
        Assert.Equal(bytes, File.ReadAllBytes(bob.Full("big.bin")));
    }

    [Fact]
    public void WatcherReportsChangesOutsideItsOwnFolderAndContainingFolderStaysInside()
    {
        var root = Directory.CreateTempSubdirectory("mirara-watched-").FullName;
        using var local = new LocalWorkspace(root, "http://127.0.0.1:1", "ann", "ann-main", "game");
        using var watcher = new WorkspaceWatcher(root);
        // Writes inside .mirara are not reported.
        File.WriteAllText(Path.Combine(root, ".mirara", "note.tmp"), "x");
        Thread.Sleep(500);
        Assert.False(watcher.TakeChanges());
        File.WriteAllText(Path.Combine(root, "a.txt"), "a");
        // A write elsewhere is reported within five seconds, and taking the changes clears them.
        Assert.True(SpinWait.SpinUntil(watcher.TakeChanges, 5000));
        Assert.False(watcher.TakeChanges());

        Directory.CreateDirectory(Path.Combine(root, "Art"));
        // With true, a path under the missing Art/Sub gives the existing Art folder.
        Assert.Equal(Path.Combine(root, "Art"), local.ContainingFolder("Art/Sub/x.png", true));
        Directory.Delete(root, true);
        // Once the root itself is gone, the call throws DirectoryNotFoundException.
        Assert.Throws<DirectoryNotFoundException>(() => local.ContainingFolder("Art/x.png", true));
    }
}
