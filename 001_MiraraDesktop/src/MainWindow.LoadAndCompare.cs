/*
 * Partial window code that loads a repository's files, pending changelists, locks and directories,
 * and compares workspace files in a separate window. Two nested helpers handle saving an edited
 * changelist description and wiring the buttons of the recovery-kit dialog. The comparison window
 * computes its file list once, then filters it and loads a detailed comparison for the selected
 * file in the background. Stale background results are dropped by checking a shared generation
 * counter and a closed flag.
 */
using Mirara.Core;
using System.Collections;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Saves a submitted changelist's edited description from its preview window.
    /// </summary>
    private sealed class DescriptionEdit
    {
    /// <summary>
    /// Every field must be assigned by the creator before Save runs; the null! defaults only
    /// silence nullability warnings.
    /// </summary>
    public MainWindow owner = null!; public Button save = null!; public HistoryEntry? first; public string change = ""; public TextBox description = null!; public Window window = null!;
    public async void Save()
    {
        // Disabling Save while the request is pending stops a second click from sending a parallel
        // PATCH; the finally block re-enables it after success or failure.
        save.IsEnabled = false;
        try
        {
            owner.LogCommand("change edit-description", new[] { first?.ChangeLabel ?? change });
            // The change id is escaped so it stays one path segment, and the old message is sent
            // as from alongside the new text.
            await owner.api.Command(HttpMethod.Patch, $"v1/changelists/{Uri.EscapeDataString(change)}/description",
                new { from = first?.Message, to = description.Text });
            // The window closes and history refreshes only after the request succeeds; on failure
            // the window stays open with its edits.
            window.Close();
            owner.RefreshFollowingHistory();
        }
        catch (Exception exception)
        {
            Notice.Show(window, exception.Message, "Save description", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            save.IsEnabled = true;
        }
    }
    }
    /// <summary>
    /// The recovery-kit controls of the account recovery dialog.
    /// </summary>
    private sealed class RecoveryKit
    {
    /// <summary>
    /// On is called with true for generate and false for revoke.
    /// </summary>
    public Button copy = null!, generate = null!, revoke = null!; public string kit = ""; public bool running; public Func<bool, Task> On = null!;
    public void WorkspaceKit(Window window)
    {
        copy.Click += (_, _) => Clipboard.SetText(kit);
        // Closing is cancelled while running is true, which the caller sets around its work.
        window.Closing += (_, e) => { if (running) e.Cancel = true; };
        generate.Click += async (_, _) => await On(true);
        revoke.Click += async (_, _) => await On(false);
    }
    }
    /// <summary>
    /// A node whose Tag has no entry sorts as 0; Tag must be a string or the cast throws.
    /// </summary>
    static IEnumerable<TreeViewItem> BySize(IEnumerable<TreeViewItem> nodes, Dictionary<string, long> values) =>
        nodes.OrderByDescending(node => values.GetValueOrDefault((string)node.Tag));
    bool CanWriteRepository(Changelist c) =>
        CanWriteRepository(c.Repo);
    void ChangeNodeMenus(Changelist c, IEnumerable<TreeViewItem> nodes)
    {
        foreach (var node in nodes)
            node.MouseRightButtonUp += async (_, eventArgs) =>
            {
                // Right-clicks bubble through nested items, so only the innermost item under the
                // pointer acts, not each ancestor.
                if (TreeAncestor<TreeViewItem>(eventArgs.OriginalSource as DependencyObject) != node)
                    return;
                eventArgs.Handled = true;
                if (IsCurrentChange(c))
                    await Run(() => SubmitSelection(c, Array.Empty<string>(), true));
                else
                    await TextWindow("Changelist · " + c.DisplayName, ChangeDetails(c) + "\n\n" + string.Join("\n", c.Files.Values.Select(static value => value.Action + " · " + value.Path)));
            };
    }
    async Task UpdateRelease(DesktopRelease release, string archive)
    {
        await Task.Run(() => ProductUpdates.VerifyArchive(archive, release));
        updateWait.Tick += (_, _) => updateWait.Stop();
    }
    async Task<(RemoteFile[] Files, Changelist[] Changes, List<LocalFile> Local, string[] Directories)> LoadRepository(Api source, string repo, string name, LocalWorkspace? workspace)
    {
        // An empty name lists the repository's files by query; otherwise files come from the named
        // status.
        var files = name == ""
            ? await source.Get<RemoteFile[]>("v1/files" + Api.Query(new[] { ("repo", repo) }))
            : await source.Status(name);
        // Only pending changelists are kept, oldest first; with no name there are none.
        var changes = (name == "" ? Array.Empty<Changelist>() : await source.Changes(name))
            .Where(static c => c.Status == "pending").OrderBy(static c => c.CreatedAt).ToArray();
        // With no local workspace, each remote file becomes a placeholder entry with size 0 and a
        // label that depends on whether a name was given.
        var local = workspace == null
            ? files.Select(f => new LocalFile(f.Path, name == "" ? "Server only" : "Not on this PC", 0, f.Head, f.PendingChange ?? "", null, false, f)).ToList()
            : await Task.Run(() => workspace.Scan(files));
        local = await WithFileLocks(source, repo, local, WorkspaceName);
        var directories = workspace == null ? Array.Empty<string>() : await Task.Run(workspace.Directories);
        return (files, changes, local, directories);
    }
    async Task CompareWorkspace(Window window, LocalWorkspace workspace, string[] paths, bool head, DataGrid files, DataGrid preview, TextBlock message, CheckBox changed)
    {
        // Each selection takes a new generation number, so a slow result is discarded once a newer
        // selection exists. For example, selecting A gives 1 and then B gives 2, so A's result,
        // finishing later with 1, is ignored.
        var generation = 0;
        var closed = false;
        var progress = new Progress<string>(text => status.Text = text);
        files.SelectionChanged += async (_, _) =>
        {
            var version = ++generation;
            preview.ItemsSource = null;
            if (files.SelectedItem is not WorkspaceComparison file)
            {
                message.Text = "Select a file to view its comparison.";
                return;
            }
            message.Text = file.Path + " · Loading comparison…";
            try
            {
                var comparison = await Task.Run(() => workspace.CompareFileContents(api, file));
                if (closed || version != generation)
                    return;
                preview.ItemsSource = comparison.Lines;
                message.Text = file.Path + "\n" + comparison.Summary;
            }
            catch (Exception exception)
            {
                if (!closed && version == generation)
                    message.Text = "Cannot compare: " + exception.Message;
            }
        };
        window.Closed += (_, _) =>
        {
            closed = true;
            // Bumping the counter on close also invalidates any comparison still in flight.
            generation++;
        };
        var comparisons = await Task.Run(() => workspace.CompareFiles(api, paths, head, progress));
        void Filter()
        {
            var selected = (files.SelectedItem as WorkspaceComparison)?.Path;
            // When the checkbox is ticked, identical files are hidden.
            files.ItemsSource = comparisons.Where(c => !changed.IsChecked.GetValueOrDefault() || c.State != "Identical").ToArray();
            // The previous selection is kept by path; otherwise the first row is selected, or
            // nothing if the list is empty.
            files.SelectedItem = files.Items.Cast<WorkspaceComparison>().FirstOrDefault(c => c.Path == selected)
                ?? files.Items.Cast<WorkspaceComparison>().FirstOrDefault();
        }
        changed.Click += (_, _) => Filter();
        Filter();
    }
}
