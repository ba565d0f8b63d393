/*
 * Represents one decoded instruction with its raw bytes, display text and a normalized form for
 * comparison. Normalization rewrites hex literals of four or more digits to 0x@, so "call
 * 0x401000" becomes "call 0x@" while "add rsp, 0x28" is unchanged. BytesToHex formats bytes as
 * spaced lowercase pairs.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TrueDiffing.Diff;

/// <summary>反組譯出的單一指令。</summary>
public sealed class Insn
{
    public ulong Address;          // 虛擬位址
    public byte[] Bytes = Array.Empty<byte>();
    public string Mnemonic = "";
    public string Operand = "";

    /// <summary>操作碼原始位元組（hex）。</summary>
    public string Hex => BytesToHex(Bytes);

    /// <summary>表示形式：助記符 + 空格 + 運算元。</summary>
    public string Text => string.IsNullOrEmpty(Operand) ? Mnemonic : $"{Mnemonic} {Operand}";

    /// <summary>比較軸：運算元裡的絕對位址正規化為 <c>0x@</c>，讓僅位址不同的指令視為同一條指令。</summary>
    public string Normalized => Normalize(Text);

    /// <summary>附加註記。</summary>
    public string Comment = "";

    // 至少 4 位十六進位，避免把短數值誤判為位址
    static readonly Regex AddrRegex = new(@"0x[0-9a-fA-F]{4,}", RegexOptions.Compiled);

    /// <summary>將絕對位址運算元正規化為 <c>0x@</c>。</summary>
    public static string Normalize(string text) => AddrRegex.Replace(text, "0x@");

    /// <summary>
    /// For example, bytes {0x48, 0x8B} give "48 8b", and an empty array gives an empty string.
    /// </summary>
    public static string BytesToHex(byte[] b)
    {
        // Reserves three characters per byte: two hex digits plus a separating space.
        var sb = new StringBuilder(b.Length * 3);
        for (int i = 0; i < b.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(b[i].ToString("x2"));
        }
        return sb.ToString();
    }
}
