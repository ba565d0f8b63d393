using System.Buffers.Binary;

namespace TrueDiffing.Diff;

/// <summary>A PE image parsed far enough to drive disassembly: the optional header (machine, entry, image base),
/// the section table (RVA↔file mapping), function ranges from the x64/ARM64 <c>.pdata</c> exception directory, and
/// export names. Parsing is defensive: a truncated or unusual image still yields its header and sections, and
/// boundary discovery degrades gracefully (exports without sizes, then address order).</summary>
public sealed class PeImage : BinaryImage
{
    private Arch _arch;
    private (uint Rva, uint Size) _exportDir, _importDir, _exceptionDir;

    /// <summary>The full file bytes.</summary>
    public byte[] Data { get; }

    public override byte[] RawBytes => Data;
    public override Arch Arch => _arch;

    /// <summary>The raw COFF machine field (see <see cref="Machine"/>).</summary>
    public override int RawMachine => Machine;
    public override string Format => "PE";

    /// <summary>IMAGE_FILE_MACHINE_* value from the COFF header.</summary>
    public ushort Machine { get; private set; }

    /// <summary>PE32+ (64-bit optional header) vs PE32.</summary>
    public bool Is64 { get; private set; }

    /// <summary>Entry point as an RVA (add nothing; call <see cref="RvaToOffset"/> to map to a file address).</summary>
    public uint EntryRva { get; private set; }

    private readonly List<Section> _sections = new();
    private PeImage(byte[] data) => Data = data;

    public static PeImage Parse(byte[] data)
    {
        var pe = new PeImage(data);
        if (data.Length < 64 || data[0] != (byte)'M' || data[1] != (byte)'Z')
            throw new PeFormatException("not a PE file (missing MZ header).");
        int lfanew = (int)pe.U32(0x3C);
        // The check of lfanew + 24 covers the signature and the 20-byte COFF header so the reads
        // below stay in bounds.
        if (lfanew <= 0 || lfanew + 24 > data.Length)
            throw new PeFormatException("bad PE header offset.");
        if (pe.U32(lfanew) != 0x4550) // "PE\0\0"
            throw new PeFormatException("missing PE signature.");

        int coff = lfanew + 4;
        pe.Machine = pe.U16(coff + 0);
        int numSect = pe.U16(coff + 2);
        int optSize = pe.U16(coff + 16);
        int opt = coff + 20;
        if (opt + optSize > data.Length) throw new PeFormatException("optional header runs past end of file.");

        ushort magic = pe.U16(opt);
        pe.Is64 = magic == 0x20B;
        if (magic != 0x10B && magic != 0x20B) throw new PeFormatException($"unknown optional-header magic 0x{magic:x}");

        pe.EntryRva = pe.U32(opt + 16);
        // The data directories begin 112 bytes into a PE32+ optional header and 96 into PE32,
        // because PE32+ drops BaseOfData and widens its size fields.
        int ddOff = opt + (pe.Is64 ? 112 : 96);
        // NumberOfRvaAndSizes sits 4 bytes before the directory array; DataDir returns (0,0) past
        // that count or past the file end.
        int numDd = (int)pe.U32(opt + (pe.Is64 ? 108 : 92));
        (uint, uint) DataDir(int i) => (i < numDd && ddOff + i * 8 + 8 <= data.Length)
            ? (pe.U32(ddOff + i * 8), pe.U32(ddOff + i * 8 + 4))
            : (0u, 0u);
        pe._exportDir    = DataDir(0);   // IMAGE_DIRECTORY_ENTRY_EXPORT
        pe._importDir    = DataDir(1);   // IMAGE_DIRECTORY_ENTRY_IMPORT
        pe._exceptionDir = DataDir(3);   // IMAGE_DIRECTORY_ENTRY_EXCEPTION (.pdata)

        int secTable = opt + optSize;
        for (int i = 0; i < numSect; i++)
        {
            int off = secTable + i * 40;
            // A section table cut short by the file end keeps the sections read so far and does
            // not fail.
            if (off + 40 > data.Length) break;
            pe._sections.Add(new Section(
                VirtRva: pe.U32(off + 12), VirtSize: pe.U32(off + 8), RawPtr: pe.U32(off + 20),
                RawSize: pe.U32(off + 16), Chars: pe.U32(off + 36)));
        }
        pe._arch = pe.Machine switch
        {
            0x014C  => Arch.X86,
            0x8664  => Arch.X64,
            0xAA64  => Arch.Arm64,
            0x01C0 or 0x01C4 => Arch.Arm,
            _ => Arch.Unknown
        };
        return pe;
    }

