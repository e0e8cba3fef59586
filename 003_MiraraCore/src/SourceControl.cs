using System.Text.Json.Serialization;

namespace Mirara.Core;
/// <summary>File entry shown in a submit review.</summary>
public record SubmitFile(string Path, string Action, int BaseRevision, string Hash, bool Unchanged = false, string? Problem = null, long Size = 0)
{
    /// <summary>Audit-visible action label distinguishing an open-edit check from an actual modification.</summary>
    public string DisplayAction => Unchanged ? "edit (unchanged)" : Action;
}
/// <summary>
/// Both unchanged-file flags default to false; each SubmitFile still reports its own state through
/// DisplayAction.
/// </summary>
public record SubmitReview(Changelist Change, SubmitFile[] Files, bool UnchangedByDefault = false, bool IncludeUnchanged = false)
{
    /// <summary>The (source, target) pairs of the changelist's moves, which submit together.</summary>
    public (string Source, string Target)[] Renames => Change.Files.Values.Where(f => f.Source?.Kind == "move").Select(f => (f.Source!.Path, f.Path)).ToArray();
}
