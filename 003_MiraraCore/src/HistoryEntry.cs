/*
 * Carries one revision row and derives display values: change label, file name, parent folder,
 * local submit time.
 */
namespace Mirara.Core;

/// <summary>
/// One row of a file's revision timeline.
/// </summary>
public record HistoryEntry(string Path, int Number, string User, string Message,
    DateTimeOffset CreatedAt, bool Deleted, string Workspace, string Action,
    string Changelist, long Size, string BlobHash, long ChangelistNumber = 0)
{
    /// <summary>
    /// A positive ChangelistNumber such as 42 yields "#42"; otherwise Changelist text, or "Legacy"
    /// when empty.
    /// </summary>
    public string ChangeLabel => ChangelistNumber > 0 ? "#" + ChangelistNumber
        : !string.IsNullOrEmpty(Changelist) ? Changelist : "Legacy";
    public string FileName => System.IO.Path.GetFileName(Path);
    public string Folder => Path.Contains('/') ? Path[..Path.LastIndexOf('/')] : "/";
    public DateTime SubmittedLocal => CreatedAt.LocalDateTime;
    public string FileType => "Not recorded";
}
