/*
 * Compares two text files line by line and keeps only the changed lines plus nearby context.
 * Compare builds comparison keys, optionally with whitespace collapsed, and runs a Myers diff over
 * them. It then turns the edit script into rows carrying the original text and 1-based line
 * numbers. Next it merges remove-then-add runs into modify rows, optionally drops blank adds and
 * removes, counts the changes, and finally trims to context.
 */
using System.Text.RegularExpressions;

namespace TrueDiffing.Diff;

public static class TextDiff
{
    private const int Context = 3;
    private static readonly Regex WsRuns = new(@"\s+", RegexOptions.Compiled);

    public static bool LooksLikeText(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Only the first 8192 bytes, or fewer for a short file, are sampled. One zero byte
            // marks the file as not text, and any exception also returns false.
            int n = (int)Math.Min(fs.Length, 8192);
            var buf = new byte[n];
            fs.Read(buf, 0, n);
            int zeros = 0;
            foreach (var b in buf) if (b == 0) zeros++;
            return zeros == 0;
        }
        catch { return false; }
    }

    public static TextDiffResult Compare(string fileA, string fileB, bool ignoreWhitespace,
                                         bool ignoreBlankMoves, IProgress<DiffProgress>? progress,
                                         CancellationToken ct)
    {
        // With ignoreWhitespace each whitespace run becomes one space and the ends are trimmed,
        // e.g. "a\t  b " becomes "a b". Only these keys are compared; the rows still show the
        // original lines.
        string Key(string s) => ignoreWhitespace ? WsRuns.Replace(s, " ").Trim() : s;

        progress?.Report(new DiffProgress(0.05, $"Reading {Path.GetFileName(fileA)}..."));
        var la = File.ReadAllLines(fileA);
        progress?.Report(new DiffProgress(0.15, $"Reading {Path.GetFileName(fileB)}..."));
        var lb = File.ReadAllLines(fileB);

        var result = new TextDiffResult { FileA = fileA, FileB = fileB, LinesA = la.Length, LinesB = lb.Length };

        var ka = new string[la.Length];
        var kb = new string[lb.Length];
        for (int i = 0; i < la.Length; i++) ka[i] = Key(la[i]);
        for (int i = 0; i < lb.Length; i++) kb[i] = Key(lb[i]);

        progress?.Report(new DiffProgress(0.35, "Computing line diff..."));
        var edits = Myers.Diff(ka, kb, (x, y) => string.Equals(x, y, StringComparison.Ordinal));
        ct.ThrowIfCancellationRequested();

        var rows = new List<LineRow>(edits.Count);
        foreach (var e in edits)
        {
            switch (e.Op)
            {
                case EditOp.Equal:
                    // Edit indices are 0-based, so 1 is added to give line numbers as an editor
                    // shows them.
                    rows.Add(new LineRow { Op = LineOp.Equal, OldLine = e.A + 1, NewLine = e.B + 1, OldText = la[e.A], NewText = lb[e.B] });
                    break;
                case EditOp.Delete:
                    rows.Add(new LineRow { Op = LineOp.Remove, OldLine = e.A + 1, OldText = la[e.A] });
                    break;
                case EditOp.Insert:
                    rows.Add(new LineRow { Op = LineOp.Add, NewLine = e.B + 1, NewText = lb[e.B] });
                    break;
            }
        }

        progress?.Report(new DiffProgress(0.70, "Pairing modifications..."));
        // Pairing runs before blank suppression, so a blank line folded into a modify row is kept;
        // only unpaired blank adds and removes can be dropped.
        rows = PairModifications(rows);

        if (ignoreBlankMoves)
            rows = rows.Where(r => !IsSuppressibleBlank(r)).ToList();

        // Counting comes after suppression, so dropped blank lines are not included in the totals.
        foreach (var r in rows)
            switch (r.Op)
            {
                case LineOp.Add: result.Added++; break;
                case LineOp.Remove: result.Removed++; break;
                case LineOp.Modify: result.Modified++; break;
            }

        result.Rows = WithContext(rows);
        progress?.Report(new DiffProgress(1, "Text comparison complete."));
        return result;
    }

    /// <summary>
    /// Turn a run of removals immediately followed by a run of additions into "modify" pairs,
    /// index-aligned — keeps changed lines adjacent so the eye can compare them.
    /// </summary>
    private static List<LineRow> PairModifications(List<LineRow> rows)
    {
        var outRows = new List<LineRow>(rows.Count);
        int i = 0;
        int n = rows.Count;
        while (i < n)
        {
            if (rows[i].Op != LineOp.Remove) { outRows.Add(rows[i++]); continue; }

            int rs = i;
            while (i < n && rows[i].Op == LineOp.Remove) i++;
            int re = i;
            int ads = i;
            while (i < n && rows[i].Op == LineOp.Add) i++;
            int ae = i;

            int remCount = re - rs;
            int addCount = ae - ads;
            // E.g. three removes followed by two adds give two modify rows, pairing the first with
            // the first and the second with the second, then the third remove on its own. A remove
            // run with no adds after it passes through unchanged.
            int pairs = Math.Min(remCount, addCount);

            for (int k = 0; k < pairs; k++)
            {
                var rem = rows[rs + k];
                var add = rows[ads + k];
                outRows.Add(new LineRow
                {
                    Op = LineOp.Modify,
                    OldLine = rem.OldLine,
                    NewLine = add.NewLine,
                    OldText = rem.OldText,
                    NewText = add.NewText,
                });
            }
            for (int k = pairs; k < remCount; k++) outRows.Add(rows[rs + k]);
            for (int k = pairs; k < addCount; k++) outRows.Add(rows[ads + k]);
        }
        return outRows;
    }

    /// <summary>
    /// Empty or whitespace-only text counts as blank, and modify rows never qualify.
    /// </summary>
    private static bool IsSuppressibleBlank(LineRow r) =>
        (r.Op == LineOp.Add && string.IsNullOrWhiteSpace(r.NewText)) ||
        (r.Op == LineOp.Remove && string.IsNullOrWhiteSpace(r.OldText));

    /// <summary>Keep only changed lines plus <see cref="Context"/> neighbors either side.</summary>
    private static List<LineRow> WithContext(List<LineRow> rows)
    {
        var keep = new bool[rows.Count];
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Op == LineOp.Equal) continue;
            // Marks each changed row and up to Context rows either side, clamped to the list, e.g.
            // a change at index 10 keeps 7 through 13. With no changes the result is empty.
            for (int j = Math.Max(0, i - Context); j <= Math.Min(rows.Count - 1, i + Context); j++)
                keep[j] = true;
        }
        var result = new List<LineRow>();
        for (int i = 0; i < rows.Count; i++)
            if (keep[i]) result.Add(rows[i]);
        return result;
    }
}
