/*
 * Decides whether a workspace command may run, returning null when it is enabled and otherwise a
 * message for the user. DisabledReason checks a series of gates in order: busy, connection,
 * administrator, repository, role, workspace, local folder, then pending changelist. Each command
 * category returns null as soon as its own gate is passed, so later checks only affect commands
 * that need more context. Per-file commands then test each selected file and report the first
 * failure, prefixed with its path. The helpers read the state text, revisions, checkout owner and
 * baselines that CommandContext carries.
 */
using System.Runtime.InteropServices;

namespace Mirara.Core;

/// <summary>
/// Snapshot of everything DisabledReason reads; Baselines is keyed by the same path string as
/// LocalFile.Path, and Shelves and ChangeHasShelves default to 0 and false, so Unshelve stays
/// disabled and DeleteChange is not blocked by shelves unless the caller fills them in.
/// </summary>
public record CommandContext(
    bool Connected, bool Busy, bool Admin, string? Role,
    bool HasRepository, bool HasWorkspace, bool HasLocal,
    WorkspaceSettings? Settings, Changelist? Change,
    IReadOnlyList<LocalFile> Selection, IReadOnlyList<LocalFile> Files,
    IReadOnlyDictionary<string, Baseline> Baselines,
    int Shelves = 0, bool ChangeHasShelves = false);

