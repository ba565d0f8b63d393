/*
 * Checks that TextDiff.Compare counts lines and classifies rows as equal, modified or added, that
 * whitespace-only edits disappear when ignored, and that InlineDiff.Compute splits a line into
 * unchanged and changed segments.
 */
using TrueDiffing.Diff;
using Xunit;

namespace TrueDiffing.Tests;

public class TextCompareTests
{
    [Fact]
    public void CountsAndRowsOfAddedRemovedAndModifiedLines()
    {
        string a = TestFiles.Temp("a.txt", "one\ntwo\nthree\nfour\n");
        string b = TestFiles.Temp("b.txt", "one\n2\nthree\nfive\nsix\n");

        var r = TextDiff.Compare(a, b, ignoreWhitespace: false, ignoreBlankMoves: true, null, default);

        Assert.Equal((4, 5), (r.LinesA, r.LinesB));
        Assert.Equal((1, 0, 2), (r.Added, r.Removed, r.Modified));
        // Pairing runs one=one, two→2, three=three, four→five, then six with no partner, which
        // gives 2 modifies and 1 add.
        Assert.Equal(new[] { LineOp.Equal, LineOp.Modify, LineOp.Equal, LineOp.Modify, LineOp.Add }, r.Rows.Select(x => x.Op));
        var mod = r.Rows[1];
        Assert.Equal((2, 2, "two", "2"), (mod.OldLine, mod.NewLine, mod.OldText, mod.NewText));
        // An added row has OldLine 0 because it has no old line.
        Assert.Equal((0, 5, "six"), (r.Rows[4].OldLine, r.Rows[4].NewLine, r.Rows[4].NewText));
    }

    [Fact]
    public void WhitespaceChangesCountOnlyWhenNotIgnored()
    {
        string a = TestFiles.Temp("a.txt", "int  x = 1;\nreturn x;\n");
        string b = TestFiles.Temp("b.txt", "int x = 1;  \n\treturn x;\n");

        var ignored = TextDiff.Compare(a, b, ignoreWhitespace: true, ignoreBlankMoves: true, null, default);
        var strict = TextDiff.Compare(a, b, ignoreWhitespace: false, ignoreBlankMoves: true, null, default);

        // With whitespace ignored, the test expects no rows at all, not two Equal rows.
        Assert.Empty(ignored.Rows);
        Assert.Equal(2, strict.Modified);
    }

    [Fact]
    public void InlineDiffMarksOnlyTheChangedMiddle()
    {
        var (o, n) = InlineDiff.Compute("mov eax, 1", "mov eax, 12");

        Assert.Equal(new[] { new Seg(false, "mov eax, 1") }, o);
        // The shared prefix stays unmarked and only the appended "2" is flagged.
        Assert.Equal(new[] { new Seg(false, "mov eax, 1"), new Seg(true, "2") }, n);
    }
}
