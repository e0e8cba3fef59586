/*
 * Mutable container for server, user, workspace and repo strings, plus an optional view and a map
 * from string keys to Baseline entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirara.Core;

public sealed class Manifest
{
    public string Server { get; set; } = "";
    public string User { get; set; } = "";
    public string Workspace { get; set; } = "";
    public string Repo { get; set; } = "";
    public WorkspaceView? View { get; set; }
    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive and culture-independent, so keys that
    /// differ only in case stay as separate entries.
    /// </summary>
    public Dictionary<string, Baseline> Files { get; set; } =
        new(StringComparer.Ordinal);
}
