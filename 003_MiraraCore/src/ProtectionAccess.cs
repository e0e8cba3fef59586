/*
 * Computes the effective role a user or group holds on a repository path. ForPath starts from the
 * repository grant, lets the last matching protection rule replace it, then caps the result at
 * that grant's rank. Subject selectors and path patterns are matched through Glob, which builds
 * anchored regular expressions.
 */
using System.Text.RegularExpressions;
namespace Mirara.Core;

/// <summary>
/// Deterministic permission calculation over an immutable administration
/// snapshot; no repository or database I/O while matching rules.
/// </summary>
public static class ProtectionAccess
{
    private static int Rank(string role) => role switch { "admin" => 4, "maintainer" => 3, "writer" => 2, "reader" => 1, _ => 0 };
    public static EffectivePermission ForPath(Administration snapshot, ProtectionRule[] rules, string type, string subject, string repo, string path)
    {
        var user = type == "user" ? snapshot.Users.FirstOrDefault(u => u.Username == subject) : null;
        if (user?.Disabled == true) return new(repo, "none", "Account disabled");
        // A user's super rule on repo "*" and path "..." grants admin before any other check.
        if (user is not null && rules.Any(r => r.Role == "super" && r.SubjectType == "user" && r.Subject == subject && r.Repo == "*" && r.Path == "..."))
            return new(repo, "admin", $"Global super rule: user {subject} //...");
        var group = type == "group" ? snapshot.Groups.FirstOrDefault(g => g.Name == subject) : null;
        // Groups read their grant directly; users are summarised on a copy with Admin false, and
        // Single requires exactly one entry for repo.
        var repoPermission = user is null
            ? new EffectivePermission(repo, group?.Grants.GetValueOrDefault(repo) ?? "none", "Group " + subject)
            : AccessSummary.ForUser(snapshot, user with { Admin = false }).Single(p => p.Repo == repo);
        var role = repoPermission.Role;
        var source = repoPermission.Sources;
        HashSet<string> groups = user is null
            ? [subject]
            : snapshot.Groups.Where(g => g.AllUsers || g.Members.Contains(subject)).Select(g => g.Name).ToHashSet();
        // Rules apply in order, so the last match wins.
        foreach (var rule in rules)
        {
            if (rule.Repo != repo || !PathMatches(rule.Path, path)) continue;
            if (rule.SubjectType == "user" && type == "user" && SubjectMatches(rule.Subject, subject)
                || rule.SubjectType == "group" && groups.Any(g => SubjectMatches(rule.Subject, g)))
            {
                role = rule.Role;
                source = $"{rule.SubjectType} {rule.Subject}: //{repo}/{rule.Path}";
            }
        }
        // Example: writer grant (2) with a matching admin rule (4) stays writer.
        if (Rank(role) > Rank(repoPermission.Role))
        {
            // Protection narrows the repository ceiling and never widens it.
            role = repoPermission.Role;
            source += " (limited by repository grant)";
        }
        return new(repo, role, source == "" ? "No repository grant" : source);
    }
    /// <summary>
    /// Here and in PathMatches, '!' and '...' mark exclusion and
    /// path-spanning wildcards.
    /// </summary>
    public static bool SubjectMatches(string selector, string name)
    {
        var included = false;
        var positive = false;
        foreach (var raw in selector.Split(','))
        {
            var term = raw.Trim();
            var negative = term.StartsWith('!');
            var matched = Glob(negative ? term[1..] : term, name, false);
            // A matching '!' term rejects outright; a selector of only negative terms accepts
            // other names, so "!bob" matches "alice".
            if (negative && matched) return false;
            if (!negative)
            {
                positive = true;
                included |= matched;
            }
        }
        return included || !positive;
    }
    private static bool Glob(string pattern, string value, bool path)
    {
        var expression = Regex.Escape(pattern);
        // Paths: '...' crosses slashes, '*' stays in one segment, '?' takes one non-slash
        // character or surrogate pair; names treat '*' as any text.
        if (path)
            expression = expression.Replace(@"\.\.\.", ".*").Replace(@"\*", "[^/]*")
                .Replace(@"\?", @"(?:[\uD800-\uDBFF][\uDC00-\uDFFF]|[^/])");
        else
            expression = expression.Replace(@"\*", ".*").Replace(@"\?", ".");
        // Anchors force a whole-value match; the non-backtracking engine and one-second timeout
        // bound matching time.
        return Regex.IsMatch(value, "\\A" + expression + "\\z",
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromSeconds(1));
    }
    /// <summary>
    /// Empty matches every path; a literal matches itself and descendants, so "src" covers
    /// "src/a.cs" but not "srcx".
    /// </summary>
    public static bool PathMatches(string pattern, string path)
        => pattern == "" || (!pattern.Contains('*') && !pattern.Contains('?') && !pattern.Contains("...", StringComparison.Ordinal)
        ? path == pattern || path.StartsWith(pattern + "/", StringComparison.Ordinal) : Glob(pattern, path, true));
}
