/*
 * Builds the report as one HTML string. Build writes the head with the inline CSS and a title
 * line, then the binary section, the text section, or both when both results are given. The binary
 * section writes file lines, count cards and notes, then one section per change kind with each
 * function's instructions, optionally followed by the function's flow-graph pair as JSON in a
 * .graphs div. The script is appended only when graphs are included; it reads every such div and
 * draws its graphs as SVG. Names, instruction text and strings pass through E for HTML encoding.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace TrueDiffing.Diff;

/// <summary>
/// The self-contained HTML report: one file with inline CSS, and an inline script only to draw the
/// flow graphs as SVG. It shows what the report page of the desktop program shows.
/// </summary>
public static class HtmlReport
{
    /// <summary>
    /// The builders below use these classes: add, rem and mod colour changes, ad marks addresses
    /// and gutters, hx marks hex and unchanged segments, cm marks comments, and ch makes a changed
    /// segment bold and gives added and removed ones a background.
    /// </summary>
    private const string Css = """
        body{background:#1B1B1F;color:#F3F3F3;font:14px "Segoe UI",sans-serif;margin:16px 24px}
        h1{color:#C1A262;font-size:22px;margin:0 0 4px}
        h2{color:#C1A262;font-size:18px;margin:18px 0 6px}
        h3{font-size:16px;margin:16px 0 4px;border-bottom:1px solid #33333A;padding-bottom:3px}
        .meta,.sub{color:#AAAAB2}.meta{font:12px monospace;margin:2px 0}
        .sum b{font-size:16px}.sum span{color:#AAAAB2;margin-right:22px}
        .note{color:#D6A83A;font-size:13px;margin:2px 0}
        .fh{font:13px monospace;margin:12px 0 2px}
        pre{font:12.5px "Cascadia Mono",Consolas,monospace;margin:2px 0 2px 12px;white-space:pre}
        .add{color:#3FB950}.rem{color:#F85149}.mod{color:#D6A83A}.ad{color:#6F7681}.hx{color:#9AA4B0}.cm{color:#C1A262}
        .ch{font-weight:bold}.add.ch{background:#12261a}.rem.ch{background:#2a1618}
        .graphs{display:flex;gap:16px;overflow:auto;margin:6px 0 6px 12px}
        .graphs svg{background:#1b1b1f;border:1px solid #33333A;flex:none}
        """;

    /// <summary>
    /// A non-blank reportName replaces the title. Otherwise the title is built from the file names,
    /// e.g. "a.exe vs b.exe", or is a generic title when neither result is given.
    /// </summary>
    public static string Build(BinaryDiffResult? bin, TextDiffResult? text, string version, DateTime generatedUtc,
                               bool includeGraphs, string reportName = "")
    {
        string? a = bin?.FileA ?? text?.FileA, b = bin?.FileB ?? text?.FileB;
        string name = !string.IsNullOrWhiteSpace(reportName) ? reportName
            : a != null ? $"{Path.GetFileName(a)} vs {Path.GetFileName(b)}" : "TrueDiffing report";
        // The builder starts at 64 KB so that large reports grow it less often.
        var sb = new StringBuilder(64 * 1024);
        sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>").Append(E(name)).Append("</title><style>")
          .Append(Css).Append("</style></head><body>\n");
        sb.Append("<h1>").Append(E(name)).Append("</h1>\n<p class=\"sub\">TrueDiffing ").Append(E(version)).Append(" · generated ")
          .Append(generatedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(" UTC</p>\n");
        if (bin != null) Binary(sb, bin, includeGraphs);
        if (text != null) Text(sb, text);
        // The script goes at the end of the body, after every .graphs div it looks for is already
        // in the document.
        if (bin != null && includeGraphs) sb.Append(Script());
        sb.Append("</body></html>\n");
        return sb.ToString();
    }

    // ---------------- binary ----------------

    private static void Binary(StringBuilder sb, BinaryDiffResult r, bool graphs)
    {
        sb.Append("<h2>Binary comparison</h2>\n");
        Meta(sb, $"First file (primary):     {Path.GetFileName(r.FileA)}   [{r.DescA}]   {r.FuncCountA} functions");
        Meta(sb, $"Second file (secondary): {Path.GetFileName(r.FileB)}   [{r.DescB}]   {r.FuncCountB} functions");
        // One count card per change kind, each coloured with its CSS class.
        Summary(sb, ("Added", r.Added.Count, "add"), ("Removed", r.Removed.Count, "rem"),
            ("Modified", r.Modified.Count, "mod"), ("Unchanged", r.Unchanged.Count, "sub"));
        Notes(sb, r.Notes);
        if (r.Added.Count == 0 && r.Removed.Count == 0 && r.Modified.Count == 0)
            Meta(sb, "No function-level differences were found.");

        // Added functions are drawn from their B side and removed ones from A; unchanged ones use
        // B and fall back to A.
        Section(sb, $"Added functions ({r.Added.Count}) - added in {Path.GetFileName(r.FileB)}", "add", r.Added, graphs, d => WholeFunc(sb, d.B!, "add"));
        Section(sb, $"Removed functions ({r.Removed.Count}) - removed from {Path.GetFileName(r.FileB)}", "rem", r.Removed, graphs, d => WholeFunc(sb, d.A!, "rem"));
        Section(sb, $"Modified functions ({r.Modified.Count})", "mod", r.Modified, graphs, d => ModifiedFunc(sb, d));
        Section(sb, $"Unchanged functions ({r.Unchanged.Count})", "sub", r.Unchanged, graphs, d => WholeFunc(sb, (d.B ?? d.A)!, "sub"));
        Strings(sb, r.Strings);
    }

    private static void Section(StringBuilder sb, string title, string cls, List<FuncDiff> list, bool graphs, Action<FuncDiff> body)
    {
        // An empty list writes nothing, not even its heading.
        if (list.Count == 0) return;
        sb.Append("<h3 class=\"").Append(cls).Append("\">").Append(E(title)).Append("</h3>\n");
        foreach (var d in list)
        {
            body(d);
            if (!graphs) continue;
            // The pair goes inside a script tag of type application/json, which the browser does
            // not run; Script reads it back with JSON.parse.
            var (ga, gb) = FlowGraphBuilder.For(d);
            sb.Append("<div class=\"graphs\"><script type=\"application/json\">").Append(FlowGraphJson.Pair(ga, gb)).Append("</script></div>\n");
        }
    }

    private static void WholeFunc(StringBuilder sb, FuncInfo f, string cls)
    {
        // Named functions are labelled "exported", and all others "unnamed".
        sb.Append("<div class=\"fh\"><b class=\"").Append(cls).Append("\">").Append(E(f.Name)).Append("</b><span class=\"sub\">   ")
          .Append(f.RvaHex).Append("   ").Append(f.Size).Append(" bytes   ").Append(f.Named ? "exported" : "unnamed").Append("</span></div>\n");
        sb.Append("<pre><span class=\"sub\">opcodes  </span><span class=\"hx\">").Append(f.OpcodeHex).Append("</span></pre>\n<pre>");
        // A function without instructions gets a placeholder line instead of an empty block.
        if (f.Insns.Count == 0) sb.Append("<i class=\"sub\">  (no disassembly - data or unsupported)</i>\n");
        foreach (var ins in f.Insns) InsnLine(sb, ' ', ins, "");
        sb.Append("</pre>\n");
    }

    private static void ModifiedFunc(StringBuilder sb, FuncDiff d)
    {
        sb.Append("<div class=\"fh\"><b class=\"mod\">").Append(E(d.Name)).Append("</b><span class=\"sub\">   primary ")
          .Append(d.A!.RvaHex).Append(" → secondary ").Append(d.B!.RvaHex).Append("   </span><span class=\"add\">+")
          .Append(d.AddedInsns).Append("</span>/<span class=\"rem\">-").Append(d.RemovedInsns).Append(" insns</span></div>\n<pre>");
        // Equal rows print the secondary's instruction, so unchanged lines show secondary
        // addresses.
        foreach (var row in d.Rows)
            switch (row.Op)
            {
                case DiffOp.Equal: InsnLine(sb, ' ', row.B!, ""); break;
                case DiffOp.Add: InsnLine(sb, '+', row.B!, "add"); break;
                case DiffOp.Remove: InsnLine(sb, '-', row.A!, "rem"); break;
            }
        sb.Append("</pre>\n");
    }

    private static void InsnLine(StringBuilder sb, char sign, Insn i, string cls)
    {
        // Each line holds the sign, an 8-digit hex address (0x401000 prints as 00401000), the hex
        // bytes padded to 22, and the text. The text is padded to 30 only when a comment follows,
        // so that comments line up.
        sb.Append("<span class=\"").Append(cls).Append("\">").Append(sign).Append(' ').Append("</span><span class=\"ad\">")
          .Append(i.Address.ToString("x8")).Append("  </span><span class=\"hx\">").Append(i.Hex.PadRight(22)).Append("  </span><span class=\"")
          .Append(cls).Append("\">").Append(E(i.Comment.Length > 0 ? i.Text.PadRight(30) : i.Text)).Append("</span>");
        if (i.Comment.Length > 0) sb.Append("<span class=\"cm\">; ").Append(E(i.Comment)).Append("</span>");
        sb.Append('\n');
    }

    private static void Strings(StringBuilder sb, StringDiffResult s)
    {
        sb.Append("<h3>Strings</h3>\n");
        // The counts come from the result itself and are shown even when there are no items.
        Summary(sb, ("Added", s.Added, "add"), ("Removed", s.Removed, "rem"), ("Modified", s.Modified, "mod"));
        if (s.Items.Count == 0) return;
        sb.Append("<pre>");
        foreach (var it in s.Items)
            switch (it.Change)
            {
                case StringChange.Added: sb.Append("<span class=\"add\">NEW  ").Append(E(it.New)).Append("</span>\n"); break;
                case StringChange.Removed: sb.Append("<span class=\"rem\">DEL  ").Append(E(it.Old)).Append("</span>\n"); break;
                // Any change other than Added or Removed is shown as an inline diff of the old and
                // new text.
                default:
                    var (o, n) = InlineDiff.Compute(it.Old, it.New);
                    sb.Append("<span class=\"mod\">MOD  </span>");
                    Segs(sb, o, "rem");
                    sb.Append("<span class=\"mod\">   →   </span>");
                    Segs(sb, n, "add");
                    sb.Append('\n');
                    break;
            }
        sb.Append("</pre>\n");
    }

    // ---------------- text ----------------

    private static void Text(StringBuilder sb, TextDiffResult r)
    {
        sb.Append("<h2>Text comparison</h2>\n");
        Meta(sb, $"First file (primary):     {Path.GetFileName(r.FileA)}   {r.LinesA} lines");
        Meta(sb, $"Second file (secondary): {Path.GetFileName(r.FileB)}   {r.LinesB} lines");
        Summary(sb, ("Added", r.Added, "add"), ("Removed", r.Removed, "rem"), ("Modified", r.Modified, "mod"));
        Notes(sb, r.Notes);
        if (r.Rows.Count == 0) { Meta(sb, "No line-level differences were found."); return; }

        sb.Append("<pre>");
        // A value of 0 means no line has been printed yet on that side.
        int prevOld = 0, prevNew = 0;
        foreach (var row in r.Rows)
        {
            // A gap marker where either side's line numbers skip the unchanged lines in between.
            int nowOld = row.OldLine != 0 ? row.OldLine : prevOld;
            int nowNew = row.NewLine != 0 ? row.NewLine : prevNew;
            // A row with 0 on one side keeps that side's previous number, so an added line is not
            // a jump on the old side. After rows at 3/3, a row at 10/10 prints the marker; none
            // appears before the first row, because both previous numbers are still 0.
            if ((nowOld > prevOld + 1 || nowNew > prevNew + 1) && (prevOld != 0 || prevNew != 0))
                sb.Append("<span class=\"ad\">        ⋯</span>\n");
            switch (row.Op)
            {
                // Equal rows prefer the new text and fall back to the old text.
                case LineOp.Equal: TextLine(sb, ' ', row.OldLine, row.NewLine, row.NewText ?? row.OldText ?? "", ""); break;
                case LineOp.Add: TextLine(sb, '+', 0, row.NewLine, row.NewText ?? "", "add"); break;
                case LineOp.Remove: TextLine(sb, '-', row.OldLine, 0, row.OldText ?? "", "rem"); break;
                // A modified line prints as two lines, old then new, each with a one-sided gutter
                // and its inline-diff segments.
                case LineOp.Modify:
                    var (o, n) = InlineDiff.Compute(row.OldText ?? "", row.NewText ?? "");
                    sb.Append("<span class=\"ad\">").Append(Gutter(row.OldLine, 0, '-')).Append("</span>");
                    Segs(sb, o, "rem");
                    sb.Append("\n<span class=\"ad\">").Append(Gutter(0, row.NewLine, '+')).Append("</span>");
                    Segs(sb, n, "add");
                    sb.Append('\n');
                    break;
            }
            if (row.OldLine != 0) prevOld = row.OldLine;
            if (row.NewLine != 0) prevNew = row.NewLine;
        }
        sb.Append("</pre>\n");
    }

    private static void TextLine(StringBuilder sb, char sign, int oldL, int newL, string text, string cls) =>
        sb.Append("<span class=\"ad\">").Append(Gutter(oldL, newL, sign)).Append("</span><span class=\"").Append(cls).Append("\">")
          .Append(E(text)).Append("</span>\n");

    /// <summary>
    /// Two right-aligned columns 5 wide, with 0 shown as blank; Gutter(12, 0, '-') gives "   12
    /// - ".
    /// </summary>
    private static string Gutter(int oldL, int newL, char sign)
        => $"{(oldL == 0 ? "" : oldL.ToString()),5} {(newL == 0 ? "" : newL.ToString()),5} {sign} ";

    // ---------------- shared ----------------

    /// <summary>InlineDiff's segments: the changed ones bold in the side's colour, the rest plain.</summary>
    private static void Segs(StringBuilder sb, List<Seg> segs, string cls)
    {
        // Unchanged segments use the hx class, and changed segments use the side's class plus ch.
        foreach (var g in segs)
            sb.Append("<span class=\"").Append(g.Changed ? cls + " ch" : "hx").Append("\">").Append(E(g.Text)).Append("</span>");
    }

    private static void Meta(StringBuilder sb, string text) => sb.Append("<p class=\"meta\">").Append(E(text)).Append("</p>\n");

    private static void Summary(StringBuilder sb, params (string Label, int Count, string Cls)[] cards)
    {
        sb.Append("<p class=\"sum\">");
        foreach (var c in cards) sb.Append("<b class=\"").Append(c.Cls).Append("\">").Append(c.Count).Append("</b> <span>").Append(c.Label).Append("</span>");
        sb.Append("</p>\n");
    }

    private static void Notes(StringBuilder sb, List<string> notes)
    {
        foreach (var n in notes) sb.Append("<p class=\"note\">note: ").Append(E(n)).Append("</p>\n");
    }

    private static string E(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// Draws every embedded graph pair as SVG: blocks at their x/y/w/h in FlowPalette's colours with
    /// badge, label and lines, edges as polylines with an arrow head, and a block's tip as its hover title.
    /// </summary>
    private static string Script()
    {
        static string Q(string s) => "\"" + s + "\"";
        // N has one entry per BlockChange in value order: fill, stroke, title colour and badge. A
        // block's c in the JSON indexes it by that enum value.
        string nodes = string.Join(",", Enum.GetValues<BlockChange>().Select(c =>
        {
            var (f, s, t) = FlowPalette.Node(c);
            return $"[{Q(f)},{Q(s)},{Q(t)},{Q(FlowPalette.Badge(c))}]";
        }));
        // E is indexed the same way, by FlowEdgeKind value.
        string edges = string.Join(",", Enum.GetValues<FlowEdgeKind>().Select(k => Q(FlowPalette.Edge(k))));
        // Line colours by InsnMark: Equal, Added, Removed, None.
        string lines = string.Join(",", new[] { FlowPalette.LineText, FlowPalette.LineAdd, FlowPalette.LineRem, FlowPalette.LineText }.Select(Q));
        // Invariant formatting writes decimals with a dot, which JavaScript needs.
        string n(double d) => d.ToString(CultureInfo.InvariantCulture);
        // In this $$ raw string, {{...}} inserts values and single braces are plain JavaScript.
        // The arrow head uses the last segment with d||1 against a zero length. The label baseline
        // sits at PY+14 and the first code line at PY+HH+11. Text after the address starts
        // (address length + 2) CharW columns in, matching the two spaces the desktop view uses.
        return $$"""
            <script>
            (function(){
            const N=[{{nodes}}],E=[{{edges}}],L=[{{lines}}],CW={{n(FlowGraphBuilder.CharW)}},LH={{n(FlowGraphBuilder.LineH)}},HH={{n(FlowGraphBuilder.HeadH)}},PX={{n(FlowGraphBuilder.PadX)}},PY={{n(FlowGraphBuilder.PadY)}};
            const S="http://www.w3.org/2000/svg";
            function el(p,n,a,t){const e=document.createElementNS(S,n);for(const k in a)e.setAttribute(k,a[k]);if(t!=null)e.textContent=t;p.appendChild(e);return e;}
            function txt(p,x,y,c,t,w){return el(p,"text",{x:x,y:y,fill:c,"font-weight":w||"normal"},t);}
            function draw(host,g){
              const box=document.createElement("div");host.appendChild(box);
              const cap=document.createElement("div");cap.className="sub";cap.textContent=g.n+" ("+g.s+")  ·  "+g.t;box.appendChild(cap);
              if(g.note){const p=document.createElement("div");p.className="note";p.textContent=g.note;box.appendChild(p);}
              const svg=el(box,"svg",{width:g.w,height:g.h,viewBox:"0 0 "+g.w+" "+g.h,"font-family":"Consolas,monospace","font-size":"{{n(FlowGraphBuilder.FontSize)}}"});
              for(const e of g.e){
                const p=e.p,c=E[e.k];let pts="";for(let i=0;i<p.length;i+=2)pts+=p[i]+","+p[i+1]+" ";
                el(svg,"polyline",{points:pts,fill:"none",stroke:c,"stroke-width":1.4});
                const n=p.length,x2=p[n-2],y2=p[n-1],dx=x2-p[n-4],dy=y2-p[n-3],d=Math.hypot(dx,dy)||1,ux=dx/d,uy=dy/d;
                el(svg,"polygon",{points:x2+","+y2+" "+(x2-8*ux-4*uy)+","+(y2-8*uy+4*ux)+" "+(x2-8*ux+4*uy)+","+(y2-8*uy-4*ux),fill:c});
              }
              for(const b of g.b){
                const k=N[b.c],gr=el(svg,"g",{});
                if(b.tip)el(gr,"title",{},b.tip);
                el(gr,"rect",{x:b.x,y:b.y,width:b.w,height:b.h,rx:3,fill:k[0],stroke:k[1]});
                txt(gr,b.x+PX,b.y+PY+14,k[2],b.l,"bold");
                if(k[3])el(gr,"text",{x:b.x+b.w-PX,y:b.y+PY+14,fill:k[1],"text-anchor":"end","font-weight":"bold"},k[3]);
                let y=b.y+PY+HH+11;
                for(const l of b.k){
                  const t=txt(gr,b.x+PX,y,"{{FlowPalette.LineAddr}}",l[1]);
                  el(t,"tspan",{x:b.x+PX+(l[1].length+2)*CW,fill:L[l[0]]},l[2]);
                  if(l[3])el(t,"tspan",{x:b.x+PX+(l[1].length+3+l[2].length)*CW,fill:"{{FlowPalette.LineCmt}}"},"; "+l[3]);
                  y+=LH;
                }
                if(b.m)txt(gr,b.x+PX,y,"{{FlowPalette.LineDim}}","+"+b.m+" more");
              }
            }
            for(const host of document.querySelectorAll(".graphs")){
              const data=JSON.parse(host.querySelector("script").textContent);
              for(const g of data)draw(host,g);
            }
            })();
            </script>

            """;
    }
}