    /// <summary>Map an RVA to its absolute file offset via whichever section maps it, clamped to that section's
    /// raw bytes (returns -1 if the RVA isn't covered by raw data). Uses the mapped size for RVA membership but
    /// clamps to the raw size, so a truncated region yields nothing rather than a wild offset.</summary>
    public int RvaToOffset(uint rva)
    {
        foreach (var s in _sections)
        {
            // Membership uses the larger of the virtual and raw sizes, so RVAs in raw padding past
            // VirtSize still map to file bytes.
            uint mapped = Math.Max(s.VirtSize, s.RawSize);
            if (rva >= s.VirtRva && rva < s.VirtRva + mapped)
            {
                uint delta = rva - s.VirtRva;
                // RVAs in the zero-filled tail beyond the raw data have no file bytes, so they
                // yield -1 and readers get an empty result.
                if (delta >= s.RawSize) return -1;
                long off = (long)s.RawPtr + delta;
                // Adding in long avoids a uint wrap when RawPtr is near its maximum; any offset
                // past the file end returns -1 instead.
                return off is >= 0 and <= int.MaxValue && off < Data.Length ? (int)off : -1;
            }
        }
        // Headers aren't in any section: treat low RVAs as file offsets (common for MZ/e_lfanew images).
        return rva < 0x400 && rva < Data.Length ? (int)rva : -1;
    }

    public override byte[] ReadCode(ulong addr, int size) => ReadCode((uint)addr, size);

    /// <summary>All executable sections as <see cref="CodeRegion"/> chunks for linear disassembly.</summary>
    public override List<CodeRegion> ExecutableRegions()
    {
        var list = new List<CodeRegion>();
        foreach (var s in _sections)
        {
            // Only sections with the execute flag and some raw data are returned; uninitialized
            // sections have no bytes to disassemble.
            if ((s.Chars & 0x20000000u) == 0 || s.RawSize == 0) continue; // IMAGE_SCN_MEM_EXECUTE
            int start = (int)s.RawPtr;
            if (start < 0 || start >= Data.Length) continue;
            // A section whose raw size runs past the file end is trimmed to the bytes that exist.
            int len = (int)Math.Min(s.RawSize, (uint)(Data.Length - start));
            if (len <= 0) continue;
            var bytes = new byte[len];
            Array.Copy(Data, start, bytes, 0, len);
            list.Add(new CodeRegion(s.VirtRva, bytes));
        }
        return list;
    }

    /// <summary>Read up to <paramref name="len"/> bytes of raw file content at RVA <paramref name="rva"/>.</summary>
    public byte[] ReadCode(uint rva, int len)
    {
        int off = RvaToOffset(rva);
        if (off < 0 || len <= 0) return Array.Empty<byte>();
        // Reads clamp to the file end, not the section end, so the bytes returned may run into the
        // next section.
        int n = Math.Min(len, Data.Length - off);
        if (n <= 0) return Array.Empty<byte>();
        var bytes = new byte[n];
        Array.Copy(Data, off, bytes, 0, n);
        return bytes;
    }

