/*
 * Immutable records for file revisions, pending file changes, changelists and file locks; a
 * Changelist holds its ChangeFile entries in a string-keyed dictionary and derives a display label
 * from its flags.
 */
namespace Mirara.Core;

public record Revision(
    int Number,
    string BlobHash,
    long Size,
    string User,
    string Message,
    DateTimeOffset CreatedAt,
    bool Deleted);

/// <summary>
/// BaseRevision and BlobHash serialize as snake_case JSON names; Source is optional.
/// </summary>
public record ChangeFile(
    string Path,
    string Action,
    [property: System.Text.Json.Serialization.JsonPropertyName("base_revision")]
    int BaseRevision,
    [property: System.Text.Json.Serialization.JsonPropertyName("blob_hash")]
    string BlobHash,
    long Size,
    RevisionSource? Source = null);

public record Changelist(
    string Id,
    string Workspace,
    string Repo,
    string User,
    string Description,
    string Status,
    Dictionary<string, ChangeFile> Files,
    DateTimeOffset CreatedAt,
    bool Default = false,
    int ShelfCount = 0,
    long Number = 0)
{
    /// <summary>
    /// User-touchable label: "default" for the workspace default,
    /// "#123" for a numbered changelist, otherwise the opaque id.
    /// Description is appended when present (and isn't a re-statement
    /// of the default).
    /// </summary>
    public string DisplayName
    {
        get
        {
            // Default outranks Number: Number 123 gives "#123", Number 0 falls back to Id.
            var label = Default
                ? "default"
                : Number > 0 ? $"#{Number}" : Id;
            // A default changelist described "DEFAULT" shows just "default"; a numbered one keeps
            // "#5 · Default".
            if (string.IsNullOrWhiteSpace(Description) ||
                (Default && Description.Equals("Default", StringComparison.OrdinalIgnoreCase)))
                return label;
            return $"{label} · {Description}";
        }
    }
}

/// <summary>
/// CreatedAt and Workspace may be omitted.
/// </summary>
public record FileLock(
    string Repo,
    string Path,
    string User,
    DateTimeOffset CreatedAt = default,
    string Workspace = "");
