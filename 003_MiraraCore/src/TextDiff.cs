/*
 * Compares two byte arrays as UTF-8 text and builds a line diff. Identical, oversized, non-UTF-8,
 * NUL-containing or overlong input returns only a summary with no lines. Otherwise CRLF becomes
 * LF, a longest-common-subsequence table is filled from the end, and a forward walk emits
 * unchanged, added and removed lines with 1-based numbers.
 */
using System.Text;

namespace Mirara.Core;

public record TextComparison(bool IsText, string Summary, IReadOnlyList<DiffLine> Lines);

public static class TextDiff
{
	public static TextComparison Compare(byte[] before, byte[] after)
	{
		// Equal bytes return before decoding, so even identical binary files are reported as text.
		if (before.SequenceEqual(after)) return new(true, "Files are identical.", []);
		if (before.Length > 512 * 1024 || after.Length > 512 * 1024)
			return new(false, "Large file: text diff is limited to 512 KiB per side. Use your external comparison tool.", []);
		string oldText, newText;
		try
		{
			// Invalid UTF-8 throws instead of becoming replacement characters, so the catch can
			// report it as binary.
			var encoding = new UTF8Encoding(false, throwOnInvalidBytes: true);
			oldText = encoding.GetString(before); newText = encoding.GetString(after);
		}
		catch (DecoderFallbackException) { return new(false, "Binary or non-UTF-8 content. Hashes differ.", []); }
		if (oldText.Contains('\0') || newText.Contains('\0')) return new(false, "Binary content. Hashes differ.", []);
		// Only CRLF is normalized; a lone CR stays inside its line, and a trailing newline gives
		// an empty last element ("a\n" becomes ["a",""]).
		var a = oldText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'); var b = newText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
		if (a.Length > 2000 || b.Length > 2000) return new(false, "Text diff is limited to 2,000 lines per side.", []);
		var lcs = new int[a.Length + 1, b.Length + 1];
		// lcs[i,j] is the common-subsequence length of a[i..] and b[j..], with the extra row and
		// column left at zero; a=["x","y"], b=["y"] gives lcs[0,0]=1.
		for (var i = a.Length - 1; i >= 0; i--) for (var j = b.Length - 1; j >= 0; j--)
				lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
		var result = new List<DiffLine>(); int oldNumber = 0, newNumber = 0;
		while (oldNumber < a.Length || newNumber < b.Length)
		{
			if (oldNumber < a.Length && newNumber < b.Length && a[oldNumber] == b[newNumber])
			{ result.Add(new(" ", oldNumber + 1, newNumber + 1, a[oldNumber])); oldNumber++; newNumber++; continue; }
			// An addition is chosen only when it keeps a strictly longer match; ties fall through
			// to removal, so removals come first in a changed block.
			if (newNumber < b.Length && (oldNumber == a.Length || lcs[oldNumber, newNumber + 1] > lcs[oldNumber + 1, newNumber]))
			{ result.Add(new("+", null, newNumber + 1, b[newNumber])); newNumber++; continue; }
			result.Add(new("-", oldNumber + 1, null, a[oldNumber])); oldNumber++;
		}
		var added = result.Count(l => l.Kind == "+"); var removed = result.Count(l => l.Kind == "-");
		// No added or removed lines means the bytes differed only in CRLF versus LF.
		return new(true, added == 0 && removed == 0 ? "Text matches; byte differences are line endings." : $"{added} added lines · {removed} removed lines", result);
	}
}
