/*
 * Background workspace polling and handoff of a prepared product update for the main window. A
 * timer tick runs CheckWorkspaceUpdates, which loads a repository snapshot, compares it with what
 * is displayed, and applies it through ApplyWorkspaceSnapshot only when something differs and
 * InteractionBlocksRefresh finds no user interaction in progress. A WorkspaceWatcher, created or
 * dropped by UpdateWatcher, reports local changes that flag the refresh button through
 * MarkRefresh. An idle tick drives StartPreparedUpdate, which waits until CanInstallPreparedUpdate
 * finds every window and process idle, records the open connections in the job file, starts the
 * helper installer and shuts the application down. The fields busy, checkingWorkspace and
 * updateHandoff are read across all MainWindow instances to keep these activities apart.
 */
using Mirara.Core;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Mirara.Desktop
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Ticks with nothing pending return at once inside StartPreparedUpdate, so this can fire
        /// repeatedly.
        /// </summary>
        private void UpdateIdleTick(object? sender, EventArgs e)
        {
            StartPreparedUpdate();
        }
        /// <summary>
        /// Refuses installation while a handoff is already running, while any main window is busy,
        /// checking, disabled or mid-interaction, while any other window is visible, or while
        /// another process runs from the same executable path.
        /// </summary>
        bool CanInstallPreparedUpdate()
        {
            if (updateHandoff) return false;
            MainWindow[] windows = Application.Current.Windows.OfType<MainWindow>().ToArray();
            // Passing false means a window that is merely inactive does not block; only real
            // interaction such as open menus or editing does.
            if (windows.Any(w => w.busy || w.checkingWorkspace || !w.IsEnabled || w.InteractionBlocksRefresh(false))) return false;
            if (Application.Current.Windows.OfType<Window>().Any(w => w is not MainWindow && w.IsVisible)) return false;
            string self = Environment.ProcessPath!;
            // Processes are matched by name first, then by full executable path, so a same-named
            // program installed elsewhere does not block.
            foreach (Process other in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(self)))
                using (other)
                {
                    if (other.Id == Environment.ProcessId) continue;
                    // A Win32Exception while reading another process's module is treated as a
                    // conflict; an InvalidOperationException, thrown for a process that has
                    // exited, is skipped.
                    try { if (string.Equals(other.MainModule?.FileName, self, StringComparison.OrdinalIgnoreCase)) return false; }
                    catch (Win32Exception) { return false; }
                    catch (InvalidOperationException) { }
                }
            return true;
        }
        void StartPreparedUpdate()
        {
            if (pendingUpdate == null) return;
            // An automatic update the user has since opted out of is discarded and its wait timer
            // stopped rather than kept pending.
            if (automaticUpdate && !preferences.AutoInstallUpdates)
            {
                updateWait?.Stop();
                pendingUpdate = null;
                return;
            }
            if (!CanInstallPreparedUpdate()) return;
            string job = pendingUpdate;
            MainWindow[] windows = [.. Application.Current.Windows.OfType<MainWindow>()];
            // Set before windows are disabled; CanInstallPreparedUpdate and
            // InteractionBlocksRefresh both check it, so background refreshes and a second handoff
            // stand down.
            updateHandoff = true;
            try
            {
                foreach (MainWindow window in windows) window.IsEnabled = false;
                // The pending update is a path to a JSON job file; a null deserialization result
                // is turned into an IOException so the catch below restores the windows.
                UpdateJob prepared = JsonSerializer.Deserialize<UpdateJob>(File.ReadAllText(job)) ?? throw new IOException("The prepared update is invalid. Check for updates again.");
                // The manifest is verified and compared again, so an update that became stale
                // after preparation is refused.
                if (!ProductUpdates.IsNewer(ProductUpdates.Verify(prepared.Manifest)))
                    throw new IOException("The prepared update is no longer eligible. Check for updates again.");
                // A copy of the job with one connection per window that has an API session
                // (address, username, workspace name); windows without a session are left out. It
                // is written back before the helper starts so the helper can read it.
                prepared = prepared with { Connections = windows.Where(w => w.api != null).Select(w => new UpdateConnection(w.api!.Address, w.api.Username, w.WorkspaceName)).ToArray() };
                File.WriteAllText(job, JsonSerializer.Serialize(prepared));
                // The helper executable sits in a "helper" folder beside the job file;
                // ArgumentList handles quoting of the job path.
                ProcessStartInfo start = new(Path.Combine(Path.GetDirectoryName(job)!, "helper", "Mirara.exe"))
                { UseShellExecute = false, CreateNoWindow = true };
                start.ArgumentList.Add("--apply-update");
                start.ArgumentList.Add(job);
                Process helper = Process.Start(start) ?? throw new IOException("The update installer could not start.");
                // Disposing only releases the process handle; the helper keeps running after this
                // application shuts down.
                using (helper)
                {
                    pendingUpdate = null;
                    updateWait?.Stop();
                    Application.Current.Shutdown();
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Any failure undoes the handoff: windows are re-enabled and the pending update is
                // dropped, so it is not retried until prepared again.
                updateHandoff = false;
                foreach (MainWindow window in windows) window.IsEnabled = true;
                updateWait?.Stop();
                pendingUpdate = null;
                AddLog(LogLevel.Warning, "Update postponed: " + exception.Message);
            }
        }
        /// <summary>
        /// Sorting by path makes the fingerprint independent of the order in which the server lists
        /// files.
        /// </summary>
        static string RemoteFingerprint(RemoteFile[] files) =>
            JsonSerializer.Serialize(files.OrderBy(f => f.Path), Api.Json);
        /// <summary>
        /// Records whether a refresh is needed and shows it as a 2-pixel orange border on the
        /// refresh button.
        /// </summary>
        void MarkRefresh(bool value)
        {
            refreshNeeded = value;
            if (refreshButton is not null)
            {
                refreshButton.BorderBrush = value ? Brushes.DarkOrange : Theme.Border;
                refreshButton.BorderThickness = new Thickness(value ? 2 : 1);
            }
        }
        /// <summary>
        /// Requires remote to be loaded; taking the watcher's changes discards local notices
        /// already reflected in the current view.
        /// </summary>
        void AcknowledgeWorkspaceView()
        {
            knownRemoteState = RemoteFingerprint(remote!);
            MarkRefresh(false);
            watcher?.TakeChanges();
        }
        /// <summary>
        /// Recurses through nested menu items so a deeply open submenu is also found.
        /// </summary>
        static bool SubmenuOpen(ItemsControl items) =>
            items.Items.OfType<MenuItem>().Any(m => m.IsSubmenuOpen || SubmenuOpen(m));
        /// <summary>
        /// True whenever replacing the displayed lists would disturb the user: dragging, capture,
        /// open menus, drop-downs or owned dialogs, busy work, or an inactive window when
        /// requireActive is set.
        /// </summary>
        bool InteractionBlocksRefresh(bool requireActive = true)
        {
            if (externalFileDrag || updateHandoff || (requireActive && !IsActive) || busy || draggingPending || OwnedWindows.Count > 0
                || Mouse.Captured is not null || openContextMenus > 0 || pending.IsDropDownOpen
                || changesUser.IsDropDownOpen || changesWorkspace.IsDropDownOpen
                || workspaceUserFilter.IsDropDownOpen || workspaceNameFilter.IsDropDownOpen || workspacePickerMenu.IsOpen
                || (mainMenu is not null && SubmenuOpen(mainMenu)))
                return true;
            // Only an editable text box counts; focus in a read-only one does not block.
            return Keyboard.FocusedElement is TextBox { IsReadOnly: false };
        }
        void InitializeWatching()
        {
            // Registered with handledEventsToo so menus count even when handled elsewhere; the
            // closing handler clamps at zero so an unmatched close cannot make the count negative.
            AddHandler(ContextMenuService.ContextMenuOpeningEvent, new ContextMenuEventHandler((_, _) => openContextMenus++), true);
            AddHandler(ContextMenuService.ContextMenuClosingEvent, new ContextMenuEventHandler((_, _) => openContextMenus = Math.Max(0, openContextMenus - 1)), true);
            watchTimer.Tick += async (_, _) => await CheckWorkspaceUpdates();
            watchTimer.Start();
        }
        async Task CheckWorkspaceUpdates()
        {
            if (InteractionBlocksRefresh() || checkingWorkspace) return;
            // Deferred history work is cleared before it runs, so a reentrant tick cannot run it
            // twice; it runs even when auto-refresh is off, as long as nothing blocks.
            Action? completeDeferredHistory = deferredHistory;
            deferredHistory = null;
            completeDeferredHistory?.Invoke();
            if (DateTime.UtcNow < retryAfter || api is null || Repo == "" || !preferences.AutoRefreshLocal
                || (workspaceSettings?.DisableAutoRefresh ?? false)) return;
            // Local changes force a server check on this tick instead of waiting out the interval.
            if (watcher?.TakeChanges() == true) MarkRefresh(true);
            if (!refreshNeeded && DateTime.UtcNow < nextServerRefresh) return;
            // The interval is clamped to 5–60 seconds; for example a setting of 2 gives 5 and 120
            // gives 60.
            nextServerRefresh = DateTime.UtcNow.AddSeconds(Math.Clamp(preferences.RefreshSeconds, 5, 60));
            // Captured so the result can be recognized as stale if the user switches connection,
            // workspace or repository during the await.
            Api source = api;
            LocalWorkspace? workspace = local;
            string name = WorkspaceName, repo = Repo;
            checkingWorkspace = true;
            try
            {
                Task<(RemoteFile[] Files, Changelist[] Changes, List<LocalFile> Local, string[] Directories)> Snapshot() => LoadRepository(source, repo, name, workspace);
                // With a local workspace the load is routed through its RunOperation; without one
                // it runs directly.
                var (files, changesOnServer, scanned, directories) = workspace is null
                    ? await Snapshot()
                    : await workspace.RunOperation(Snapshot);
                // A stale result is discarded; finally still clears checkingWorkspace.
                if (source != api || workspace != local || name != WorkspaceName || repo != Repo) return;
                bool remoteChanged = RemoteFingerprint(files) != knownRemoteState;
                // Local rows and pending changelists are compared by their JSON forms; directories
                // are compared in order.
                bool localChanged = JsonSerializer.Serialize(scanned, Api.Json) != JsonSerializer.Serialize(rows, Api.Json);
                bool pendingChanged = JsonSerializer.Serialize(changesOnServer, Api.Json)
                    != JsonSerializer.Serialize(pending.Items.Cast<Changelist>().ToArray(), Api.Json);
                bool directoriesChanged = !Enumerable.SequenceEqual(directories, localDirectories);
                if (!(remoteChanged || localChanged || pendingChanged || directoriesChanged))
                {
                    MarkRefresh(false);
                    return;
                }
                MarkRefresh(true);
                // Checked again because the user may have started interacting during the load; the
                // button stays flagged so the refresh shows as needed.
                if (InteractionBlocksRefresh()) return;
                ApplyWorkspaceSnapshot(files, changesOnServer, scanned, directories);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException
                or ApiException or OperationCanceledException or ObjectDisposedException)
            {
                // Listed errors flag a refresh and back off for 30 seconds through retryAfter;
                // other exception types propagate.
                MarkRefresh(true);
                retryAfter = DateTime.UtcNow.AddSeconds(30);
            }
            finally { checkingWorkspace = false; }
        }
        /// <summary>
        /// Returns false and changes nothing while interaction blocks; callers may pass
        /// requireActive false to apply while the window is inactive.
        /// </summary>
        bool ApplyWorkspaceSnapshot(RemoteFile[] files, Changelist[] changes, List<LocalFile> scanned, string[] directories, bool requireActive = true)
        {
            if (InteractionBlocksRefresh(requireActive)) return false;
            // The selected changelist is restored by Id, falling back to the first one, or null if
            // the list is empty.
            string? changeId = (pending.SelectedItem as Changelist)?.Id;
            // The flag is raised around the list swap and cleared in finally even if setting the
            // selection throws.
            rebuildingPending = true;
            try
            {
                pending.ItemsSource = changes;
                pending.SelectedItem = changes.FirstOrDefault(c => c.Id == changeId) ?? changes.FirstOrDefault();
            }
            finally { rebuildingPending = false; }
            remote = files;
            rows = scanned;
            localDirectories = directories;
            RenderPendingFiles();
            RenderFiles();
            // Stored so the next poll compares against what is now shown.
            knownRemoteState = RemoteFingerprint(remote);
            MarkRefresh(false);
            RefreshFollowingHistory();
            return true;
        }
        void StopWatching()
        {
            watcher?.Dispose();
            watcher = null;
        }
        /// <summary>
        /// Stops watching when auto-refresh is off, disabled for the workspace, or no local
        /// workspace exists; an unchanged full root path keeps the current watcher.
        /// </summary>
        void UpdateWatcher()
        {
            if (!preferences.AutoRefreshLocal || (workspaceSettings?.DisableAutoRefresh ?? false) || local is null)
            {
                StopWatching();
                return;
            }
            if (watcher?.Root == Path.GetFullPath(local.Root)) return;
            StopWatching();
            // On failure the watcher stays null, the reason is logged, and the timer-based polling
            // continues.
            try { watcher = new WorkspaceWatcher(local.Root); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            { operationLog.Add("Local change detection unavailable; periodic refresh remains active. " + exception.Message); }
        }
        MenuItem WatchMenu()
        {
            MenuItem item = new() { Header = "Automatically refresh workspace", IsCheckable = true, IsChecked = preferences.AutoRefreshLocal,
                ToolTip = "Refresh while active, waiting for open menus and dialogs. Configure the interval in Settings > Preferences." };
            // Resynchronizes the check mark each time the menu appears, in case the preference
            // changed elsewhere.
            item.IsVisibleChanged += (_, _) => item.IsChecked = preferences.AutoRefreshLocal;
            item.Click += (_, _) =>
            {
                // A checkable item toggles before Click fires, so IsChecked already holds the new
                // value.
                preferences.AutoRefreshLocal = item.IsChecked;
                preferences.Save();
                UpdateWatcher();
            };
            return item;
        }
        /// <summary>
        /// head selects comparison with the server head instead of the have revisions.
        /// CompareWorkspace fills both grids before the dialog opens; the status text is set after
        /// it closes.
        /// </summary>
        async Task Diff(bool head)
        {
            var workspace = Local();
            string[] paths = [.. Selection().Select(f => f.Path)];
            DockPanel panel = new() { Margin = new Thickness(18) }; StackPanel top = new();
            top.Children.Add(Heading(head ? "Compare with server head" : "Compare with have revisions"));
            TextBlock summary = new() { TextWrapping = TextWrapping.Wrap }; top.Children.Add(summary);
            // Counts only the four exact State strings; any other state appears only in the total.
            string Summary(WorkspaceComparison[] comparisons) => $"{comparisons.Length} files · {comparisons.Count(c => c.State == "Identical")} identical · {comparisons.Count(c => c.State == "Different")} different · {comparisons.Count(c => c.State == "Local only")} local only · {comparisons.Count(c => c.State == "Missing locally")} missing locally";
            CheckBox changed = new() { Content = "Hide identical files", Margin = new Thickness(0,8,0,8) }; top.Children.Add(changed);
            DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top);
            DataGrid files = Table(); files.SelectionMode = DataGridSelectionMode.Single; files.Height = 170;
            Column(files, "File", nameof(WorkspaceComparison.Path), -1); Column(files, "Result", nameof(WorkspaceComparison.State), 140); Column(files, "Revision", nameof(WorkspaceComparison.Revision), 65); Column(files, "Local bytes", nameof(WorkspaceComparison.LocalSize), 100); Column(files, "Server bytes", nameof(WorkspaceComparison.ServerSize), 100);
            DockPanel.SetDock(files, Dock.Top); panel.Children.Add(files);
            TextBlock message = new() { Text = "Select a file to view its comparison.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,8) }; DockPanel.SetDock(message, Dock.Top); panel.Children.Add(message);
            DataGrid preview = Table(); preview.FontFamily = new FontFamily("Consolas");
            Column(preview, "", nameof(DiffLine.Kind), 35); Column(preview, "Before", nameof(DiffLine.BeforeLine), 60); Column(preview, "After", nameof(DiffLine.AfterLine), 60); Column(preview, "Text", nameof(DiffLine.Text), -1);
            panel.Children.Add(preview);
            // CompareWorkspace compares the files and previews the selected one's text lines.
            var window = DialogWindow("File / folder comparison", panel, 1080, 690);
            await CompareWorkspace(window, workspace, paths, head, files, preview, message, changed);
            summary.Text = Summary([.. files.Items.Cast<WorkspaceComparison>()]);
            window.ShowDialog(); status.Text = "Comparison complete. Workspace files were not changed.";
        }
        /// <summary>
        /// Shows Name through WorkspaceLabelConverter while SortMemberPath keeps sorting on the raw
        /// name.
        /// </summary>
        static void WorkspaceNameColumn(DataGrid grid)
        {
            FrameworkElementFactory text = new(typeof(ContentPresenter));
            text.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Workspace.Name)) { Converter = new WorkspaceLabelConverter() });
            grid.Columns.Add(new DataGridTemplateColumn { Header = "Workspace", SortMemberPath = nameof(Workspace.Name), Width = 180,
                CellTemplate = new DataTemplate { VisualTree = text } });
        }
    }
}