    /// <summary>True if the RVA falls inside an executable section (flags include IMAGE_SCN_MEM_EXECUTE).</summary>
    private bool IsExecutable(uint rva)
    {
        foreach (var s in _sections)
        {
            if (rva >= s.VirtRva && rva < s.VirtRva + Math.Max(s.VirtSize, s.RawSize))
                return (s.Chars & 0x20000000u) != 0; // IMAGE_SCN_MEM_EXECUTE
        }
        return false;
    }

    private uint SectionEnd(uint rva)
    {
        foreach (var s in _sections)
            if (rva >= s.VirtRva && rva < s.VirtRva + Math.Max(s.VirtSize, s.RawSize))
                return s.VirtRva + Math.Max(s.VirtSize, s.RawSize);
        // An RVA outside every section returns itself, which callers read as a zero-length extent.
        return rva;
    }

    /// <summary>Named exports → RVA. Works for both x64 and ARM64 (same export table layout).</summary>
    public Dictionary<uint, string> ExportNames()
    {
        var result = new Dictionary<uint, string>();
        var (expRva, expSize) = _exportDir;
        if (expRva == 0 || expSize == 0) return result;
        int ed = RvaToOffset(expRva); if (ed < 0 || ed + 40 > Data.Length) return result;
        // IMAGE_EXPORT_DIRECTORY: +24 NumberOfNames, +28 AddressOfFunctions, +32 AddressOfNames, +36 AddressOfNameOrdinals (RVAs)
        uint numNames = U32(ed + 24);
        uint namesRva = U32(ed + 32);
        int funcs = RvaToOffset(U32(ed + 28));
        int names = RvaToOffset(namesRva);
        int ords  = RvaToOffset(U32(ed + 36));
        if (funcs < 0 || names < 0 || ords < 0) return result;
        // The million cap keeps a corrupt NumberOfNames from driving a near-endless loop.
        for (int i = 0; i < numNames && i < 1_000_000; i++)
        {
            if (names + (i + 1) * 4 > Data.Length || ords + (i + 1) * 2 > Data.Length) break;
            uint nRva = U32(names + i * 4);
            ushort ord = U16(ords + i * 2);
            // The ordinal indexes AddressOfFunctions directly (already zero-based), so it is not
            // rebased by the ordinal base.
            if (funcs + (ord + 1) * 4 > Data.Length) continue;
            uint fnRva = U32(funcs + ord * 4);
            if (fnRva == 0) continue;
            // An RVA inside the export directory points to a forwarder string, not code, so it is
            // skipped.
            if (fnRva >= expRva && fnRva < expRva + expSize) continue; // forwarder
            string? nm = ReadCStr(RvaToOffset(nRva));
            // Names whose target is not in an executable section (exported data) are dropped. A
            // later alias for the same RVA overwrites an earlier one.
            if (nm != null && IsExecutable(fnRva)) result[fnRva] = nm;
        }
        return result;
    }

    /// <summary>The export names keyed by RVA.</summary>
    public override Dictionary<ulong, string> SymbolNames()
    {
        var result = new Dictionary<ulong, string>();
        foreach (var kv in ExportNames()) result[kv.Key] = kv.Value;
        return result;
    }

