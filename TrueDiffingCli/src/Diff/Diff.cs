/*
 * Holds the result containers for text and binary comparisons, and a string-level comparison of
 * two byte arrays. StringDiff.Compare extracts printable ASCII and UTF-16LE runs from each input
 * and takes the set difference both ways. PairModified then greedily turns each removed string
 * plus a sufficiently similar, close-length added string into one modified item. Anything left
 * over stays removed or added. Items are sorted by change rank and then by text, and progress is
 * reported at fixed fractions while cancellation is checked periodically during extraction and
 * pairing.
 */
using System.Text;
using Gee.External.Capstone;
using Gee.External.Capstone.Arm;
using Gee.External.Capstone.Arm64;
using Gee.External.Capstone.X86;

namespace TrueDiffing.Diff;

// ---------------------------------------------------------------------------
//  文本差異
// ---------------------------------------------------------------------------
public sealed class LineRow
{
    public LineOp Op;
    public int OldLine;          // 1-based，無則 0
    public int NewLine;
    public string? OldText;
    public string? NewText;
}

public sealed class TextDiffResult
{
    public string FileA = "", FileB = "";
    public int LinesA, LinesB, Added, Removed, Modified;
    public List<LineRow> Rows = new();
    public List<string> Notes = new();
}

/// <summary>偵測到的單一函式。</summary>
public sealed class FuncInfo
{
    public string Name = "";        // 函式名稱
    public bool Named;
    public ulong Rva;               // 起始 RVA
    public int Size;                // 區塊大小（位元組）
    public Arch Arch;
    public byte[] Bytes = Array.Empty<byte>();
    public List<Insn> Insns = new();
    public string Signature = "";
    public string MnemonicSig = ""; // 僅助記符的簽名
    public int InsnCount => Insns.Count;
    public string RvaHex => "0x" + Rva.ToString("x");
    public string OpcodeHex => Insn.BytesToHex(Bytes);
}

public sealed class InsnRow
{
    public DiffOp Op;
    public Insn? A, B;
}

/// <summary>兩個檔案之間單一函式的變更。</summary>
public sealed class FuncDiff
{
    public FuncChange Change;
    public FuncInfo? A, B;
    public int AddedInsns, RemovedInsns;   // 新增/刪除的指令數量
    public List<InsnRow> Rows = new();
    /// <summary>
    /// Prefers the new side's name, falls back to the old side's, and only yields "(unknown)" when
    /// both sides are null.
    /// </summary>
    public string Name => B?.Name ?? A?.Name ?? "(unknown)";
}

public sealed class BinaryDiffResult
{
    public string FileA = "", FileB = "";
    public string FormatA = "", FormatB = "";
    public Arch ArchA, ArchB;
    public int FuncCountA, FuncCountB;

    public string DescA => Describe(FormatA, ArchA);
    public string DescB => Describe(FormatB, ArchB);

    /// <summary>
    /// An empty or null format shows only the architecture label; otherwise format and architecture
    /// are joined with a middle dot.
    /// </summary>
    static string Describe(string fmt, Arch a) =>
        string.IsNullOrEmpty(fmt) ? a.Display() : $"{fmt} · {a.Display()}";

    public List<FuncDiff> Added = new(), Removed = new(), Modified = new(), Unchanged = new();
    public StringDiffResult Strings = new();
    public List<string> Notes = new();
}

/// <summary>
/// 字串層級差異：從整個檔案提取可列印的 ASCII / UTF-16LE 序列，
/// 並將變更與集合差異（set difference）進行比較。
/// 相似的新增/刪除（例如重新命名或微調）會配對為「修改」項目，
/// 因此顯示為修改而非一對全新的新增/刪除。
/// </summary>
public static class StringDiff
{
    /// <summary>
    /// Runs shorter than four characters are dropped; for UTF-16LE this counts characters, not
    /// bytes.
    /// </summary>
    const int MinLen = 4;
    /// <summary>
    /// Extract returns as soon as this many distinct strings are collected, so very large inputs
    /// yield a truncated set.
    /// </summary>
    const int MaxStrings = 200_000;

    public static StringDiffResult Compare(byte[] a, byte[] b,
                                           IProgress<DiffProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new DiffProgress(0.10, "Extracting strings (old)..."));
        var sa = Extract(a, ct);
        progress?.Report(new DiffProgress(0.40, "Extracting strings (new)..."));
        var sb = Extract(b, ct);

        // Counts are of distinct strings, because Extract deduplicates through a set.
        var res = new StringDiffResult { CountA = sa.Count, CountB = sb.Count };
        // Ordinal comparison means membership is exact and case-sensitive, with no culture rules.
        var hsA = new HashSet<string>(sa, StringComparer.Ordinal);
        var hsB = new HashSet<string>(sb, StringComparer.Ordinal);
        var removed = sa.Where(s => !hsB.Contains(s)).ToList();
        var added = sb.Where(s => !hsA.Contains(s)).ToList();

        progress?.Report(new DiffProgress(0.70, "Pairing modified strings..."));
        PairModified(removed, added, res, ct);

