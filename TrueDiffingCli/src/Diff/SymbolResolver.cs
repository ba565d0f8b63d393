using System.Globalization;
using System.Text.RegularExpressions;

namespace TrueDiffing.Diff;

/// Symbol annotation pass: labels CALL/JMP immediate targets and x86-64
/// RIP-relative references with the resolved function or import name.
public static class SymbolResolver
{
    private static readonly Regex BranchTarget = new(@"^#?(0x[0-9a-fA-F]+)$", RegexOptions.Compiled);
    private static readonly Regex RipRel = new(@"\[rip\s*([+\-])\s*0x([0-9a-fA-F]+)\]", RegexOptions.Compiled);

    /// Sets Comment on instructions whose branch target resolves to a known
    /// function or import, and on x86-64 RIP-relative memory references that
    /// land on an import or function address.
    public static void Annotate(
        List<Insn> insns,
        Dictionary<ulong, string> funcMap,
        Dictionary<ulong, string> importMap,
        Arch arch)
    {
        bool hasX64Slots = arch == Arch.X64 && (importMap.Count + funcMap.Count) > 0;

        foreach (var insn in insns)
        {
            if (hasX64Slots)
            {
                var mRip = RipRel.Match(insn.Operand);
                if (mRip.Success)
                {
                    long disp = long.Parse(mRip.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (mRip.Groups[1].Value == "-") disp = -disp;
                    // RIP-relative addressing counts from the next instruction, so the instruction
                    // length is added to the address; unsigned wraparound lets a negative
                    // displacement subtract.
                    ulong target = insn.Address + (ulong)insn.Bytes.Length + (ulong)disp;
                    // Here imports are checked before functions; for plain branch targets below,
                    // functions win.
                    if (importMap.TryGetValue(target, out var nameI)) { insn.Comment = nameI; continue; }
                    if (funcMap.TryGetValue(target, out var nameF)) { insn.Comment = nameF; continue; }
                }
            }

            // The optional '#' admits operands written with an immediate prefix; only a bare hex
            // address matches.
            var m = BranchTarget.Match(insn.Operand.Trim());
            if (!m.Success) continue;
            // AsSpan(2) drops the "0x" the regex guarantees; TryParse skips values that overflow
            // 64 bits.
            if (!ulong.TryParse(m.Groups[1].Value.AsSpan(2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out ulong t)) continue;
            if (funcMap.TryGetValue(t, out var nameF2)) insn.Comment = nameF2;
            else if (importMap.TryGetValue(t, out var nameI2)) insn.Comment = nameI2;
        }
    }
}