    /// <summary>
    /// The PE import directory: walks the IMAGE_IMPORT_DESCRIPTOR table, resolving the imported DLL name
    /// (without a trailing ".dll") and each function's hint/name or ordinal per entry. The record is
    /// <c>{DLL}!{func}</c> or <c>{DLL}!#ordinal</c>, keyed by the entry's IAT slot address (the FirstThunk
    /// array RVA) so each entry is distinct. The lookup entries are 64-bit for PE32+ (bit 63 ordinal flag)
    /// and 32-bit for PE32 (bit 31); the name RVA is the low 31 bits.
    /// </summary>
    public override Dictionary<ulong, string> ImportNames()
    {
        var result = new Dictionary<ulong, string>();
        var (impRva, impSize) = _importDir;
        if (impRva == 0 || impSize == 0) return result;
        // Lookup entries are 8 bytes in PE32+ and 4 in PE32; the ordinal flag is the top bit of
        // that width.
        int step = Is64 ? 8 : 4;
        ulong ordFlag = Is64 ? 0x8000_0000_0000_0000UL : 0x8000_0000UL;
        for (int i = 0; i < 4096; i++)     // bounded descriptor walk
        {
            // Re-mapping impRva on each pass is harmless; if it is unmapped, off goes negative and
            // the walk stops.
            int off = RvaToOffset(impRva) + i * 20;
            if (off < 0 || off + 20 > Data.Length) break;
            uint ilt = U32(off), nameRva = U32(off + 12), iat = U32(off + 16);
            // An all-zero descriptor ends the table. The 4096 cap bounds a table that has no
            // terminator.
            if (ilt == 0 && iat == 0 && nameRva == 0) break;   // null terminator
            string dll = TrimDllExt(ReadCStr(RvaToOffset(nameRva)) ?? "");
            // Bound images may have no lookup table (OriginalFirstThunk is 0); the IAT then still
            // holds the unbound name entries.
            uint tableRva = ilt != 0 ? ilt : iat;
            for (int j = 0; j < 100000; j++)   // per-DLL entry walk
            {
                int eo = RvaToOffset(tableRva + (uint)(j * step));
                if (eo < 0 || eo + step > Data.Length) break;
                ulong e = Is64 ? U64(eo) : U32(eo);
                if (e == 0) break;
                // The slot is keyed by the IAT RVA even when names came from the ILT, so both
                // tables must be walked at the same index j.
                ulong slot = (uint)(iat + j * step);
                if ((e & ordFlag) != 0)
                {
                    // For ordinal imports only the low 16 bits carry the ordinal; the flag bit and
                    // any other high bits are dropped.
                    result[slot] = $"{dll}!#{e & 0xFFFF}";
                    continue;
                }
                // Name entry: a 31-bit name RVA.
                ulong nameEntryRva = e & 0x7FFF_FFFFUL;
                // A hint/name entry starts with a 2-byte hint, so the name string begins 2 bytes
                // after the RVA.
                string? fn = ReadCStr(RvaToOffset((uint)nameEntryRva + 2));   // skip the 2-byte hint
                if (!string.IsNullOrEmpty(fn)) result[slot] = $"{dll}!{fn}";
            }
        }
        return result;
    }

