using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TrueDiffing.Diff;

/// <summary>
/// Hand-written ELF reader (x86/x64/ARM/ARM64; ELF32/64; ET_EXEC/ET_DYN/ET_REL). Enough to (a) map a code address back
/// to a file offset (section headers), (b) get function ranges (symbol table, or the ARM unwind index), and (c) hand out
/// the executable sections' bytes. Little- and big-endian and ELF32 are handled.
/// </summary>
public sealed class ElfImage : BinaryImage
{
    private readonly byte[] _d;
    private readonly bool _le;
    private readonly bool _is64;
    private Arch _arch;               // x86|x64|arm|arm64|unknown, from e_machine
    private ushort _machine;          // raw e_machine
    private ushort _etype;            // ET_EXEC / ET_DYN / ET_REL
    private bool _rel;                // ET_REL: runtime addresses are file offsets (section offset + symbol value)
    private bool _stripped;

    public override Arch Arch => _arch;
    public override int RawMachine => _machine;
    public override string Format => "ELF";
    public override byte[] RawBytes => _d;
    public bool BigEndian => !_le;
    private readonly List<Sect> _sections = new();

    private ElfImage(byte[] data, bool le, bool is64) { _d = data; _le = le; _is64 = is64; }

    public static ElfImage Parse(byte[] data)
    {
        // 64 bytes is the ELF64 header size, and every header field read below lies within it for
        // both classes.
        if (data.Length < 64 || !IsElf(data)) throw new BinaryFormatException("not an ELF file (missing \\x7fELF magic).");
        int cls = data[4], enc = data[5];
        if (cls != 1 && cls != 2) throw new BinaryFormatException("unknown ELF class " + cls);
        if (enc != 1 && enc != 2) throw new BinaryFormatException("unknown ELF data encoding " + enc);
        var img = new ElfImage(data, enc == 1, cls == 2);
        img._etype = img.U16(16);
        img._rel = img._etype == 1;   // ET_REL
        img._machine = img.U16(18);
        // e_machine values: 3 x86, 62 x86-64, 40 ARM, 183 AArch64.
        img._arch = img._machine switch       // EI_CLASS (32/64) is for bitness, not architecture
        {
            3   => Arch.X86,
            62  => Arch.X64,
            40  => Arch.Arm,
            183 => Arch.Arm64,
            _   => Arch.Unknown
        };
        ulong shoff; int shentsize, shnum;
        // ELF64 and ELF32 headers place e_shoff, e_shentsize and e_shnum at different offsets.
        if (img._is64) { shoff = img.U64(40); shentsize = img.U16(58); shnum = img.U16(60); }
        else { shoff = img.U32(32); shentsize = img.U16(46); shnum = img.U16(48); }
        for (int k = 0; k < shnum; k++)
        {
            long o = (long)shoff + (long)k * shentsize;
            // Header entries that run past the file end, or whose offset overflows, stop the loop;
            // the earlier sections are kept.
            if (o < 0 || o + shentsize > data.Length) break;
            int p = (int)o;
            if (img._is64)
                img._sections.Add(new Sect(
                    Name: img.U32(p), Type: img.U32(p + 4), Flags: img.U64(p + 8),
                    Addr: img.U64(p + 16), Off: img.U64(p + 24), Size: img.U64(p + 32),
                    Link: img.U32(p + 40), EntSize: img.U64(p + 56)));
            else
                img._sections.Add(new Sect(
                    Name: img.U32(p), Type: img.U32(p + 4), Flags: img.U32(p + 8),
                    Addr: img.U32(p + 12), Off: img.U32(p + 16), Size: img.U32(p + 20),
                    Link: img.U32(p + 24), EntSize: img.U32(p + 36)));
        }
        return img;
    }

    private long AddrToOffset(ulong addr)   // VA → file offset using the allocated sections (handles NOBITS .bss → size 0)
    {
        foreach (var s in _sections)
            if (s.Type != 8u && s.Size > 0 && addr >= s.Addr && addr < s.Addr + s.Size && s.Addr != 0)
            {
                ulong off = s.Off + (addr - s.Addr);
                // An offset past the end of the file counts as unmapped rather than being clamped.
                return off < (ulong)_d.Length ? (long)off : -1;
            }
        return -1;
    }