public static class CommandAvailability
{
    /// <summary>
    /// Busy is tested first, so even commands in the Always category are disabled while another
    /// operation runs.
    /// </summary>
    public static string? DisabledReason(WorkspaceCommand command, CommandContext c)
    {
        if (c.Busy) return "Wait for the current operation to finish.";
        if (command == WorkspaceCommand.Always) return null;
        if (!c.Connected) return "Connect to a server first.";
        if (command == WorkspaceCommand.Connected) return null;
        if (command == WorkspaceCommand.Administrator) return c.Admin ? null : "Administrator access is required.";
        if (!c.HasRepository) return "Select a repository first.";
        if (command == WorkspaceCommand.Repository) return null;
        // Role is matched against exact lowercase strings, and the Admin flag grants write access
        // regardless of Role.
        var canWrite = c.Admin || c.Role is "writer" or "maintainer" or "admin";
        // Branch and move need maintainer rights and are checked before the workspace gate, so
        // this message appears even when no workspace is selected.
        if ((command is WorkspaceCommand.BranchFiles or WorkspaceCommand.MoveFiles)
            && !c.Admin && c.Role is not ("maintainer" or "admin")) return "Maintainer access is required to branch files.";
        if (command == WorkspaceCommand.Maintainer)
            return c.Admin || c.Role is "maintainer" or "admin" ? null : "Maintainer access is required.";
        var actionable = c.Selection.Count > 0;
        // History and file selection are settled before the workspace gate, so they work with only
        // a repository selected; history needs exactly one file with Head above zero.
        if (command == WorkspaceCommand.HistoryFile)
            return c.Selection.Count == 1 && c.Selection[0].Head > 0 ? null : "Select one file with submitted revisions.";
        if (command == WorkspaceCommand.SelectFiles) return actionable ? null : "Select one or more files.";
        if (!c.HasWorkspace) return "Select a workspace first.";
        if (command == WorkspaceCommand.Workspace) return null;
        // Deleting a changelist does not need a local folder. The null-conditional status test
        // also rejects a missing Change, so c.Change is non-null in the lines after it.
        if (command == WorkspaceCommand.DeleteChange)
        {
            if (!canWrite) return "Writer access is required.";
            if (c.Change?.Status != "pending") return "Select a pending changelist first.";
            if (c.Change.Default) return "The default changelist cannot be deleted.";
            if (c.Change.Files.Count > 0) return "Move or revert its files before deleting this changelist.";
            return c.ChangeHasShelves ? "Delete its associated shelves first." : null;
        }
        if (!c.HasLocal) return "Set up this workspace's local folder on this computer.";
        if (command == WorkspaceCommand.Local) return null;
        if (command == WorkspaceCommand.BranchFromStream)
            return c.Change?.Status == "pending" ? null : "Select a pending changelist first.";
        // Every command that writes to the server needs writer rights; NewChange is then enabled
        // without needing an existing pending changelist.
        if (command is WorkspaceCommand.Checkout or WorkspaceCommand.Unlock or WorkspaceCommand.Add or WorkspaceCommand.Delete or WorkspaceCommand.Submit or WorkspaceCommand.Shelve or WorkspaceCommand.Unshelve
            or WorkspaceCommand.NewChange or WorkspaceCommand.Change or WorkspaceCommand.Reconcile or WorkspaceCommand.MoveFiles or WorkspaceCommand.BranchFiles
            or WorkspaceCommand.Resolve or WorkspaceCommand.Merge or WorkspaceCommand.Undo)
            if (!canWrite)
                return "Writer access is required.";
        if (command == WorkspaceCommand.NewChange)
            return null;
        // Once this check passes for these commands, c.Change is a pending changelist, which is
        // what lets Shelve and Submit dereference it below.
        if (command is WorkspaceCommand.Add or WorkspaceCommand.Delete or WorkspaceCommand.Submit or WorkspaceCommand.Shelve or WorkspaceCommand.Unshelve or WorkspaceCommand.Change
            or WorkspaceCommand.Reconcile or WorkspaceCommand.MoveFiles or WorkspaceCommand.BranchFiles or WorkspaceCommand.Resolve or WorkspaceCommand.Merge or WorkspaceCommand.Undo) if (c.Change?.Status != "pending") return "Select a pending changelist first.";
        // Scans all workspace files, not the selection: a file checked out by you counts if it is
        // in no changelist or in this one.
        if (command == WorkspaceCommand.Shelve)
            return c.Change.Files.Count > 0
                || c.Files.Any(f => f.Checkout == "Checked out by you" && (f.Pending == "" || f.Pending == c.Change.Id)) ? null
                : "No pending or checked-out files to shelve.";
        if (command == WorkspaceCommand.Unshelve)
            return c.Shelves > 0 ? null : "No saved shelves in this workspace.";
        if (command == WorkspaceCommand.Change)
            return null;
        if (command == WorkspaceCommand.Reconcile)
            return c.Files.Any(f => f.Pending == "" && BaseState(f) is "New" or "Modified" or "Missing locally")
                ? null : "No additional local changes to reconcile.";
        if (command == WorkspaceCommand.Submit)
        {
            // Candidates are the changelist's own files plus files checked out by you that have a
            // baseline, are not pending in another changelist and are not locally Deleted.
            var pending = c.Files.Where(f => c.Change!.Files.ContainsKey(f.Path)
                || (f.Checkout == "Checked out by you" && c.Baselines.ContainsKey(f.Path)
                    && (f.Pending == "" || f.Pending == c.Change.Id) && BaseState(f) != "Deleted")).ToArray();
            if (pending.Length == 0) return "No pending or checked-out files in this changelist.";
            // Submit is enabled if at least one candidate has no problem; otherwise the reason
            // reported is the first candidate's.
            return pending.Any(f => SubmitProblem(f) == null) ? null : SubmitProblem(pending[0]);
        }
        if (command == WorkspaceCommand.SyncAll)
        {
            // All-or-nothing: one incoming file that CanSync rejects disables the whole sync, even
            // if other files are clean.
            var incoming = c.Files.Where(NeedsSync).ToArray();
            return incoming.Length == 0 ? "All files are already up to date."
                : incoming.All(CanSync) ? null
                : "Resolve local edits or pending work on incoming files before syncing all. You can sync individual clean files.";
        }
        if (c.Selection.Count == 0) return "Select one or more files.";
        // Checkout is enabled if any selected file can be checked out; otherwise it reports the
        // first file's problem.
        if (command == WorkspaceCommand.Checkout) return c.Selection.Any(f => CheckoutProblem(f, c) == null)
            ? null : CheckoutProblem(c.Selection[0], c);
        if (command == WorkspaceCommand.Add)
            return c.Selection.Any(CanAdd) ? null : "This selection has no new, unignored files to add.";
        if (command is WorkspaceCommand.DiffHave or WorkspaceCommand.DiffHead)
            return c.Selection.Count > 0 ? null : "Select files or a folder to compare.";
        if (command == WorkspaceCommand.OpenFile)
            return c.Selection.Count == 1 && c.Selection[0].Exists ? null : "Select one local file. Sync server-only files before opening them.";
        if (command == WorkspaceCommand.LocalFiles)
            return null;
        // Every selected file must pass the rule for the command. Commands with no arm get null,
        // so they are never blocked here.
        foreach (var f in c.Selection)
        {
            var state = BaseState(f);
            var problem = command switch
            {
                WorkspaceCommand.GetRevision => f.Head != 0 && f.Pending == "" ? null : "Select submitted files without pending changes.",
                WorkspaceCommand.Undo => c.Selection.Count == 1 && state == "Up to date" && f.Pending == "" ? null : "Select one clean file at the latest revision.",
                WorkspaceCommand.MoveFiles or WorkspaceCommand.BranchFiles =>
                    state == "Up to date" && f.Pending == "" && !OtherLock(f) ? null : "Sync and resolve local changes before copying or moving files.",
                WorkspaceCommand.Resolve => f.Have != 0 && f.Head > f.Have && f.Remote?.Deleted != true ? null : "Select files with a newer live server revision and a known local base.",
                WorkspaceCommand.Merge => f.Head > 0 && f.Have == f.Head && f.Remote?.Deleted != true && f.Pending == "" && !OtherLock(f) ? null : "Sync to the latest revision, with no pending change or other checkout, before merging another stream.",
                WorkspaceCommand.Unlock => f.Checkout == "Checked out by you" ? null : "Only your checked-out files can be unlocked.",
                WorkspaceCommand.Add => f.Pending != "" ? "Already included in a pending changelist."
                    : f.Exists && (f.Head <= 0 || f.Remote?.Deleted == true) ? null
                    : "Select new local files. Use Check out for existing server files.",
                WorkspaceCommand.Delete => f.Remote?.Action == "delete" ? "Already marked for deletion."
                    : OtherLock(f) ? f.Checkout + "."
                    : CurrentBaseline(f, c) && (f.Remote?.Deleted ?? true) == false && (f.Pending == "" || f.Pending == c.Change?.Id)
                        ? null : "Sync the live file or resolve its other pending change first.",
                WorkspaceCommand.Revert => !canWrite && (f.Pending != "" || f.Checkout == "Checked out by you") ? "Writer access is required to remove pending work or release a checkout."
                    : f.Checkout != "Checked out by you" && f.Pending == "" && state is not ("Modified" or "Missing locally") ? "No checkout or local changes to revert."
                    : f.Head <= 0 || f.Remote?.Deleted == true || c.Baselines.ContainsKey(f.Path) ? null : "This file has no verified local revision to restore.",
                WorkspaceCommand.Sync => CanSync(f) ? null : "Local edits or pending work must be resolved before sync.",
                WorkspaceCommand.Verify => f.Head != 0 && f.Pending == "" && f.Exists && state == "Unverified local file" ? null : "Select unverified local files that have a server revision.",
                _ => null
            };
            // Stops at the first failing file; for example, "src/a.txt: Only your checked-out
            // files can be unlocked."
            if (problem != null) return $"{f.Path}: {problem}";
        }
        // Sync also needs at least one selected file that NeedsSync; all other commands that reach
        // this point are enabled.
        return command == WorkspaceCommand.Sync && !c.Selection.Any(NeedsSync) ? "Selected files are already up to date." : null;

        // Local function that captures c. Checks run in order: another user's lock, a pending edit
        // based on an older revision than Head, a live file without a current baseline, and a new
        // file that is missing on disk.
        string? SubmitProblem(LocalFile f)
        {
            if (OtherLock(f)) return $"Another user has checked out {f.Path}.";
            var changed = c.Change!.Files.GetValueOrDefault(f.Path);
            if (changed != null && changed.BaseRevision != f.Head) return $"Resolve the newer server revision for {f.Path}.";
            if (f.Head > 0 && f.Remote?.Deleted != true && !CurrentBaseline(f, c)) return $"Sync or resolve {f.Path} before submitting.";
            if ((f.Head == 0 || f.Remote?.Deleted == true) && !f.Exists) return $"Restore the missing new file {f.Path}.";
            return null;
        }
    }
    // BaseState only summarizes the local copy. Command eligibility must also
    // inspect the selected revision, pending flags, and lock owner.
    public static string BaseState(LocalFile f) => f.State.Split(" · ")[0];
    /// <summary>
    /// Addable files exist on disk, are in no changelist and have no live server revision; any base
    /// state containing "Ignored", in any case, is excluded.
    /// </summary>
    public static bool CanAdd(LocalFile f) =>
        f.Exists && f.Pending == "" && (f.Head == 0 || f.Remote?.Deleted == true)
        && !BaseState(f).Contains("Ignored", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Example: Have 3 and Head 5 needs sync; Have and Head both 5 but Remote.Have 4 also needs
    /// sync, because the server's record of this workspace differs.
    /// </summary>
    public static bool NeedsSync(LocalFile f) => f.Remote != null && f.Head > 0
        && (f.Have != f.Head || f.Remote.Have != f.Have);
    /// <summary>
    /// Only files with a server revision, no pending change and a base state that has no local
    /// edits can be synced.
    /// </summary>
    public static bool CanSync(LocalFile f) =>
        f.Head > 0 && f.Pending == ""
        && BaseState(f) is "Not synced" or "Needs sync" or "Up to date" or "Deleted";
    /// <summary>
    /// Any non-empty checkout text other than your own marker means someone else holds the file.
    /// </summary>
    private static bool OtherLock(LocalFile f) => f.Checkout != "" && f.Checkout != "Checked out by you";

    /// <summary>
    /// Reasons are checked from most to least decisive: already open for add or delete, already
    /// yours, locked by another user, not a live server file, then the state of the local copy.
    /// </summary>
    public static string? CheckoutProblem(LocalFile f, CommandContext c)
    {
        if (f.Remote?.Action is "add" or "delete") return $"Already marked for {f.Remote.Action}.";
        if (f.Checkout == "Checked out by you") return "Already checked out by you.";
        if (OtherLock(f)) return f.Checkout + ". Release or resolve that checkout before retrying; it will not be taken over.";
        if (f.Head == 0 || f.Remote == null || f.Remote.Deleted) return "Not a live server file; use Add for new files.";
        var state = BaseState(f);
        // A stale or unsynced copy may still be checked out unless the workspace settings require
        // syncing first.
        if (state is "Not synced" or "Needs sync") return c.Settings?.ManualSyncBeforeCheckout == true
            ? "This workspace requires Sync before checkout." : null;
        return f.Exists && CurrentBaseline(f, c) ? null : "Resolve the missing, unverified or outdated local file first.";
    }

    /// <summary>
    /// Example: Head 5, baseline revision 5 not deleted, and Remote.Have 5 is current; if
    /// Remote.Have is 4 or there is no baseline, it is not.
    /// </summary>
    private static bool CurrentBaseline(LocalFile f, CommandContext c) =>
        c.Baselines.TryGetValue(f.Path, out var b) && !b.Deleted && b.Revision == f.Head && f.Remote?.Have == b.Revision;
}
