/*
 * Merges two edited versions of a file against their common baseline. Trivial cases are settled by
 * byte comparison first. Otherwise the three versions are decoded as strict UTF-8 and split into
 * lines, and each edited version is diffed against the baseline into hunks. The hunks are combined
 * only if they do not overlap. Any case it refuses returns null bytes and a summary telling the
 * user to choose a version or resolve externally.
 */
namespace Mirara.Core;

public record ResolvePlan(string Path, string Change, int ExpectedBase, string? PendingHash, Download? Head, string? LocalHash, byte[]? Mine, byte[]? Theirs, MergeResult Merge, RevisionSource Source, string? IncomingFile = null, string? IncomingHash = null);

public record MergeResult(byte[]? Bytes, string Summary);

public record GraphNode(string Repo, string Path, int Number, string User, string Message, DateTimeOffset CreatedAt, bool Deleted, RevisionSource[] Sources);

public static class ThreeWayMerge
{
    public static MergeResult Merge(byte[] baseline, byte[] mine, byte[] theirs)
    {
        // The decoder throws on invalid bytes, which the catch below turns into a refusal. A
        // leading BOM survives as U+FEFF in the first line, so re-encoding keeps it.
        string Decode(byte[] bytes) => new System.Text.UTF8Encoding(false, true).GetString(bytes);
        // The lookbehind split keeps each "\n" on its line, so joining the lines rebuilds the text
        // exactly, CRLF included.
        string[] Lines(string text) => System.Text.RegularExpressions.Regex.Split(text, "(?<=\n)");
        if (mine.SequenceEqual(theirs)) return new(mine, "Both versions are identical.");
        if (mine.SequenceEqual(baseline)) return new(theirs, "Only the incoming version changed.");
        if (theirs.SequenceEqual(baseline)) return new(mine, "Only your version changed.");
        // Refuses input over 512 KiB, which bounds the quadratic LCS table built later.
        if (new[] { baseline.Length, mine.Length, theirs.Length }.Max() > 512 * 1024) return new(null, "Large file: choose a version or resolve externally.");
        string bc, mc, tc;
        try { bc = Decode(baseline); mc = Decode(mine); tc = Decode(theirs); }
        catch (System.Text.DecoderFallbackException) { return new(null, "Binary/non-UTF-8 conflict: choose a version or resolve externally."); }
        // Text that decodes but contains NUL is still treated as binary.
        if (bc.Contains('\0') || mc.Contains('\0') || tc.Contains('\0')) return new(null, "Binary conflict: choose a version or resolve externally.");
        var original = Lines(bc);
        // Returns the hunks that turn the baseline into result, each replacing baseline lines
        // [Start, End) with Lines.
        List<Hunk> Edits(string[] result)
        {
            var lcs = new int[original.Length + 1, result.Length + 1];
            // lcs[i, j] is the LCS length of the suffixes original[i..] and result[j..], filled
            // from the end.
            for (var i = original.Length - 1; i >= 0; i--) for (var j = result.Length - 1; j >= 0; j--)
                lcs[i, j] = original[i] == result[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            var hunks = new List<Hunk>();
            int o = 0, r = 0;
            while (o < original.Length || r < result.Length)
            {
                if (o < original.Length && r < result.Length && original[o] == result[r]) { o++; r++; continue; }
                var start = o; var replacement = new List<string>();
                while (o < original.Length || r < result.Length)
                {
                    if (o < original.Length && r < result.Length && original[o] == result[r]) break;
                    // Takes the result line when keeping it preserves a longer common subsequence;
                    // otherwise drops the baseline line.
                    if (r < result.Length && (o == original.Length || lcs[o, r + 1] > lcs[o + 1, r])) replacement.Add(result[r++]);
                    else o++;
                }
                hunks.Add(new(start, o, replacement.ToArray()));
            }
            return hunks;
        }
        var a = Lines(mc); var b = Lines(tc);
        if (new[] { original.Length, a.Length, b.Length }.Max() > 2000) return new(null, "Text exceeds the 2,000-line merge limit; resolve externally.");
        var ah = Edits(a); var bh = Edits(b);
        var applied = new List<Hunk>(ah);
        foreach (var h in bh)
        {
            // Identical edits made on both sides are applied once.
            if (ah.Any(x => x.Start == h.Start && x.End == h.End && x.Lines.SequenceEqual(h.Lines))) continue;
            // Insertions (Start == End) conflict even when they only touch the other hunk. For
            // example, an insertion at 4 conflicts with a replacement of [2,4). Replacements of
            // [2,4) and [4,5) do not conflict.
            if (ah.Any(x => h.Start == h.End || x.Start == x.End ? h.Start <= x.End && !(x.Start > h.End) : h.Start < x.End && x.Start < h.End)) return new(null, "Both versions changed overlapping lines. Choose a version or resolve externally.");
            applied.Add(h);
        }
        var result = new System.Text.StringBuilder();
        int at = 0;
        // Copies baseline lines up to each hunk, then its replacement, then skips to its End.
        foreach (var h in applied.OrderBy(h => h.Start))
        {
            while (at < h.Start) result.Append(original[at++]);
            foreach (var line in h.Lines) result.Append(line);
            at = h.End;
        }
        while (at < original.Length) result.Append(original[at++]);
        return new(System.Text.Encoding.UTF8.GetBytes(result.ToString()), "Merged non-overlapping edits; original line endings and UTF-8 BOM are preserved.");
    }
    private record Hunk(int Start, int End, string[] Lines);
}
