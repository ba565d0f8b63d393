using TrueDiffing.Diff;
using Xunit;

namespace TrueDiffing.Tests;

public class BinaryCompareTests
{
    // x64 code: mov eax,1 / ret; mov eax,2 / add eax,ecx / ret; and so on.
    static readonly byte[] Shared = { 0x89, 0xC8, 0x01, 0xD0, 0xC3 };
    static readonly byte[] ChangedOld = { 0xB8, 0x01, 0x00, 0x00, 0x00, 0xC3 };
    static readonly byte[] ChangedNew = { 0xB8, 0x02, 0x00, 0x00, 0x00, 0x01, 0xC8, 0xC3 };
    static readonly byte[] RemovedCode = { 0x31, 0xC0, 0xC3 };
    static readonly byte[] AddedCode = { 0x89, 0xC8, 0x0F, 0xAF, 0xC1, 0xC3 };

    static void AssertChanges(BinaryDiffResult r)
    {
        Assert.Equal(new[] { "added_fn" }, r.Added.Select(d => d.Name));
        Assert.Equal(new[] { "removed_fn" }, r.Removed.Select(d => d.Name));
        Assert.Equal(new[] { "changed" }, r.Modified.Select(d => d.Name));
        var s = Assert.Single(r.Strings.Items, i => i.Change == StringChange.Modified);
        Assert.Equal(("Hello from version one", "Hello from version two"), (s.Old, s.New));
    }

    [Fact]
    public void ElfObjectsDifferByAnAddedRemovedAndChangedFunctionAndAString()
    {
        var r = BinaryDiff.Compare(TestFiles.Data("old.o"), TestFiles.Data("new.o"), includeUnchanged: true, null, default);

        AssertChanges(r);
        Assert.Equal("ELF", r.FormatA);
        Assert.Equal(Arch.Arm64, r.ArchA);
        Assert.Contains(r.Unchanged, d => d.Name == "shared_add");
        var changed = r.Modified[0];
        Assert.True(changed.AddedInsns > 0 && changed.RemovedInsns > 0);
        Assert.All(changed.Rows.Where(x => x.Op != DiffOp.Remove), x => Assert.NotNull(x.B));
    }

    [Fact]
    public void PeImagesDifferByAnAddedRemovedAndChangedFunctionAndAString()
    {
        string a = TestFiles.Pe("old.dll", "Hello from version one", ("changed", ChangedOld), ("removed_fn", RemovedCode), ("shared_add", Shared));
        string b = TestFiles.Pe("new.dll", "Hello from version two", ("added_fn", AddedCode), ("changed", ChangedNew), ("shared_add", Shared));

        var r = BinaryDiff.Compare(a, b, includeUnchanged: false, null, default);

        AssertChanges(r);
        Assert.Equal("PE", r.FormatA);
        Assert.Equal(Arch.X64, r.ArchB);
        Assert.Empty(r.Unchanged);
        Assert.Equal(new[] { "mov eax, 2", "add eax, ecx" }, r.Modified[0].Rows.Where(x => x.Op == DiffOp.Add).Select(x => x.B!.Text));
    }

    [Fact]
    public void LoadAndLooksLikeExecutableTellElfPeAndOtherFilesApart()
    {
        string pe = TestFiles.Pe("one.dll", "text", ("f", Shared));
        string txt = TestFiles.Temp("plain.txt", "plain text, not an MZ or ELF image");

        Assert.IsType<ElfImage>(BinaryImage.Load(TestFiles.Data("old.o")));
        Assert.IsType<PeImage>(BinaryImage.Load(pe));
        Assert.True(BinaryImage.LooksLikeExecutable(pe));
        Assert.True(BinaryDiff.LooksLikeExecutable(TestFiles.Data("new.o")));
        Assert.False(BinaryImage.LooksLikeExecutable(txt));
        Assert.Throws<BinaryFormatException>(() => BinaryImage.Load(txt));
        Assert.Throws<PeFormatException>(() => BinaryImage.Load(TestFiles.Temp("short.exe", "MZ")));
    }
}
