/*
 * Builds HTML reports from a binary compare of the ELF test pair and from text compares of
 * temporary files, then checks their contents as strings. Section cuts the page from a heading up
 * to the next h3, so each name is shown to appear under its own heading. The tests cover the
 * header line, escaping, graph scripts that must not load any external resource, and the report
 * title.
 */
using TrueDiffing.Diff;
using Xunit;

namespace TrueDiffing.Tests;

public class HtmlReportTests
{
    /// <summary>
    /// Computed once for the class; includeUnchanged is false, so the report has no unchanged
    /// section.
    /// </summary>
    static readonly BinaryDiffResult Binary =
        BinaryDiff.Compare(TestFiles.Data("old.o"), TestFiles.Data("new.o"), includeUnchanged: false, null, default);

    static string Section(string html, string heading)
    {
        int at = html.IndexOf(heading, StringComparison.Ordinal);
        Assert.True(at >= 0, heading);
        // Starting one character past the match skips a heading's own "<h3". For
        // "<h3>Strings</h3>" the slice then runs to the next heading rather than ending empty.
        int end = html.IndexOf("<h3", at + 1, StringComparison.Ordinal);
        return html[at..(end < 0 ? html.Length : end)];
    }

    [Fact]
    public void BinaryReportListsFunctionsInTheirSectionsWithStringsAndGraphs()
    {
        // A fixed version and timestamp make the generated footer text exact.
        string html = HtmlReport.Build(Binary, null, "1.2.3", new DateTime(2026, 1, 2, 3, 4, 5), includeGraphs: true);

        Assert.Contains("TrueDiffing 1.2.3 · generated 2026-01-02 03:04:05 UTC", html);
        Assert.Contains("added_fn", Section(html, "Added functions (1)"));
        Assert.Contains("removed_fn", Section(html, "Removed functions (1)"));
        Assert.Contains(">changed</b>", Section(html, "Modified functions (1)"));
        Assert.DoesNotContain("Unchanged functions", html);
        string strings = Section(html, "<h3>Strings</h3>");
        // Only the differing word is marked; the shared prefix "Hello from version " stays in a
        // plain span.
        Assert.Contains("Hello from version </span><span class=\"rem ch\">one</span>", strings);
        Assert.Contains("<span class=\"add ch\">two</span>", strings);
        // One graph pair per listed function, drawn by the inline script; no external resource.
        Assert.Equal(3, html.Split("<script type=\"application/json\">").Length - 1);
        Assert.Contains("\"s\":\"primary\"", html);
        Assert.Contains("createElementNS", html);
        // The SVG namespace URI is removed first because it is only an identifier; any other http
        // or https text would mean an external resource.
        Assert.DoesNotContain("http://", html.Replace("http://www.w3.org/2000/svg", ""));
        Assert.DoesNotContain("https://", html);
    }

    [Fact]
    public void GraphsAreLeftOutWhenTurnedOff()
    {
        string html = HtmlReport.Build(Binary, null, "1.0.0", DateTime.UtcNow, includeGraphs: false);

        Assert.DoesNotContain("<script", html);
        Assert.Contains("added_fn", html);
    }

    [Fact]
    public void TextReportEscapesLinesAndMarksGapsAndChanges()
    {
        // Twenty lines in which the second and eighteenth are changed, leaving unchanged lines
        // between the two changes for a gap marker.
        var lines = Enumerable.Range(1, 20).Select(i => $"line {i}").ToArray();
        string a = TestFiles.Temp("a.txt", string.Join("\n", lines));
        lines[1] = "<b>bold</b> & more";
        lines[17] = "line 18 changed";
        string b = TestFiles.Temp("b.txt", string.Join("\n", lines));
        var r = TextDiff.Compare(a, b, true, true, null, default);

        string html = HtmlReport.Build(null, r, "1.0.0", DateTime.UtcNow, includeGraphs: true);

        Assert.Contains("&lt;b&gt;bold&lt;/b&gt; &amp; more", html);
        Assert.DoesNotContain("<b>bold</b>", html);
        Assert.Contains("a.txt   20 lines", html);
        Assert.Contains("⋯", html);
        Assert.Contains("<span class=\"add ch\"> changed</span>", html);
        // A text report has no graphs, even with includeGraphs true.
        Assert.DoesNotContain("<script", html);
    }

    [Fact]
    public void ReportNameFallsBackToTheTwoFileNames()
    {
        string a = TestFiles.Temp("same.txt", "x\n");
        var r = TextDiff.Compare(a, a, true, true, null, default);

        // With no title argument, the heading joins the two file names.
        Assert.Contains("<h1>same.txt vs same.txt</h1>", HtmlReport.Build(null, r, "1.0.0", DateTime.UtcNow, true));
        // A title that is given is HTML-escaped like any other text.
        Assert.Contains("<h1>Release &lt;2&gt;</h1>", HtmlReport.Build(null, r, "1.0.0", DateTime.UtcNow, true, "Release <2>"));
        Assert.Contains("No line-level differences were found.", HtmlReport.Build(null, r, "1.0.0", DateTime.UtcNow, true));
    }
}
