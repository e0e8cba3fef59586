/*
 * Turns a workspace file's server action, local state and checkout text into a list of display
 * badges. The list holds at most one action badge, then at most one sync or modified badge, then a
 * lock badge. It is never empty.
 */
namespace Mirara.Core;

/// <summary>A short label for one queued-work state shown in the stage area and file headers.</summary>
public record FileStatusBadge(string Kind, string Label);

/// <summary>Derives visible action flags without changing the underlying Perforce verb.</summary>
public static class FileStatusBadges
{
    /// <summary>Returns one or more queued-work flags for a workspace file.</summary>
    public static IReadOnlyList<FileStatusBadge> For(LocalFile file)
    {
        var labels = new List<FileStatusBadge>();
        var state = CommandAvailability.BaseState(file);
        var action = file.Remote?.Action;
        var add = action == "add" || file.State.Contains("marked add") || file.State.Contains("staged add");
        var delete = action == "delete";
        var mine = file.Checkout == "Checked out by you";
        var lockedByOther = file.Checkout.Length > 0 && !mine;
        var needsSync = file.Head > file.Have
            || state is "Missing locally" or "Unverified local file" or "Needs sync" or "Not synced";
        // Action badges exclude each other and are checked in this order: add, delete, your own
        // checkout, edit.
        if (add)
        {
            labels.Add(new("add", "Marked for add"));
        }
        else if (delete)
        {
            labels.Add(new("delete", "Marked for delete"));
        }
        else if (mine)
        {
            labels.Add(new("checkout", "Checked out by you"));
        }
        else if (action == "edit")
        {
            labels.Add(new("edit", "Pending edit"));
        }

        // Deletes never get a sync badge, and adds get one only when the server head is ahead of
        // the local revision.
        if (needsSync && !delete && (!add || file.Head > file.Have))
        {
            labels.Add(new("sync", "Needs sync or local verification"));
        }
        else if (state == "Modified" && !add && !delete)
        {
            labels.Add(new("modified", "Locally modified"));
        }

        // Any non-empty checkout text other than your own becomes a lock badge labelled with that
        // text.
        if (lockedByOther)
        {
            labels.Add(new("locked", file.Checkout));
        }

        // When no other badge applies, a file counts as live only if the server has a revision and
        // that revision is not remote-deleted.
        if (labels.Count == 0)
        {
            labels.Add(file.Head > 0 && file.Remote?.Deleted != true
                ? new("live", "Live on server")
                : new("local", "Not live on server"));
        }

        return labels;
    }
}
