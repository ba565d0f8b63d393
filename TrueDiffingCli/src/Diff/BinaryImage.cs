namespace TrueDiffing.Diff;

/// <summary>A function's code range: start address, size in bytes, and how ARM code in it is decoded
/// (Thumb, or both modes tried when the mode is unknown).</summary>
public readonly record struct FuncRange(ulong Addr, int Size, bool Thumb, bool AutoMode);

/// <summary>One executable region's bytes at its runtime base address.</summary>
public readonly record struct CodeRegion(ulong Addr, byte[] Bytes);

/// <summary>The file is not an executable image this tool can read.</summary>
public class BinaryFormatException : Exception
{
    public BinaryFormatException(string message) : base(message) { }
}

/// <summary>
/// An executable image (PE or ELF) as the binary diff sees it: its architecture, its code and the
/// names and ranges of its functions.
/// </summary>
public abstract class BinaryImage
{
    public abstract Arch Arch { get; }
    public abstract int RawMachine { get; }
    public abstract string Format { get; }
    public abstract byte[] RawBytes { get; }

    /// <summary>The raw machine field as hex, e.g. 0x1c2, for notes about an unknown machine.</summary>
    public string MachineHex => "0x" + RawMachine.ToString("x");

    public abstract byte[] ReadCode(ulong addr, int size);
    public abstract List<CodeRegion> ExecutableRegions();
    public abstract Dictionary<ulong, string> SymbolNames();
    public abstract List<FuncRange> FunctionRanges(out string? note);

    /// <summary>Import slot address → "dll!function"; formats without an import table have none.</summary>
    public virtual Dictionary<ulong, string> ImportNames() => new();

    protected static bool IsElf(byte[] d) => d.Length >= 4 && d[0] == 0x7F && d[1] == (byte)'E' && d[2] == (byte)'L' && d[3] == (byte)'F';

    private static bool IsMz(byte[] d) => d.Length >= 2 && d[0] == (byte)'M' && d[1] == (byte)'Z';

    /// <summary>Reads the file and parses it by its magic: \x7fELF as ELF, MZ as PE.</summary>
    public static BinaryImage Load(string path)
    {
        var data = File.ReadAllBytes(path);
        if (IsElf(data)) return ElfImage.Parse(data);
        if (IsMz(data)) return PeImage.Parse(data);
        throw new BinaryFormatException($"{Path.GetFileName(path)} is neither a PE nor an ELF executable.");
    }

    /// <summary>True when the file starts with MZ or \x7fELF; an unreadable file is not an executable.</summary>
    public static bool LooksLikeExecutable(string path)
    {
        try
        {
            var head = new byte[4];
            using var fs = File.OpenRead(path);
            int n = fs.ReadAtLeast(head, 4, throwOnEndOfStream: false);
            return IsElf(head[..n]) || IsMz(head[..n]);
        }
        catch { return false; }
    }
}
