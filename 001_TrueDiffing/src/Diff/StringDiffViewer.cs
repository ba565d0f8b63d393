using System.Collections.Generic;

namespace TrueDiffing.Diff;

/// <summary>
/// One text found in the binary and whether it appears only in the first file, only in the second, or in
/// both but with different content.
/// </summary>
public sealed class StringItem
{
    public StringChange Change;
    public string Old = "", New = "";

    /// <summary>
    /// A removed string exists only in the first file, so its old text is shown; added and modified
    /// entries show the new text.
    /// </summary>
    public string Text => Change == StringChange.Removed ? Old : New;
    /// <summary>
    /// Anything not added or removed is reported as modified.
    /// </summary>
    public string Kind => Change switch { StringChange.Added => "added", StringChange.Removed => "removed", _ => "modified" };
}

public sealed class StringDiffResult
{
    public List<StringItem> Items = new();
    public int CountA, CountB, Added, Removed, Modified;
}
