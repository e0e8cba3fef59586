/*
 * Selects the files that match a search query within a scope and returns them sorted by path,
 * ignoring case. A blank query returns nothing. A query containing * or ? is turned into a regex,
 * and any other query is matched as a substring.
 */
namespace Mirara.Core;

using System.Text.RegularExpressions;

/// <summary>The pure filtering the stage-area search box applies, so its tests can pin it down.</summary>
public static class FileSearch
{
    /// <summary>Filters candidate rows by query and scope, case-insensitively unless matchCase.</summary>
    public static LocalFile[] Find(
        IEnumerable<LocalFile> files, string query, string scope, bool deleted, bool matchCase)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        // Backslashes become forward slashes, so a Windows-style query still matches paths stored
        // with '/'.
        query = query.Trim().Replace('\\', '/');
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // A wildcard query without '/' may start matching at any path segment, so "*.txt" matches
        // "a/b.txt". A query with '/' must match from the start of the path.
        var pattern = query.Contains('*') || query.Contains('?')
            ? new Regex(
                (query.Contains('/') ? "^" : "(?:^|/)")
                    + Regex.Escape(query).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.CultureInvariant | RegexOptions.NonBacktracking
                    | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase),
                TimeSpan.FromMilliseconds(100))
            : null;

        return files
            .Where(f => scope != "Server" || f.Head > 0)
            .Where(f => scope != "Workspace" || f.Exists || f.Have > 0)
            .Where(f => deleted || f.Remote?.Deleted != true || (scope != "Server" && f.Exists))
            .Where(f => pattern?.IsMatch(f.Path) ?? f.Path.Contains(query, comparison))
            .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
