using System.Runtime.CompilerServices;
using System.Text;

namespace TrueDiffing.Tests;

/// <summary>Paths of the test data, temporary files, and a writer for small PE images.</summary>
internal static class TestFiles
{
    /// <summary>
    /// Keeps settings and the stored licence in a temporary folder, never the user's own, with a settings
    /// file there before anything reads the settings.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryConfigFolder()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Directory.CreateDirectory(SettingsDir);
        File.WriteAllText(Path.Combine(SettingsDir, "settings.json"), "{ \"FontSize\": 14 }");
    }

    static readonly string Config = Directory.CreateTempSubdirectory("truediffing-config").FullName;

    /// <summary>The folder GlobalSettings keeps settings.json in, under the temporary config folder.</summary>
    public static readonly string SettingsDir = Path.Combine(Config, "EvdaLinInc", "TrueDiffing");

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    public static string Temp(string name, string content)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("truediffing").FullName, name);
        File.WriteAllText(path, content);
        return path;
    }

    public static string Pe(string name, string text, params (string Name, byte[] Code)[] funcs) => Pe(name, text, 0x8664, funcs);

    /// <summary>
    /// Writes a minimal PE32+ image (x64 unless told otherwise): headers and one executable section holding
    /// the export table, a string and the named functions' code, one after another; for ARM64 a .pdata
    /// entry per function follows.
    /// </summary>
    public static string Pe(string name, string text, ushort machine, params (string Name, byte[] Code)[] funcs)
    {
        const int Rva = 0x1000, Raw = 0x200;
        // Export directory (40 bytes), then the function, name-pointer and ordinal arrays, then the names.
        int n = funcs.Length, fAt = 40, nAt = fAt + 4 * n, oAt = nAt + 4 * n, sAt = oAt + 2 * n;
        var names = new List<byte>();
        var nameOffsets = new List<int>();
        foreach (var f in funcs) { nameOffsets.Add(sAt + names.Count); names.AddRange(Encoding.ASCII.GetBytes(f.Name + "\0")); }
        int strAt = sAt + names.Count, codeAt = strAt + text.Length + 1;
        var codeOffsets = new List<int>();
        int c = codeAt;
        foreach (var f in funcs) { codeOffsets.Add(c); c += f.Code.Length; }
        int pdataAt = c;
        if (machine == 0xAA64) c += 8 * n;
        var s = new byte[c];
        void Put(int at, int v) => BitConverter.GetBytes(v).CopyTo(s, at);
        Put(20, n); Put(24, n); Put(28, Rva + fAt); Put(32, Rva + nAt); Put(36, Rva + oAt);
        for (int i = 0; i < n; i++)
        {
            Put(fAt + 4 * i, Rva + codeOffsets[i]);
            Put(nAt + 4 * i, Rva + nameOffsets[i]);
            BitConverter.GetBytes((ushort)i).CopyTo(s, oAt + 2 * i);
            funcs[i].Code.CopyTo(s, codeOffsets[i]);
            if (machine == 0xAA64) { Put(pdataAt + 8 * i, Rva + codeOffsets[i]); Put(pdataAt + 8 * i + 4, 1 | funcs[i].Code.Length / 4 << 2); }
        }
        names.CopyTo(s, sAt);
        Encoding.ASCII.GetBytes(text).CopyTo(s, strAt);

        var img = new byte[Raw + s.Length];
        void H16(int at, int v) => BitConverter.GetBytes((ushort)v).CopyTo(img, at);
        void H32(int at, int v) => BitConverter.GetBytes(v).CopyTo(img, at);
        img[0] = (byte)'M'; img[1] = (byte)'Z'; H32(0x3C, 0x40);
        H32(0x40, 0x4550);                                  // "PE\0\0"
        H16(0x44, machine); H16(0x46, 1); H16(0x54, 240);   // machine, one section, optional header size
        const int Opt = 0x58;
        H16(Opt, 0x20B); H32(Opt + 108, 16);                // PE32+, 16 data directories
        H32(Opt + 112, Rva); H32(Opt + 116, codeAt);        // export directory
        if (machine == 0xAA64) { H32(Opt + 136, Rva + pdataAt); H32(Opt + 140, 8 * n); }   // exception directory
        int sh = Opt + 240;
        Encoding.ASCII.GetBytes(".text").CopyTo(img, sh);
        H32(sh + 8, s.Length); H32(sh + 12, Rva); H32(sh + 16, s.Length); H32(sh + 20, Raw);
        H32(sh + 36, 0x60000020);                           // code, execute, read
        s.CopyTo(img, Raw);

        string path = Path.Combine(Directory.CreateTempSubdirectory("truediffing").FullName, name);
        File.WriteAllBytes(path, img);
        return path;
    }
}
