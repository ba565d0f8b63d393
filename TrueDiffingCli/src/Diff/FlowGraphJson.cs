/*
 * Serializes up to two flow graphs into one compact JSON array string, built by hand on a single
 * StringBuilder and using short keys. Pair decides which graphs appear, Graph writes each graph's
 * fields, then its blocks with their lines, then its edges with their point lists. N formats every
 * coordinate and size, and Str quotes and escapes every text value.
 */
namespace TrueDiffing.Diff;

using System.Globalization;
using System.Text;

public static class FlowGraphJson
{
    /// <summary>
    /// The result is "[]" when both graphs are null or empty, and a one-element array when only one
    /// qualifies. The comma is written only if a was already emitted.
    /// </summary>
    public static string Pair(FlowGraph? a, FlowGraph? b)
    {
        var sb = new StringBuilder(4096);
        sb.Append('[');
        bool first = true;
        if (a != null && !a.IsEmpty) { Graph(sb, a); first = false; }
        if (b != null && !b.IsEmpty) { if (!first) { sb.Append(','); } Graph(sb, b); }
        sb.Append(']');
        return sb.ToString();
    }

    private static void Graph(StringBuilder sb, FlowGraph g)
    {
        sb.Append("{\"n\":"); Str(sb, g.Name);
        sb.Append(",\"s\":"); Str(sb, g.Side);
        sb.Append(",\"t\":"); Str(sb, g.SubTitle);
        sb.Append(",\"w\":"); N(sb, g.Width);
        sb.Append(",\"h\":"); N(sb, g.Height);
        if (g.Note != null) { sb.Append(",\"note\":"); Str(sb, g.Note); }
        sb.Append(",\"b\":[");
        for (int i = 0; i < g.Blocks.Count; i++)
        {
            FlowBlock b = g.Blocks[i];
            if (i > 0) { sb.Append(','); }
            sb.Append("{\"x\":"); N(sb, b.X);
            sb.Append(",\"y\":"); N(sb, b.Y);
            sb.Append(",\"w\":"); N(sb, b.W);
            sb.Append(",\"h\":"); N(sb, b.H);
            sb.Append(",\"c\":"); sb.Append((int)b.Change);
            sb.Append(",\"l\":"); Str(sb, b.Label);
            // The "m" and "tip" keys are left out when zero or false, so a reader must treat a
            // missing key as absent.
            if (b.HiddenLines > 0) { sb.Append(",\"m\":"); sb.Append(b.HiddenLines); }
            if (b.AnyCut) { sb.Append(",\"tip\":"); Str(sb, b.Tip); }
            sb.Append(",\"k\":[");
            for (int j = 0; j < b.Lines.Count; j++)
            {
                GLine l = b.Lines[j];
                if (j > 0) { sb.Append(','); }
                // Each line is a positional four-element array: the mark as an integer, then the
                // address, text and comment.
                sb.Append('['); sb.Append((int)l.Mark); sb.Append(',');
                Str(sb, l.Addr); sb.Append(',');
                Str(sb, l.Text); sb.Append(',');
                Str(sb, l.Comment);
                sb.Append(']');
            }
            sb.Append("]}");
        }
        sb.Append(']');
        sb.Append(",\"e\":[");
        for (int i = 0; i < g.Edges.Count; i++)
        {
            FlowEdge e = g.Edges[i];
            if (i > 0) { sb.Append(','); }
            sb.Append("{\"k\":"); sb.Append((int)e.Kind);
            sb.Append(",\"p\":[");
            for (int j = 0; j < e.Points.Count; j++)
            {
                if (j > 0) { sb.Append(','); }
                // Points are flattened into alternating x and y numbers; for example, (1,2),(3,4)
                // becomes [1,2,3,4].
                N(sb, e.Points[j].X); sb.Append(','); N(sb, e.Points[j].Y);
            }
            sb.Append("]}");
        }
        sb.Append("]}");
    }

    /// <summary>
    /// Rounds to one decimal and drops a trailing zero, using the invariant culture so the
    /// separator is always a dot; for example, 12.34 gives "12.3" and 5.0 gives "5".
    /// </summary>
    private static void N(StringBuilder sb, double d) => sb.Append(Math.Round(d, 1).ToString("0.#", CultureInfo.InvariantCulture));

    private static void Str(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                // Writing these as escapes keeps the string valid JSON while leaving no literal
                // markup characters in the output.
                case '<': sb.Append("\\u003c"); break;
                case '>': sb.Append("\\u003e"); break;
                case '&': sb.Append("\\u0026"); break;
                default:
                    if (c < 0x20 || c == '\u2028' || c == '\u2029') { sb.Append("\\u").Append(((int)c).ToString("x4")); }
                    else { sb.Append(c); }
                    break;
            }
        }
        sb.Append('"');
    }
}