        // Modified items come first, then removed, then added; ties within a rank are ordered by
        // ordinal comparison of Text.
        res.Items.Sort((x, y) =>
        {
            int c = ChangeRank(x.Change).CompareTo(ChangeRank(y.Change));
            return c != 0 ? c : string.CompareOrdinal(x.Text, y.Text);
        });
        progress?.Report(new DiffProgress(1.0, "String comparison complete."));
        return res;
    }

    // 將每個刪除的字串與長度接近的相似新增項目配對。
    // 最佳匹配必須「明顯相似」才會視為修改 vs 新增/刪除（避免雜訊）。
    static void PairModified(List<string> removed, List<string> added, StringDiffResult res, CancellationToken ct)
    {
        // Buckets added strings by length, so each removed string only scans the lengths inside
        // its tolerance window.
        var byLen = new Dictionary<int, List<string>>();
        foreach (var s in added)
        {
            if (!byLen.TryGetValue(s.Length, out var l)) byLen[s.Length] = l = new();
            l.Add(s);
        }
        var used = new HashSet<string>(StringComparer.Ordinal);
        int scanned = 0;

        foreach (var r in removed)
        {
            // Checks for cancellation once every 1024 removed strings rather than on every
            // iteration.
            if ((++scanned & 1023) == 0) ct.ThrowIfCancellationRequested();
            string? best = null;
            // A candidate must score strictly above 0.60 to count, so a score of exactly 0.60
            // leaves the string reported as removed.
            double bestSim = 0.60;
            // The window is a quarter of the length, but at least 2; for example, length 20 gives
            // lengths 15 through 25, and length 6 gives 4 through 8.
            int tol = Math.Max(2, r.Length / 4);

            for (int d = -tol; d <= tol; d++)
            {
                if (!byLen.TryGetValue(r.Length + d, out var cand)) continue;
                // Buckets holding more than 400 strings are skipped entirely, so strings of very
                // common lengths end up as plain removed/added entries.
                if (cand.Count > 400) continue; // 限制成本
                foreach (var c in cand)
                {
                    // Each added string can be claimed only once, by the first removed string (in
                    // iteration order) for which it is the best match.
                    if (used.Contains(c)) continue;
                    double sim = Similarity(r, c);
                    // Because the test is strictly greater, a later candidate with an equal score
                    // does not replace the earlier one.
                    if (sim > bestSim) { bestSim = sim; best = c; }
                }
            }

            if (best != null)
            {
                used.Add(best);
                res.Items.Add(new StringItem { Change = StringChange.Modified, Old = r, New = best });
                res.Modified++;
            }
            else
            {
                res.Items.Add(new StringItem { Change = StringChange.Removed, Old = r });
                res.Removed++;
            }
        }
        // Added strings never claimed by a pairing are reported as pure additions.
        foreach (var s in added)
        {
            if (used.Contains(s)) continue;
            res.Items.Add(new StringItem { Change = StringChange.Added, New = s });
            res.Added++;
        }
    }

    // 相似度 = (共同前綴 + 共同後綴) / 較長者長度，
    // 因此微調（前綴或後綴相同）的配對分數會偏高，完全重寫的配對則偏低。
    static double Similarity(string a, string b)
    {
        int la = a.Length, lb = b.Length;
        // An empty string on either side scores 0, which never passes the pairing threshold.
        if (la == 0 || lb == 0) return 0;
        int p = 0;
        while (p < la && p < lb && a[p] == b[p]) p++;
        // The suffix scan is bounded by the characters left after the prefix, so no character
        // counts twice; for example, "abcd" vs "abXd" gives p=2 and s=1, a score of 3/4 = 0.75.
        int s = 0;
        while (s < la - p && s < lb - p && a[la - 1 - s] == b[lb - 1 - s]) s++;
        return (double)(p + s) / Math.Max(la, lb);
    }

    // ---- 提取 ----
    public static List<string> Extract(byte[] d, CancellationToken ct)
    {
        // One set serves both passes, so text found as both ASCII and UTF-16LE is kept only once.
        var set = new HashSet<string>(StringComparer.Ordinal);
        int start = -1;

        // ASCII
        for (int i = 0; i < d.Length; i++)
        {
            byte c = d[i];
            // Only bytes 0x20 through 0x7E continue a run; tabs, newlines and high bytes all end
            // it.
            bool pr = c >= 0x20 && c < 0x7F;
            if (pr) { if (start < 0) start = i; }
            else
            {
                if (start >= 0 && i - start >= MinLen)
                {
                    set.Add(Encoding.ASCII.GetString(d, start, i - start));
                    if (set.Count >= MaxStrings) return set.ToList();
                }
                start = -1;
            }
            // Cancellation is polled every 2^20 bytes, and only during the ASCII pass.
            if ((i & 0xFFFFF) == 0) ct.ThrowIfCancellationRequested();
        }
        // Flushes a run that reaches the end of the data, since no terminating byte triggered it.
        if (start >= 0 && d.Length - start >= MinLen) set.Add(Encoding.ASCII.GetString(d, start, d.Length - start));

        // UTF-16LE
        start = -1;
        // Steps two bytes at a time from offset 0, so only UTF-16LE text starting at even offsets
        // is found.
        for (int i = 0; i + 1 < d.Length; i += 2)
        {
            // A code unit qualifies only with a zero high byte and printable-ASCII low byte, so
            // non-Latin UTF-16 text is not extracted.
            bool pr = d[i + 1] == 0 && d[i] >= 0x20 && d[i] < 0x7F;
            if (pr) { if (start < 0) start = i; }
            else
            {
                // Dividing the byte span by 2 turns it into a character count for the MinLen test.
                if (start >= 0 && (i - start) / 2 >= MinLen)
                {
                    set.Add(Encoding.Unicode.GetString(d, start, i - start));
                    if (set.Count >= MaxStrings) return set.ToList();
                }
                start = -1;
            }
        }
        // The trailing length is rounded down to an even byte count, so an odd final byte is not
        // decoded.
        if (start >= 0 && (d.Length - start) / 2 >= MinLen)
            set.Add(Encoding.Unicode.GetString(d, start, (d.Length - start) / 2 * 2));

        return set.ToList();
    }

    // modified → removed → added
    internal static int ChangeRank(StringChange c) => c switch { StringChange.Modified => 0, StringChange.Removed => 1, _ => 2 };
}