    /// <summary>Symbol value → "runtime address" used for everything else: unchanged for ET_EXEC/ET_DYN, section file offset + value for ET_REL.</summary>
    private ulong AddressOf(ushort shndx, ulong value) => _rel && shndx < _sections.Count ? _sections[shndx].Off + value : value;

    public override byte[] ReadCode(ulong addr, int size)
    {
        // ET_REL runtime addresses are already file offsets (see AddressOf), so section lookup
        // would be wrong for them.
        long off = _rel ? (long)addr : AddrToOffset(addr);
        if (off < 0 || size <= 0 || off >= _d.Length) return Array.Empty<byte>();
        int len = (int)Math.Min(size, _d.Length - off);
        if (len <= 0) return Array.Empty<byte>();
        var bytes = new byte[len];
        Array.Copy(_d, off, bytes, 0, len);
        return bytes;
    }

    // ---- symbols --------------------------------------------------------------
    private readonly record struct Sect(uint Name, uint Type, ulong Flags, ulong Addr, ulong Off, ulong Size, uint Link, ulong EntSize);

    private (Sect sym, Sect str)? SymbolTable()      // (symtab, its strtab)
    {
        Sect? sym = null, dsym = null;
        // The last SYMTAB (type 2) and last DYNSYM (type 11) are kept; the full symtab is
        // preferred and the dynamic one is the fallback.
        foreach (var s in _sections) { if (s.Type == 2) sym = s; else if (s.Type == 11) dsym = s; }
        var tab = sym ?? dsym;
        // An entry size of 0 would divide by zero when counting entries.
        if (tab is null || tab.Value.EntSize == 0) return null;
        Sect t = tab.Value;
        // Link names the string table; an out-of-range link means names cannot be resolved, so no
        // table is returned.
        return t.Link < _sections.Count ? (t, _sections[(int)t.Link]) : null;
    }

    /// <summary>Code symbols: (name, runtime address, size, type, thumb) — type 2=STT_FUNC.</summary>
    private IEnumerable<(string name, ulong addr, ulong size, int type, bool thumb)> Symbols()
    {
        var tbl = SymbolTable();
        if (tbl is null) yield break;
        var (sym, str) = tbl.Value;
        int ent = (int)sym.EntSize;
        // A trailing partial entry is dropped by the integer division; the 5,000,000 cap bounds
        // work on a corrupt size.
        long count = (long)sym.Size / ent;
        const long maxSyms = 5_000_000;
        for (long i = 0; i < count && i < maxSyms; i++)
        {
            long o = (long)sym.Off + i * ent;
            if (o < 0 || o + ent > _d.Length) break;
            int p = (int)o;
            uint name; ulong value, size; byte info; ushort shndx;
            if (_is64)
            {
                name = U32(p);
                info = _d[p + 4];
                shndx = U16(p + 6);
                value = U64(p + 8);
                size = U64(p + 16);
            }
            else
            {
                name = U32(p);
                value = U32(p + 4);
                size = U32(p + 8);
                info = _d[p + 12];
                shndx = U16(p + 14);
            }
            int type = info & 0xF;
            // Index 0 is undefined and 0xFF00 and above are reserved indices such as ABS and
            // COMMON, which name no section to resolve against.
            if (shndx == 0 || shndx >= 0xFF00) continue;   // skip SHN_UNDEF/ABS
            // ARM: a symbol value with bit 0 set means "Thumb". That bit is NOT part of the actual address, so it must
            // be stripped, and the containing range known to be Thumb, or the caller would disassemble Thumb bytes as ARM.
            bool thumb = _arch == Arch.Arm && (value & 1) != 0;
            ulong addr = thumb ? (value & ~1UL) : value;
            ulong runtimeAddr = AddressOf(shndx, addr);            // ET_REL: section offset + value
            string text = ReadStr(str, name);
            yield return (text, runtimeAddr, size, type, thumb);
        }
    }

