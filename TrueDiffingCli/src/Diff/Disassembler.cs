/*
 * Wraps Capstone disassembly engines, choosing one engine per architecture at construction:
 * Intel-syntax x86 in 32- or 64-bit mode, ARM64, or ARM. ARM additionally gets a Thumb engine.
 * Decode picks an engine, or compares ARM against Thumb by bytes covered, and converts each
 * Capstone instruction into an Insn. Dispose releases whichever engines were created.
 */
using Gee.External.Capstone;
using Gee.External.Capstone.Arm;
using Gee.External.Capstone.Arm64;
using Gee.External.Capstone.X86;

namespace TrueDiffing.Diff;

/// <summary>
/// 透過 Gee.External.Capstone 實現的輕量級反組譯器包裝。
/// </summary>
public sealed class Disassembler : IDisposable
{
    readonly Arch _arch;
    readonly IDisposable? _dis;        // 依實際模式為 CapstoneX86Disassembler / CapstoneArmDisassembler / CapstoneArm64Disassembler
    /// <summary>
    /// Created only for Arch.Arm and null for every other architecture.
    /// </summary>
    IDisposable? _thumb;

    public Disassembler(Arch arch)
    {
        _arch = arch;
        // Any architecture not listed leaves the engine null, so Supported is false and every
        // decode returns an empty list.
        _dis = arch switch
        {
            Arch.X64 => MakeX86(X86DisassembleMode.Bit64),
            Arch.X86 => MakeX86(X86DisassembleMode.Bit32),
            Arch.Arm64 => CapstoneDisassembler.CreateArm64Disassembler(Arm64DisassembleMode.Arm),
            Arch.Arm => CapstoneDisassembler.CreateArmDisassembler(ArmDisassembleMode.Arm),
            _ => null,
        };
        if (arch == Arch.Arm)
            _thumb = CapstoneDisassembler.CreateArmDisassembler(ArmDisassembleMode.Thumb);
    }

    // 傳回 X86 反組譯器實例（Intel 語法）。
    static IDisposable? MakeX86(X86DisassembleMode mode)
    {
        var d = CapstoneDisassembler.CreateX86Disassembler(mode);
        d.DisassembleSyntax = DisassembleSyntax.Intel; // Intel 語法
        return d;
    }

    public bool Supported => _dis != null;

    /// <summary>反組譯程式碼。autoMode：ARM 時兩種模式都試，取解出位元組較多者。</summary>
    public List<Insn> Decode(byte[] code, ulong address, bool thumb = false, bool autoMode = false)
    {
        if (code.Length == 0) return new List<Insn>();
        // Decodes with both ARM and Thumb and keeps the result covering more bytes; for example,
        // 40 ARM bytes vs 60 Thumb bytes picks Thumb, and a tie keeps ARM.
        if (autoMode && _arch == Arch.Arm && _thumb != null)
        {
            var asArm = DecodeWith(_dis!, code, address);
            var asThumb = DecodeWith(_thumb, code, address);
            return Coverage(asThumb) > Coverage(asArm) ? asThumb : asArm;
        }
        // A Thumb request falls back to the main engine when no Thumb engine exists.
        return DecodeWith(thumb && _thumb != null ? _thumb : _dis, code, address);
    }

    /// <summary>
    /// Coverage is the sum of instruction byte lengths, so it measures how much of the input
    /// decoded, not the instruction count.
    /// </summary>
    static int Coverage(List<Insn> insns) { int n = 0; foreach (var i in insns) n += i.Bytes.Length; return n; }

    static List<Insn> DecodeWith(IDisposable? engine, byte[] code, ulong address)
    {
        var list = new List<Insn>();
        if (engine == null) return list;
        try
        {
            // The engines are held only as IDisposable, so Disassemble and the instruction
            // properties are bound at runtime across the three concrete disassembler types.
            dynamic d = engine;
            Array arr = d.Disassemble(code, (long)address);
            foreach (dynamic ins in arr)
            {
                byte[] b = ins.Bytes;
                list.Add(new Insn
                {
                    Address = (ulong)(long)ins.Address,
                    Bytes = b,
                    Mnemonic = (string)ins.Mnemonic,
                    Operand = (string?)ins.Operand ?? "",
                });
            }
        }
        catch
        {
            // 解碼失敗時回傳已解出的指令
        }
        return list;
    }

    /// <summary>
    /// Releases the Thumb engine as well, which exists only for ARM.
    /// </summary>
    public void Dispose() { _dis?.Dispose(); _thumb?.Dispose(); }
}

public static class ArchExtensions
{
    /// <summary>
    /// Any architecture without a case is labelled "unknown".
    /// </summary>
    public static string Display(this Arch a) => a switch
    {
        Arch.X86 => "Intel x86 (32-bit)",
        Arch.X64 => "Intel x86-64 (64-bit)",
        Arch.Arm => "ARM (32-bit)",
        Arch.Arm64 => "ARM64 (AArch64)",
        _ => "unknown",
    };
}
