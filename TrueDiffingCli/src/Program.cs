/*
 * Runs the command-line tool: startup hashes the executable file and its loaded code, registers
 * the build with the server, and exits with a fixed code if the signed reply is absent, fails
 * verification, doesn't echo the request or refuses the build. Main then strips the global
 * options, activates or reports the licence, and dispatches to compare or version. Compare checks
 * the licence and integrity, runs a binary or text diff with progress on stderr, prints a summary
 * through WriteOutput, writes an HTML report, and returns its exit code through Rt.Map. Rt's
 * startup hashes are the baseline that Chk, Mem, Eval and Map compare against, so Rt.Init must run
 * before anything else.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using TrueDiffing.Diff;
using TrueDiffing.Licensing;
internal static class Program
{
    private static class Rt
    {
        private static readonly string _u = "https://api.vendor.example";
        /// <summary>
        /// Product name that is sent in the request and must come back in the signed payload; the
        /// check ignores case.
        /// </summary>
        private static readonly string _p = "truediffing";
        /// <summary>
        /// SHA-256 of the executable file, taken once in Init. It stays null if the path is missing
        /// or unreadable, and Srv then exits.
        /// </summary>
        private static byte[]? _q;
        /// <summary>
        /// Baseline hash of the loaded code sections from Img. While it is null, Mem treats every
        /// later check as passing.
        /// </summary>
        private static byte[]? _m;
        private static long _s;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Init()
        {
            _s = Environment.TickCount64;
            try
            {
                // The file hash is taken before Img and Srv because Srv sends it. Any read error
                // is swallowed and leaves _q null.
                string? pp = Environment.ProcessPath;
                if (pp != null && File.Exists(pp))
                    _q = SHA256.HashData(File.ReadAllBytes(pp));
            }
            catch { }
            // The image baseline is captured at startup; each later Mem call rehashes and compares
            // against it.
            _m = Img();
            Srv();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Srv()
        {
            if (_q == null) Environment.Exit(unchecked((int)0x80004003));
            string hex = Convert.ToHexString(_q!).ToLowerInvariant();
            // 16 random bytes give a 32-character hex nonce, which must be echoed in the signed
            // payload so that a reply made for another request is rejected.
            string cn = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // Any exception in this block, from the network, JSON parsing or a property read on a
            // non-object, ends in the catch, which exits.
            try
            {
                using var hc = new HttpClient(TrueDiffing.Approval.ServerHttp.CreateHandler()) { Timeout = TimeSpan.FromSeconds(12) };
                long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var body = new StringContent(System.Text.Json.JsonSerializer.Serialize(new
                {
                    typ = "release", product = _p,
                    productHash = hex, version = Program.Version, cnonce = cn, ts
                }), System.Text.Encoding.UTF8, "application/json");
                var rr = hc.PostAsync(_u + "/register", body);
                // The client timeout and this 12-second Wait both cap the request; an unfinished
                // request exits, and a faulted one throws into the catch.
                if (!rr.Wait(TimeSpan.FromSeconds(12))) Environment.Exit(unchecked((int)0x80004003));
                var rs = rr.Result; var tsk = rs.Content.ReadAsStringAsync();
                // The result of this bounded Wait is ignored; reading tsk.Result on the next line
                // still blocks until the body arrives.
                tsk.Wait(TimeSpan.FromSeconds(5));
                var o = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(tsk.Result);
                string? tok = o.TryGetProperty("token", out var v1) ? v1.GetString() : null;
                if (string.IsNullOrWhiteSpace(tok)) Environment.Exit(unchecked((int)0x80004003));
                // Verify returns the payload bytes only when the RSA signature over the envelope
                // data checks out.
                var pl = TrueDiffing.Approval.SignedEnvelope.Verify(tok!);
                if (pl == null) Environment.Exit(unchecked((int)0x80004003));
                var p = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(pl!.AsSpan());
                string? ty = p.TryGetProperty("typ", out var v2) ? v2.GetString() : null;
                string? pr = p.TryGetProperty("product", out var v3) ? v3.GetString() : null;
                string? c = p.TryGetProperty("cnonce", out var v4) ? v4.GetString() : null;
                string? h = p.TryGetProperty("productHash", out var v5) ? v5.GetString() : null;
                // A missing flag reads as false, while a present non-boolean value throws and so
                // exits.
                bool a = p.TryGetProperty("approved", out var v6) && v6.GetBoolean();
                bool e = p.TryGetProperty("enforced", out var v7) && v7.GetBoolean();
                bool n = p.TryGetProperty("anyRelease", out var v8) && v8.GetBoolean();
                // typ and cnonce must match exactly; product and productHash are compared ignoring
                // case.
                if (!string.Equals(ty, "release", StringComparison.Ordinal)) Environment.Exit(unchecked((int)0x80004003));
                if (!string.Equals(pr, _p, StringComparison.OrdinalIgnoreCase)) Environment.Exit(unchecked((int)0x80004003));
                if (!string.Equals(c, cn, StringComparison.Ordinal)) Environment.Exit(unchecked((int)0x80004003));
                if (!string.Equals(h, hex, StringComparison.OrdinalIgnoreCase)) Environment.Exit(unchecked((int)0x80004003));
                // Only the combination of not approved, enforced and anyRelease exits here. For
                // example, approved=false with enforced=false continues.
                if (!a && e && n) Environment.Exit(unchecked((int)0x80004003));
            }
            catch { Environment.Exit(unchecked((int)0x80004003)); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[]? Img()
        {
            try
            {
                // Walks the PE headers of the main module in memory to locate and hash its
                // sections; any failure or unexpected header returns null.
                var mm = System.Diagnostics.Process.GetCurrentProcess().MainModule;
                if (mm == null) return null; nint bb = mm.BaseAddress; if (bb == 0) return null;
                if ((ushort)Marshal.ReadInt16(bb) != 0x5A4D) return null;
                // Offset 0x3C of the DOS header holds the offset of the NT headers, which begin
                // with the signature checked next.
                int el = Marshal.ReadInt32(bb, 0x3C); nint ntb = bb + el;
                if (Marshal.ReadInt32(ntb) != unchecked((int)0x00004550)) return null;
                // The section count is at offset 6 of the NT headers and the optional header size
                // at offset 20; counts outside 1..96 are rejected.
                short ns = Marshal.ReadInt16(ntb, 6);
                short os = Marshal.ReadInt16(ntb, 20);
                if (ns <= 0 || ns > 96) return null;
                // The section table follows the 4-byte signature, the 20-byte file header and the
                // optional header, hence 24 + os.
                nint fh = ntb + 24 + os;
                using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                bool any = false;
                for (int z = 0; z < ns; z++)
                {
                    // Each section header is 40 bytes: VirtualSize sits at 8, VirtualAddress at 12
                    // and Characteristics at 36.
                    nint sh = fh + z * 40;
                    uint vs = (uint)Marshal.ReadInt32(sh, 8);
                    uint va = (uint)Marshal.ReadInt32(sh, 12);
                    uint ch = (uint)Marshal.ReadInt32(sh, 36);
                    // Skips sections that have the top characteristics bit set, that have neither
                    // of the bits in 0x60000000 set, that are empty, or that exceed 256 MiB
                    // (268,435,456 bytes).
                    if ((ch & 0x80000000) != 0 || (ch & 0x60000000) == 0 || vs == 0 || vs > (256u << 20)) continue;
                    var buf = new byte[vs];
                    Marshal.Copy(bb + (int)va, buf, 0, (int)vs);
                    // The section's address is hashed ahead of its bytes, so identical bytes at a
                    // different address give a different hash.
                    h.AppendData(BitConverter.GetBytes(va));
                    h.AppendData(buf);
                    any = true;
                }
                // Null when no section qualified; Mem then counts the check as passing.
                return any ? h.GetHashAndReset() : null;
            }
            catch { return null; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Mem()
        {
            // A missing baseline, a null current hash or an exception all return true; only a real
            // byte mismatch returns false.
            if (_m == null) return true;
            try { var c = Img(); return c == null ? true : CryptographicOperations.FixedTimeEquals(c, _m!); }
            catch { return true; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Chk()
        {
            // Rehashes the executable file and fails on any difference from _q; a missing path or
            // read error skips this step, and the in-memory check follows.
            if (_q != null)
            {
                try
                {
                    string? pp = Environment.ProcessPath;
                    if (pp != null && File.Exists(pp))
                    { var c = SHA256.HashData(File.ReadAllBytes(pp)); if (!_q!.AsSpan().SequenceEqual(c)) return false; }
                }
                catch { }
            }
            return Mem();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Eval()
        {
            // Each failing check ends the process with the fixed exit code instead of returning to
            // the caller.
            if (TrueDiffing.Licensing.Guard.DebuggerDetected()) Environment.Exit(unchecked((int)0x80004003));
            if (!Chk()) Environment.Exit(unchecked((int)0x80004003));
            if (!Mem())      Environment.Exit(unchecked((int)0x80004003));
            try { TrueDiffing.Licensing.LicenseGate.RequireGenuineOrThrow(); }
            catch { Environment.Exit(unchecked((int)0x80004003)); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Map(int v)
        {
            try
            {
                // On an in-memory mismatch the exit code becomes v XOR 0x5E. A genuine licensed
                // run returns v as is. Otherwise v is XORed with the first four bytes of the file
                // hash. For v = 0 the result is just the mask.
                if (!Mem()) return v ^ 0x5E;
                if (TrueDiffing.Licensing.LicenseManager.Current.State == TrueDiffing.Licensing.LicenseState.Licensed) return v;
                if (_q != null) return v ^ BitConverter.ToInt32(_q, 0);
            }
            catch { }
            // Reached when _q is null or a check threw. For v = 0 this gives 0x5E, i.e. 94.
            return v ^ 0x5E;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Post()
        {
            // The background thread doesn't keep the process alive. After 2000 to 6999 ms it runs
            // Eval, which can exit the process in the middle of a comparison.
            new Thread(() =>
            {
                Thread.Sleep(Random.Shared.Next(2000, 7000));
                Eval();
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Three-part assembly version such as 1.2.3, or "0.0.0" when there is none; it is shown in
    /// output and sent in registration.
    /// </summary>
    private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Set by --save; WriteOutput mirrors each summary line into it, and Main's finally flushes and
    /// disposes it.
    /// </summary>
    private static StreamWriter? _outputWriter;

    /// <summary>Simple console progress (stderr so it survives piping stdout).</summary>
    private sealed class ConsoleProgress : IProgress<DiffProgress>
    {
        public void Report(DiffProgress p)
        {
            // The leading carriage return overwrites the same stderr line on each report, with the
            // status left-aligned in 40 columns and the fraction as a whole percentage.
            Console.Error.Write($"\r  {p.Status,-40} {p.Fraction:P0}");
            if (p.Fraction >= 1) Console.Error.WriteLine();
        }
    }

    private static int Main(string[] args)
    {
        // Init comes before help, so a failed registration ends the process even for --help.
        Rt.Init();
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        if (args.Length == 0 || args[0] is "-h" or "--help" or "/?" or "help")
            return ShowHelp();

        // Parse global options
        string? license = ExtractGlobal(ref args, "--license");
        // ExtractGlobal removes each flag with its value from args, so afterwards args[0] is the
        // command wherever the flags appeared.
        string? save = ExtractGlobal(ref args, "--save");

        if (save != null)
        {
            // The second argument, false, truncates an existing file rather than appending to it.
            try { _outputWriter = new StreamWriter(save, false, System.Text.Encoding.UTF8); }
            catch (Exception ex) { return Error("Cannot open save file: " + ex.Message); }
        }

        if (license != null)
        {
            if (!ActivateLicense(license))
                return 1;
        }

        // Runs for every command, including version.
        ShowLicenseInfo();

        try
        {
            // A second help check covers args that became empty once the global options were
            // removed, e.g. "--save out.txt" alone.
            if (args.Length == 0 || args[0] is "-h" or "--help" or "/?" or "help")
                return ShowHelp();

            var cmd = args[0].ToLowerInvariant();
            return cmd switch
            {
                "compare" => CmdCompare(args),
                "version" => CmdVersion(),
                _ => Error("Unknown command: " + args[0] + ". Run TrueDiffingCli --help for usage.")
            };
        }
        finally
        {
            _outputWriter?.Flush();
            _outputWriter?.Dispose();
        }
    }

    private static int ShowHelp()
    {
        Console.WriteLine($"""
TrueDiffingCli v{Version} - EvdaLin Inc.
Binary and text differencing tool - command-line interface.

Usage: TrueDiffingCli [global options] <command> [options]

Commands:
  compare <file1> <file2>     Compare two files
  version                     Show version information
  help                        Show this help message

Global options:
  --license <email:key>       Activate a license (format: email:key)
  --save <file>               Save text output to file

Compare options:
  --mode <mode>               Comparison mode: auto (default), binary, text
  --output <file.html>        Write HTML report to file (default: <a>_vs_<b>.html)
  --report-name <name>        Report display name (default: file names)
  --include-unchanged         Include unchanged functions in binary diff
  --include-graphs            Include flow graphs in HTML report (default: on)
  --no-graphs                 Exclude flow graphs from HTML report
  --whitespace-insensitive    Ignore whitespace changes in text diff

Examples:
  TrueDiffingCli compare old.exe new.exe
  TrueDiffingCli compare old.exe new.exe --output report.html
  TrueDiffingCli compare old.txt new.txt --mode text
  TrueDiffingCli compare v1.dll v2.dll --include-unchanged --output diff.html
  TrueDiffingCli --license user@example.com:XXXX-XXXX compare old.exe new.exe
  TrueDiffingCli compare old.exe new.exe --save summary.txt
""");
        return 0;
    }

    private static int CmdCompare(string[] args)
    {
        if (args.Length < 3)
            return Error("Usage: TrueDiffingCli compare <file1> <file2> [options]");

        string fileA = args[1];
        string fileB = args[2];

        if (!File.Exists(fileA)) return Error($"File not found: {fileA}");
        if (!File.Exists(fileB)) return Error($"File not found: {fileB}");

        // Compare options are read only after the two file names.
        var opts = ParseOptions(args, 3);

        // License gate: comparison requires an active license
        if (!CheckLicense())
            return 1;

        Rt.Eval();
        string mode = opts.GetValueOrDefault("mode", "auto");
        string? output = opts.GetValueOrDefault("output");
        string reportName = opts.GetValueOrDefault("report-name", "");
        bool includeUnchanged = opts.ContainsKey("include-unchanged");
        // Graphs stay on unless --no-graphs is given; --include-graphs is parsed but doesn't
        // change this value.
        bool includeGraphs = !opts.ContainsKey("no-graphs");
        bool whitespaceInsensitive = opts.ContainsKey("whitespace-insensitive");

        // An explicit binary or text mode wins; any other value, including auto or a misspelling,
        // falls back to checking whether either file looks like an executable.
        bool isBinary = mode.Equals("binary", StringComparison.OrdinalIgnoreCase) ? true :
                        mode.Equals("text", StringComparison.OrdinalIgnoreCase) ? false :
                        BinaryDiff.LooksLikeExecutable(fileA) || BinaryDiff.LooksLikeExecutable(fileB);

        var progress = new ConsoleProgress();
        var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the diff sees the cancelled token and the
        // catch below returns 1.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        try { LicenseGate.RequireGenuineOrThrow(); }
        catch (Exception ex) { return Error($"Integrity check failed: {ex.Message}"); }
        BinaryDiffResult? binaryResult = null;
        TextDiffResult? textResult = null;

        try
        {
            if (isBinary)
            {
                Console.Error.WriteLine($"Binary compare: {Path.GetFileName(fileA)} vs {Path.GetFileName(fileB)}");
                binaryResult = BinaryDiff.Compare(fileA, fileB, includeUnchanged: includeUnchanged,
                    progress: progress, ct: cts.Token);
                PrintBinarySummary(binaryResult);
            }
            else
            {
                Console.Error.WriteLine($"Text compare: {Path.GetFileName(fileA)} vs {Path.GetFileName(fileB)}");
                textResult = TextDiff.Compare(fileA, fileB, whitespaceInsensitive, true, progress, cts.Token);
                PrintTextSummary(textResult);
            }
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Comparison cancelled.");
            return 1;
        }
        catch (Exception ex)
        {
            return Error($"Comparison failed: {ex.Message}");
        }

        // HTML report output
        if (output == null)
        {
            string baseA = Path.GetFileNameWithoutExtension(fileA);
            string baseB = Path.GetFileNameWithoutExtension(fileB);
            // Default report path in the current directory, e.g. old.exe against new.exe gives
            // old_vs_new.html.
            output = $"{baseA}_vs_{baseB}.html";
        }

        try
        {
            Console.Error.WriteLine("Generating HTML report...");
            string html = HtmlReport.Build(binaryResult, textResult, Version, DateTime.UtcNow, includeGraphs, reportName);
            File.WriteAllText(output, html, System.Text.Encoding.UTF8);
            Console.Error.WriteLine($"Report written to: {output}");
        }
        catch (Exception ex)
        {
            return Error($"Failed to write report: {ex.Message}");
        }

        Rt.Eval();
        // Passes 0 through Map, so success yields 0 when the license state is Licensed. Otherwise
        // it is a nonzero value derived from the checks.
        return Rt.Map(0);
    }

    private static int CmdVersion()
    {
        // Goes through WriteOutput so that --save captures the version text too.
        WriteOutput($"TrueDiffingCli v{Version}");
        WriteOutput("by EvdaLin Inc.");
        return 0;
    }

    private static void WriteOutput(string line)
    {
        Console.WriteLine(line);
        _outputWriter?.WriteLine(line);
    }

    private static void PrintBinarySummary(BinaryDiffResult r)
    {
        WriteOutput($"Primary:   {r.FileA} ({r.DescA}, {r.FuncCountA} functions)");
        WriteOutput($"Secondary: {r.FileB} ({r.DescB}, {r.FuncCountB} functions)");
        WriteOutput("");
        WriteOutput($"  Added:     {r.Added.Count}");
        WriteOutput($"  Removed:   {r.Removed.Count}");
        WriteOutput($"  Modified:  {r.Modified.Count}");
        WriteOutput($"  Unchanged: {r.Unchanged.Count}");
        // The strings line appears only when at least one of the three counts is nonzero.
        if (r.Strings.Added > 0 || r.Strings.Removed > 0 || r.Strings.Modified > 0)
        {
            WriteOutput("");
            WriteOutput($"  Strings: +{r.Strings.Added} -{r.Strings.Removed} ~{r.Strings.Modified}");
        }
        foreach (var note in r.Notes)
            WriteOutput($"  Note: {note}");
    }

    private static void PrintTextSummary(TextDiffResult r)
    {
        WriteOutput($"Primary:   {r.FileA} ({r.LinesA} lines)");
        WriteOutput($"Secondary: {r.FileB} ({r.LinesB} lines)");
        WriteOutput("");
        WriteOutput($"  Added:    {r.Added}");
        WriteOutput($"  Removed:  {r.Removed}");
        WriteOutput($"  Modified: {r.Modified}");
        foreach (var note in r.Notes)
            WriteOutput($"  Note: {note}");
    }

    private static void ShowLicenseInfo()
    {
        // Initialisation errors are ignored and whatever state is already loaded is reported.
        try { LicenseManager.Current.InitializeAsync().GetAwaiter().GetResult(); } catch { }
        string? email = LicenseManager.Current.Email;
        // Prints the email only when licensed with a non-blank address, days left in trial, and
        // nothing in any other state.
        if (LicenseGate.Licensed && !string.IsNullOrWhiteSpace(email))
        {
            Console.Error.WriteLine($"Licensed to {email}");
        }
        else if (LicenseManager.Current.State == LicenseState.Trial)
        {
            Console.Error.WriteLine($"Trial mode - {LicenseManager.Current.DaysLeft} day(s) remaining");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool CheckLicense()
    {
        // Refresh license state (async init may not have completed yet)
        try { LicenseManager.Current.InitializeAsync().GetAwaiter().GetResult(); } catch { }

        // A trial doesn't unlock the CLI; only the Licensed gate passes.
        if (!LicenseGate.Licensed)
        {
            Console.Error.WriteLine($"TrueDiffing requires a valid license. State: {LicenseManager.Current.State}");
            Console.Error.WriteLine("Register with: TrueDiffingCli --license email:key <command>");
            if (LicenseManager.Current.State == LicenseState.Trial)
                Console.Error.WriteLine($"Trial: {LicenseManager.Current.DaysLeft} day(s) remaining - purchase a license to use the CLI.");
            return false;
        }

        try { LicenseGate.RequireGenuineOrThrow(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Integrity check failed: {ex.Message}");
            return false;
        }
        if (!Rt.Chk())
        {
            Console.Error.WriteLine("Binary integrity verification failed.");
            return false;
        }
        // The delayed background check is started only once every synchronous check has passed.
        Rt.Post();
        return true;
    }

    private static bool ActivateLicense(string spec)
    {
        var parts = spec.Split(':', 2);
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
        {
            Console.Error.WriteLine("Error: --license requires email:key format.");
            return false;
        }

        // Ensure the license manager has loaded its persisted state so it
        // doesn't overwrite the new license with the old (trial) state.
        try { LicenseManager.Current.InitializeAsync().GetAwaiter().GetResult(); } catch { }

        var (ok, msg) = LicenseManager.Current.RegisterAsync(parts[0], parts[1])
            .GetAwaiter().GetResult();
        if (!ok)
        {
            Console.Error.WriteLine($"License activation failed: {msg}");
            return false;
        }
        Console.Error.WriteLine(msg);
        return true;
    }

    private static string? ExtractGlobal(ref string[] args, string flag)
    {
        // The loop stops before the last element, so a trailing flag without a value stays in args
        // and gives null; only the first occurrence is removed.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase))
            {
                string val = args[i + 1];
                var list = args.ToList();
                list.RemoveAt(i + 1);
                list.RemoveAt(i);
                args = list.ToArray();
                return val;
            }
        }
        return null;
    }

    private static Dictionary<string, string> ParseOptions(string[] args, int start)
    {
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = start; i < args.Length; i++)
        {
            string a = args[i];
            // A flag takes the next argument as its value unless that argument also starts with
            // "--", in which case it is stored as "true"; stray non-flag words are ignored and a
            // repeated flag keeps its last value. For example, "--mode text --no-graphs" gives
            // mode=text and no-graphs=true.
            if (a.StartsWith("--"))
            {
                string key = a[2..];
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                {
                    opts[key] = args[++i];
                }
                else
                {
                    opts[key] = "true";
                }
            }
        }
        return opts;
    }

    /// <summary>
    /// Every error goes to stderr with an "Error: " prefix and yields exit code 1.
    /// </summary>
    private static int Error(string msg) { Console.Error.WriteLine($"Error: {msg}"); return 1; }
}
