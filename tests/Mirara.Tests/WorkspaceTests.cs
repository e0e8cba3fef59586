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
        public Client(TestServer server, string user, string workspace, string folder)
        {
            Api = new Api(server.Address);
            Api.Login(user, user + "-password").GetAwaiter().GetResult();
            Local = new LocalWorkspace(Path.Combine(server.Folder, folder), Api.Address, user, workspace, "game");
        }
        public string Full(string path) => Path.Combine(Root, path);
        public void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Full(path))!); File.WriteAllText(Full(path), text); }
        public string Read(string path) => File.ReadAllText(Full(path));
        public Task<Changelist> NewChange(string description = "") => Api.Post<Changelist>("v1/changelists", new { workspace = Local.State.Workspace, description });
        public async Task<Changelist> Current(Changelist change) => (await Api.Changes(Local.State.Workspace)).Single(c => c.Id == change.Id);
        public async Task<LocalFile> Row(string path) => Local.Scan(await Api.Status(Local.State.Workspace)).Single(f => f.Path == path);
        public async Task<RemoteFile[]> Remote(params string[] paths) => (await Api.Status(Local.State.Workspace)).Where(f => paths.Contains(f.Path)).ToArray();
        /// <summary>Adds and submits files with the given contents.</summary>
        public async Task Publish(params (string Path, string Text)[] files)
        {
            var change = await NewChange();
            foreach (var (path, text) in files) { if (text == "") File.Delete(Full(path)); else Write(path, text); }
            foreach (var (path, text) in files) await Local.Stage(Api, change, await Row(path), text == "");
            await Local.Submit(Api, await Current(change));
        }
        public void Dispose() { Local.Dispose(); Api.Dispose(); }
    }

    [Fact]
    public async Task SignInSavesResumesAndForgetsTheTicket()
    {
        using var server = new TestServer();
        using var api = new Api(server.Address);
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.Login("ann", "nope"));
        Assert.Contains("credentials are incorrect", wrong.Message);
        await api.Login("ann", "ann-password");
        Assert.Equal(new SessionPolicy(1, 24, true), await api.GetSessionPolicy());
        api.RememberSession();
        using (var later = new Api(server.Address))
        {
            Assert.True(await later.ResumeSession("ann"));
            Assert.Equal("ann", (await later.Catalog()).User.Username);
            later.ForgetSavedSignIn("ann");
        }
        Assert.Null(SessionTickets.Load(api.Address, "ann"));
        api.RememberSession();
        await api.Logout();
        Assert.Null(SessionTickets.Load(api.Address, "ann"));
        await Assert.ThrowsAsync<ApiException>(() => api.Catalog());
        using var another = new Api(server.Address);
        Assert.False(await another.ResumeSession("ann"));
    }

    [Fact]
    public async Task SavedTicketsAreForgottenOnlyWhileTheyAreStillTheSame()
    {
        SessionTickets.Save("http://127.0.0.1:9", "ann", "old");
        SessionTickets.Save("http://127.0.0.1:9", "ann", "new");
        SessionTickets.Forget("http://127.0.0.1:9", "ann", "old");
        Assert.Equal("new", SessionTickets.Load("http://127.0.0.1:9", "ann"));
        SessionTickets.Forget("http://127.0.0.1:9", "ann", "new");
        Assert.Null(SessionTickets.Load("http://127.0.0.1:9", "ann"));
        await Task.CompletedTask;
    }

    [Fact]
    public async Task CheckoutReviewSkipsWhatCannotBeCheckedOutAndCheckoutLocksTheRest()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        using var bob = new Client(server, "bob", "bob-main", "bob");
        await ann.Publish(("a.txt", "a"), ("b.txt", "b"), ("c.txt", "c"));
        ann.Write("new.txt", "new");
        await bob.Local.Sync(bob.Api, await bob.Remote("c.txt"));
        await bob.Local.Checkout(bob.Api, ["c.txt"]);
        var review = await ann.Local.ReviewCheckout(ann.Api, ["a.txt", "b.txt", "c.txt", "new.txt", "gone.txt"]);
        Assert.Equal(new[] { "a.txt", "b.txt" }, review.Eligible);
        Assert.Equal(new[] { "c.txt", "new.txt", "gone.txt" }, review.Skipped.Select(s => s.Path));
        Assert.StartsWith("Locked by bob · Workspace: bob-main.", review.Skipped[0].Reason);
        Assert.Equal("Not a live server file; use Add for new files.", review.Skipped[1].Reason);
        await ann.Local.Checkout(ann.Api, review.Eligible);
        Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, (await ann.Api.WorkspaceLocks("ann-main")).Select(l => l.Path).Order());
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
        await bob.Local.Sync(bob.Api, await bob.Remote("Art/a.txt"));
        Assert.Equal("two", bob.Read("Art/a.txt"));
        await bob.Local.GetRevision(bob.Api, await bob.Remote("Art/a.txt"), 1, false);
        Assert.Equal("one", bob.Read("Art/a.txt"));
        Assert.Equal("Needs sync", (await bob.Row("Art/a.txt")).State);
        bob.Write("Art/a.txt", "mine");
        await Assert.ThrowsAsync<IOException>(() => bob.Local.Sync(bob.Api, bob.Remote("Art/a.txt").Result));
        Assert.Equal("mine", bob.Read("Art/a.txt"));
        await bob.Local.GetRevision(bob.Api, await bob.Remote("Art/a.txt"), 0, true);
        Assert.Equal("two", bob.Read("Art/a.txt"));
        Assert.Equal("Up to date", (await bob.Row("Art/a.txt")).State);
        bob.Write("b.txt", "wasp");
        Assert.Equal("Unverified local file", (await bob.Row("b.txt")).State);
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
        await ann.Local.Checkout(ann.Api, ["a.txt", "b.txt"]);
        ann.Write("a.txt", "a2");
        ann.Write("c.txt", "c");
        var change = await ann.NewChange("Work");
        await ann.Local.Stage(ann.Api, change, await ann.Row("c.txt"), false);
        change = await ann.Current(change);
        var review = await ann.Local.ReviewSubmit(ann.Api, change);
        Assert.Equal(new[] { "a.txt:edit", "c.txt:add" }, review.Files.Select(f => f.Path + ":" + f.DisplayAction));
        var choices = await ann.Local.ReviewSubmitChoices(ann.Api, change);
        Assert.Equal(new[] { "a.txt:edit", "b.txt:edit (unchanged)", "c.txt:add" }, choices.Files.Select(f => f.Path + ":" + f.DisplayAction));
        Assert.Equal(choices.Files, (await ann.Local.ReviewShelfChoices(ann.Api, change)).Files);
        await ann.Local.SubmitWorking(ann.Api, review, "Described");
        Assert.Equal("Described", (await ann.Api.History("game", "a.txt"))[^1].Message);
        Assert.Equal(new[] { "b.txt" }, (await ann.Api.WorkspaceLocks("ann-main")).Select(l => l.Path));
        Assert.Equal("Up to date", (await ann.Row("c.txt")).State);

        using var second = new Client(server, "ann", "ann-second", "second");
        await second.Local.Sync(second.Api, await second.Remote("d.txt"));
        await second.Local.Checkout(second.Api, ["d.txt"]);
        var kept = await second.Local.ReviewSubmit(second.Api, await second.NewChange());
        Assert.True(kept.Files.Single().Unchanged);
    }

    [Fact]
    public async Task SubmitRefusesContentChangedAfterStaging()
    {
        using var server = new TestServer();
        using var ann = new Client(server, "ann", "ann-main", "ann");
        ann.Write("a.txt", "staged");
        var change = await ann.NewChange();
        await ann.Local.Stage(ann.Api, change, await ann.Row("a.txt"), false);
        ann.Write("a.txt", "edited later");
        var error = await Assert.ThrowsAsync<IOException>(() => ann.Local.Submit(ann.Api, ann.Current(change).Result));
        Assert.StartsWith("Local content changed after upload", error.Message);
        Assert.Empty(await ann.Api.History("game", "a.txt"));
    }
}