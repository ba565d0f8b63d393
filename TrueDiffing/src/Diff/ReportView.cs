/*
 * Builds read-only WPF FlowDocuments for comparison results: a placeholder, a full binary report,
 * a single-function view and a line-by-line text report. Each public builder starts from NewDoc,
 * and every helper sizes its text relative to doc.FontSize, so headings, metadata and code all
 * scale with the caller's font size. Binary reports send each function through WholeFunc or
 * ModifiedFunc, which write instruction rows via InsnLine into one monospace CodeBlock paragraph.
 * Text reports write numbered rows with gap markers and intra-line highlighting. The brushes and
 * fonts are static and shared by every document built.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace TrueDiffing.Diff;

/// <summary>
/// Builds the WPF <see cref="FlowDocument"/> documents that show binary and text comparison results.
/// </summary>
public static class ReportView
{
    // Colour palette (dark theme).
    private static readonly Brush Bg = Hex("#1B1B1F");
    private static readonly Brush Gold = Hex("#C1A262");
    private static readonly Brush Fg = Hex("#F3F3F3");
    private static readonly Brush Sub = Hex("#AAAAB2");
    private static readonly Brush Add = Hex("#3FB950");
    private static readonly Brush Rem = Hex("#F85149");
    private static readonly Brush Mod = Hex("#D6A83A");
    private static readonly Brush Addr = Hex("#6F7681");
    private static readonly Brush HexClr = Hex("#9AA4B0");
    private static readonly Brush Line = Hex("#33333A");
    /// <summary>
    /// A comma-separated family name is a fallback list; WPF uses the first face that is installed.
    /// </summary>
    private static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas");
    private static readonly FontFamily Sans = new FontFamily("Segoe UI Variable Text, Segoe UI");

    /// <summary>
    /// Uses a fixed base size of 12 rather than a caller-supplied size, and adds a single italic
    /// paragraph.
    /// </summary>
    public static FlowDocument Empty(string hint)
    {
        var doc = NewDoc(12);
        doc.Blocks.Add(new Paragraph(new Run(hint))
        {
            Foreground = Sub,
            FontFamily = Sans,
            FontStyle = FontStyles.Italic
        });
        return doc;
    }

    // ---------------- Binary diff page ----------------

    public static FlowDocument BuildBinary(BinaryDiffResult r, double fontSize)
    {
        var doc = NewDoc(fontSize);
        H1(doc, "Binary comparison", Gold);

        // A is always presented as the primary file and B as the secondary, matching the
        // Added/Removed wording below.
        Meta(doc, $"First file (primary):     {Path.GetFileName(r.FileA)}   [{r.DescA}]   {r.FuncCountA} functions");
        Meta(doc, $"Second file (secondary): {Path.GetFileName(r.FileB)}   [{r.DescB}]   {r.FuncCountB} functions");

        Summary(doc, ("Added", r.Added.Count, Add), ("Removed", r.Removed.Count, Rem),
            ("Modified", r.Modified.Count, Mod), ("Unchanged", r.Unchanged.Count, Sub));
        Notes(doc, r.Notes);

        // Unchanged functions do not count here, so a report with only unchanged functions still
        // shows this message alongside its summary counts.
        if (r.Added.Count == 0 && r.Removed.Count == 0 && r.Modified.Count == 0)
        {
            Meta(doc, "No function-level differences were found.");
        }

        if (r.Added.Count > 0)
        {
            // Added functions exist only on the secondary side, so their B info is rendered;
            // removed ones below render A.
            H2(doc, $"Added functions ({r.Added.Count}) - added in {Path.GetFileName(r.FileB)}", Add);
            foreach (var d in r.Added)
            {
                WholeFunc(doc, d.B, Add);
            }
        }

        if (r.Removed.Count > 0)
        {
            H2(doc, $"Removed functions ({r.Removed.Count}) - removed from {Path.GetFileName(r.FileB)}", Rem);
            foreach (var d in r.Removed)
            {
                WholeFunc(doc, d.A, Rem);
            }
        }

        if (r.Modified.Count > 0)
        {
            H2(doc, $"Modified functions ({r.Modified.Count})", Mod);
            foreach (var d in r.Modified)
            {
                ModifiedFunc(doc, d);
            }
        }

        return doc;
    }

    /// <summary>
    /// Any Change value other than Added, Removed or Modified falls to the default branch and is
    /// shown as identical.
    /// </summary>
    public static FlowDocument BuildFunction(FuncDiff d, double fontSize)
    {
        var doc = NewDoc(fontSize);
        switch (d.Change)
        {
            case FuncChange.Added:
                Banner(doc, "ADDED FUNCTION - added in the secondary file", Add);
                WholeFunc(doc, d.B, Add);
                break;

            case FuncChange.Removed:
                Banner(doc, "REMOVED FUNCTION - removed from the secondary file", Rem);
                WholeFunc(doc, d.A, Rem);
                break;

            case FuncChange.Modified:
                Banner(doc, "MODIFIED FUNCTION - instruction-level diff (primary vs secondary)", Mod);
                ModifiedFunc(doc, d);
                break;

            default:
                Banner(doc, "NOT MODIFIED - identical in both files", Sub);
                // Prefers the secondary side and falls back to the primary when B is null.
                WholeFunc(doc, d.B ?? d.A, Sub);
                break;
        }
        return doc;
    }

    /// <summary>
    /// The banner uses the document's base size unchanged, so it sits between H2 and body text in
    /// weight.
    /// </summary>
    private static void Banner(FlowDocument doc, string text, Brush color)
    {
        doc.Blocks.Add(new Paragraph(new Run(text) { Foreground = color, FontWeight = FontWeights.SemiBold })
        {
            FontFamily = Sans,
            FontSize = doc.FontSize,
            Margin = new Thickness(0, 0, 0, 6)
        });
    }

    /// <summary>One whole function, added or removed in its entirety.</summary>
    private static void WholeFunc(FlowDocument doc, FuncInfo f, Brush accent)
    {
        // Header line: the name in the accent colour, then RVA, byte size and whether the function
        // is named, in smaller grey text.
        var hdr = new Paragraph { Margin = new Thickness(0, 10, 0, 2), FontFamily = Mono, FontSize = doc.FontSize };
        hdr.Inlines.Add(new Run(f.Name) { Foreground = accent, FontWeight = FontWeights.SemiBold });
        hdr.Inlines.Add(new Run($"   {f.RvaHex}   {f.Size} bytes   {(f.Named ? "exported" : "unnamed")}") { Foreground = Sub, FontSize = doc.FontSize - 1 });
        doc.Blocks.Add(hdr);

        var opc = new Paragraph { Margin = new Thickness(12, 0, 0, 2), FontFamily = Mono, FontSize = doc.FontSize - 1 };
        opc.Inlines.Add(new Run("opcodes  ") { Foreground = Sub });
        opc.Inlines.Add(new Run(f.OpcodeHex) { Foreground = HexClr });
        doc.Blocks.Add(opc);

        var body = CodeBlock(doc);
        // With no instructions, a placeholder row is written and the loop below adds nothing.
        if (f.Insns.Count == 0)
        {
            body.Inlines.Add(new Run("  (no disassembly - data or unsupported)\n") { Foreground = Sub, FontStyle = FontStyles.Italic });
        }
        foreach (var ins in f.Insns)
        {
            // A blank sign keeps these rows in the same columns as the '+' and '-' rows of
            // ModifiedFunc.
            InsnLine(body, ' ', ins, Fg);
        }
        doc.Blocks.Add(body);
    }

    private static void ModifiedFunc(FlowDocument doc, FuncDiff d)
    {
        var hdr = new Paragraph { Margin = new Thickness(0, 10, 0, 2), FontFamily = Mono, FontSize = doc.FontSize };
        hdr.Inlines.Add(new Run(d.Name) { Foreground = Mod, FontWeight = FontWeights.SemiBold });
        // Both A and B are dereferenced, so a Modified diff needs function info on both sides.
        hdr.Inlines.Add(new Run($"   primary {d.A.RvaHex} → secondary {d.B.RvaHex}   ") { Foreground = Sub, FontSize = doc.FontSize - 1 });
        hdr.Inlines.Add(new Run($"+{d.AddedInsns}") { Foreground = Add, FontSize = doc.FontSize - 1 });
        hdr.Inlines.Add(new Run("/") { Foreground = Sub, FontSize = doc.FontSize - 1 });
        hdr.Inlines.Add(new Run($"-{d.RemovedInsns} insns") { Foreground = Rem, FontSize = doc.FontSize - 1 });
        doc.Blocks.Add(hdr);

        var body = CodeBlock(doc);
        foreach (var row in d.Rows)
        {
            // Equal and Add rows print the secondary-side instruction, so their addresses come
            // from B; Remove rows print A. Any other op is skipped.
            switch (row.Op)
            {
                case DiffOp.Equal:
                    InsnLine(body, ' ', row.B!, Fg);
                    break;
                case DiffOp.Add:
                    InsnLine(body, '+', row.B!, Add);
                    break;
                case DiffOp.Remove:
                    InsnLine(body, '-', row.A!, Rem);
                    break;
            }
        }
        doc.Blocks.Add(body);
    }

    /// <summary>
    /// Columns are sign, 8-digit lowercase hex address, bytes padded to 22, then text. For example,
    /// address 0x401000 prints as "00401000". Text is padded to 30 only when a comment follows, so
    /// comments line up without adding trailing spaces to plain rows.
    /// </summary>
    private static void InsnLine(Paragraph body, char sign, Insn i, Brush textBrush)
    {
        body.Inlines.Add(new Run($"{sign} ") { Foreground = textBrush });
        body.Inlines.Add(new Run(i.Address.ToString("x8") + "  ") { Foreground = Addr });
        body.Inlines.Add(new Run(Pad(i.Hex, 22) + "  ") { Foreground = HexClr });
        body.Inlines.Add(new Run(i.Comment.Length > 0 ? Pad(i.Text, 30) : i.Text) { Foreground = textBrush });
        if (i.Comment.Length > 0)
        {
            body.Inlines.Add(new Run("; " + i.Comment) { Foreground = Gold });
        }
        // Every row goes into the same paragraph, separated by newline runs, so rows stay tight
        // with no paragraph spacing.
        body.Inlines.Add(new Run("\n"));
    }

    // ---------------- Text diff page ----------------

    /// <summary>Render a line diff with a line-number gutter and intra-line highlighting.</summary>
    public static FlowDocument BuildText(TextDiffResult r, double fontSize)
    {
        var doc = NewDoc(fontSize);
        H1(doc, "Text comparison", Gold);
        Meta(doc, $"First file (primary):     {Path.GetFileName(r.FileA)}   {r.LinesA} lines");
        Meta(doc, $"Second file (secondary): {Path.GetFileName(r.FileB)}   {r.LinesB} lines");
        Summary(doc, ("Added", r.Added, Add), ("Removed", r.Removed, Rem), ("Modified", r.Modified, Mod));
        Notes(doc, r.Notes);

        // An empty row list returns early, before any code block is created.
        if (r.Rows.Count == 0)
        {
            Meta(doc, "No line-level differences were found.");
            return doc;
        }

        var body = CodeBlock(doc);
        // These hold the last line number seen on each side; 0 means no row has been seen yet.
        int prevOld = 0, prevNew = 0;
        foreach (var row in r.Rows)
        {
            // Gap marker where the line numbers of either side skip ahead.
            int curOld = row.OldLine != 0 ? row.OldLine : prevOld;
            int curNew = row.NewLine != 0 ? row.NewLine : prevNew;
            // A side whose number is 0 inherits the previous value and cannot trigger a gap.
            // Example: after old 10 and new 12, a row at old 15 and new 17 gives 15 > 11, so a
            // marker is drawn. An Add row with OldLine 0 keeps curOld at 10.
            bool gap = curOld > prevOld + 1 || curNew > prevNew + 1;
            // No marker precedes the first row, even when it starts deep in the file, because both
            // trackers are still 0.
            if (gap && (prevOld != 0 || prevNew != 0))
            {
                body.Inlines.Add(new Run("        ⋯\n") { Foreground = Addr });
            }

            switch (row.Op)
            {
                case LineOp.Equal:
                    TextLine(body, ' ', row.OldLine, row.NewLine, row.NewText ?? row.OldText ?? "", Fg);
                    break;
                case LineOp.Add:
                    TextLine(body, '+', 0, row.NewLine, row.NewText ?? "", Add);
                    break;
                case LineOp.Remove:
                    TextLine(body, '-', row.OldLine, 0, row.OldText ?? "", Rem);
                    break;
                // A modified line is drawn as two rows: the old text with only its old number,
                // then the new text with only its new number. InlineDiff.Compute supplies the
                // segments for highlighting.
                case LineOp.Modify:
                    var (oldSegs, newSegs) = InlineDiff.Compute(row.OldText ?? "", row.NewText ?? "");
                    TextLineSegs(body, '-', row.OldLine, 0, oldSegs, Rem);
                    TextLineSegs(body, '+', 0, row.NewLine, newSegs, Add);
                    break;
            }

            // The trackers update only from non-zero numbers, so add and remove rows leave the
            // other side's position unchanged.
            if (row.OldLine != 0) prevOld = row.OldLine;
            if (row.NewLine != 0) prevNew = row.NewLine;
        }
        doc.Blocks.Add(body);
        return doc;
    }

    private static void TextLine(Paragraph body, char sign, int oldL, int newL, string text, Brush brush)
    {
        body.Inlines.Add(new Run(Gutter(oldL, newL, sign)) { Foreground = Addr });
        body.Inlines.Add(new Run(text + "\n") { Foreground = brush });
    }

    /// <summary>
    /// Changed segments are drawn bold in the row colour; unchanged ones are drawn in the muted hex
    /// colour, so the edit stands out within the line.
    /// </summary>
    private static void TextLineSegs(Paragraph body, char sign, int oldL, int newL, List<Seg> segs, Brush strong)
    {
        body.Inlines.Add(new Run(Gutter(oldL, newL, sign)) { Foreground = Addr });
        foreach (var g in segs)
        {
            body.Inlines.Add(new Run(g.Text)
            {
                Foreground = g.Changed ? strong : HexClr,
                FontWeight = g.Changed ? FontWeights.Bold : FontWeights.Normal
            });
        }
        body.Inlines.Add(new Run("\n"));
    }

    /// <summary>
    /// Each number is right-aligned in 5 characters, and 0 becomes blank. Gutter(7, 0, '-') gives "
    /// 7       - ". Numbers longer than 5 digits widen the gutter and shift that row's text.
    /// </summary>
    private static string Gutter(int oldL, int newL, char sign)
        => $"{(oldL == 0 ? "" : oldL.ToString()),5} {(newL == 0 ? "" : newL.ToString()),5} {sign} ";

    // ---------------- helpers ----------------

    private static FlowDocument NewDoc(double fontSize) => new FlowDocument
    {
        Background = Bg,
        Foreground = Fg,
        FontFamily = Sans,
        FontSize = fontSize,
        PagePadding = new Thickness(16, 12, 16, 24),
        TextAlignment = TextAlignment.Left
    };

    /// <summary>
    /// Top heading, 6 points above the base size.
    /// </summary>
    private static void H1(FlowDocument doc, string text, Brush color) => doc.Blocks.Add(new Paragraph(new Run(text) { Foreground = color, FontWeight = FontWeights.Bold })
    {
        FontSize = doc.FontSize + 6,
        FontFamily = Sans,
        Margin = new Thickness(0, 0, 0, 6)
    });

    /// <summary>
    /// Section heading, 2 points above the base size, with a 1-pixel bottom rule in the line
    /// colour.
    /// </summary>
    private static void H2(FlowDocument doc, string text, Brush color) => doc.Blocks.Add(new Paragraph(new Run(text) { Foreground = color, FontWeight = FontWeights.SemiBold })
    {
        FontSize = doc.FontSize + 2,
        FontFamily = Sans,
        Margin = new Thickness(0, 16, 0, 4),
        BorderBrush = Line,
        BorderThickness = new Thickness(0, 0, 0, 1),
        Padding = new Thickness(0, 0, 0, 3)
    });

    /// <summary>
    /// Metadata lines use monospace so the two file lines from the builders align column by column.
    /// </summary>
    private static void Meta(FlowDocument doc, string text) => doc.Blocks.Add(new Paragraph(new Run(text) { Foreground = Sub }) { FontFamily = Mono, FontSize = doc.FontSize - 1, Margin = new Thickness(0, 1, 0, 1) });

    /// <summary>
    /// All cards share one paragraph: each count is bold, enlarged and coloured, followed by its
    /// grey label.
    /// </summary>
    private static void Summary(FlowDocument doc, params (string Label, int Count, Brush? Color)[] cards)
    {
        var p = new Paragraph { Margin = new Thickness(0, 8, 0, 2), FontFamily = Mono };
        foreach (var c in cards)
        {
            p.Inlines.Add(new Run($"{c.Count} ") { Foreground = c.Color, FontWeight = FontWeights.Bold, FontSize = doc.FontSize + 2 });
            p.Inlines.Add(new Run(c.Label + "    ") { Foreground = Sub });
        }
        doc.Blocks.Add(p);
    }

    /// <summary>
    /// Each note becomes its own paragraph, prefixed "note: " and shown in the modified colour.
    /// </summary>
    private static void Notes(FlowDocument doc, List<string> notes)
    {
        foreach (var n in notes)
        {
            doc.Blocks.Add(new Paragraph(new Run("note: " + n) { Foreground = Mod }) { FontFamily = Sans, FontSize = doc.FontSize - 1, Margin = new Thickness(0, 1, 0, 1) });
        }
    }

    /// <summary>
    /// Half a point smaller than the base size, and indented 12 to match the opcode line in
    /// WholeFunc.
    /// </summary>
    private static Paragraph CodeBlock(FlowDocument doc) => new Paragraph { FontFamily = Mono, FontSize = doc.FontSize - 0.5, Margin = new Thickness(12, 2, 0, 2) };

    /// <summary>
    /// Pads only on the right and never truncates: Pad("ab", 5) gives "ab   ", while a longer
    /// string is returned as is.
    /// </summary>
    private static string Pad(string s, int width) => s.Length >= width ? s : s + new string(' ', width - s.Length);

    private static Brush Hex(string h)
    {
        // Freezing makes the brush unmodifiable, so this single static instance can be shared by
        // every document and thread.
        var b = (Brush)new BrushConverter().ConvertFromString(h)!;
        b.Freeze();
        return b;
    }
}
