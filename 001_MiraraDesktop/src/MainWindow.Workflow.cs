/*
 * Builds and drives the main window's workflow UI: the loading and submit overlays laid over
 * `layout`, the filterable output log rendered from `operationLog`, the grid with a draggable log
 * row, the right-hand tab panels and the workspace list. Log filters, timestamps and visible
 * panels are kept in `preferences` and saved on each toggle, and the UI is rebuilt from that state
 * straight after. `panels` and `panelMenus` are keyed by panel title. `BuildRightPanels` and
 * `AddPanelMenu` must both have run before a menu click or `RevealPanel`, because those look
 * titles up in both dictionaries.
 */
using ClosedXML.Excel;
using Mirara.Core;
using System.Windows;
using System.Windows.Controls.Primitives;


using System.Text.Json;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using Task = System.Threading.Tasks.Task;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Panel = System.Windows.Controls.Panel;

namespace Mirara.Desktop;

public partial class MainWindow
{
    void ShowAdministrationLoading()
    {
        // Returns early while the overlay exists, so repeated calls never stack a second copy.
        if (administrationLoading != null) return;
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(CircuitMotion(false));
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Opening administration", HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, -8, 0, 6)
        });
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Loading server settings", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = Theme.Muted
        });
        var cancel = new Button
        {
            Content = "Cancel", HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 12)
        };
        // Reads `operationCancellation` at click time, not at build time, so Cancel reaches
        // whatever operation is current; with no operation the null check makes it do nothing.
        cancel.Click += (_, _) => operationCancellation?.Cancel();
        stack.Children.Add(cancel);
        administrationLoading = new Border
        {
            Child = stack, Background = Theme.Surface, BorderBrush = Theme.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(12)
        };
        layout.Children.Add(administrationLoading);
        // Z-index 25 draws the overlay above `layout` children that have a lower Z-index.
        Panel.SetZIndex(administrationLoading, 25);
    }
    /// <summary>
    /// Shows the submit overlay for a submit of files, or removes it. The generation lets a later
    /// submit cancel an earlier completion's delayed close.
    /// </summary>
    void ShowSubmitActivity(bool show, int files)
    {
        // The generation is raised before anything else, even when hiding. Any pending
        // `CompleteSubmitActivity` then sees a changed value and skips its close. Example: a
        // completion captures generation 3, a new submit raises it to 4 within 1200 ms, and the
        // old delayed close leaves the new overlay alone.
        submitMotionGeneration++;
        // Any existing overlay is removed first, so at most one submit overlay is on screen; with
        // `show` false this removal is the whole effect.
        if (submitActivity != null) { layout.Children.Remove(submitActivity); submitActivity = null; }
        if (!show) return;
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(CircuitMotion(true));
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = $"Submitting {files} file(s)", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, FontWeight = System.Windows.FontWeights.SemiBold });
        submitActivity = new Border
        {
            Child = stack, Background = Theme.Surface, BorderBrush = Theme.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(16)
        };
        layout.Children.Add(submitActivity);
        Panel.SetZIndex(submitActivity, 25);
    }
    /// <summary>
    /// Reports the finished submit, with the quiet sound when preferred, and closes the overlay
    /// shortly after.
    /// </summary>
    async void CompleteSubmitActivity(int files)
    {
        // The pattern only matches a stack of exactly two children whose second is a `TextBlock`,
        // the shape `ShowSubmitActivity` builds. If the overlay is already gone, the caption is
        // simply not updated.
        if (submitActivity?.Child is System.Windows.Controls.StackPanel { Children: [_, System.Windows.Controls.TextBlock caption] }) caption.Text = $"Submitted {files} file(s)";
        if (preferences.SubmitSound) System.Media.SystemSounds.Asterisk.Play();
        // The generation is captured before the wait. `ShowSubmitActivity(false, 0)` raises it
        // again itself, so a later completion cannot match this one.
        var generation = submitMotionGeneration;
        await Task.Delay(1200);
        if (generation == submitMotionGeneration) ShowSubmitActivity(false, 0);
    }
    async Task RefreshAfterAdministration()
    {
        // The quiet scope lasts until `Run(RefreshCatalog)` has finished, because `using var`
        // disposes it only when the method returns.
        using var quiet = QuietOperationFeedback();
        await Run(RefreshCatalog);
    }
    FrameworkElement BuildOutputLog()
    {
        var panel = new System.Windows.Controls.DockPanel();
        var toolbar = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 8, 0, 6) };
        // `IntersectWith` only removes levels not found in the saved preferences; it never adds
        // them. Levels missing from `logLevels` at this point stay hidden even if saved.
        logLevels.IntersectWith(preferences.OutputLevels);
        foreach (var level in Enum.GetValues<LogLevel>())
        {
            var item = new MenuItem
            {
                Header = level == LogLevel.Message ? "Output" : level + "s",
                Tag = level, IsCheckable = true,
                IsChecked = logLevels.Contains(level),
                StaysOpenOnClick = true
            };
            item.Click += (_, _) =>
            {
                // A checkable item has already flipped `IsChecked` when `Click` fires, so this
                // reads the new state.
                if (item.IsChecked) logLevels.Add(level); else logLevels.Remove(level);
                // A fresh copy of the set is stored and saved on every toggle, so the filter
                // survives a restart.
                preferences.OutputLevels = [.. logLevels];
                preferences.Save(); RenderOutputLog();
            };
            logFilterMenu.Items.Add(item);
        }
        logFilterMenu.Items.Add(new System.Windows.Controls.Separator());
        var timestamps = new MenuItem
        {
            Header = "Show timestamps", IsCheckable = true,
            IsChecked = preferences.ShowLogTimestamps, StaysOpenOnClick = true
        };
        timestamps.Click += (_, _) =>
        {
            preferences.ShowLogTimestamps = timestamps.IsChecked;
            preferences.Save(); RenderOutputLog();
        };
        logFilterMenu.Items.Add(timestamps);
        logFilterButton.Content = IconLabel("Filter", "Filter ▾");
        System.Windows.Automation.AutomationProperties.SetName(logFilterButton, "Filter output log");
        logFilterButton.Click += (_, _) =>
        {
            logFilterMenu.PlacementTarget = logFilterButton;
            logFilterMenu.Placement = PlacementMode.Bottom;
            logFilterMenu.IsOpen = true;
        };
        logFilterMenu.Opened += (_, _) => openContextMenus++;
        // Closing decrements the shared `openContextMenus` counter; `Math.Max` clamps it at zero
        // if `Closed` arrives without a matching `Opened`.
        logFilterMenu.Closed += (_, _) => openContextMenus = Math.Max(0, openContextMenus - 1);
        toolbar.Children.Add(logFilterButton);
        toolbar.Children.Add(logSearch);
        logSearch.TextChanged += (_, _) => RenderOutputLog();
        var copy = new Button { Content = "Copy", ToolTip = "Copy visible log entries" };
        copy.Click += (_, _) => Clipboard.SetText(outputLog.Text);
        toolbar.Children.Add(copy);
        var clear = new Button { Content = "Clear", ToolTip = "Clear this window's log" };
        // Clear empties only this window's `operationLog` and re-renders; the level and timestamp
        // preferences are untouched.
        clear.Click += (_, _) => { operationLog.Clear(); RenderOutputLog(); };
        toolbar.Children.Add(clear);
        System.Windows.Controls.DockPanel.SetDock(toolbar, System.Windows.Controls.Dock.Top);
        panel.Children.Add(toolbar);
        panel.Children.Add(outputLog);
        // Returning an `Expander` matters: `BuildResizablePanels` checks for one to collapse the
        // log row with it.
        return new System.Windows.Controls.Expander { Header = "Output log", IsExpanded = true, Content = panel,
            Margin = new Thickness(0) };
    }
    /// <summary>
    /// Every added entry re-renders the whole log, so bulk logging should go through `LogPaths`,
    /// which renders once.
    /// </summary>
    void AddLog(LogLevel level, string text) { operationLog.Add(level, text); RenderOutputLog(); }
    void AttachLog(Api connection)
    {
        // `Dispatcher.Invoke` runs the update on the window's dispatcher thread and blocks the
        // raising thread until it completes.
        connection.TransferObserved += progress => Dispatcher.Invoke(() =>
        {
            // Progress that arrives while no operation is marked `busy` is dropped, so the status
            // text is left as it is.
            if (!busy) return;
            // Byte counts become MiB by dividing by 1048576. Example: Completed 5242880 of Total
            // 10485760 shows "5.0 / 10.0 MiB".
            status.Text = $"{progress.Path}  {progress.Completed / 1048576.0:0.0} / {progress.Total / 1048576.0:0.0} MiB";
            var bar = progressPanel.Children.OfType<ProgressBar>().FirstOrDefault();
            // Only the first `ProgressBar` in `progressPanel` is updated. `Maximum` is kept at
            // least 1 so a Total of zero still gives a valid range.
            if (bar != null) { bar.IsIndeterminate = false; bar.Maximum = Math.Max(1, progress.Total); bar.Value = progress.Completed; }
        });
    }
    internal void LogCommand(string command, params string[] arguments)
    { AddLog(LogLevel.Command, "mirara " + command + " " + string.Join(" ", arguments.Select(a => JsonSerializer.Serialize(a)))); }
    void LogPaths(string command, IEnumerable<string> paths)
    {
        // Adds one entry per path and renders once after the loop. Each path is prefixed with
        // `//`, then `Repo`, then a slash: `Repo` "main" with path "src/a.cs" logs `mirara add
        // "//main/src/a.cs"`.
        foreach (var path in paths)
            operationLog.Add(LogLevel.Command, "mirara " + command + " " +
                JsonSerializer.Serialize("//" + Repo + "/" + path));
        RenderOutputLog();
    }
    void RenderOutputLog()
    {
        // An empty query matches every entry; otherwise an entry must contain the text, ignoring
        // case.
        var query = logSearch.Text;
        // The document is rebuilt from scratch on each render, so filters, search and timestamps
        // apply to old entries too.
        outputLog.Document.Blocks.Clear();
        outputLog.Document.PagePadding = new Thickness(4);
        foreach (var entry in operationLog.Entries.Where(e => logLevels.Contains(e.Level) && (query == "" ||
            e.Text.Contains(query, StringComparison.OrdinalIgnoreCase))))
        {
            var paragraph = new System.Windows.Documents.Paragraph { Margin = new Thickness(0), LineHeight = 18 };
            // `Command`, `Warning` and `Error` get their own icons; `Message` and any other level
            // fall back to the "Output" icon.
            var icon = DrawIcon(entry.Level switch
            {
                LogLevel.Command => "Command", LogLevel.Warning => "Warning",
                LogLevel.Error => "Error", _ => "Output"
            }, 12);
            icon.ToolTip = entry.Level == LogLevel.Message ? "Output" : entry.Level.ToString();
            paragraph.Inlines.Add(new System.Windows.Documents.InlineUIContainer(icon){ BaselineAlignment = BaselineAlignment.Center });
            if (preferences.ShowLogTimestamps) paragraph.Inlines.Add(new System.Windows.Documents.Run(entry.Time.ToString("HH:mm:ss") + "  ")
            {
                Foreground = Theme.Muted
            });
            paragraph.Inlines.Add(new System.Windows.Documents.Run(entry.Text));
            outputLog.Document.Blocks.Add(paragraph);
        }
        outputLog.ScrollToEnd();
        // The button border turns to the selection brush whenever fewer than four levels are
        // enabled, flagging that some entries are hidden.
        logFilterButton.ToolTip = $"Show log categories ({logLevels.Count} of 4 enabled) and timestamps.";
        logFilterButton.BorderBrush = logLevels.Count == 4 ? Theme.Border : Theme.Selection;
    }
    /// <summary>
    /// With `horizontal` true the handle sits between grid rows and resizes them with a north-south
    /// cursor; with false it resizes columns.
    /// </summary>
    static System.Windows.Controls.GridSplitter ResizeHandle(bool horizontal)
    {
        var splitter = new System.Windows.Controls.GridSplitter
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            ResizeDirection = horizontal
                ? System.Windows.Controls.GridResizeDirection.Rows : System.Windows.Controls.GridResizeDirection.Columns,
            ResizeBehavior = System.Windows.Controls.GridResizeBehavior.PreviousAndNext,
            Background = Theme.Border, Cursor = horizontal
                ? System.Windows.Input.Cursors.SizeNS : System.Windows.Input.Cursors.SizeWE,
            ToolTip = horizontal ? "Drag to resize the output log" : "Drag to resize the tree and view tabs"
        };
        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Theme.Border);
        var grip = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        grip.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, horizontal
            ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical);
        grip.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        grip.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        for (var i = 0; i < 3; i++)
        {
            var dot = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            dot.SetValue(FrameworkElement.WidthProperty, 2d);
            dot.SetValue(FrameworkElement.HeightProperty, 2d);
            dot.SetValue(System.Windows.Shapes.Shape.FillProperty, Theme.Muted);
            dot.SetValue(FrameworkElement.MarginProperty, horizontal
                ? new Thickness(1, 0, 1, 0) : new Thickness(0, 1, 0, 1));
            grip.AppendChild(dot);
        }
        border.AppendChild(grip);
        // The custom template replaces the splitter's default look with a border-coloured strip
        // holding three 2-pixel grip dots.
        splitter.Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.GridSplitter))
        { VisualTree = border };
        return splitter;
    }
    FrameworkElement BuildResizablePanels(UIElement content, FrameworkElement output)
    {
        // Rows are the content (star, at least 160), a 6-pixel splitter, and the log (170 high, at
        // least 85).
        var frame = new System.Windows.Controls.Grid();
        frame.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
        { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), MinHeight = 160 });
        frame.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(6) });
        var logRow = new System.Windows.Controls.RowDefinition
        { Height = new System.Windows.GridLength(170), MinHeight = 85 };
        frame.RowDefinitions.Add(logRow);
        frame.Children.Add(new Border { Child = content, BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1, 1, 1, 0) });
        var splitter = ResizeHandle(true);
        System.Windows.Controls.Grid.SetRow(splitter, 1);
        frame.Children.Add(splitter);
        var lower = new Border { Child = output, BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1, 0, 1, 1), Padding = new Thickness(5) };
        System.Windows.Controls.Grid.SetRow(lower, 2);
        frame.Children.Add(lower);
        if (output is System.Windows.Controls.Expander expander)
        {
            // `saved` is shared by both handlers. Collapse records the current height, possibly
            // one dragged by the user; expand restores it. Example: dragged to 240, collapsed to
            // Auto, expanded back to 240.
            var saved = logRow.Height;
            expander.Collapsed += (_, _) =>
            {
                saved = logRow.Height;
                // `MinHeight` must drop to 0, or the Auto row could not shrink below 85 to just
                // the expander header.
                logRow.MinHeight = 0;
                logRow.Height = System.Windows.GridLength.Auto;
                frame.RowDefinitions[1].Height = new System.Windows.GridLength(0);
                splitter.Visibility = Visibility.Collapsed;
            };
            expander.Expanded += (_, _) =>
            {
                // On expand the minimum of 85 and the 6-pixel splitter row return, matching the
                // values set at build time.
                logRow.MinHeight = 85;
                logRow.Height = saved;
                frame.RowDefinitions[1].Height = new System.Windows.GridLength(6);
                splitter.Visibility = Visibility.Visible;
            };
        }
        return frame;
    }
    void AddPanelMenu(MenuItem view)
    {
        // Each insert goes to position 0, so the order is reversed. The menu ends up as Pending
        // Changelists, History, Workspaces, Find Files, the separator, then the menu's existing
        // items.
        view.Items.Insert(0, new System.Windows.Controls.Separator());
        foreach (var title in new[] { "Find Files", "Workspaces", "History", "Pending Changelists" })
        {
            var item = new MenuItem { Header = IconLabel(title), IsCheckable = true,
                IsChecked = preferences.VisiblePanels.Contains(title),
                InputGestureText = title == "Find Files" ? "Ctrl+F" : "",
                ToolTip = "Show or hide the " + title + " tab." };
            System.Windows.Automation.AutomationProperties.SetName(item, title);
            item.Click += (_, _) =>
            {
                if (item.IsChecked)
                {
                    // The check keeps a title from being added to `VisiblePanels` twice.
                    if (!preferences.VisiblePanels.Contains(title)) preferences.VisiblePanels.Add(title);
                }
                else preferences.VisiblePanels.Remove(title);
                preferences.Save();
                ApplyPanels();
                // A newly shown tab is also selected; this needs `panels[title]`, which
                // `BuildRightPanels` fills.
                if (item.IsChecked) rightTabs.SelectedItem = panels[title];
            };
            // `RevealPanel` uses this map to tick the menu item when a panel is shown without a
            // click.
            panelMenus[title] = item;
            view.Items.Insert(0, item);
        }
    }
    void BuildRightPanels(UIElement changes,UIElement history)
    {
        var historyDocument = new System.Windows.Controls.DockPanel();
        historyDocument.Children.Add(history);
        var workspaces = BuildWorkspaceDirectoryPanel();
        panels["Pending Changelists"] = new System.Windows.Controls.TabItem { Header = "Pending Changelists", Content = changes };
        panels["History"] = new System.Windows.Controls.TabItem { Header = "History", Content = historyDocument };
        panels["Workspaces"] = new System.Windows.Controls.TabItem { Header = "Workspaces", Content = workspaces };
        panels["Find Files"] = new System.Windows.Controls.TabItem { Header = "Find Files", Content = BuildFindFiles() };
        foreach (var (title, panel) in panels)
        {
            // Replaces the plain-text headers set above with icon labels.
            panel.Header = IconLabel(title);
            System.Windows.Automation.AutomationProperties.SetName(panel, title);
        }
        ApplyPanels();
    }
    void ApplyPanels()
    {
        // The tab strip is cleared and refilled from `VisiblePanels`. The previous selection is
        // restored when its tab is still shown; otherwise the first tab is selected.
        var selected = rightTabs.SelectedItem;
        rightTabs.Items.Clear();
        foreach (var (title, panel) in panels)
            if (preferences.VisiblePanels.Contains(title)) rightTabs.Items.Add(panel);
        if (selected != null && rightTabs.Items.Contains(selected)) rightTabs.SelectedItem = selected;
        else if (rightTabs.Items.Count > 0) rightTabs.SelectedIndex = 0;
        var empty = rightTabs.Items.Count == 0;
        // Width is saved only when above zero, so applying an empty state twice does not overwrite
        // the saved width with 0.
        if (empty && rightColumn.Width.Value > 0) savedRightWidth = rightColumn.Width;
        rightTabs.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        paneSplitter.Visibility = rightTabs.Visibility;
        // `MinWidth` must be 0 when empty; otherwise the 360 minimum would keep the zero-width
        // column open.
        rightColumn.MinWidth = empty ? 0 : 360;
        // A zero-width column gets `savedRightWidth` back. Example: width 420, hide all tabs
        // (saved 420, width 0), show one tab, width 420.
        rightColumn.Width = empty
            ? new System.Windows.GridLength(0)
            : rightColumn.Width.Value == 0 ? savedRightWidth : rightColumn.Width;
    }
    void RevealPanel(string name)
    {
        if (!preferences.VisiblePanels.Contains(name))
        {
            preferences.VisiblePanels.Add(name);
            preferences.Save();
            // Setting `VisiblePanels` in code does not raise `Click`, so the menu tick is set here
            // to keep it in step.
            panelMenus[name].IsChecked = true;
            ApplyPanels();
        }
        // The tab is selected even when it was already visible.
        rightTabs.SelectedItem = panels[name];
    }
    Task EditPanelWorkspace()
    {
        // With no workspace selected, a completed task is returned and no settings dialog opens.
        return workspacePanel.SelectedItem is Workspace workspace ? WorkspaceSettings(workspace.Name) : Task.CompletedTask;
    }
    void RefreshWorkspacePanel()
    {
        // The selection is remembered by name, because `ItemsSource` is replaced with a new array
        // below.
        var selected = (workspacePanel.SelectedItem as Workspace)?.Name;
        // Source priority is the server workspace directory, then the catalog's workspaces, then
        // an empty list.
        var source = serverWorkspaceDirectory ?? catalog?.Workspaces ?? [];
        RefreshWorkspaceFilters(source);
        // A null filter value means no name filter, so every workspace passing the directory match
        // is listed.
        var selectedName = (workspaceNameFilter.SelectedItem as WorkspaceFilterChoice)?.Value;
        workspacePanel.ItemsSource = source
            .Where(workspace => MatchesWorkspaceDirectory(workspace) &&
                (selectedName == null || workspace.Name == selectedName)).ToArray();
        // Reselects the previous workspace, else the current `WorkspaceName`, else nothing when
        // neither is listed.
        workspacePanel.SelectedItem = workspacePanel.Items.Cast<Workspace>().FirstOrDefault(w => w.Name == selected)
            ?? workspacePanel.Items.Cast<Workspace>().FirstOrDefault(w => w.Name == WorkspaceName);
    }
    string[] PendingSelection()
    {
        // Returns the `Path` of each selected staged row, in `SelectedItems` order.
        return staged.SelectedItems.Cast<PendingFileRow>().Select(file => file.Path).ToArray();
    }
}
