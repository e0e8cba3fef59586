/*
 * Builds the window's Find Files tab and its file-history panel. RenderSearch reruns
 * FileSearch.Find over `rows` whenever a search option changes, and keeps the earlier selection by
 * matching paths. ActivateSearchSelection copies the grid selection into the state the window
 * shares with its file tree (selectionSurface, treeSelection, treeFile, folderPrefix), repaints
 * both views and then follows the focused file's history. The renderingSearch flag stops selection
 * events raised during a rebuild from taking over that shared state. FollowHistory records
 * historyTarget and starts a history load without awaiting it.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Creates the tab layout. The header is docked on top and the jump button at the bottom. The
    /// results grid is added last, so the DockPanel's last-child fill gives it the remaining space.
    /// </summary>
    private UIElement BuildFindFiles()
    {
        DockPanel p = new() { Margin = new Thickness(10) };
        StackPanel header = new();
        header.Children.Add(new TextBlock { Text = "Find by name or path. Wildcards: * and ?", TextWrapping = TextWrapping.Wrap });
        // NaN leaves the width automatic, so the filter box stretches across the StackPanel.
        filter.Width = double.NaN;
        filter.MaxLength = 256;
        filter.MinWidth = 100;
        filter.Margin = new Thickness(0, 8, 0, 0);
        filter.ToolTip = "Search the selected repository and workspace. Ctrl+F opens this tab.";
        header.Children.Add(filter);
        header.Children.Add(searchScope);
        header.Children.Add(searchDeleted);
        header.Children.Add(searchCase);
        header.Children.Add(searchCount);
        DockPanel.SetDock(header, Dock.Top);
        p.Children.Add(header);

        Button jump = new()
        {
            Content = "Show selected file",
            IsEnabled = false,
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "Select this result in the file tree, and follow its history."
        };
        DockPanel.SetDock(jump, Dock.Bottom);
        p.Children.Add(jump);

        searchResults.SelectionMode = DataGridSelectionMode.Extended;
        Column(searchResults, "Path", "Path");
        // Sets a minimum width on the grid's first column, the Path column added just above.
        searchResults.Columns[0].MinWidth = 200;
        Column(searchResults, "Status", "DisplayState", 150);
        p.Children.Add(searchResults);
        searchResults.ContextMenu = BuildFileContextMenu();
        // The jump button tracks every change. Activation is skipped while RenderSearch
        // repopulates the grid, so restoring the earlier selection does not reset tree state.
        searchResults.SelectionChanged += (_, _) =>
        {
            jump.IsEnabled = searchResults.SelectedItem is not null;
            if (!renderingSearch) ActivateSearchSelection();
        };
        // Clicking a row activates the search selection even when the selection does not change.
        // This lets the search grid take back the shared selection after another view has used it.
        searchResults.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (TreeAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is not null)
                ActivateSearchSelection();
        };
        // When the right-clicked row is outside the current selection, the selection is replaced
        // by that row so the context menu acts on it. Right-clicking inside a multi-selection
        // keeps the selection. Right-clicking off any row clears it.
        searchResults.PreviewMouseRightButtonDown += (_, e) =>
        {
            if (TreeAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is LocalFile file)
            {
                if (!searchResults.SelectedItems.Contains(file))
                {
                    searchResults.UnselectAll();
                    searchResults.SelectedItem = file;
                }
                ActivateSearchSelection();
            }
            else
            {
                searchResults.UnselectAll();
                ActivateSearchSelection();
            }
        };
        jump.Click += (_, _) => JumpToSearchResult();
        // Only double-clicks on a row open it. Clicks on headers or empty space are ignored.
        searchResults.MouseDoubleClick += async (_, e) =>
        {
            if (TreeAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is null) return;
            e.Handled = true;
            await OpenSearchSelection();
        };
        searchResults.PreviewKeyDown += async (_, e) =>
        {
            // Marking Enter handled stops the DataGrid's own Enter handling.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await OpenSearchSelection();
        };
        searchScope.SelectionChanged += (_, _) => RenderSearch();
        searchDeleted.Click += (_, _) => RenderSearch();
        searchCase.Click += (_, _) => RenderSearch();
        return p;
    }

    /// <summary>
    /// Reveals the tab and selects the old query, so typing replaces it.
    /// </summary>
    private Task OpenFindFiles()
    {
        RevealPanel("Find Files");
        filter.Focus();
        filter.SelectAll();
        return Task.CompletedTask;
    }

    private void RenderSearch()
    {
        // Paths are remembered before ItemsSource is replaced with new LocalFile objects. For
        // example, a selected "a/b.txt" that still matches is selected again.
        HashSet<string> selected = searchResults.SelectedItems.Cast<LocalFile>().Select(f => f.Path).ToHashSet();
        renderingSearch = true;
        try
        {
            // When no scope is selected, the search uses "Server and workspace".
            LocalFile[] found = FileSearch.Find(rows, filter.Text, searchScope.SelectedItem?.ToString() ?? "Server and workspace",
                searchDeleted.IsChecked == true, searchCase.IsChecked == true);
            searchResults.ItemsSource = found;
            foreach (LocalFile f in found.Where(f => selected.Contains(f.Path))) searchResults.SelectedItems.Add(f);
            // A blank or whitespace-only filter shows the prompt instead of a count.
            searchCount.Text = filter.Text.Trim() == "" ? "Enter a name or path to search this repository."
                : $"{found.Length} matching files in {Repo}";
        }
        catch (RegexMatchTimeoutException)
        {
            searchResults.ItemsSource = null;
            searchCount.Text = "Simplify the wildcard pattern and try again.";
        }
        finally
        {
            // Runs in finally so the flag is reset even if the search throws something other than
            // a timeout.
            renderingSearch = false;
        }
    }

    /// <summary>
    /// Makes the search grid the active selection surface. It clears pending-changelist and change
    /// selections, puts every selected path into treeSelection, and uses the focused item as
    /// treeFile. The painters then update the other views, and history follows treeFile only when
    /// it is not empty.
    /// </summary>
    private void ActivateSearchSelection()
    {
        if (renderingSearch) return;
        selectionSurface = "search";
        pendingSelectionActive = false;
        selectedChangeForDelete = null;
        directorySelectedChange = null;
        treeSelection.Clear();
        foreach (LocalFile f in searchResults.SelectedItems.Cast<LocalFile>())
            treeSelection.Add(f.Path);
        treeFile = (searchResults.SelectedItem as LocalFile)?.Path ?? "";
        folderPrefix = "";
        PaintTreeSelection();
        PaintPendingSelection();
        RefreshCommands();
        if (treeFile != "") FollowHistory(treeFile, false);
    }

    private async Task OpenSearchSelection()
    {
        ActivateSearchSelection();
        // Opens the file when the OpenFile command is enabled for the current selection.
        // Otherwise, if a result is selected, it falls back to showing that result in the tree.
        if (CommandAvailability.DisabledReason(WorkspaceCommand.OpenFile, CurrentCommands()) is null)
            await Run(OpenSelectedFile);
        else if (searchResults.SelectedItem is LocalFile)
            JumpToSearchResult();
    }

    // Match the Files tree: a double-click opens one synchronized application, never every selected file.
    private Task OpenSelectedFile()
    {
        // Errors are thrown as IOException carrying a message for the user. Opening requires
        // exactly one selected file that is present on local disk.
        LocalFile[] selected = Selection();
        if (selected.Length != 1) throw new IOException("Select one local file to open.");
        string file = Local().Resolve(selected[0].Path);
        if (!File.Exists(file)) throw new IOException("Sync this file before opening it.");
        // Shell execution opens the file with the application registered for its type.
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    private void JumpToSearchResult()
    {
        if (searchResults.SelectedItem is not LocalFile file) return;
        // Chooses tab 0 when the file neither exists nor has Have above zero, and tab 1 otherwise.
        // The tree filters are then reset so the file cannot be hidden by them.
        treeTabs.SelectedIndex = !file.Exists && file.Have <= 0 ? 0 : 1;
        changedOnly = false;
        showDeleted = true;
        unsyncedOnly = false;
        folderPrefix = "";
        treeFile = file.Path;
        treeSelection.Clear();
        treeSelection.Add(file.Path);
        RenderFiles();
        RevealTreePath(file.Path);
        FollowHistory(file.Path, false);
    }

    private FrameworkElement BuildFollowingHistory()
    {
        DockPanel panel = new();
        // Binding the tooltip to the text lets a long target line be read in full when hovered.
        details.SetBinding(ToolTipProperty, new Binding("Text") { Source = details });
        details.Text = "Select a file or folder to view its history.";
        DockPanel.SetDock(details, Dock.Top);
        panel.Children.Add(details);
        (string Title, string Binding, double Width)[] columns =
        [
            ("Revision", "Number", 80), ("Changelist", "Changelist", 110), ("Date Submitted", "SubmittedLocal", 165),
            ("Submitted By", "User", 130), ("Workspace", "Workspace", 150), ("Description", "Message", 280),
            ("Action", "Action", 85), ("File Type", "FileType", 115), ("Size (bytes)", "Size", 100), ("SHA-256", "BlobHash", 250)
        ];
        ContextMenu menu = new();
        foreach ((string title, string binding, double width) in columns)
        {
            // Changelist is displayed through ChangeLabel. Preferences and visibility still use
            // the key "Changelist".
            if (binding == "Action") ActionColumn(historyGrid, binding);
            else Column(historyGrid, title, binding == "Changelist" ? nameof(HistoryEntry.ChangeLabel) : binding, width);
            // HistoryEntry deliberately has no file-type value: do not classify old revisions from today's typemap.
            DataGridColumn column = historyGrid.Columns[^1];
            // Visibility is stored in preferences by binding name, not by header title.
            column.Visibility = preferences.HistoryColumns.Contains(binding) ? Visibility.Visible : Visibility.Collapsed;
            MenuItem item = new() { Header = title, IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible };
            item.Click += (_, _) =>
            {
                // Preserve the last visible column so history never becomes an inexplicable blank grid.
                if (!item.IsChecked && historyGrid.Columns.Count(c => c.Visibility == Visibility.Visible) == 1)
                {
                    item.IsChecked = true;
                    return;
                }
                column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                // The Contains check keeps the binding from being added to the list twice. Each
                // toggle is saved at once.
                if (item.IsChecked) { if (!preferences.HistoryColumns.Contains(binding)) preferences.HistoryColumns.Add(binding); }
                else preferences.HistoryColumns.Remove(binding);
                preferences.Save();
            };
            menu.Items.Add(item);
        }
        // When the target is a folder, the menu items for per-revision file columns are disabled.
        // The columns' current visibility is left as it is.
        menu.Opened += (_, _) => { foreach (MenuItem item in menu.Items.OfType<MenuItem>()) item.IsEnabled = historyTarget is not { Folder: true } || item.Header?.ToString() is not ("Revision" or "Action" or "File Type" or "Size (bytes)" or "SHA-256"); };
        Style headerStyle = new(typeof(DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Background));
        headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Text));
        // Every column header gets the same show/hide menu.
        headerStyle.Setters.Add(new Setter(ContextMenuProperty, menu));
        headerStyle.Setters.Add(new Setter(ToolTipProperty, "Right-click to show or hide history columns. Drag headers to reorder."));
        historyGrid.ColumnHeaderStyle = headerStyle;
        historyGrid.CanUserReorderColumns = true;
        historyGrid.CanUserResizeColumns = true;
        historyGrid.ToolTip = "History of the last selected file or folder. Historical file types were not recorded by this server; that column does not infer them from today's typemap.";
        ContextMenu historyRowMenu = new();
        MenuItem copyChange = new() { Header = "Copy changelist ID", Icon = DrawIcon("Copy"), ToolTip = "Copy the submitted changelist identifier." };
        copyChange.Click += (_, _) => { if (historyGrid.SelectedItem is HistoryEntry e) Clipboard.SetText(e.Changelist); };
        // Copying is enabled only for an entry with a non-empty changelist.
        historyRowMenu.Opened += (_, _) => copyChange.IsEnabled = historyGrid.SelectedItem is HistoryEntry e && e.Changelist is { Length: > 0 };
        historyRowMenu.Items.Add(copyChange);
        MenuItem preview = new() { Header = "View changelist / edit description…", Icon = DrawIcon("Pending Changelists") };
        preview.Click += async (_, _) =>
        {
            // The target supplies the repository, so nothing happens without a history target.
            if (historyTarget is not { } target || historyGrid.SelectedItem is not HistoryEntry entry) return;
            await Run(() => ChangeDetails(target.Repo, entry.Changelist));
        };
        historyRowMenu.Items.Add(preview);
        historyGrid.ContextMenu = historyRowMenu;
        historyGrid.MouseDoubleClick += async (_, e) =>
        {
            if (historyTarget is not { } target || TreeAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is not HistoryEntry row) return;
            e.Handled = true;
            await Run(() => ChangeDetails(target.Repo, row.Changelist));
        };
        historyGrid.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Right-clicking an unselected row selects it, so the row menu acts on the row that
            // was clicked.
            if (TreeAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is HistoryEntry row && !historyGrid.SelectedItems.Contains(row)) historyGrid.SelectedItem = row;
        };
        panel.Children.Add(historyGrid);
        return panel;
    }

    private void FollowHistory(string path, bool folder)
    {
        // Without an api or a repository there is no history to load, so the panel is cleared.
        if (api is null || Repo == "") { ClearFollowingHistory(); return; }
        SetHistoryTarget(path, folder);
        // The load is started but not awaited, so the caller returns immediately.
        _ = LoadFollowingHistory();
    }

    private void ClearFollowingHistory()
    {
        // Increments historyGeneration and cancels any pending load before resetting the panel.
        historyGeneration++;
        historyCancellation?.Cancel();
        historyTarget = null;
        deferredHistory = null;
        historyGrid.ItemsSource = null;
        details.Text = "Select a file or folder to view its history.";
    }

    private void SetHistoryTarget(string path, bool folder)
    {
        // Rows are blanked and a loading line is shown only when the repository, path or folder
        // flag changes. For example, Repo "game" with file "src/a.txt" shows "File:
        // //game/src/a.txt · Loading history…". Reselecting the same target keeps the old rows
        // visible while they reload.
        if (historyTarget is not { } current || current.Repo != Repo || current.Path != path || current.Folder != folder)
        {
            historyGrid.ItemsSource = null;
            details.Text = (folder ? "Folder: " : "File: ") + "//" + Repo + "/" + path + " · Loading history…";
        }
        historyTarget = (Repo, path, folder);
    }

    private void RefreshFollowingHistory()
    {
        // Refreshes only when the target belongs to the current repository and historyCancellation
        // is null.
        if (historyTarget is { } target && target.Repo == Repo && historyCancellation is null)
            _ = ShowHistory(true);
    }

    private Task LoadFollowingHistory() => ShowHistory(false);
}
