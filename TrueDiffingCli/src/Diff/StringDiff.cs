/*
 * Holds string-comparison output: StringItem is one changed string with its old and new text, and
 * StringDiffResult holds per-file counts, per-kind totals and items.
 */
namespace TrueDiffing.Diff;

public sealed class StringItem
{
    public StringChange Change;
    public string Old = "";
    public string New = "";

    public string Text => Change == StringChange.Removed ? Old : New;

    public string Kind => Change switch
    {
        StringChange.Added => "added",
        StringChange.Removed => "removed",
        _ => "modified",
    };
}

public sealed class StringDiffResult
{
    public int CountA;
    public int CountB;
    public int Added, Removed, Modified;
    public List<StringItem> Items = new();
}
