/*
 * Compiles ignore-file lines into an ordered list of case-insensitive regexes, each flagged as
 * exclude or include. IsIgnored runs every rule against a forward-slash relative path, and the
 * last matching rule decides. A later "!" line can therefore re-include a path that an earlier
 * line excluded. Malformed lines throw IOException during construction.
 */
namespace Mirara.Core;

using System.Text.RegularExpressions;

/// <summary>Compiles the root ignore file and preserves Perforce's ordered include/exclude model.</summary>
public sealed class IgnoreRules
{
    /// <summary>
    /// Becomes true as soon as any line begins with '!', even a bare '!' that is then skipped.
    /// </summary>
    public bool HasIncludes { get; private set; }
    private readonly List<(Regex Regex, bool Include)> rules = [];

    /// <summary>Parses a portable ignore file with #comments, !includes, *, **, and ?.</summary>
    public IgnoreRules(string text)
    {
        // Trimming each piece also removes a trailing '\r', so CRLF files parse the same way.
        foreach (var source in text.Split('\n'))
        {
            var line = source.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            var include = line.StartsWith('!');
            if (include)
            {
                line = line[1..];
                HasIncludes = true;
            }

            if (line.Length == 0)
            {
                continue;
            }

            if (line.Contains('\\') || line.Contains(".."))
            {
                throw new IOException("Ignore rules use forward slashes and cannot contain '..'.");
            }

            var anchored = line.StartsWith('/');
            line = line.TrimStart('/');
            var folder = line.EndsWith('/');
            line = line.TrimEnd('/');
            if (line.Length == 0)
            {
                throw new IOException("An ignore rule must name a file or folder.");
            }

            // A rule with a leading '/' or an inner '/' must match from the start of the path. Any
            // other rule may match starting at any segment.
            var pattern = new System.Text.StringBuilder(anchored || line.Contains('/') ? "^" : "(?:^|/)");
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '*')
                {
                    if (i + 1 < line.Length && line[i + 1] == '*')
                    {
                        if (i + 2 < line.Length && line[i + 2] == '/')
                        {
                            pattern.Append("(?:.*/)?");
                            i += 2;
                        }
                        else
                        {
                            pattern.Append(".*");
                            i++;
                        }
                    }
                    else
                    {
                        pattern.Append("[^/]*");
                    }
                }
                else if (line[i] == '?')
                {
                    pattern.Append("[^/]");
                }
                else
                {
                    pattern.Append(Regex.Escape(line[i].ToString()));
                }
            }

            // A trailing '/' also matches everything beneath that folder, so "build/" matches
            // "src/build/x.o".
            pattern.Append(folder ? "(?:/.*)?$" : "$");
            rules.Add((new Regex(pattern.ToString(),
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
                TimeSpan.FromMilliseconds(100)), include));
        }
    }

    public bool IsIgnored(string path)
    {
        // The ignore files themselves, at exactly these root paths, are never ignored.
        if (path.Equals("RMTSignore", StringComparison.OrdinalIgnoreCase)
            || path.Equals(".miraraignore", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var ignored = false;
        foreach (var rule in rules)
        {
            // Example: with "*.log" followed by "!keep.log", the path "a/keep.log" is not ignored,
            // because the include rule matches last.
            if (rule.Regex.IsMatch(path))
            {
                ignored = !rule.Include;
            }
        }

        return ignored;
    }
}
