/*
 * Checks BinaryDiff.Compare on an ELF object pair from the test data and on PE images that
 * TestFiles.Pe writes at run time. Both pairs differ in the same way, which is one added, one
 * removed and one modified function plus one modified string, and AssertChanges checks that common
 * result. Further tests cover a stripped object, ARM64 function lengths from .pdata, block marking
 * in flow graphs, and format detection.
 */
using TrueDiffing.Diff;
using Xunit;

namespace TrueDiffing.Tests;

public class BinaryCompareTests
{
    // x64 code: mov eax,1 / ret; mov eax,2 / add eax,ecx / ret; and so on.
    static readonly byte[] Shared = { 0x89, 0xC8, 0x01, 0xD0, 0xC3 };
    /// <summary>
    /// Both versions of "changed" keep the same name but have different lengths, six bytes against
    /// eight, so it is matched by name and reported as Modified rather than as a removal plus an
    /// addition.
    /// </summary>
    static readonly byte[] ChangedOld = { 0xB8, 0x01, 0x00, 0x00, 0x00, 0xC3 };
    static readonly byte[] ChangedNew = { 0xB8, 0x02, 0x00, 0x00, 0x00, 0x01, 0xC8, 0xC3 };
    static readonly byte[] RemovedCode = { 0x31, 0xC0, 0xC3 };
    static readonly byte[] AddedCode = { 0x89, 0xC8, 0x0F, 0xAF, 0xC1, 0xC3 };

    /// <summary>
    /// Checks names only, so it holds for any format whose pair differs by exactly these functions
    /// and this one string.
    /// </summary>
    static void AssertChanges(BinaryDiffResult r)
    {
        Assert.Equal(new[] { "added_fn" }, r.Added.Select(d => d.Name));
        Assert.Equal(new[] { "removed_fn" }, r.Removed.Select(d => d.Name));
        Assert.Equal(new[] { "changed" }, r.Modified.Select(d => d.Name));
        // Exactly one string item may be Modified; the strings both images share do not count.
        var s = Assert.Single(r.Strings.Items, i => i.Change == StringChange.Modified);
        Assert.Equal(("Hello from version one", "Hello from version two"), (s.Old, s.New));
    }

    [Fact]
    public void ElfObjectsDifferByAnAddedRemovedAndChangedFunctionAndAString()
    {
        // includeUnchanged is true here, so shared_add must appear in Unchanged.
        var r = BinaryDiff.Compare(TestFiles.Data("old.o"), TestFiles.Data("new.o"), includeUnchanged: true, null, default);

        AssertChanges(r);
        Assert.Equal("ELF", r.FormatA);
        Assert.Equal(Arch.Arm64, r.ArchA);
        Assert.Contains(r.Unchanged, d => d.Name == "shared_add");
        var changed = r.Modified[0];
        Assert.True(changed.AddedInsns > 0 && changed.RemovedInsns > 0);
        // Every row except a removal must carry a B-side instruction.
        Assert.All(changed.Rows.Where(x => x.Op != DiffOp.Remove), x => Assert.NotNull(x.B));
    }

    [Fact]
    public void PeImagesDifferByAnAddedRemovedAndChangedFunctionAndAString()
    {
        // The first image exports changed, removed_fn and shared_add, and the second exports
        // added_fn, changed and shared_add; shared_add has the same bytes in both.
        string a = TestFiles.Pe("old.dll", "Hello from version one", ("changed", ChangedOld), ("removed_fn", RemovedCode), ("shared_add", Shared));
        string b = TestFiles.Pe("new.dll", "Hello from version two", ("added_fn", AddedCode), ("changed", ChangedNew), ("shared_add", Shared));

        // With includeUnchanged false, shared_add is left out of the result, as the later
        // Assert.Empty confirms.
        var r = BinaryDiff.Compare(a, b, includeUnchanged: false, null, default);

        AssertChanges(r);
        Assert.Equal("PE", r.FormatA);
        Assert.Equal(Arch.X64, r.ArchB);
        Assert.Empty(r.Unchanged);
        // Only the added rows of the modified function are selected, in order, so the new image's
        // instructions must be decoded to exactly this text.
        Assert.Equal(new[] { "mov eax, 2", "add eax, ecx" }, r.Modified[0].Rows.Where(x => x.Op == DiffOp.Add).Select(x => x.B!.Text));
    }

    [Fact]
    public void StrippedElfObjectIsSweptFromItsCodeSectionAtItsFileOffset()
    {
        // Compared with itself, so the one function swept from the stripped object's code section
        // is reported as Unchanged.
        var r = BinaryDiff.Compare(TestFiles.Data("old-stripped.o"), TestFiles.Data("old-stripped.o"), includeUnchanged: true, null, default);

        Assert.Equal(0x40UL, Assert.Single(r.Unchanged).A!.Rva);    // .text starts at file offset 0x40
    }

    [Fact]
    public void Arm64PdataGivesEachFunctionItsRecordedLength()
    {
        byte[] one = { 0x20, 0x00, 0x80, 0x52, 0xC0, 0x03, 0x5F, 0xD6 };   // mov w0, #1 / ret
        byte[] add = { 0x00, 0x00, 0x01, 0x0B, 0xC0, 0x03, 0x5F, 0xD6 };   // add w0, w0, w1 / ret
        // The exported start addresses alone do not give sizes, so the writer also records each
        // function's code length in a .pdata entry.
        string pe = TestFiles.Pe("arm64.dll", "text", 0xAA64, ("one", one), ("add", add));

        var r = BinaryDiff.Compare(pe, pe, includeUnchanged: true, null, default);

        // Both arrays above are 8 bytes long, and both sizes must equal that recorded length.
        Assert.Equal(new[] { 8, 8 }, r.Unchanged.Select(d => d.A!.Size));
    }

    [Fact]
    public void AChangePastTheShownLinesStillMarksItsBlockModified()
    {
        // 44 nops, then mov eax, imm / ret: one block longer than the lines a graph node shows.
        static byte[] Long(byte imm) => Enumerable.Repeat((byte)0x90, 44).Concat(new byte[] { 0xB8, imm, 0, 0, 0, 0xC3 }).ToArray();
        // The two versions differ only at byte 45, the immediate after the 44-byte run, which is
        // past what a graph node shows.
        var r = BinaryDiff.Compare(TestFiles.Pe("old.dll", "text", ("long", Long(1))), TestFiles.Pe("new.dll", "text", ("long", Long(2))), false, null, default);

        // Builds the old and new flow graphs of the single modified function; each is expected to
        // hold one block.
        var (a, b) = FlowGraphBuilder.For(Assert.Single(r.Modified));

        Assert.Equal(BlockChange.Modified, Assert.Single(a!.Blocks).Change);
        Assert.Equal(BlockChange.Modified, Assert.Single(b!.Blocks).Change);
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
        // A file with no recognised signature gives the general format exception.
        Assert.Throws<BinaryFormatException>(() => BinaryImage.Load(txt));
        // A two-byte file that starts with "MZ" is taken as PE and fails while its headers are
        // parsed, which gives the PE-specific exception.
        Assert.Throws<PeFormatException>(() => BinaryImage.Load(TestFiles.Temp("short.exe", "MZ")));
    }
}
