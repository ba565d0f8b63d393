/*
 * Compares two executable images function by function and reports added, removed, modified and, on
 * request, unchanged functions, plus a string diff of the raw bytes. Compare loads both images and
 * uses Extract to build a FuncInfo for each function range, which means disassembling it, naming
 * it and building two signature strings. Match then pairs the two lists in a fixed cascade of
 * passes and records each pair through Classify. A function that goes into pairedA or pairedB is
 * skipped by every later pass, so it is never paired twice. Sub and BandProgress map each phase's
 * own 0..1 progress into its slice of the overall range.
 */
using System.Text;

namespace TrueDiffing.Diff;

public static class BinaryDiff
{
    public static bool LooksLikeExecutable(string path) => BinaryImage.LooksLikeExecutable(path);

    public static BinaryDiffResult Compare(string fileA, string fileB, bool includeUnchanged,
                                           IProgress<DiffProgress>? progress, CancellationToken ct)
    {
        var result = new BinaryDiffResult { FileA = fileA, FileB = fileB };

        // Parsing uses 0–0.06, disassembly 0.10–0.42 and 0.42–0.72, matching 0.72–0.86 and strings
        // 0.88–1.0, and Sub squeezes each phase's own progress into its band.
        progress?.Report(new DiffProgress(0.02, $"Parsing {Path.GetFileName(fileA)}..."));
        var a = BinaryImage.Load(fileA);
        progress?.Report(new DiffProgress(0.06, $"Parsing {Path.GetFileName(fileB)}..."));
        var b = BinaryImage.Load(fileB);

        result.ArchA = a.Arch; result.ArchB = b.Arch;
        result.FormatA = a.Format; result.FormatB = b.Format;

        if (a.Arch == Arch.Unknown) result.Notes.Add($"Unrecognized machine type {a.MachineHex} in the old file.");
        if (b.Arch == Arch.Unknown) result.Notes.Add($"Unrecognized machine type {b.MachineHex} in the new file.");
        // The mismatch note is only added when both architectures are recognized; an unknown one
        // already got its own note above.
        if (a.Arch != b.Arch && a.Arch != Arch.Unknown && b.Arch != Arch.Unknown)
            result.Notes.Add($"The two files target different architectures ({a.Arch.Display()} vs {b.Arch.Display()}); functions are matched by name where possible.");
        if (a.Format != b.Format)
            result.Notes.Add($"The two files are different container formats ({a.Format} vs {b.Format}); functions are matched by name where possible.");

        // Notes from each extraction are prefixed "old:" or "new:" so the shared Notes list shows
        // which file they came from.
        var funcsA = Extract(a, ct, note => result.Notes.Add($"old: {note}"), Sub(progress, 0.10, 0.42, $"Disassembling {Path.GetFileName(fileA)}"));
        var funcsB = Extract(b, ct, note => result.Notes.Add($"new: {note}"), Sub(progress, 0.42, 0.72, $"Disassembling {Path.GetFileName(fileB)}"));
        result.FuncCountA = funcsA.Count; result.FuncCountB = funcsB.Count;

        progress?.Report(new DiffProgress(0.72, "Matching functions..."));
        Match(funcsA, funcsB, includeUnchanged, result, Sub(progress, 0.72, 0.86, "Matching functions"), ct);

        progress?.Report(new DiffProgress(0.88, "Comparing strings..."));
        // The string diff works on the whole raw file bytes and does not depend on the function
        // ranges.
        result.Strings = StringDiff.Compare(a.RawBytes, b.RawBytes, Sub(progress, 0.88, 1.00, "Strings"), ct);

        // An ordinal sort by name makes report order independent of culture and of which matching
        // pass found each pair.
        result.Added.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
        result.Removed.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
        result.Modified.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
        result.Unchanged.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));

        progress?.Report(new DiffProgress(1, "Binary comparison complete."));
        return result;
    }

    // ---------------------------------------------------------------------------- extract

    private static List<FuncInfo> Extract(BinaryImage img, CancellationToken ct,
                                          Action<string> note, IProgress<DiffProgress>? progress)
    {
        // names maps addresses to symbol names, and ranges give each function's start, size and
        // decoding flags. rangeNote is forwarded into the result notes when the image supplies
        // one.
        var names = img.SymbolNames();
        var imports = img.ImportNames();
        var ranges = img.FunctionRanges(out var rangeNote);
        if (rangeNote != null) note(rangeNote);

        using var dis = new Disassembler(img.Arch);
        // An unsupported disassembler also rules out the code sweep below, so a stripped image
        // with no disassembler yields no functions at all.
        if (!dis.Supported) note("no disassembler for this architecture; functions are compared by raw bytes only.");

        // Stripped binary: no function entry points to work from, so sweep the code.
        if (ranges.Count == 0 && dis.Supported)
        {
            ranges = SweepFunctions(img, dis, ct);
            if (ranges.Count > 0)
                note($"no symbols - discovered {ranges.Count} function(s) by a code sweep (boundaries approximate).");
        }

        // Resolve a display name for every range once, up front; the remaining symbols are
        // appended afterwards.
        var funcName = new Dictionary<ulong, string>(ranges.Count + names.Count);
        // Each range gets its symbol name or a placeholder, e.g. an unnamed range at 0x401a30
        // becomes sub_401a30. Symbols with no range are then added by TryAdd without overwriting,
        // so Annotate can still resolve references to them.
        foreach (var fr in ranges)
            funcName[fr.Addr] = names.TryGetValue(fr.Addr, out var n) ? n : $"sub_{fr.Addr:x}";
        foreach (var kv in names) funcName.TryAdd(kv.Key, kv.Value);

        var list = new List<FuncInfo>(ranges.Count);
        // step is at least 1, so the progress fraction never divides by zero.
        int step = Math.Max(1, ranges.Count);
        for (int i = 0; i < ranges.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var r = ranges[i];
            var code = img.ReadCode(r.Addr, r.Size);
            // Ranges for which ReadCode returns no bytes are skipped instead of becoming zero-size
            // functions.
            if (code.Length == 0) continue;
            var insns = dis.Decode(code, r.Addr, r.Thumb, r.AutoMode);
            SymbolResolver.Annotate(insns, funcName, imports, img.Arch);

            var fn = new FuncInfo
            {
                Rva = r.Addr, Size = code.Length, Bytes = code, Insns = insns,
                Named = names.ContainsKey(r.Addr), Arch = img.Arch,
            };
            // Named also decides that Match pairs this function by name alone and keeps it out of
            // every later pass.
            fn.Name = fn.Named ? funcName[r.Addr] : $"sub_{r.Addr:x}";
            fn.Signature = BuildSignature(fn);
            fn.MnemonicSig = BuildMnemonicSig(fn);
            list.Add(fn);

            // Reports on i = 0, 64, 128 and so on (i & 0x3F == 0), which keeps progress calls
            // infrequent.
            if ((i & 0x3F) == 0) progress?.Report(new DiffProgress(i / (double)step, $"Disassembling ({i}/{step})"));
        }
        return list;
    }

    /// <summary>
    /// No symbols: find the functions by sweeping the code. Seeds are the start of every
    /// executable region plus every direct-call target that lands inside one; each range runs
    /// from one seed to the next in the same region, capped in size.
    /// </summary>
    private static List<FuncRange> SweepFunctions(BinaryImage img, Disassembler dis, CancellationToken ct)
    {
        var code = img.ExecutableRegions();
        if (code.Count == 0) return new List<FuncRange>();
        // On ARM this flag is passed in the position that Extract fills from AutoMode, while the
        // Thumb argument stays false.
        bool thumb = img.Arch == Arch.Arm;

        // SortedSet drops seeds hit by several calls and keeps them in address order, which the
        // range loop below relies on.
        var starts = new SortedSet<ulong>();
        foreach (var r in code)
        {
            ct.ThrowIfCancellationRequested();
            starts.Add(r.Addr); // region start
            foreach (var ins in dis.Decode(r.Bytes, r.Addr, false, thumb))
            {
                var m = ins.Mnemonic;
                // Only call-like mnemonics with a plain hex target inside an executable region
                // become seeds; register or memory operands fail TryBranchTarget.
                if ((m == "call" || m == "bl" || m == "blx") && TryBranchTarget(ins.Operand, out var t) && InRegions(code, t))
                    starts.Add(t);
            }
            // The cap is only checked after a whole region, so the set can pass 200000 by one
            // region's worth of targets before the sweep stops.
            if (starts.Count > 200000) break; // adversarial/packed dump guard
        }

        var sorted = starts.ToArray();
        var list = new List<FuncRange>(sorted.Length);
        for (int k = 0; k < sorted.Length; k++)
        {
            var a0 = sorted[k];
            var end = RegionEnd(code, a0);
            // RegionEnd returns 0 for an address outside every region, and such a seed yields no
            // range.
            if (end == 0) continue;
            // A range ends at the next seed if it lies before the current region's end, else at
            // the region end; e.g. seeds 0x1000 and 0x1040 in region 0x1000–0x1100 give sizes 0x40
            // and 0xC0.
            var upper = k + 1 < sorted.Length && sorted[k + 1] < end ? sorted[k + 1] : end;
            // The signed long arithmetic with Max(0, …) keeps the size non-negative, and anything
            // above 0x40000 bytes is clipped.
            int size = (int)Math.Min(Math.Max(0, (long)(upper - a0)), 0x40000); // cap runaway
            if (size > 0) list.Add(new FuncRange(a0, size, false, thumb));
        }
        return list;
    }

    /// <summary>
    /// A direct call target as the disassemblers spell it (<c>call 0x0040C220</c>,
    /// <c>bl #0x00401000</c>): a hex immediate, optionally after '#', with nothing after the digits.
    /// </summary>
    private static bool TryBranchTarget(string operand, out ulong target)
    {
        target = 0;
        operand = operand.Trim();
        // "0x" must be at the very start or the operand must begin with '#'; e.g. "0x0040C220" and
        // "#0x00401000" pass, while "rax" and "[0x10]" fail.
        int i = operand.IndexOf("0x", StringComparison.Ordinal);
        if (i < 0 || (i != 0 && operand[0] != '#'))
            return false;
        // Anything following the hex digits means it isn't a plain call target.
        if (operand.Length != i + 2 + CountHex(operand, i + 2))
            return false;
        // A bare "0x" passes the length check with zero digits, but TryParse fails on the empty
        // span, so it is still rejected.
        return ulong.TryParse(operand.AsSpan(i + 2), System.Globalization.NumberStyles.HexNumber,
                              System.Globalization.CultureInfo.InvariantCulture, out target);
    }

    private static int CountHex(string s, int from)
    {
        int n = 0;
        // Counts only the unbroken run of hex digits from the given index, stopping at the first
        // other character or the end.
        for (int i = from; i < s.Length && Uri.IsHexDigit(s[i]); i++) n++;
        return n;
    }

    private static bool InRegions(List<CodeRegion> regions, ulong addr)
    {
        // Regions are half-open: Addr + length itself lies outside the region.
        foreach (var r in regions)
            if (addr >= r.Addr && addr < r.Addr + (ulong)r.Bytes.Length) return true;
        return false;
    }

    private static ulong RegionEnd(List<CodeRegion> regions, ulong addr)
    {
        // Uses the same half-open test as InRegions, but returns the exclusive end address of the
        // region that contains addr.
        foreach (var r in regions)
            if (addr >= r.Addr && addr < r.Addr + (ulong)r.Bytes.Length) return r.Addr + (ulong)r.Bytes.Length;
        return 0;
    }

    /// <summary>
    /// A null sink stays null, so child phases skip reporting entirely.
    /// </summary>
    private static IProgress<DiffProgress>? Sub(IProgress<DiffProgress>? o, double lo, double hi, string label) =>
        o == null ? null : new BandProgress(o, lo, hi, label);

    private sealed class BandProgress(IProgress<DiffProgress> o, double lo, double hi, string label) : IProgress<DiffProgress>
    {
        /// <summary>
        /// Clamps the child fraction to 0..1 and maps it linearly into [lo, hi]; e.g. lo 0.10, hi
        /// 0.42 and child 0.5 give 0.26. The band label always appears, with any child status after
        /// a colon.
        /// </summary>
        public void Report(DiffProgress p) => o.Report(
            new DiffProgress(lo + (hi - lo) * Math.Clamp(p.Fraction, 0, 1), string.IsNullOrEmpty(p.Status) ? label : $"{label}: {p.Status}"));
    }

    /// <summary>Normalized instruction stream used for exact-match bucketing.</summary>
    private static string BuildSignature(FuncInfo f)
    {
        // Functions that decoded to no instructions are keyed by OpcodeHex with a "bytes:" prefix.
        if (f.Insns.Count == 0) return "bytes:" + f.OpcodeHex;
        var sb = new StringBuilder(f.Insns.Count * 12);
        // Newline-joining means two functions share a signature only when every normalized
        // instruction matches, in order.
        foreach (var ins in f.Insns) sb.Append(ins.Normalized).Append('\n');
        return sb.ToString();
    }

    private static string BuildMnemonicSig(FuncInfo f)
    {
        // An undecoded body is keyed only by its byte length, e.g. "b:16".
        if (f.Insns.Count == 0) return "b:" + f.Bytes.Length;
        var sb = new StringBuilder(f.Insns.Count * 5);
        // Operands are dropped, so functions that differ only in registers, immediates or
        // addresses share this key.
        foreach (var ins in f.Insns) sb.Append(ins.Mnemonic).Append(' ');
        return sb.ToString();
    }

    // ---------------------------------------------------------------------------- matching

    private static void Match(List<FuncInfo> a, List<FuncInfo> b, bool includeUnchanged,
                              BinaryDiffResult r, IProgress<DiffProgress>? progress, CancellationToken ct)
    {
        // 1) by name
        var aByName = new Dictionary<string, FuncInfo>();
        // If two named functions share a name, the later one overwrites the earlier, so only one
        // of them can be paired by name.
        foreach (var f in a) if (f.Named) aByName[f.Name] = f;
        var bByName = new Dictionary<string, FuncInfo>();
        foreach (var f in b) if (f.Named) bByName[f.Name] = f;

        var pairedA = new HashSet<FuncInfo>();
        var pairedB = new HashSet<FuncInfo>();
        // Walking b's names and looking each up in a gives one pair per shared name, and Classify
        // decides whether it is unchanged or modified.
        foreach (var (name, fb) in bByName)
        {
            ct.ThrowIfCancellationRequested();
            if (aByName.TryGetValue(name, out var fa))
            {
                Classify(fa, fb, includeUnchanged, r);
                pairedA.Add(fa); pairedB.Add(fb);
            }
        }

        // 2) exact signature (renamed / moved / rebased functions line up here)
        var bySig = new Dictionary<string, Queue<FuncInfo>>();
        // Named functions are left out of this and every later pass, so a named function with no
        // same-name counterpart ends up Added or Removed.
        foreach (var f in a)
            if (!f.Named && !pairedA.Contains(f))
                (bySig.TryGetValue(f.Signature, out var q) ? q : bySig[f.Signature] = new Queue<FuncInfo>()).Enqueue(f);

        foreach (var f in b)
        {
            if (f.Named || pairedB.Contains(f)) continue;
            if (!bySig.TryGetValue(f.Signature, out var q) || q.Count == 0) continue;
            var fa = q.Dequeue();
            pairedA.Add(fa); pairedB.Add(f);
            // Classify is not needed because the signatures are equal, and the pair is only
            // recorded when unchanged functions are requested.
            if (includeUnchanged) r.Unchanged.Add(new FuncDiff { Change = FuncChange.Unchanged, A = fa, B = f });
        }

        // 3) same address, changed body
        var remA = a.Where(f => !pairedA.Contains(f) && !f.Named).ToList();
        var remB = b.Where(f => !pairedB.Contains(f) && !f.Named).ToList();
        var byRvaA = new Dictionary<ulong, FuncInfo>();
        // TryAdd keeps the first a function at an address if several share it.
        foreach (var f in remA) byRvaA.TryAdd(f.Rva, f);
        foreach (var f in remB)
        {
            if (pairedB.Contains(f)) continue;
            if (byRvaA.TryGetValue(f.Rva, out var fa) && !pairedA.Contains(fa))
            {
                Classify(fa, f, includeUnchanged, r);
                pairedA.Add(fa); pairedB.Add(f);
            }
        }

        // 4) same mnemonic sequence (operands differ). Cheap filter before the full similarity pass.
        var byMnem = new Dictionary<string, Queue<FuncInfo>>();
        var stillA = remA.Where(f => !pairedA.Contains(f)).ToList();
        var stillB = remB.Where(f => !pairedB.Contains(f)).ToList();
        // Only functions with at least four instructions take part on either side; shorter ones
        // are left for the similarity pass.
        foreach (var f in stillA)
            if (!pairedA.Contains(f) && f.InsnCount >= 4)
                (byMnem.TryGetValue(f.MnemonicSig, out var q) ? q : byMnem[f.MnemonicSig] = new Queue<FuncInfo>()).Enqueue(f);
        foreach (var f in stillB)
        {
            if (pairedB.Contains(f) || f.InsnCount < 4) continue;
            if (!byMnem.TryGetValue(f.MnemonicSig, out var q) || q.Count == 0) continue;
            var fa = q.Dequeue();
            Classify(fa, f, includeUnchanged, r);
            pairedA.Add(fa); pairedB.Add(f);
        }

        // 5) similar-by-edit-distance fuzzy pairing, catching functions recompiled with small
        //    changes. Gated by an instruction-count bucket so cost stays linear-ish.
        var byCount = new Dictionary<int, List<FuncInfo>>();
        var aRest = stillA.Where(f => !pairedA.Contains(f)).ToList();
        var bRest = stillB.Where(f => !pairedB.Contains(f)).ToList();
        // Buckets a's leftovers by instruction count, so a 20-instruction b function is only
        // scored against buckets 19, 20 and 21.
        foreach (var f in aRest)
            (byCount.TryGetValue(f.InsnCount, out var l) ? l : byCount[f.InsnCount] = new List<FuncInfo>()).Add(f);

        int total = Math.Max(1, bRest.Count);
        int n = 0;
        foreach (var fb in bRest)
        {
            if (pairedB.Contains(fb)) continue;
            // Checks cancellation and reports progress once every 128 b functions.
            if ((++n & 127) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new DiffProgress(n / (double)total, $"similarity ({n}/{total})"));
            }

            FuncInfo? best = null;
            // A candidate must score strictly above 0.60; the highest-scoring unpaired a function
            // wins, and the first one seen wins ties.
            double bestScore = 0.60;
            for (int ofs = -1; ofs <= 1; ofs++)
            {
                if (!byCount.TryGetValue(fb.InsnCount + ofs, out var bucket)) continue;
                // Buckets with more than 1200 entries are skipped, which bounds the pairwise
                // Similarity cost at this stage.
                if (bucket.Count > 1200) continue;
                foreach (var fa in bucket)
                {
                    if (pairedA.Contains(fa)) continue;
                    var s = Similarity(fa, fb);
                    if (s > bestScore) { bestScore = s; best = fa; }
                }
            }
            // Pairing is greedy in b's order: once an a function is taken, a later b function
            // cannot claim it even with a higher score.
            if (best != null)
            {
                Classify(best, fb, includeUnchanged, r);
                pairedA.Add(best); pairedB.Add(fb);
            }
        }

        // 6) leftover
        foreach (var f in b) if (!pairedB.Contains(f)) r.Added.Add(new FuncDiff { Change = FuncChange.Added, B = f });
        foreach (var f in a) if (!pairedA.Contains(f)) r.Removed.Add(new FuncDiff { Change = FuncChange.Removed, A = f });
    }

    /// <summary>Fraction (0..1) of instructions the edit script keeps equal.</summary>
    private static double Similarity(FuncInfo fa, FuncInfo fb)
    {
        int na = fa.Insns.Count, nb = fb.Insns.Count;
        // Two functions without instructions count as identical only when their raw bytes match
        // exactly.
        if (na == 0 && nb == 0) return fa.Bytes.AsSpan().SequenceEqual(fb.Bytes) ? 1.0 : 0.0;
        if (na == 0 || nb == 0) return 0.0;
        var edits = Myers.Diff(fa.Insns, fb.Insns, (x, y) => x.Normalized == y.Normalized);
        int eq = 0;
        foreach (var e in edits) if (e.Op == EditOp.Equal) eq++;
        // Counts equal instructions on both sides, e.g. 10 and 12 instructions with 9 kept equal
        // give 2*9/22 ≈ 0.82.
        return 2.0 * eq / (na + nb);
    }

    private static void Classify(FuncInfo fa, FuncInfo fb, bool includeUnchanged, BinaryDiffResult r)
    {
        // Equal signatures mean equal normalized instruction streams, or equal byte keys for
        // undecoded bodies, so no edit rows are built.
        bool same = string.Equals(fa.Signature, fb.Signature, StringComparison.Ordinal);
        if (same)
        {
            if (includeUnchanged) r.Unchanged.Add(new FuncDiff { Change = FuncChange.Unchanged, A = fa, B = fb });
            return;
        }

        var d = new FuncDiff { Change = FuncChange.Modified, A = fa, B = fb };
        // Uses the same normalized equality as Similarity, and e.A and e.B index into the old and
        // new instruction lists.
        var edits = Myers.Diff(fa.Insns, fb.Insns, (x, y) => x.Normalized == y.Normalized);
        foreach (var e in edits)
        {
            switch (e.Op)
            {
                case EditOp.Equal:
                    d.Rows.Add(new InsnRow { Op = DiffOp.Equal, A = fa.Insns[e.A], B = fb.Insns[e.B] });
                    break;
                case EditOp.Delete:
                    d.Rows.Add(new InsnRow { Op = DiffOp.Remove, A = fa.Insns[e.A] });
                    // RemovedInsns and AddedInsns count the edit script's deletions and insertions
                    // for this function.
                    d.RemovedInsns++;
                    break;
                case EditOp.Insert:
                    d.Rows.Add(new InsnRow { Op = DiffOp.Add, B = fb.Insns[e.B] });
                    d.AddedInsns++;
                    break;
            }
        }
        r.Modified.Add(d);
    }
}