    /// <summary>Addresses → names of STT_FUNC symbols, for display. Empty for stripped binaries.</summary>
    public override Dictionary<ulong, string> SymbolNames()
    {
        var map = new Dictionary<ulong, string>();
        foreach (var s in Symbols())
            if (s.type == 2 && !string.IsNullOrEmpty(s.name) && s.addr != 0) map[s.addr] = s.name;
        return map;
    }

    public override List<FuncRange> FunctionRanges(out string? note)
    {
        note = null;
        var ranges = new List<FuncRange>();
        var seen = new HashSet<ulong>();
        // for ARM each function also carries its Thumb/ARM state, which determines how to disassemble it.
        foreach (var s in Symbols())
            if (s.type == 2 && s.addr != 0 && s.size != 0 && seen.Add(s.addr))
                ranges.Add(new FuncRange(s.addr, (int)Math.Min(s.size, 1 << 18), s.thumb, false));

        // This keeps the symbol-derived list so the stripped note is shown only when exidx alone
        // supplied the starts.
        var fromSymbols = ranges;
        if (_arch == Arch.Arm)
        {
            // A stripped ARM binary has no STT_FUNC symbols; function starts are recovered from the .ARM.exidx
            // unwind index and merged with whatever symbols exist.
            var exidx = ArmExidxStarts();                 // function starts from the unwind index
            if (exidx.Count > 0) { ranges = MergeArm(ranges, exidx); if (fromSymbols.Count == 0) note = "ARM binary is stripped; function starts recovered from .ARM.exidx (unwind index), ARM/Thumb mode auto-detected."; }
        }
        // Stripped is set only on this path, and only when no symbol table exists at all, so it
        // stays false until FunctionRanges has run.
        if (ranges.Count == 0) { _stripped = SymbolTable() is null; note = "ELF has no symbols or unwind index; functions are discovered by a linear code sweep (boundaries approximate)."; }
        else if (note is null && BigEndian) note = "big-endian ELF: disassembly may be approximate.";
        ranges.Sort((a, b) => a.Addr.CompareTo(b.Addr));
        return ranges;
    }

    /// <summary>Symbols where available, overlaid with .ARM.exidx starts for stripped gaps.</summary>
    private List<FuncRange> MergeArm(List<FuncRange> sym, List<ulong> exidx)
    {
        var byAddr = new Dictionary<ulong, FuncRange>();
        foreach (var r in sym) byAddr[r.Addr] = r;
        var starts = new SortedSet<ulong>(exidx);
        foreach (var r in sym) starts.Add(r.Addr);
        var arr = starts.ToArray();
        var outList = new List<FuncRange>(arr.Length);
        for (int i = 0; i < arr.Length; i++)
        {
            ulong s = arr[i];
            // A symbol at the same address wins over the unwind entry, keeping its real size and
            // Thumb flag.
            if (byAddr.TryGetValue(s, out var r)) { outList.Add(r); continue; }
            // A gap start with no symbol runs to the next known start, or to the end of its
            // executable section when it is the last start.
            ulong end = i + 1 < arr.Length ? arr[i + 1] : ExecEnd(s);
            ulong exe = ExecEnd(s);                 // never run into the next section that isn't code
            if (exe > 0 && exe < end) end = exe;    // (e.g. an import/export table placed directly after .text)
            // Lengths are capped at 1 << 18 bytes (262144); a start outside any executable section
            // gets a non-positive length and is dropped.
            int len = (int)Math.Min(Math.Max(0L, (long)(end - s)), 1 << 18);   // length hint
            // Recovered ranges carry thumb=false and true as the last flag; the Thumb/ARM mode of
            // these is left to the caller to detect.
            if (len > 0) outList.Add(new FuncRange(s, len, false, true));
        }
        return outList;
    }

