/*
 * Builds the main window's Server and Workspace file trees from the last workspace scan, filters
 * them and tracks what is selected. It also runs the file commands that act on the selection:
 * revert, revision browsing, path copying, role changes and ignore-rule editing. RebuildTree
 * redraws both trees from `rows`, keeps expanded folders by their path Tags, then trims
 * treeSelection to the nodes still in the active tree. SelectedTreeFiles and ViewRows read that
 * same selection and apply the same filter. The progress indicator runs on a timer and two
 * counters, quietFeedback and dialogFeedback, which hide it while quiet scopes or owned dialogs
 * are open; each returned scope must be disposed to restore its count.
 */
using Microsoft.Win32;
using Mirara.Core;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Picks one of three revert targets in priority order. In directory mode with a selected
    /// directory change, it uses the directory revert. With a pending selection whose change is
    /// set, it reverts that change. Otherwise it reverts the paths of the selected tree files.
    /// </summary>
    async Task Revert()
    {
		if(DirectoryMode && directorySelectedChange is { } selectedChange)
		{
			await AdminRevertDirectory(selectedChange);
			return;
		}

	    if(pendingSelectionActive && selectedChangeForDelete != null)
	    {
	    	await RevertChange(Change(), false);
	    	return;
	    }
       	await RevertPaths(Selection().Select(f => f.Path).ToArray(), false);
    }

    /// <summary>
    /// Opens a modal history dialog for the first selected file, refusing files with Head 0. With
    /// no workspace name the repo and path are used as they are. Otherwise the server maps the
    /// workspace path to a physical repo and path, and every later history, download and preview
    /// call uses that mapping, while titles show the workspace path.
    /// </summary>
    async Task RevisionBrowser()
    {
        LocalFile file = Selection()[0];
        if(file.Head == 0) throw new InvalidOperationException("This file has no submitted revisions.");
        WorkspaceFileTarget physical = WorkspaceName == "" ? new(Repo, file.Path) : await api!.WorkspaceTarget(WorkspaceName, file.Path);
        string selectedRepo = physical.Repo;
        Revision[] revisions = await api!.History(selectedRepo, physical.Path);
        DockPanel panel = new() { Margin = new(18) };
        TextBlock heading = Heading(file.Path);
        DockPanel.SetDock(heading, Dock.Top);
        panel.Children.Add(heading);
        DataGrid grid = Table();
        grid.SelectionMode = DataGridSelectionMode.Single;
        Column(grid, "Revision", nameof(Revision.Number), 70);
        Column(grid, "Author", nameof(Revision.User), 110);
        Column(grid, "Description", nameof(Revision.Message));
        Column(grid, "Date", nameof(Revision.CreatedAt), 185);
        Column(grid, "Deleted", nameof(Revision.Deleted), 70);
        grid.ItemsSource = revisions;
        // Preselecting the first row lets the action buttons start enabled, since RevisionAction
        // reads SelectedItem when it creates each button.
        grid.SelectedIndex = 0;
        WrapPanel buttons = new() { Margin = new(0, 14, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        // The grid is added last so that, under the DockPanel's default last-child fill, it takes
        // the space the heading and buttons leave.
        panel.Children.Add(grid);
        Window window = DialogWindow("Revision browser", panel, 1050, 600);
        // Logs the export and downloads the revision into a transfer folder under local
        // application data. It then copies the download over the chosen destination, overwriting
        // any file already there. Cancelling the save dialog returns before anything is logged or
        // downloaded.
        async Task SaveSelected(Revision revision)
        {
            if(revision.Deleted) throw new InvalidOperationException("A deleted revision has no downloadable file.");
            SaveFileDialog dialog = new()
            {
                FileName = Path.GetFileName(file.Path),
                Filter = "All files|*.*",
                Title = "Save revision copy"
            };
            if(dialog.ShowDialog(window) != true) return;
            LogCommand("revision export --revision", revision.Number.ToString(), $"//{selectedRepo}/{file.Path}", dialog.FileName);
                    var sessions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirara", "revision-transfers");
                    LocalWorkspace.CheckAncestors(sessions);
                    var downloaded = await api!.DownloadFile("v1/transfers/content" + Api.Query(("repo", selectedRepo), ("path", physical.Path), ("revision", revision.Number.ToString())), sessions, file.Path);
                    LocalWorkspace.CheckAncestors(dialog.FileName);
                    File.Copy(downloaded.File, dialog.FileName, true);
            status.Text = $"Revision {revision.Number} saved to {dialog.FileName}.";
        }
        async Task Preview(Revision revision)
        {
            if(revision.Deleted) throw new InvalidOperationException("A deleted revision has no downloadable content.");
            // The revision bytes are decoded as UTF-8 and are assumed to be present.
            string text = System.Text.Encoding.UTF8.GetString((await api!.ReadRevision(selectedRepo, physical.Path, revision.Number)).Bytes!);
            // The class subtraction matches any control character except tab, CR and LF. A single
            // such character, for example a NUL byte, marks the content as binary, so it is not
            // shown as text.
            if(new System.Text.RegularExpressions.Regex(@"[\p{Cc}-[\t\r\n]]").IsMatch(text))
            {
                await TextWindow($"{file.Path} #{revision.Number}", "This file appears to be binary. Save it as a local copy instead.");
                return;
            }
            // Longer text is cut to its first 600,000 characters; a 700,000-character file shows
            // 600,000 characters followed by the truncation note.
            await TextWindow($"{file.Path} #{revision.Number}", text.Length > 600000 ? text[..600000] + "\n\n[Preview truncated at 600,000 characters.]" : text);
        }
            // Adds a button that is enabled only while a non-deleted revision is selected,
            // re-checked on every grid selection change. While an action runs, the whole button
            // panel is disabled so a second action cannot start. Errors are shown as warnings over
            // the dialog instead of propagating, and the panel is re-enabled in finally.
            Button RevisionAction(string title, Func<Revision, Task> action)
            {
                var button = new Button { Content = title, IsEnabled = grid.SelectedItem is Revision { Deleted: false } };
                grid.SelectionChanged += (_, _) => button.IsEnabled = grid.SelectedItem is Revision { Deleted: false };
                button.Click += async (_, _) =>
                {
                    if (grid.SelectedItem is not Revision revision) return;
                    buttons.IsEnabled = false;
                    try { await action(revision); }
                    catch (Exception error) { Notice.Show(window, error.Message, "Mirara", MessageBoxButton.OK, MessageBoxImage.Warning); }
                    finally { buttons.IsEnabled = true; }
                };
                buttons.Children.Add(button);
                return button;
            }
        // Both actions share the same button panel and the same physical repo and path.
        RevisionAction("Save revision copy…", SaveSelected);
        RevisionAction("Preview text", Preview);
        // Blocks until the dialog closes, so the returned task completes only after the browser is
        // dismissed.
        window.ShowDialog();
    }

    /// <summary>
    /// Puts the repository paths on the clipboard, one per line; the work is synchronous, and the
    /// completed task fits the async command signature.
    /// </summary>
    Task CopyPaths()
    {
        Clipboard.SetText(string.Join(Environment.NewLine, Selection().Select(f => f.Path)));
        status.Text = "Repository paths copied.";
        return Task.CompletedTask;
    }

    async Task CreateUser()
    {
        // A missing catalog fails this check as well, so no user is created without known
        // administrator rights.
        if(catalog?.User.Admin != true) throw new InvalidOperationException("Administrator access is required.");
        await AdminCreateUser(this);
    }

    async Task SetRole()
    {
        // Only an admin or maintainer role on the selected repository passes; a null repository is
        // refused.
        if(selectedRepository?.Role is not ("admin" or "maintainer")) throw new InvalidOperationException("Maintainer access is required.");
        // Prompt returns null on cancel, and each cancel ends the command without any change.
        string? username = Prompt("Repository access", "Existing username", "", "Create");
        if(username == null) return;
        string? role = Prompt("Repository access", "Role: reader, writer, maintainer, or none", "reader", "Apply");
        if(role == null) return;
        if(role is not ("reader" or "writer" or "maintainer" or "none")) throw new InvalidOperationException("Unknown role.");
        if(Notice.Show(this, $"Set {username}'s role in {Repo} to {role}?", "Repository access", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The role "none" is sent as an empty string. The catalog is then refreshed so repository
        // roles reflect the change.
        await api!.Command(HttpMethod.Put, "v1/permissions", new { repo = Repo, user = username, role = role == "none" ? "" : role });
        await RefreshCatalog();
        status.Text = "Repository access updated.";
    }

    /// <summary>
    /// Shows the session's log, or a placeholder line when no entries exist.
    /// </summary>
    Task ShowLog() => TextWindow("Activity log", operationLog.Entries.Count == 0 ? "No operations recorded in this session." : operationLog.ToString());

    /// <summary>
    /// Static workflow help, shown in a text window.
    /// </summary>
    Task Help() => TextWindow("Workspace workflow", """
1. Connection → All my workspaces shows every workspace owned by your signed-in user.
2. Create a workspace with a required local folder, or set up an older entry. Server and Workspace tabs separate submitted files from your local files. Sync to establish a local baseline.
3. Check out files before editing assets that need exclusive access.
4. Edit checked-out files in your editor, then click Submit. The client collects their current contents automatically.
5. Review the files and description, then submit. For new files, use Add files once to mark them for inclusion.

F5 refreshes. Ctrl+W finds workspaces. Ctrl+N creates a changelist. Ctrl+D compares with have. Ctrl+F finds a file. Ctrl+Shift+S submits.

Revert saves recovery copies and releases your checkouts. Cancel removes pending entries but keeps local files and locks. Browser downloads and saved revision copies do not advance have-state.

Streams and revision ancestry are available under Repository. Resolve supports common-ancestor text merges and explicit version choices. Uploads and sync downloads resume when you retry an interrupted operation.
""");
    Task About() => TextWindow("About Mirara", "Mirara Desktop\nNative Windows source-control client\n\nClean-room implementation over the Mirara server API.\nLocal folders, verified sync, exclusive locks, pending changelists, revision history, diff, and recoverable local revert.\n\nThis is an active development build.");

    /// <summary>
    /// Applies three independent filters, and a row must pass all of them.
    /// </summary>
    private bool MatchesTreeFilter(LocalFile row)
    {
        // With changedOnly, rows that are "Up to date" or "Deleted" and have no checkout are
        // hidden; any checkout keeps a row visible.
        if(changedOnly && row.State is "Up to date" or "Deleted" && row.Checkout == "") return false;
        // Unless showDeleted is on, rows deleted on the server that are also absent locally are
        // hidden.
        if(!showDeleted && row.Remote?.Deleted == true && !row.Exists) return false;
        // With unsyncedOnly, only rows IsNotSynced accepts are kept.
        return !unsyncedOnly || IsNotSynced(row);
    }

    /// <summary>
    /// Only files with a submitted revision qualify. They count if NeedsSync says so, or if the
    /// server copy is not deleted but the local file is missing; Head 3 with no deletion and no
    /// local file counts as not synced.
    /// </summary>
    private static bool IsNotSynced(LocalFile row) => row.Head > 0 && (CommandAvailability.NeedsSync(row) || row.Remote?.Deleted != true && !row.Exists);

    /// <summary>
    /// No local workspace gives an empty Workspace tree. With unsyncedOnly the tree draws from
    /// every scanned row instead of the local view, so files missing on disk can appear.
    /// </summary>
    private IEnumerable<LocalFile> WorkspaceTreeRows() => local is null ? [] :
        unsyncedOnly ? rows.Where(IsNotSynced) : WorkspaceViews.Local(rows);

    private Task CollapseFolders()
    {
        // Collapses every node of the visible tree, the root included.
        foreach(TreeViewItem node in TreeNodes(ActiveTree)) node.IsExpanded = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The tree of the selected tab: Workspace at index 1, Server otherwise.
    /// </summary>
    private TreeView ActiveTree => treeTabs.SelectedIndex == 1 ? folderTree : serverTree;

    /// <summary>
    /// Every node below root, parents before children; visibleOnly skips collapsed folders' contents.
    /// </summary>
    private static IEnumerable<TreeViewItem> TreeNodes(ItemsControl root, bool visibleOnly = false)
    {
        foreach (TreeViewItem node in root.Items.OfType<TreeViewItem>())
        {
            yield return node;
            // Recurses depth-first; with visibleOnly a collapsed folder's whole subtree is
            // skipped.
            if (!visibleOnly || node.IsExpanded) foreach (TreeViewItem child in TreeNodes(node, visibleOnly)) yield return child;
        }
    }

    /// <summary>
    /// The nearest ancestor of type T, node included. Nodes that are not Visuals, such as text
    /// runs, climb the logical tree.
    /// </summary>
    internal static T? TreeAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node != null && node is not T)
            node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        // Returns null when the walk reaches the top without finding a T.
        return node as T;
    }

    /// <summary>
    /// The rows of the active view that the tree selection holds; a selected folder brings all
    /// the files beneath it.
    /// </summary>
    private LocalFile[] SelectedTreeFiles() => [.. ViewRows().Where(f => treeSelection.Any(s => s == f.Path || (s == "" || s.EndsWith('/')) && f.Path.StartsWith(s, StringComparison.Ordinal)))];

    /// <summary>
    /// The tooltip and status text for one file.
    /// </summary>
    private static string FileDetails(LocalFile file) => file.Path + "\n" + file.DisplayState
        + (file.Head > 0 ? $" · have #{file.Have} of #{file.Head}" : " · not on the server")
        + (file.Checkout != "" ? "\n" + file.Checkout : "") + (file.Pending != "" ? "\nPending in changelist " + file.Pending : "");

    /// <summary>
    /// Every row of the last workspace scan, whatever the view shows.
    /// </summary>
    private IEnumerable<LocalFile> CurrentRows() => rows;

    /// <summary>
    /// The workspace's ignore-rules file, which is submitted like any other file.
    /// </summary>
    private static class RemoteMetadataFile
    {
        public const string Path = "RMTSignore";
        /// <summary>
        /// Only "add", "edit" and "delete" count as changes; null or any other action does not.
        /// </summary>
        public static bool IsChange(string? action) => action is "add" or "edit" or "delete";
    }

	/// <summary>
	/// Uses the Workspace rows on tab 1 and the server view otherwise, then the same filter the
	/// trees use, so selections resolve against exactly what is drawn.
	/// </summary>
	private IEnumerable<LocalFile> ViewRows()
        => (treeTabs.SelectedIndex == 1 ? WorkspaceTreeRows() : WorkspaceViews.Server(rows, showDeleted)).Where(MatchesTreeFilter);

    /// <summary>
    /// Builds the file panel: a footer holding the sort menu and selected path, the two tree tabs
    /// inside a drop area, and a custom tab template. The template puts the tab strip and a header
    /// area, holding the server image and workspace picker, in one row.
    /// </summary>
    private FrameworkElement BuildFileArea()
    {
        DockPanel panel = new() { Margin = new(5) };
        FrameworkElement workspacePicker = BuildWorkspacePicker();
        FrameworkElementFactory template = new(typeof(DockPanel));
        FrameworkElementFactory header = new(typeof(DockPanel));
        header.SetValue(DockPanel.DockProperty, Dock.Top);
        FrameworkElementFactory tabs = new(typeof(TabPanel));
        // IsItemsHost makes this TabPanel hold the TabItems the TabControl generates.
        tabs.SetValue(Panel.IsItemsHostProperty, true);
        tabs.SetValue(DockPanel.DockProperty, Dock.Left);
        header.AppendChild(tabs);
        FrameworkElementFactory mine = new(typeof(ContentPresenter));
        DockPanel headerContent = new();
        DockPanel.SetDock(serverImage, Dock.Left);
        headerContent.Children.Add(serverImage);
        headerContent.Children.Add(workspacePicker);
        // The header content is stored in the Tag, and the template's ContentPresenter shows it
        // through a binding to the templated parent's Tag.
        treeTabs.Tag = headerContent;
        mine.SetBinding(ContentPresenter.ContentProperty, new Binding("Tag") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        header.AppendChild(mine);
        template.AppendChild(header);
        FrameworkElementFactory selectedContent = new(typeof(ContentPresenter));
        selectedContent.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
        // TabControl looks up this part name to place the selected tab's content.
        selectedContent.SetValue(FrameworkElement.NameProperty, "PART_SelectedContentHost");
        template.AppendChild(selectedContent);
        treeTabs.Template = new ControlTemplate(typeof(TabControl)) { VisualTree = template };

        DockPanel footer = new();
        FrameworkElement sortMenu = BuildTreeSortMenu();
        DockPanel.SetDock(sortMenu, Dock.Right);
        footer.Children.Add(sortMenu);
        // The path text is added last so it fills the footer space beside the sort menu.
        footer.Children.Add(selectedPath);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        treeTabs.Items.Add(new TabItem { Header = IconLabel("Server"), Content = serverTree });
        TabItem mineTab = new() { Header = IconLabel("Workspace"), Background = Theme.WorkspaceTabSelected, BorderBrush = Theme.IconGreen, Content = folderTree };
        treeTabs.Items.Add(mineTab);
        // The drop area, holding the tabs, is added last and fills the remaining space of the
        // panel.
        panel.Children.Add(BuildFileDropArea());
        
        foreach(TreeView tree in new TreeView[] { serverTree, folderTree }) ConfigureTreeSelection(tree);
        treeTabs.SelectionChanged += (_, e) =>
        {
	        // SelectionChanged is a routed event that can bubble up from selectors nested inside
	        // the tabs or header. Only the tab control's own changes switch the tree selection.
	        if(e.Source != treeTabs) return;

	        SwitchTreeSelection();
        };
        return panel;
    }

    /// <summary>
    /// Rebuilds both trees from scratch on every call. The rebuildingTree flag stays set for the
    /// whole rebuild and is cleared in finally even if building throws, so other code can tell node
    /// changes come from a rebuild.
    /// </summary>
    private void RebuildTree()
    {
        // Records expanded folder Tags before building the new nodes so each folder's expansion
        // survives. A tree with no items yet gets its root expanded.
        void Build(TreeView tree, IEnumerable<LocalFile> source, string title)
        {
            HashSet<string> expanded = TreeNodes(tree).Where(n => n.IsExpanded).Select(n => (string)n.Tag).ToHashSet(StringComparer.Ordinal);
            bool fresh = tree.Items.Count == 0;
            TreeViewItem root = new() { Header = IconLabel("Folder", title), Tag = "" };
            root.IsExpanded = fresh || expanded.Contains("");
            root.ToolTip = title;
            Dictionary<string, TreeViewItem> nodes = new(StringComparer.Ordinal) { [""] = root };
            // Creates any missing folder node along a path: "a/b/" adds "a/" under the root, then
            // "a/b/" under "a/". Keys end in '/', matching folder Tags and the folder test in
            // SelectedTreeFiles. An empty path creates nothing and leaves the root as the
            // container.
            void DirectoryNode(string directory)
            {
                string current = "";
                foreach(string part in directory.TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    string parent = current;
                    current += part + "/";
                    if(!nodes.ContainsKey(current))
                    {
                        TreeViewItem folder = new() { Header = IconLabel("Folder", part), Tag = current };
                        folder.IsExpanded = expanded.Contains(current);
                        folder.ToolTip = current;
                        nodes[parent].Items.Add(folder);
                        nodes[current] = folder;
                    }
                }
            }
            // Preserve empty workspace folders.
            if(tree == folderTree && local != null && !changedOnly && !unsyncedOnly)
                foreach(string directory in localDirectories.Order(StringComparer.Ordinal)) DirectoryNode(directory);
            // Files pass the same filter as ViewRows and are added in ordinal order.
            foreach(LocalFile file in source.Where(MatchesTreeFilter).OrderBy(r => r.Path, StringComparer.Ordinal))
            {
                // "src/app/main.cs" lands in "src/app/"; a top-level file with no slash lands in
                // the root, "".
                int slash = file.Path.LastIndexOf('/'); string container = slash < 0 ? "" : file.Path[..(slash + 1)];
                DirectoryNode(container);
                TreeViewItem node = new() { Header = FileCaption(file), Tag = file.Path };
                node.ToolTip = FileDetails(file);
                nodes[container].Items.Add(node);
            }
            // The lookup is keyed by path, so ToDictionary needs every path in the source to be
            // unique.
            SortFileNodes(root, tree == folderTree, source.ToDictionary(f => f.Path, StringComparer.Ordinal));
            // The finished tree replaces the old one in one step, after all nodes are built.
            tree.Items.Clear(); tree.Items.Add(root);
        }
	    rebuildingTree = true;
	    try
	    {
	        // The server root shows a prompt with no repository, the workspace name for classic
	        // views, and otherwise the repository path.
	        Build(serverTree, WorkspaceViews.Server(rows, showDeleted), Repo == "" ? "Select a repository" : workspaceSettings?.View?.Mode == "classic" ? "Workspace view: " + WorkspaceName : "//" + Repo);
	        Build(folderTree, WorkspaceTreeRows(), local?.Root ?? "Set up a local folder");
	        HashSet<string> nodePaths = TreeNodes(ActiveTree).Select(n => (string)n.Tag).ToHashSet(StringComparer.Ordinal);
	        // Selections whose nodes no longer exist in the active tree are dropped.
	        treeSelection.IntersectWith(nodePaths);
		    string currentItem = treeFile != "" ? treeFile : folderPrefix;
	        // The current file, or else the folder prefix, is reselected only if it is still part
	        // of the trimmed selection.
	        TreeViewItem? current = TreeNodes(ActiveTree).FirstOrDefault(n => (string?)n.Tag == currentItem && treeSelection.Contains(currentItem));
	        if(current != null) current.IsSelected = true;
	        treeHint.Text = "Select a file or folder. Ctrl+click adds selections; Shift+click selects a range. F5 refreshes.";
	        PaintTreeSelection();
	    }
	    finally
	    {
	        rebuildingTree = false;
	    }
    }

    /// <summary>
    /// Loads the rules file, or the older ".miraraignore" if the rules file is missing, or starts
    /// empty. Saving checks that the text parses before the dialog closes. The text is written to a
    /// temporary file and moved over the rules file, and the tree is refreshed afterwards.
    /// </summary>
    async Task EditIgnoreRules()
    {
        LocalWorkspace workspace = Local();
        string path = workspace.Resolve(RemoteMetadataFile.Path);
        DockPanel panel = new() { Margin = new(18) };
        TextBlock note = new() { Text = "Ignore untracked build output. Tracked files always remain visible.\nOne glob per line: *, ?, **, directory/, !exception, and # comments.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 15) };
        DockPanel.SetDock(note, Dock.Top); panel.Children.Add(note);
        WrapPanel buttons = new() { Margin = new(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom); panel.Children.Add(buttons);
        string legacyPath = workspace.Resolve(".miraraignore");
        TextBox input = new() { Text = File.Exists(path) ? await File.ReadAllTextAsync(path) : File.Exists(legacyPath) ? await File.ReadAllTextAsync(legacyPath) : "", AcceptsReturn = true, AcceptsTab = true, FontFamily = new("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(input);
        Button add = new() { Content = "Append Unreal build folders" };
        // Appends a fixed block of generated-output folder rules; nothing is saved until Save is
        // pressed.
        add.Click += (_, _) => input.AppendText("\n# Unreal generated output\n/Saved/\n/Intermediate/\n/DerivedDataCache/\n/.vs/\n");
        buttons.Children.Add(add);
        Button save = new() { Content = "Save rules", IsDefault = true };
        buttons.Children.Add(save);
        Window window = DialogWindow("Workspace ignore rules", panel, 780, 570);
        // Constructing IgnoreRules checks the text. An IOException from it is shown as a warning
        // and the dialog stays open.
        save.Click += (_, _) => { try { _ = new IgnoreRules(input.Text); window.DialogResult = true; } catch(IOException exception) { Notice.Show(window, exception.Message, "Ignore rules", MessageBoxButton.OK, MessageBoxImage.Warning); } };
        if(window.ShowDialog() != true) return;
        // A random suffix keeps the temporary name unique. The finally block deletes the temp file
        // if the move never happened.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try { await File.WriteAllTextAsync(temp, input.Text); LocalWorkspace.CheckAncestors(path); File.Move(temp, path, true); }
        finally { if(File.Exists(temp)) File.Delete(temp); }
        await Refresh();
        status.Text = "Ignore rules saved. Use Add files to include RMTSignore in your next submit.";
    }

    /// <summary>
    /// Adds one indeterminate bar. Each timer tick re-checks whether it should show, and the timer
    /// stops when the window closes.
    /// </summary>
    private void InitializeOperationFeedback()
    {
        progressPanel.Children.Add(new ProgressBar { Width = 74, Height = 3, IsIndeterminate = true, Foreground = Theme.Accent, Background = Theme.Border });
        feedbackTimer.Tick += (_, _) => RefreshOperationFeedback();
        Closed += (_, _) => feedbackTimer.Stop();
    }

    private void BeginOperationFeedback()
    {
        // The start time lets RefreshOperationFeedback hold the bar back for the first 350 ms.
        feedbackStarted = Environment.TickCount64;
        feedbackTimer.Start();
        RefreshOperationFeedback();
    }

    private void EndOperationFeedback()
    {
        feedbackTimer.Stop();
        progressPanel.Visibility = Visibility.Collapsed;
        cancelButton.IsEnabled = false;
        ProgressBar? progress = progressPanel.Children.OfType<ProgressBar>().FirstOrDefault();
        // Returns the bar to indeterminate mode for the next operation.
        if(progress != null) progress.IsIndeterminate = true;
    }

    /// <summary>
    /// The bar shows only while busy, with no quiet scope, no visible owned or tracked dialog, no
    /// connecting overlay and no submit activity. It also waits 350 ms: started at 1000, hidden at
    /// a 1200 tick and shown at 1400. Cancel enables as soon as active is true, even before the bar
    /// appears.
    /// </summary>
    private void RefreshOperationFeedback()
    {
        bool activeDialog = dialogFeedback > 0 || base.OwnedWindows.Cast<Window>().Any(w => w.IsVisible);
        bool active = busy && quietFeedback == 0 && !activeDialog && connecting.Visibility != Visibility.Visible && submitActivity == null;
        progressPanel.Visibility = active && Environment.TickCount64 - feedbackStarted >= 350 ? Visibility.Visible : Visibility.Collapsed;
        cancelButton.IsEnabled = active;
    }

    /// <summary>
    /// Quiet scopes nest through a counter. Disposing one also resets the start time, so the bar
    /// waits another 350 ms before showing again.
    /// </summary>
    private IDisposable QuietOperationFeedback()
    {
        quietFeedback++;
        RefreshOperationFeedback();
        return new FeedbackScope(() => { quietFeedback--; feedbackStarted = Environment.TickCount64; RefreshOperationFeedback(); });
    }

    /// <summary>
    /// The visible flag lets each dialog add at most one to the counter. Changes before the dialog
    /// has loaded are ignored, and closing a still-counted dialog removes its count.
    /// </summary>
    private void TrackDialogFeedback(Window dialog)
    {
        bool visible = false;
        dialog.IsVisibleChanged += (_, _) =>
        {
            if(visible == dialog.IsVisible || !dialog.IsLoaded) return;
            visible = dialog.IsVisible;
            dialogFeedback += visible ? 1 : -1;
            RefreshOperationFeedback();
        };
        dialog.Closed += (_, _) => { if(visible) dialogFeedback--; RefreshOperationFeedback(); };
    }

    /// <summary>
    /// Quiets the normal bar at once and shows the administration loading view only if loading
    /// lasts 250 ms. Disposal stops the timer, removes that view if it appeared, and ends the quiet
    /// scope, so fast loads never show it.
    /// </summary>
    private IDisposable BeginAdministrationLoading()
    {
        IDisposable quiet = QuietOperationFeedback();
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ShowAdministrationLoading();
        };
        timer.Start();
        return new FeedbackScope(() =>
        {
            timer.Stop();
            if(administrationLoading != null) layout.Children.Remove(administrationLoading);
            administrationLoading = null;
            quiet.Dispose();
        });
    }
}