    /// <summary>
    /// Boundary discovery: the <c>.pdata</c> exception directory (RUNTIME_FUNCTION entries: 12 bytes each,
    /// begin, end, unwind, on x64; 8 bytes, begin and an unwind word that gives the length, on ARM64) is
    /// authoritative; missing functions (such as x86 code, which has no unwind info) are added from
    /// export-table entries and the entry point, each closed at the next known function, capped at 256 KB.
    /// </summary>
    public override List<FuncRange> FunctionRanges(out string? note)
    {
        note = null;
        // Machine 0x01C4 marks Thumb code, and every range from this image carries that flag.
        bool thumb = Machine == 0x01C4;
        bool hasPdataArch = Arch is Arch.X64 or Arch.Arm64;
        var (exRva, exSize) = _exceptionDir;
        var starts = new Dictionary<uint, uint>(); // start rva → end rva (exclusive)
        int entry = Arch == Arch.Arm64 ? 8 : 12;
        if (hasPdataArch && exRva != 0 && exSize >= entry)
        {
            int pdata = RvaToOffset(exRva);
            if (pdata >= 0)
            {
                int cnt = (int)(exSize / (uint)entry);
                for (int i = 0; i < cnt; i++)
                {
                    int off = pdata + i * entry;
                    if (off + entry > Data.Length) break;
                    uint begin = U32(off), end = entry == 8 ? begin + Arm64Length(U32(off + 4)) : U32(off + 4);
                    if (end <= begin || !IsExecutable(begin)) continue;
                    // Duplicate .pdata begins keep the largest end, so the range covers every
                    // chunk recorded for that start.
                    if (!starts.TryGetValue(begin, out var prev) || end > prev) starts[begin] = end;
                }
            }
            if (starts.Count == 0) note = "exception directory present but empty; boundaries inferred from exports and the entry point.";
        }
        else if (Arch == Arch.X86)
            note = "x86 image has no exception directory; function boundaries inferred from the export table and entry point (extent = up to the next known start).";
        else if (Arch == Arch.Arm)
            note = "ARM (32-bit) boundaries inferred from the export table and entry point.";

        var startsSet = new SortedSet<uint>(starts.Keys);
        foreach (var kv in ExportNames()) startsSet.Add(kv.Key);
        // The entry point counts only if it lands in executable code, so a zero or data entry adds
        // no range.
        if (EntryRva != 0 && IsExecutable(EntryRva)) startsSet.Add(EntryRva);

        var arr = startsSet.ToArray();
        var list = new List<FuncRange>(arr.Length);
        for (int i = 0; i < arr.Length; i++)
        {
            uint s = arr[i];
            int len;
            // .pdata ranges keep their recorded end, capped at 256 KB (262144 bytes), even if
            // another start falls inside them.
            if (starts.TryGetValue(s, out var pdataEnd)) len = (int)Math.Min(pdataEnd - s, 256 * 1024);
            else
            {
                // Starts without .pdata end at the next known start, or at the end of their
                // section for the last one.
                uint end = i + 1 < arr.Length ? arr[i + 1] : SectionEnd(s);
                // SectionEnd returns its argument when no section holds it; end then equals s, len
                // is 0 and the start is dropped.
                uint se = SectionEnd(s); if (se != 0 && se < end) end = se; // stay inside the containing section
                // Worked example: start 0x1000, next start 0x1400 gives len 0x400 (1024 bytes). A
                // gap over 262144 bytes is cut to 262144.
                len = (int)Math.Min(Math.Max(0L, (long)end - s), 256 * 1024);
            }
            if (len > 0) list.Add(new FuncRange(s, len, thumb, false));
        }
        return list;
    }

    // ARM64 unwind word: flag 1 or 2 packs the length in bits 2-12, else it is the RVA of an .xdata record
    // whose first word holds it in bits 0-17; both count 4-byte instructions. An unmapped record gives 0.
    private uint Arm64Length(uint unwind)
    {
        if ((unwind & 3) != 0) return ((unwind >> 2) & 0x7FF) * 4;
        int x = RvaToOffset(unwind);
        return x >= 0 && x + 4 <= Data.Length ? (U32(x) & 0x3FFFF) * 4 : 0;
    }

    private ulong U64(int off)
    {
        if (off < 0 || off + 8 > Data.Length) throw new PeFormatException("read past end of file.");
        return BinaryPrimitives.ReadUInt64LittleEndian(Data.AsSpan(off, 8));
    }

    private static string TrimDllExt(string name) =>
        name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    private uint U32(int off)
    {
        if (off < 0 || off + 4 > Data.Length) throw new PeFormatException("read past end of file.");
        return BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(off, 4));
    }

    private ushort U16(int off)
    {
        if (off < 0 || off + 2 > Data.Length) throw new PeFormatException("read past end of file.");
        return BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(off, 2));
    }

    private string? ReadCStr(int off)
    {
        if (off < 0 || off >= Data.Length) return null;
        int end = off;
        while (end < Data.Length && Data[end] != 0 && end - off < 1024) end++;
        return System.Text.Encoding.ASCII.GetString(Data, off, end - off);
    }

    private readonly record struct Section(uint VirtRva, uint VirtSize, uint RawPtr, uint RawSize, uint Chars);
}

public sealed class PeFormatException : BinaryFormatException
{
    public PeFormatException(string message) : base(message) { }
}
