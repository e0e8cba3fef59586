/*
 * Implements the main window's pending-changelist actions: the whole-changelist button, the
 * pending grid's context menu, the tree's pending menu items, and the review dialogs for revert,
 * reconcile, move and shelve. Each review builds a WPF dialog around a state object or local
 * closures and shows it modally. When the user confirms, it runs the operation against the local
 * workspace and the server API, mostly on the thread pool. Most operations then refresh in a
 * finally block, so the window shows whatever completed even when a step throws. The methods share
 * the window's local, api, rows, pending and busy fields.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Mirara.Core;

namespace Mirara.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Wires the changelist-level button, row selection handling and the pending grid's context
    /// menu; the menu items call the review methods further down.
    /// </summary>
    private void SetupPendingContext()
    {
        // One button serves two cases: a pending change to the remote metadata file is reverted
        // through the review, and otherwise the selected changelist is deleted.
        wholeChange.Click += async (_, _) => await Run(async () =>
        {
            // Only a row for the metadata path whose remote action counts as a change selects the
            // revert branch; any other state falls through to deletion.
            var file = CurrentRows().FirstOrDefault(f => f.Path == RemoteMetadataFile.Path && RemoteMetadataFile.IsChange(f.Remote?.Action));
            // Passing the row as metadataFile makes the review header show its path and state, and
            // remove is true so local copies go too.
            if (file is not null) await ReviewRevertFiles([RemoteMetadataFile.Path], true, file);
            else
            {
                // An empty changelist is deleted with no prompt; cancelling returns before
                // Refresh, so nothing is re-read.
                if ((Change().Files.Count > 0) && MessageBox.Show("Delete this pending changelist? Its pending actions and retained files will be removed. Server revisions are not deleted.", "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                // The command is logged before the request, and the id is escaped because it
                // becomes a URL path segment.
                try { LogCommand("change delete " + ChangeLogArgument(Change())); await api!.Command(System.Net.Http.HttpMethod.Delete, "v1/changelists/" + Uri.EscapeDataString(Change().Id)); status.Text = "Changelist deleted."; }
                catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.Conflict)
                {
                    // A 409 Conflict from the server is the only error handled here; any other
                    // exception leaves this lambda and is handled by Run.
                    if (MessageBox.Show("This changelist has pending actions. Revert those actions locally and delete the changelist?", "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                    LogCommand("change delete --revert-pending " + ChangeLogArgument(Change()));
                    // An empty path list with the changelist id reviews the whole changelist; the
                    // three false flags on ApplyRevert are passed as they stand.
                    var reviewed = await local!.ReviewRevert(api!, [], Change().Id);
                    await local.ApplyRevert(api!, reviewed, false, false, false);
                    // The delete is retried only after the local revert has been applied, so the
                    // server sees no remaining pending actions.
                    await api!.Command(System.Net.Http.HttpMethod.Delete, "v1/changelists/" + Uri.EscapeDataString(Change().Id));
                    status.Text = "Changelist reverted and deleted.";
                }
            }
            // Runs after every branch that doesn't return early, so the list drops the deleted
            // changelist.
            await Refresh();
        });
        // Command enablement depends on the grid selection, so it is recomputed on each change.
        staged.SelectionChanged += (_, _) => RefreshCommands();
        staged.PreviewMouseRightButtonDown += (_, e) =>
        {
            // A right-click on an unselected row selects it so the menu acts on that row; an
            // already selected row is left alone so a multi-selection survives.
            if (TreeAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is { IsSelected: false } row)
                row.IsSelected = true;
        };
        var menu = new ContextMenu();
        menu.Items.Add(MenuAction("Submit…", Submit, ""));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction("Revert…",
            "Restore tracked files; keep newly added files locally. Removes pending entries and releases your checkouts.",
            () => RevertPending(false)));
        menu.Items.Add(MenuAction("Revert and delete local files…",
            "Revert pending actions and remove selected local copies, with recovery backups. Does not delete server revisions.",
            () => RevertPending(true)));
        menu.Items.Add(MenuAction("Move to changelist…",
            "Move selected files together to an existing or new pending changelist. Local contents and checkouts stay intact.",
            MovePending));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction("Shelve selected files…",
            "Save the latest saved local contents on the server without submitting or reverting them.",
            ShelvePending));
        menu.Items.Add(MenuAction("Browse / restore shelves…",
            "Review saved shelves for this workspace and restore selected files.",
            BrowseShelves, () => Selection().Length == 0 || Selection().Any(f => f.Remote?.Action == "Shelved checkout")));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction("Edit changelist description…", EditDescription, ""));
        // Paths are joined with newlines, one repository-relative path per line.
        menu.Items.Add(MenuAction("Copy file paths", "Copy selected repository-relative paths.", async () => Clipboard.SetText(string.Join("\n", Selection().Select(f => f.Path))), () => Selection().Length == 0));
        // Attached before the menu is assigned, so every opening rescans before its commands are
        // read.
        RefreshPendingMenuOnOpen(menu);
        staged.ContextMenu = menu;
    }

    private void RefreshPendingMenuOnOpen(ContextMenu menu)
    {
        // Rescans the relevant files each time the menu opens, so its commands reflect current
        // disk and lock state rather than the last refresh.
        menu.Opened += async (_, _) =>
        {
            // Skipped while another operation runs or before a workspace and connection exist; the
            // menu then uses the existing rows.
            if (busy || local is null || api is null) return;
            // The workspace and connection are captured so a switch during the awaits can be
            // detected and the stale result dropped.
            var workspace = local;
            var connection = api;
            try
            {
                var change = pending.SelectedItem as Changelist;
                // Scans the selected changelist's files plus your checkouts that are in no
                // changelist or in this one, deduplicated with ordinal comparison.
                var selectedPaths = (change?.Files.Keys ?? Enumerable.Empty<string>())
                    .Concat(rows!.Where(f => f.Checkout == "Checked out by you" && (f.Pending == "" || f.Pending == change?.Id)).Select(f => f.Path))
                    .Distinct(StringComparer.Ordinal).ToArray();
                // Scanning touches the disk, so it runs on the thread pool.
                var selectedScan = await Task.Run(() => workspace.ScanSelected(remote!, selectedPaths));
                // If the workspace or connection changed while scanning, the result belongs to the
                // old one and is discarded.
                if (local != workspace || api != connection) return;
                var fresh = selectedScan.ToDictionary(f => f.Path, StringComparer.Ordinal);
                // Each row is replaced by its fresh scan when one exists, then lock information
                // from the server is attached to the whole list.
                var refreshed = await WithFileLocks(connection, Repo, rows!.Select(f => fresh.GetValueOrDefault(f.Path) ?? f).ToList(), WorkspaceName);
                if (local != workspace || api != connection) return;
                rows = refreshed;
                RefreshCommands();
                // Makes WPF re-query CanExecute, so menu items bound to commands update before the
                // menu is used.
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                // A failure is only logged; the menu stays open with the previous row state.
                AddLog(LogLevel.Error, "Could not verify pending file state: " + ex.Message);
            }
        };
    }
    private static string LogName(string name)
        => System.Text.Json.JsonSerializer.Serialize(name, new System.Text.Json.JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
    private static string ChangeLogArgument(Changelist change) => LogName(ChangeCaption(change));
    private async Task RevertPending(bool remove) => await RevertPaths(PendingSelection(), remove);
    private async Task RevertPaths(string[] paths, bool remove) => await ReviewRevertFiles(paths, remove);
    /// <summary>
    /// An empty path list with a changelist asks the review for the whole changelist rather than
    /// for chosen paths.
    /// </summary>
    private Task RevertChange(Changelist change, bool remove) => ReviewRevertFiles([], remove, null, change);
    /// <summary>
    /// The revert review: lists what the paths, or the whole changelist, would revert, lets the
    /// user choose, then reverts the chosen files keeping recovery copies. remove deletes their
    /// local copies too; without it, added files stay on disk.
    /// </summary>
    private async Task ReviewRevertFiles(string[] paths, bool remove, LocalFile? metadataFile = null, Changelist? change = null)
    {
        // Checked before the preview is loaded, so no server or disk work starts for a user who
        // can't write.
        RequireWriter();
        var state = new RevertReview { workspace = Local(), connection = api!, paths = paths, change = change };
        // An empty preview ends here with a status message and no dialog.
        var preview = await state.LoadPreview();
        if (preview.Length == 0) { status.Text = "Nothing to revert."; return; }
        // Every previewed file becomes a choice, preselected only when it has no problem; a
        // missing baseline becomes revision 0 and a missing hash an empty string.
        state.choices = [.. preview.Select(f => new SubmitChoice(new SubmitFile(f.Path, f.Action, f.Baseline?.Revision ?? 0, f.Hash ?? "", f.Unchanged, f.Problem), f.Problem is null))];
        var panel = new DockPanel { Margin = new Thickness(15) };
        var header = new StackPanel();
        header.Children.Add(Heading(remove ? "Revert and delete local files" : "Revert files", 18));
        header.Children.Add(new TextBlock { Text = (metadataFile is null ? "" : metadataFile.Path + ": " + metadataFile.DisplayState + "\n") + (remove ? "Pending actions are removed and local copies deleted; recovery copies are kept." : "Tracked files return to their synced revision; newly added files stay on disk. Recovery copies are kept."), TextWrapping = TextWrapping.Wrap });
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        var stack = new StackPanel();
        state.unchanged = new CheckBox { Content = "Revert only unchanged files", Margin = new Thickness(0, 4, 0, 4) };
        state.go = new Button { IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        stack.Children.Add(state.unchanged); stack.Children.Add(state.go);
        var footer = ReviewFooter(stack); DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        panel.Children.Add(ReviewChecklist(state.choices));
        // The handlers are attached before Selection() runs, so the button label and counts track
        // each Include change from the start.
        foreach (var choice in state.choices) choice.PropertyChanged += state.NumberChanged;
        state.unchanged.Click += state.OnlyChanged;
        state.go.Click += state.Accept;
        state.dialog = DialogWindow("Revert files", panel, 860, 600);
        // Run once before showing, so the button and counts match the initial preselection.
        state.Selection();
        // When revertReviewDialog is set, it replaces the modal ShowDialog call; any result other
        // than true cancels without reverting.
        if ((revertReviewDialog is null ? state.dialog.ShowDialog() : revertReviewDialog(state.dialog)) != true) return;
        state.only = state.unchanged.IsChecked == true;
        // The selection is read only after the dialog closes, into an ordinal set of the included
        // paths.
        state.selected = state.choices.Where(c => c.Include).Select(c => c.Path).ToHashSet(StringComparer.Ordinal);
        // The files handed to Revert are the preview entries that state.Explicit accepts, not the
        // whole preview.
        state.files = [.. preview.Where(state.Explicit)];
        state.deleteLocal = remove;
        LogPaths("revert" + (remove ? " --delete-local" : "") + (state.only ? " --unchanged" : ""), state.selected);
        RevertResult[] results;
        // The revert runs on the thread pool; Refresh runs even if it throws, and an exception
        // then skips the status line.
        try { results = await Task.Run(state.Revert); } finally { await Refresh(); }
        // The count is the number of results Revert returned, which can differ from the number
        // selected.
        status.Text = $"{results.Length} files reverted; recovery copies are under .mirara/recovery.";
    }
    /// <summary>
    /// Scans the workspace for new, edited and deleted files that nothing records, lets the user
    /// choose, then records the chosen ones in the selected pending changelist.
    /// </summary>
    private async Task Reconcile()
    {
        // Checked before scanning, so a read-only session never scans.
        RequireWriter();
        // The target is the changelist selected when the review starts; it is held in state and
        // used to the end.
        var state = new ReconcileReview { owner = this, workspace = Local(), name = WorkspaceName, change = Change() };
        var items = await state.Scan();
        // No items means nothing unrecorded was found, and no dialog is shown.
        if (items.Count == 0) { status.Text = "No additional local changes to reconcile."; return; }
        state.choices = [.. items.Select(item => new ReconcileChoice(item))];
        var panel = new DockPanel { Margin = new Thickness(15) };
        var header = new StackPanel();
        header.Children.Add(Heading("Reconcile local changes", 18));
        header.Children.Add(new TextBlock { Text = "Record files changed outside Mirara in " + ChangeCaption(state.change) + ". Edits and deletions are checked out first.", TextWrapping = TextWrapping.Wrap });
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        var footerPanel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var includeAll = new Button { Content = "Include all" }; var excludeAll = new Button { Content = "Exclude all" };
        state.count = new TextBlock { Margin = new Thickness(0, 6, 12, 6) };
        state.apply = new Button { Content = "Reconcile", IsDefault = true };
        foreach (UIElement element in new UIElement[] { state.count, includeAll, excludeAll, state.apply }) footerPanel.Children.Add(element);
        var footer = ReviewFooter(footerPanel); DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        // The grid is made editable so the Include checkboxes work; the next lines lock every
        // other column.
        var grid = Table(); grid.IsReadOnly = false;
        // PropertyChanged updates Include as soon as the box is clicked, rather than when the row
        // is committed, so the count updates at once.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Include", Binding = new System.Windows.Data.Binding(nameof(ReconcileChoice.Include)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 65 });
        Column(grid, "Action", nameof(ReconcileChoice.Action), 80); Column(grid, "File", nameof(ReconcileChoice.Path)); Column(grid, "Reason", nameof(ReconcileChoice.Reason), 160);
        foreach (var column in grid.Columns.Skip(1)) column.IsReadOnly = true;
        grid.ItemsSource = state.choices; panel.Children.Add(grid);
        foreach (var choice in state.choices) choice.PropertyChanged += state.NumberChanged;
        includeAll.Click += state.IncludeAll; excludeAll.Click += state.ExcludeAll; state.apply.Click += state.Accept;
        state.dialog = DialogWindow("Reconcile local changes", panel, 860, 600);
        // Computes the initial count and button state before the dialog appears.
        state.Selection();
        if (state.dialog.ShowDialog() != true) return;
        // The chosen items, not just their paths, are kept, because Apply records each item's
        // action.
        state.selected = [.. state.choices.Where(c => c.Include).Select(c => c.Item)];
        LogPaths("reconcile --change " + ChangeLogArgument(state.change), state.selected.Select(item => item.Path));
        // Apply runs off the UI thread, and the window refreshes even when it fails.
        try { await Task.Run(state.Apply); } finally { await Refresh(); }
        status.Text = $"{state.selected.Length} local changes recorded in {ChangeCaption(state.change)}.";
    }
    /// <summary>
    /// A pending file's row; the workspace file, when this workspace has it, gives its state.
    /// </summary>
    private PendingFileRow ChangeFileRow(ChangeFile file) => rows.FirstOrDefault(f => f.Path == file.Path) is { } row
        ? new(file.Path, file.Action, row.DisplayState, row) : new(file.Path, file.Action, "Included", null);
    /// <summary>
    /// Another workspace's pending changelist: its bytes stay on that computer, so this lists each
    /// pending file with the revision it is based on and the server's head.
    /// </summary>
    private async Task OpenChangeDiffs(TreeViewItem node)
    {
        // Only changelist nodes are handled, and nothing happens without a connection.
        if (node.Tag is not Changelist c || api is null) return;
        var lines = new List<string>();
        foreach (var file in c.Files.Values.OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            // History is fetched once per file, in path order and one request at a time, so large
            // changelists open slowly.
            var history = await api.History(c.Repo, file.Path);
            // The head is the highest revision number in the history, or 0 for a file with no
            // history.
            var head = history.Length == 0 ? 0 : history.Max(r => r.Number);
            // For example, an edit based on #4 with head #6 and 1234 bytes gives "edit · a.txt ·
            // based on #4 · server head #6 · 1,234 bytes"; deletes omit the size.
            lines.Add($"{file.Action} · {file.Path} · based on #{file.BaseRevision}" + (head != file.BaseRevision ? $" · server head #{head}" : "") + (file.Action == "delete" ? "" : $" · {file.Size:N0} bytes"));
        }
        await TextWindow("Changelist · " + c.DisplayName, ChangeDetails(c) + "\n\n" + string.Join("\n", lines));
    }
    private async Task<Changelist?> ChoosePendingTarget(string title, string? exclude = null)
    {
        // Offers this workspace's pending changelists except the excluded one, oldest first.
        var options = (await api!.Changes(WorkspaceName)).Where(c => c.Status == "pending" && c.Id != exclude).OrderBy(c => c.CreatedAt).ToArray();
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(Heading(title, 18));
        // The oldest changelist is preselected; with no options nothing is selected, so the user
        // must type a description.
        var choices = new ComboBox { ItemsSource = options, DisplayMemberPath = "DisplayName", SelectedIndex = options.Length == 0 ? -1 : 0, Margin = new Thickness(0, 8, 0, 12),ToolTip="Choose an existing pending changelist." };
        panel.Children.Add(choices);
        panel.Children.Add(new TextBlock { Text = "Or enter a description to create a new changelist:" });
        var description = new TextBox{Margin=new Thickness(0,8,0,14)}; panel.Children.Add(description);
        var go = new Button { Content = "Continue", HorizontalAlignment = HorizontalAlignment.Right,IsDefault=true };
        panel.Children.Add(go);
        var dialog = DialogWindow(title, panel, 560, 300);
        // Continue closes the dialog only when a changelist is chosen or the description has text;
        // otherwise the click does nothing.
        go.Click += (_, _) => { if (choices.SelectedItem is not null || !string.IsNullOrWhiteSpace(description.Text)) dialog.DialogResult = true; };
        if (dialog.ShowDialog() != true) return null;
        // A non-blank description wins and creates a new changelist even when an existing one is
        // also selected.
        return !string.IsNullOrWhiteSpace(description.Text)
            ? await api!.Post<Changelist>("v1/changelists", new { workspace = WorkspaceName, description = description.Text.Trim() })
            : (Changelist)choices.SelectedItem;
    }
    /// <summary>
    /// An id that isn't listed yields null, which clears the selection.
    /// </summary>
    private void SelectPending(string id) => pending.SelectedItem = pending.Items.Cast<Changelist>().FirstOrDefault(c => c.Id == id);
    private async Task MovePending() => await MovePaths(Change(), PendingSelection());
    private async Task MovePaths(Changelist source, string[] paths)
    {
        // The source is excluded, so files can't be moved into their own changelist.
        var target = await ChoosePendingTarget("Move selected files", source.Id);
        if (target is null) return;
        LogPaths("change move --from " + ChangeLogArgument(source) + " --to " + ChangeLogArgument(target), paths);
        // Refresh runs in the finally block before SelectPending, so a newly created target is
        // already in the list when it is selected.
        try { await Task.Run(() => Local().MovePending(api!, source, target, paths)); } finally { await Refresh(); }
        SelectPending(target.Id);
        status.Text = $"Moved {paths.Length} files to ‘{target.Description}’.";
    }
    private async Task ShelvePending() => await ShelvePaths(Change(), PendingSelection());
    private async Task ShelvePaths(Changelist source, string[] paths)
    {
        RequireWriter();
        var review = await Local().ReviewShelfChoices(api!, source);
        // Only paths passed in start included; the review lists every file of the source
        // changelist.
        var selected = paths.ToHashSet();
        var choices = review.Files.Select(f => new SubmitChoice(f, selected.Contains(f.Path))).ToArray();

        var actions = new DockPanel { Margin = new Thickness(15) };
        var header = new StackPanel();
        header.Children.Add(Heading("Shelve files", 18));
        // The default changelist can't hold a shelf here, so its files first move to a new
        // changelist named by the description.
        header.Children.Add(new TextBlock { Text = source.Default ? "The selected files will move from default to a new changelist before shelving." : "Save a snapshot of the selected files. Existing shelves are retained.", TextWrapping = TextWrapping.Wrap });
        // Non-default changelists prefill their own description; the default starts empty.
        var description = new TextBox { Text = source.Default ? "" : source.Description, AcceptsReturn = true, Height = 65, Margin = new Thickness(0, 8, 0, 8), ToolTip = "Changelist and shelf description" };
        header.Children.Add(description);
        DockPanel.SetDock(header, Dock.Top);
        actions.Children.Add(header);

        var stack = new StackPanel();
        // Reverting after shelving is on by default; remove starts enabled and its checked state
        // follows revert through the Click handler below.
        var revert = new CheckBox { Content = "Revert files after successfully shelving", IsChecked = true };
        var remove = new CheckBox { Content = "Remove local files opened for add", Margin = new Thickness(20, 4, 0, 4), IsEnabled = true };
        var unchanged = new CheckBox { Content = "Don't shelve unchanged files", Margin = new Thickness(0, 4, 0, 4) };
        stack.Children.Add(revert); stack.Children.Add(remove); stack.Children.Add(unchanged);
        stack.Children.Add(new TextBlock { Text = "Reverting keeps recovery copies. Shelves stay private to this user/workspace.", TextWrapping = TextWrapping.Wrap, Foreground = Theme.Muted });
        var go = new Button { Content = "Shelve", ToolTip = "Save the reviewed selection and apply the chosen options", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        stack.Children.Add(go);
        var footer = ReviewFooter(stack);
        DockPanel.SetDock(footer, Dock.Bottom);
        actions.Children.Add(footer);
        actions.Children.Add(ReviewChecklist(choices));
        // A partial selection shows its count, for example "Shelve 3" when 3 of 5 are included.
        // While remove is checked, add files are marked for removal and their checkbox is
        // locked as it is. Only a change of Include reruns it, so its own settings don't recurse.
        Action refresh = () => { int n = choices.Count(c => c.Include); go.Content = n == choices.Length ? "Shelve" : $"Shelve {n}"; foreach (var c in choices) if (c.File.Action == "add") { c.WillRemove = remove.IsChecked == true; c.CanInclude = remove.IsChecked != true; } };
        PropertyChangedEventHandler changed = (_, e) => { if (e.PropertyName == nameof(SubmitChoice.Include)) refresh(); };
        foreach (var choice in choices) choice.PropertyChanged += changed;
        description.TextChanged += (_, _) => refresh();
        // Toggling revert also sets remove to match, then reapplies the add-file rules.
        revert.Click += (_, _) => { remove.IsChecked = revert.IsChecked == true; refresh(); };
        // Passes each choice whether unchanged files may stay included, with the checkbox meaning
        // "don't shelve unchanged".
        unchanged.Click += (_, _) => { foreach (var c in choices) c.SetUnchangedAllowed(unchanged.IsChecked != true, true); refresh(); };
        // Called once before the dialog opens, so the button label and add-file locks are set from
        // the start.
        refresh();
        var dialog = DialogWindow("Shelve files", actions, 860, 610);
        // The first box only reports the count, with an OK button and no cancel; the second box's
        // OK or Cancel decides whether the dialog closes with true.
        go.Click += (_, _) => { int n = choices.Count(c => c.Include); MessageBox.Show(n == choices.Length ? $"Shelve {choices.Length} selected files?\n\n{description.Text.Trim()}" : $"Shelve {n} of {choices.Length} selected files? The others will remain pending.\n\n{description.Text.Trim()}", "Confirm", MessageBoxButton.OK, MessageBoxImage.Information); if (MessageBox.Show((revert.IsChecked==true ? "Shelved files will be reverted with recovery copies. Add-only files may be deleted after their recovery copies are saved. Continue?" : "Create shelves for selected changes? Local pending work will remain available."), "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK) dialog.DialogResult = true; };
        if (dialog.ShowDialog() != true) return;
        // The paths are replaced by the reviewed selection, so later steps act only on included
        // files.
        paths = choices.Where(c => c.Include).Select(c => c.Path).ToArray();
        if (source.Default)
        {
            // The new changelist takes the trimmed description, and the files move into it before
            // shelving; source then refers to it.
            var target = await api!.Post<Changelist>("v1/changelists", new { workspace = WorkspaceName, description = description.Text.Trim() });
            LogPaths("change move --from " + ChangeLogArgument(source) + " --to " + ChangeLogArgument(target), paths);
            await Local().MovePending(api!, source, target, paths);
            source = target;
        }
        try
        {
            LogPaths("shelve --change " + ChangeLogArgument(source), paths);
            // The trimmed description is passed again as the shelf description.
            await Local().Shelve(api!, source, paths, description.Text.Trim());
            AddLog(LogLevel.Message, $"{paths.Length} files shelved in changelist ‘{source.Description}’.");
            if (revert.IsChecked == true)
            {
                LogPaths("revert --after-shelve", paths);
                // Files are reverted one at a time. Added files are deleted only when remove is
                // checked; every other file, and every file while remove is clear, keeps its added
                // copies.
                foreach (var path in paths)
                {
                    var isAdd = choices.Single(c => c.Path == path).File.Action == "add";
                    await Local().RevertLocal(api!, path, remove.IsChecked == true && isAdd ? RevertMode.DeleteLocalFiles : RevertMode.KeepAddedFiles);
                }
            }
        }
        finally { await Refresh(); }
        // The reported count is the included paths, whether or not each revert succeeded.
        status.Text = $"{paths.Length} files shelved" + (revert.IsChecked == true ? " and reverted with recovery copies." : ". Local work remains pending.");
    }
    /// <summary>
    /// Builds the shared checklist grid for revert and shelve reviews, bound to SubmitChoice rows.
    /// </summary>
    private DataGrid ReviewChecklist(SubmitChoice[] choices)
    {
        var grid = Table();
        grid.IsReadOnly = false;
        var template = new FrameworkElementFactory(typeof(CheckBox));
        // Two-way with PropertyChanged, so each click writes Include immediately and fires the
        // review's PropertyChanged handlers.
        template.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("Include") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        // Disables a row's checkbox while CanInclude is false, which the shelve review uses to
        // lock add files.
        template.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("CanInclude"));
        // The header box starts checked when all are included, indeterminate when some are, clear
        // when none; it isn't updated when rows change afterwards.
        var all = new CheckBox { Content = "All", IsThreeState = true, IsChecked = choices.All(c => c.Include) ? true : choices.Any(c => c.Include) ? null : false, ToolTip = "Select or clear all available files" };
        // Assigns every choice's Include from the header's new state, with indeterminate treated
        // as not checked.
        all.Click += (_, _) => { foreach (var choice in choices) choice.Include = all.IsChecked == true; };
        grid.Columns.Add(new DataGridTemplateColumn { Header = all, Width = 60, CellTemplate = new DataTemplate { VisualTree = template } });
        // The File column takes the remaining width.
        Column(grid, "File", "Path", -1); Column(grid, "Action", "DisplayAction", 125); Column(grid, "State", "Problem", 160);
        foreach (var c in grid.Columns.Skip(1)) c.IsReadOnly = true;
        grid.ItemsSource = choices; return grid;
    }
    /// <summary>
    /// Finds the one changelist the tree selection belongs to, or null when there isn't exactly
    /// one.
    /// </summary>
    private Changelist? TreePendingChange()
    {
        var files = SelectedTreeFiles();
        // Null when nothing is selected, or when any file is neither pending nor checked out by
        // you.
        if (files.Length == 0 || files.Any(f => f.Pending == "" && f.Checkout != "Checked out by you")) return null;
        // For example, two files pending in changelist 12 plus one of your checkouts gives ids
        // ["12"], so changelist 12 is the target.
        string[] ids = files.Where(f => f.Pending != "").Select(f => f.Pending).Distinct().ToArray();
        if (ids.Length > 1) return null;
        // With no ids (only your checkouts outside any changelist), the changelist selected in the
        // pending list is used; an unlisted id gives null.
        return ids.Length == 0
            ? pending.SelectedItem as Changelist
            : pending.Items.Cast<Changelist>().FirstOrDefault(c => c.Id == ids[0]);
    }
    private MenuItem[] TreePendingActions()
    {
        // Each item shows its icon when one exists, keeps its tooltip visible while disabled, and
        // wraps the action and predicate in a PendingCommand.
        MenuItem Item(string label, string help, Func<Task> action, Func<bool> can)
        {
            var item = new MenuItem { Header = label, ToolTip = help };
            var image = ActionIcon(label);
            if (image is not null) item.Icon = DrawIcon(image);
            ToolTipService.SetShowOnDisabled(item, true);
            item.Command = new PendingCommand(this, action, can);
            return item;
        }
        // Move and Shelve need write access, a loaded workspace, and a single target changelist
        // from the tree selection.
        bool Ready() => Writer && local is not null && TreePendingChange() is not null;
        // Submit is enabled only when the tree gives a submit changelist and the availability
        // check, run with that changelist and the selected tree files, returns no disabled reason.
        return [
            Item("Submit selected…", "Review selected pending or checked-out files; other files can be included in the submit dialog.", () => SubmitSelection(TreeSubmitChange(), SelectedTreeFiles().Select(f => f.Path)), () => TreeSubmitChange() is { } change && CommandAvailability.DisabledReason(WorkspaceCommand.Submit, CurrentCommands() with { Change = change, Files = SelectedTreeFiles() }) is null),
            Item("Move to changelist…", "Select pending or checked-out files belonging to one changelist.", () => MovePaths(TreePendingChange()!, Selection().Select(f => f.Path).ToArray()), Ready),
            Item("Shelve selected files…", "Save selected pending files' latest saved contents on the server.", () => ShelvePaths(TreePendingChange()!, Selection().Select(f => f.Path).ToArray()), Ready),
            Item("Revert and delete local files…", "Remove local copies and pending actions with recovery backups. Server history stays intact.", () => RevertPaths(Selection().Select(f => f.Path).ToArray(), true), () => CommandAvailability.DisabledReason(WorkspaceCommand.Revert, CurrentCommands()) is null)
        ];
    }
}
