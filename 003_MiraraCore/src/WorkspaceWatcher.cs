/*
 * Watches a workspace root recursively and keeps one change flag that relevant file and directory
 * events set. Callers poll TakeChanges, which reads and clears the flag in one step, so any number
 * of events between polls collapse into a single true. Events under .git and under .mirara, apart
 * from .mirara/workspace.json, are ignored.
 */
namespace Mirara.Core;

public sealed class WorkspaceWatcher:IDisposable
{
    private readonly FileSystemWatcher watcher;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can set and clear it across watcher
    /// callback threads.
    /// </summary>
    private int changed;

    public string Root { get; }

    public WorkspaceWatcher(string root)
    {
        Root = Path.GetFullPath(root);
        LocalWorkspace.CheckAncestors(Root);
        watcher = new FileSystemWatcher(Root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        watcher.Changed += (_, e) => Mark(e.FullPath);
        watcher.Created += (_, e) => Mark(e.FullPath);
        watcher.Deleted += (_, e) => Mark(e.FullPath);
        // Both ends of a rename are checked, since either one may lie outside the ignored folders.
        watcher.Renamed += (_, e) => { Mark(e.OldFullPath); Mark(e.FullPath); };
        // An error carries no path, so the flag is set without filtering.
        watcher.Error += (_, _) => Interlocked.Exchange(ref changed, 1);
        watcher.EnableRaisingEvents = true;
    }

    private void Mark(string path)
    {
        var relative = Path.GetRelativePath(Root, path);
        // For the root itself the relative path is ".", which matches neither ignored folder.
        var first = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        // && binds tighter than ||: .mirara is ignored except workspace.json, and all of .git is
        // ignored.
        if (first.Equals(".mirara",StringComparison.OrdinalIgnoreCase)&&
            !relative.Replace('\\','/').Equals(".mirara/workspace.json",StringComparison.OrdinalIgnoreCase) ||
            first.Equals(".git",StringComparison.OrdinalIgnoreCase)) return;
        Interlocked.Exchange(ref changed, 1);
    }

    /// <summary>
    /// Clearing in the same step keeps an event that arrives right after this call for the next
    /// call.
    /// </summary>
    public bool TakeChanges() => Interlocked.Exchange(ref changed, 0) != 0;
    public void Dispose() => watcher.Dispose();
}
