namespace TrueDiffing.Diff;

/// A segment of an intra-line diff. `Changed` segments are the differing parts
/// that the UI highlights; unchanged segments are shown as plain context.
public readonly record struct Seg(bool Changed, string Text);

/// Character-level diff for modified instruction operands. Computes the changed
/// middle for old/new text via common prefix + suffix -- which for a single
/// contiguous edit yields the exact minimal highlight span.
public static class InlineDiff
{
    public static (List<Seg> OldSegs, List<Seg> NewSegs) Compute(string oldText, string newText)
    {
        int oLen = oldText.Length, nLen = newText.Length;

        int pre = 0;
        while (pre < oLen && pre < nLen && oldText[pre] == newText[pre])
            pre++;

        int suf = 0;
        // The suffix scan is capped at the text left after the prefix so the two never overlap,
        // e.g. "aa" vs "aaa" gives prefix 2, suffix 0.
        while (suf < oLen - pre && suf < nLen - pre && oldText[oLen - 1 - suf] == newText[nLen - 1 - suf])
            suf++;

        string prefix = oldText.Substring(0, pre);
        string suffix = oldText.Substring(oLen - suf, suf);
        // Either middle may be empty, as with a pure insertion, where only the new side gets a
        // changed segment.
        string oldMid = oldText.Substring(pre, oLen - suf - pre);
        string newMid = newText.Substring(pre, nLen - suf - pre);

        return (Build(prefix, oldMid, suffix), Build(prefix, newMid, suffix));
    }

    private static List<Seg> Build(string prefix, string mid, string suffix)
    {
        var list = new List<Seg>(3);
        if (prefix.Length > 0) list.Add(new Seg(false, prefix));
        if (mid.Length > 0) list.Add(new Seg(true, mid));
        if (suffix.Length > 0) list.Add(new Seg(false, suffix));
        // An empty input still yields one plain empty segment, so callers never get an empty list.
        if (list.Count == 0) list.Add(new Seg(false, ""));
        return list;
    }
}
