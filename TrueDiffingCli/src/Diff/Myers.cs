/*
 * Computes a shortest edit script between two sequences, using equality supplied by the caller.
 * The forward pass tracks, for each diagonal k = x - y, how far along x each path can reach.
 * Before each edit distance d it saves a copy of that array. Backtracking then walks these copies
 * from d down to 1, emitting Equal runs and one Insert or Delete per step, and finally reverses
 * the script into forward order.
 */
namespace TrueDiffing.Diff;

public enum EditOp { Equal, Delete, Insert }

/// <summary>
/// A and B index the old and new sequences; -1 means no position, so Insert has A = -1 and Delete
/// has B = -1.
/// </summary>
public readonly record struct Edit(EditOp Op, int A, int B);

/// Myers diff (1986), O(ND) time. A and B are the old and new
/// sequences; equality is supplied by the caller so the same core serves both
/// disassembly output and raw text.
public static class Myers
{
    public static List<Edit> Diff<T>(IReadOnlyList<T> a, IReadOnlyList<T> b, Func<T, T, bool> eq)
    {
        int n = a.Count, m = b.Count;
        var ops = new List<Edit>();

        if (n == 0) { for (int j = 0; j < m; j++) ops.Add(new Edit(EditOp.Insert, -1, j)); return ops; }
        if (m == 0) { for (int i = 0; i < n; i++) ops.Add(new Edit(EditOp.Delete, i, -1)); return ops; }

        int max = n + m;
        int offset = max;
        var trace = new List<int[]>();
        var v = new int[2 * max + 1];
        int ds = -1;

        for (int d = 0; d <= max; d++)
        {
            // The copy is taken before round d updates v, so trace[d] holds the round d-1 results
            // that backtracking needs.
            trace.Add((int[])v.Clone());
            for (int k = -d; k <= d; k += 2)
            {
                // At the lower edge, or when diagonal k+1 reaches further, step down (insert) from
                // k+1; otherwise step right (delete) from k-1, hence the +1.
                int x = (k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]))
                    ? v[offset + k + 1]
                    : v[offset + k - 1] + 1;

                int y = x - k;
                while (x < n && y < m && eq(a[x], b[y])) { x++; y++; }

                v[offset + k] = x;
                if (x >= n && y >= m) { ds = d; break; }
            }
            if (ds >= 0) break;
        }

        // Backtrack through trace to extract edit script.
        var script = new List<Edit>();
        int xx = n, yy = m;
        for (int d = ds; d > 0; d--)
        {
            var vv = trace[d];
            int k = xx - yy;

            int prevK = (k == -d || (k != d && vv[offset + k - 1] < vv[offset + k + 1]))
                ? k + 1
                : k - 1;
            int prevX = vv[offset + prevK];
            int prevY = prevX - prevK;

            while (xx > prevX && yy > prevY)
            {
                script.Add(new Edit(EditOp.Equal, xx - 1, yy - 1));
                xx--;
                yy--;
            }

            if (xx == prevX) script.Add(new Edit(EditOp.Insert, -1, yy - 1));
            else script.Add(new Edit(EditOp.Delete, xx - 1, -1));

            xx = prevX;
            yy = prevY;
        }
        // Emits the matches before the first edit, which no round of the loop covers.
        while (xx > 0 && yy > 0) { script.Add(new Edit(EditOp.Equal, xx - 1, yy - 1)); xx--; yy--; }

        script.Reverse();
        return script;
    }
}
