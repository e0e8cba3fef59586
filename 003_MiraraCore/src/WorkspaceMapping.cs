using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace Mirara.Core;
public record WorkspaceMappingRule(string Depot, string Client, bool Exclude = false);
public record WorkspaceView(string Mode, string Stream, WorkspaceMappingRule[] Rules)
{
    /// <summary>
    /// Stream mode ignores Rules and maps the whole stream one-to-one onto the client root.
    /// </summary>
    IEnumerable<WorkspaceMappingRule> EffectiveRules => Mode == "stream"
        ? new[] { new WorkspaceMappingRule("//" + Stream + "/...", "...") }
        : Rules;
    static string? Map(string value, string pattern, string replacement)
    {
        // "..." captures any run including slashes; "*" captures within one segment; "//s/..."
        // becomes "^//s/(.*)$".
        string expression = "^" + Regex.Escape(pattern).Replace(@"\.\.\.", "(.*)").Replace(@"\*", "([^/]*)") + "$";
        var match = Regex.Match(value, expression, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
        if (!match.Success) return null;
        int groupIndex = 0;
        return Regex.Replace(replacement, @"\.\.\.|\*", _ => match.Groups[++groupIndex].Value);
    }
    string? Forward(string path, bool reverse)
    {
        string? result = null;
        foreach (var rule in EffectiveRules)
        {
            string? mapped = Map(path, reverse ? rule.Client : rule.Depot, reverse ? rule.Depot : rule.Client);
            // Later rules override earlier ones, and a matching exclude rule clears an earlier
            // match.
            if (mapped != null) result = rule.Exclude ? null : mapped;
        }
        return result;
    }
    /// <summary>
    /// Why the server would refuse this view, or null. A classic view needs an include rule, and
    /// every rule a //depot/path and a relative local path without empty, "." or ".." segments.
    /// </summary>
    [JsonIgnore]
    public string? ValidationError => Mode == "stream"
        ? string.IsNullOrWhiteSpace(Stream) ? "Choose a stream for this workspace." : null
        : Rules.Length == 0 || Rules.All(r => r.Exclude) ? "Include at least one depot or folder."
        : Rules.All(r => r.Depot.StartsWith("//") && r.Depot[2..].IndexOf('/') >= 1 && !r.Client.StartsWith('/') && !r.Client.Contains('\\') && !r.Client.Split('/').Any(p => p is "" or "." or ".."))
            ? null : "Use //depot/path on the left and a relative local path on the right.";
    /// <summary>Maps a client-relative path to a depot path using the last matching rule.</summary>
    public string? DepotPath(string client)
    {
        string? depot = Forward(client, true);
        // A depot path that does not map back to the same client path counts as no match.
        if (depot == null || Forward(depot, false) != client) return null;
        return depot;
    }
}
