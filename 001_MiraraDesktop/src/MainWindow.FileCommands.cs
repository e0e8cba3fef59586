/*
 * Loads workspace and server state into the main window and runs the file commands users invoke on
 * selected files and changelists. RefreshCore pulls settings, file status, changelists and shelves
 * from the api, merges them with a scan of the local folder, and rebuilds the tree and pending
 * views. Each command first checks its preconditions through small helpers that throw
 * InvalidOperationException with a message for the user. It then calls the api or the local
 * workspace and awaits Refresh in a finally block, so the view is reloaded even when the command
 * fails partway. Prompt supplies modal text input, and the MenuAction overloads build menu items
 * bound to these commands.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Mirara.Core;

namespace Mirara.Desktop;
public sealed partial class MainWindow : Window
{
    async Task RefreshCore()
    {
        if (DirectoryMode) await LoadChangeDirectory();
        // The server workspace directory is reloaded only while the Workspaces tab is the selected
        // right-hand tab.
        if (panels.TryGetValue("Workspaces", out var workspacePanel) && rightTabs.SelectedItem == workspacePanel) await RefreshServerWorkspaceDirectory();
        UpdateWatcher();
        RefreshFollowingHistory();
        RefreshWorkspacePicker();
        RefreshWorkspacePanel();
        // With no workspace this is browse mode. Server files for Repo become rows marked "Server
        // only" (an empty list when Repo is empty), and the method returns before any changelist
        // or shelf data is loaded.
        if (WorkspaceName.Length == 0)
        {
            remote = Repo.Length == 0 ? [] : await api.Get<Mirara.Core.RemoteFile[]>("v1/files" + Api.Query(("repo", Repo)));
            rows = await WithFileLocks(api, Repo, remote.Select(f => new LocalFile(f.Path, "Server only", 0, f.Head, "", null, false, f)).ToList(), "");
            AcknowledgeWorkspaceView();
            RenderFiles();
            status.Text = "Browse server files, or create a workspace with a local folder.";
            return;
        }
        workspaceSettings = await api.Get<WorkspaceSettings>("v1/workspaces/" + Uri.EscapeDataString(WorkspaceName) + "/settings");
        local?.ConfigureView(workspaceSettings.View);
        UpdateWatcher();
        remote = await api.Status(WorkspaceName);
        // The pending-file selection and the selected changelist id are captured before the
        // pending list is rebuilt, so both can be restored afterwards.
        var selectedPendingPaths = PendingSelection();
        var changeId = (pending.SelectedItem as Changelist)?.Id;
        workspaceChanges = await api.Changes(WorkspaceName);
        var changes = workspaceChanges.Where(c => c.Status == "pending").OrderBy(c => c.CreatedAt).ToArray();
        // A writer with a local folder always ends up with a default pending changelist; one is
        // created if missing. The list is then re-sorted so the default comes first, and the rest
        // are ordered by creation time.
        if (local is not null && Writer && !changes.Any(c => c.Default)) { var created = await api.Post<Changelist>("v1/workspaces/" + Uri.EscapeDataString(WorkspaceName) + "/pending", new { }); changes = changes.Append(created).OrderByDescending(c => c.Default).ThenBy(c => c.CreatedAt).ToArray(); }
        // The rebuildingPending flag is set only while ItemsSource and SelectedItem are replaced,
        // and the finally block clears it even if either assignment throws.
        rebuildingPending = true;
        // The previously selected changelist is kept if it still exists; otherwise the first one
        // is selected, or null when the list is empty.
        try { pending.ItemsSource = changes; pending.SelectedItem = changes.FirstOrDefault(c => c.Id == changeId) ?? changes.FirstOrDefault(); }
        finally { rebuildingPending = false; }
        workspaceShelves = await api.Shelves(WorkspaceName);
        // Without a local folder, every server file becomes a "Not on this PC" row. Otherwise the
        // folder scan against the server list runs on the thread pool.
        rows = local is null ? remote.Select(f => new LocalFile(f.Path, "Not on this PC", 0, f.Head, f.PendingChange ?? "", null, false, f)).ToList() : await Task.Run(() => local.Scan(remote));
        rows = await WithFileLocks(api, Repo, rows, WorkspaceName);
        RenderPendingFiles();
        // Pending rows whose paths were selected before are selected again, and the Contains check
        // stops a row from being added twice.
        foreach (var row in staged.Items.Cast<PendingFileRow>().Where(f => selectedPendingPaths.Contains(f.Path))) if (!staged.SelectedItems.Contains(row)) staged.SelectedItems.Add(row);
        AcknowledgeWorkspaceView();
        localDirectories = local is null ? [] : await Task.Run(() => local.Directories());
        RenderFiles();
        // For example, 12 local rows, 30 server files with Head above 0 and 2 pending changelists
        // give "12 local / tracked files · 30 server files · 2 pending changelists".
        status.Text = $"{WorkspaceViews.Local(rows).Count()} local / tracked files · {remote.Count(f => f.Head > 0)} server files · {changes.Length} pending changelists";
    }
    void RenderFiles()
    {
        RebuildTree();
        RenderSearch();
        RefreshCommands();
    }
    /// <summary>
    /// The specific localProblem message is preferred over the generic setup hint when it is
    /// non-empty.
    /// </summary>
    LocalWorkspace Local() => local ?? throw new InvalidOperationException(localProblem != "" ? localProblem : "This older workspace is not set up on this PC. Use Set up / locate folder, or create a new workspace with its own folder.");
    LocalFile[] Selection() { var selected = SelectedTreeFiles(); return selected.Length == 0 ? throw new InvalidOperationException("Select one or more files first.") : selected; }
    Changelist Change() => pending.SelectedItem as Changelist ?? throw new InvalidOperationException("Create or select a pending changelist first.");
    void RequireWriter() { if (!Writer) throw new InvalidOperationException("This operation requires a writer role."); }
    async Task Sync(bool all)
    {
        var workspace = Local();
        // With all set, every row is considered. In both cases only rows that pass both CanSync
        // and NeedsSync are kept, and their Remote is read with the null-forgiving operator.
        var selected = (all ? rows : Selection().ToList()).Where(f => CommandAvailability.CanSync(f) && CommandAvailability.NeedsSync(f)).Select(f => f.Remote!).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("No server files selected.");
        LogPaths("sync", selected.Select(f => f.Path));
        var progress = new Progress<string>(message => status.Text = message);
        // Refresh runs even if the sync throws, so files already written show up. The completion
        // message is set only on success.
        try { await Task.Run(() => workspace.Sync(api, selected, progress)); }
        finally { await Refresh(); }
        status.Text = "Sync complete. Local writes were verified before acknowledgement.";
    }
    async Task Checkout()
    {
        RequireWriter();
        var workspace = Local();
        var review = await workspace.ReviewCheckout(api, Selection().Select(f => f.Path));

        // Both this error and the confirmation dialog list at most 12 skipped paths with their
        // reasons.
        if (review.Eligible.Length == 0) throw new InvalidOperationException("No eligible files to check out.\n" + string.Join("\n", review.Skipped.Take(12).Select(s => s.Path + ": " + s.Reason)));
        if (review.Skipped.Length > 0)
        {
            var details = string.Join("\n", review.Skipped.Take(12).Select(s => s.Path + ": " + s.Reason));
            // An assigned checkoutConfirmation delegate replaces the dialog. A false answer, or
            // anything but Yes, returns before any checkout or logging.
            if (!(checkoutConfirmation?.Invoke(review) ?? Notice.Show(this, $"Check out {review.Eligible.Length} eligible files? {review.Skipped.Length} files will be skipped.\n\n{details}\n\nOther users' locks are kept. An administrator can review abandoned checkouts in Administration > Checkouts.", "Review folder / selection checkout", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)) return;
        }
        foreach (var skipped in review.Skipped) AddLog(LogLevel.Warning, $"Skipped //{Repo}/{skipped.Path}: {skipped.Reason}");
        LogPaths("checkout", review.Eligible);
        try { await Task.Run(() => workspace.Checkout(api, review.Eligible)); }
        finally { await Refresh(); }
        RevealPanel("Pending Changelists");
        status.Text = $"{review.Eligible.Length} files opened for edit" + (review.Skipped.Length > 0 ? $"; {review.Skipped.Length} skipped." : ".");
    }
    async Task Unlock()
    {
        RequireWriter();
        var paths = Selection();
        LogPaths("unlock", paths.Select(f => f.Path));
        // Locks are released one path at a time; the first failure stops the rest, but the view is
        // still refreshed.
        try { foreach (var file in paths) await api.WorkspaceUnlock(WorkspaceName, file.Path); }
        finally { await Refresh(); }
        status.Text = "Selected file locks released.";
    }
    async Task Stage(bool delete)
    {
        RequireWriter();
        var workspace = Local();
        var change = Change();
        var paths = Selection();
        // Add keeps only files that pass CanAdd, while delete uses the whole selection. An empty
        // result throws IOException before any confirmation is shown.
        if (!delete) paths = paths.Where(CommandAvailability.CanAdd).ToArray();
        if (paths.Length == 0) throw new IOException("No eligible files in this selection.");
        if (delete && Notice.Show(this, "Remove the selected files from this workspace and mark them for deletion? Recovery copies are kept. Revert restores the submitted revision; Submit publishes the deletion.", "Mark for delete", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        LogPaths((delete ? "delete" : "add") + " --change " + change.Id, paths.Select(f => f.Path));
        // Files are staged one at a time, each on the thread pool, into the selected changelist.
        try { foreach (var file in paths) await Task.Run(() => workspace.Stage(api, change, file, delete)); }
        finally { await Refresh(); }
        status.Text = "Files marked for the pending change. Submit will collect their latest contents.";
    }
    async Task History()
    {
        RevealPanel("History");
        // The target is the tree file if one is selected, otherwise the folder prefix, and the
        // flag marks the folder case. An existing target is kept when neither a file nor a folder
        // is selected.
        if (treeFile.Length > 0 || folderPrefix.Length > 0 || !historyTarget.HasValue) SetHistoryTarget(treeFile.Length == 0 ? folderPrefix : treeFile, treeFile.Length == 0);
        await LoadFollowingHistory();
    }
    Task OpenFolder()
    {
        // The boolean tells ContainingFolder whether the path names a file. The folder is opened
        // through the shell.
        Process.Start(new ProcessStartInfo(Local().ContainingFolder(treeFile.Length == 0 ? folderPrefix : treeFile, treeFile.Length > 0)) { UseShellExecute = true });
        return Task.CompletedTask;
    }
    async Task NewRepository()
    {
        // A missing catalog also fails this check, so only a loaded admin user can continue.
        if (catalog?.User.Admin != true) throw new InvalidOperationException("Only administrators can create repositories.");
        var name = Prompt("New repository", "Repository name");
        if (name is null) return;
        LogCommand("depot create", [name]);
        await api.Command(HttpMethod.Post, "v1/repos", new { name });
        catalog = await api.Catalog();
        // With no workspace selected, the new repository becomes the selection. First throws if
        // the reloaded catalog has no repository with exactly that name.
        if (selectedWorkspace is null)
        {
            selectedRepository = catalog.Repositories.First(r => r.Name == name);
            await SelectWorkspace();
        }
        else await Refresh();
        status.Text = "Repository created. Choose it when creating a workspace.";
    }
    async Task NewChange()
    {
        RevealPanel("Pending Changelists");
        // Local() is called only to throw when there is no local folder.
        RequireWriter(); Local();
        var description = Prompt("New changelist", "What are you changing?");
        if (description is null) return;
        LogCommand("change create --workspace", [WorkspaceName]);
        var change = await api.Post<Changelist>("v1/changelists", new { workspace = WorkspaceName, description });
        await Refresh();

        // This runs after Refresh so the new changelist is already in the list; First throws if it
        // is not there.
        pending.SelectedItem = pending.Items.Cast<Changelist>().First(c => c.Id == change.Id);
    }
    string? Prompt(string title, string label, string initial = "", string verb = "Create")
    {
        var window = new Window { Owner = this, Title = title, Width = 460, Height = 205, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background };
        var panel = new StackPanel { Margin = new(24) };
        panel.Children.Add(new TextBlock { Text = label, Margin = new(0, 0, 0, 10) });
        var input = new TextBox { MinHeight = 32, Text = initial }; AutomationProperties.SetName(input, label);
        panel.Children.Add(input);
        // Blank or whitespace input leaves DialogResult unset, so the dialog stays open. IsDefault
        // lets Enter trigger the button.
        var button = new Button { Content = verb, IsDefault = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 18, 0, 0) }; button.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) window.DialogResult = true; };
        panel.Children.Add(button); window.Content = panel; window.Loaded += (_, _) => input.Focus();
        // Closing the window returns null; a confirmed entry is returned trimmed.
        return window.ShowDialog() == true ? input.Text.Trim() : null;
    }
    MenuItem MenuAction(string label, Func<Task> action, string gesture = "", WorkspaceCommand? kind = null)
    {
        var item = new MenuItem
        {
            Header = label,
            InputGestureText = gesture
        };
        // An icon is drawn only when ActionIcon returns one for the label.
        if (ActionIcon(label) is { } icon) item.Icon = DrawIcon(icon, 14, false);
        item.Command = BindCommand(item, label, action, kind);
        return item;
    }
    /// <summary>
    /// A pending-file menu item with its own help. Without can, it needs a writer, a local
    /// workspace, a selected pending changelist and selected files.
    /// </summary>
    MenuItem MenuAction(string label, string help, Func<Task> action, Func<bool>? can = null)
    {
        var item = new MenuItem { Header = label, ToolTip = help };
        // The help tooltip stays visible while the item is disabled, which explains why it cannot
        // be used.
        ToolTipService.SetShowOnDisabled(item, true);
        if (ActionIcon(label) is { } icon) item.Icon = DrawIcon(icon, 14, false);
        // The default check requires a changelist whose status is exactly "pending" and at least
        // one selected pending file.
        item.Command = new PendingCommand(this, action, can ?? (() => Writer && local != null && pending.SelectedItem is Changelist { Status: "pending" } && staged.SelectedItems.Count > 0));
        return item;
    }
}
