/*
 * Computes a line diff in two passes. First a longest-common-subsequence table is filled backwards
 * from the ends of both texts. Then a forward walk buffers removed and added lines until the next
 * line both texts share, where Flush turns the buffered run into output.
 */
namespace TestBench.Core;

/// <summary>The line difference of two texts, by longest common subsequence.</summary>
internal static class LineDiff
{
    // A changed region pairs its removed and added lines in order ("old" → "new"); the rest are - or +.
    public static IReadOnlyList<string> Compare(string? before, string? after)
    {
        var a = Lines(before);
        var b = Lines(after);
        // common[i, j] holds the LCS length of the suffixes a[i..] and b[j..]. The extra last row
        // and column stay zero and stand for an empty suffix.
        var common = new int[a.Length + 1, b.Length + 1];
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                common[i, j] = a[i] == b[j] ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);

        List<string> diff = [];
        List<string> removed = [], added = [];
        void Flush()
        {
            var paired = Math.Min(removed.Count, added.Count);
            for (var k = 0; k < paired; k++) diff.Add($"\"{removed[k]}\" → \"{added[k]}\"");
            diff.AddRange(removed.Skip(paired).Select(line => "- " + line));
            diff.AddRange(added.Skip(paired).Select(line => "+ " + line));
            removed.Clear();
            added.Clear();
        }

        int x = 0, y = 0;
        // When the current lines differ, the old line is removed if dropping it keeps an LCS at
        // least as long as dropping the new one, so ties remove before adding. For "a" against
        // "b", a is removed, then b is added, and the final Flush pairs them.
        while (x < a.Length || y < b.Length)
        {
            if (x < a.Length && y < b.Length && a[x] == b[y])
            {
                Flush();
                x++;
                y++;
            }
            else if (y >= b.Length || (x < a.Length && common[x + 1, y] >= common[x, y + 1])) removed.Add(a[x++]);
            else added.Add(b[y++]);
        }
        // Without this last Flush, changes after the final common line would never reach diff.
        Flush();
        return diff;
    }

    /// <summary>
    /// CRLF becomes LF and trailing newlines are trimmed, so a final newline adds no empty line.
    /// Null or empty text has no lines, which makes a brand-new file diff as all "+" lines.
    /// </summary>
    private static string[] Lines(string? text) =>
        string.IsNullOrEmpty(text) ? [] : text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
}
