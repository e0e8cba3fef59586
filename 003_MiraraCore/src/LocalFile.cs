/*
 * Immutable snapshot of one file that pairs local state and revision fields with an optional
 * remote record; lock and checkout strings default to empty.
 */
namespace Mirara.Core;

public record LocalFile(
    string Path,
    string State,
    int Have,
    int Head,
    string Pending,
    string Hash,
    bool Exists,
    RemoteFile? Remote)
{
    public string LockWorkspace { get; init; } = "";
    public string LockUser { get; init; } = "";
    public string Checkout { get; init; } = "";
    /// <summary>
    /// Replaces only the exact substring " · staged " with " · marked "; any other State text is
    /// returned unchanged.
    /// </summary>
    public string DisplayState => State.Replace(" · staged ", " · marked ");
}