    private List<ulong> ArmExidxStarts()
    {
        var starts = new List<ulong>();
        foreach (var s in _sections)
            if (s.Type == 0x70000001u && s.Size >= 8)
            {
                long n = (long)s.Size / 8;
                for (long i = 0; i < n; i++)
                {
                    int o = (int)((long)s.Off + i * 8);
                    if (o < 0 || o + 4 > _d.Length) break;
                    uint w0 = U32(o);
                    // Entries whose first word has bit 31 set are skipped, so only first words
                    // holding a prel31 function offset produce a start; an unreadable entry ends
                    // the scan of that section.
                    if ((w0 & 0x80000000u) != 0) continue;          // not a prel31 function offset
                    long rel = w0 & 0x7fffffff;
                    // prel31 is a 31-bit signed offset: bit 30 is the sign, so 0x7FFFFFFF becomes
                    // -1 and the start lies one byte before the entry.
                    if ((rel & 0x40000000) != 0) rel -= 0x80000000;
                    // The low bit of the computed address is the Thumb flag; strip it to get the real function start.
                    ulong fn = (s.Addr + (ulong)(i * 8) + (ulong)rel) & ~1UL;
                    if (fn != 0) starts.Add(fn);
                }
            }
        starts.Sort();
        return starts;
    }

    private ulong ExecEnd(ulong addr)
    {
        foreach (var s in _sections)
            if (s.Addr != 0 && addr >= s.Addr && addr < s.Addr + s.Size && (s.Flags & 0x4) != 0)   // SHF_EXECINSTR
                return s.Addr + s.Size;
        return 0;
    }

    /// <summary>All executable PROGBITS sections as (runtime base address, bytes) — for a backend's region-based decode (see <see cref="BinaryImage.ExecutableRegions"/>).</summary>
    public override List<CodeRegion> ExecutableRegions()
    {
        var result = new List<CodeRegion>();
        foreach (var s in _sections)
            if (s.Type == 1u && (s.Flags & 4) != 0 && s.Size > 0 && (s.Addr != 0 || _rel))   // SHT_PROGBITS, SHF_EXECINSTR
            {
                // The section offset is cast to int without an upper check; anything at or past
                // the file end is rejected on the next line.
                int start = (int)s.Off;
                if (start < 0 || start >= _d.Length) continue;
                // The section is trimmed to the bytes actually present in the file.
                int len = (int)Math.Min(s.Size, (ulong)(_d.Length - start));
                if (len <= 0) continue;
                var bytes = new byte[len];
                Array.Copy(_d, start, bytes, 0, len);
                result.Add(new CodeRegion(_rel ? s.Off : s.Addr, bytes));   // ET_REL: the file offset (see AddressOf)
            }
        return result;
    }

    public bool Stripped => _stripped;

    // ---- raw readers ----------------------------------------------------------
    private ushort U16(int o) { if (o < 0 || o + 2 > _d.Length) throw new BinaryFormatException("ELF read past end of file."); return _le ? BinaryPrimitives.ReadUInt16LittleEndian(_d.AsSpan(o, 2)) : BinaryPrimitives.ReadUInt16BigEndian(_d.AsSpan(o, 2)); }
    private uint U32(int o) { if (o < 0 || o + 4 > _d.Length) throw new BinaryFormatException("ELF read past end of file."); return _le ? BinaryPrimitives.ReadUInt32LittleEndian(_d.AsSpan(o, 4)) : BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(o, 4)); }
    private ulong U64(int o) { if (o < 0 || o + 8 > _d.Length) throw new BinaryFormatException("ELF read past end of file."); return _le ? BinaryPrimitives.ReadUInt64LittleEndian(_d.AsSpan(o, 8)) : BinaryPrimitives.ReadUInt64BigEndian(_d.AsSpan(o, 8)); }

    private string ReadStr(Sect strtab, uint index)
    {
        // index is a section-relative offset — bound it to the strtab bytes, not the whole file (a bogus/corrupt
        // st_name could otherwise resolve to out-of-section bytes).
        long start = (long)strtab.Off + index;
        if (index >= strtab.Size || start < 0 || start >= _d.Length) return "";
        int o = (int)start;
        int end = o;
        while (end < _d.Length && _d[end] != 0 && end - o < 2048) end++;
        return Encoding.UTF8.GetString(_d, o, end - o);
    }
}

public readonly record struct DiffProgress(double Fraction, string Status);
