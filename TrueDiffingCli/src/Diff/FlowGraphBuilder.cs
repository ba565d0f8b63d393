using System.Globalization;
using System.Text;

namespace TrueDiffing.Diff;

// Builds the flow graphs the function view draws: a function's basic blocks
// (every maximal run of instructions entered only at its start and left only
// at its end) as disassembly boxes, joined by control-flow edges - taken
// branch, fall-through, unconditional jump - with loops drawn as back edges.
//
// Layout is the classic layered flow-graph pipeline, written without a
// third-party graph library; see the numbered phases at Layout.
//
// One graph per side per function: a function present in both images yields
// an original graph and a patched graph.
public static class FlowGraphBuilder
{
    public const double FontSize = 11.0;
    public const double CharW = 6.8;                 // advance width of one mono cell at FontSize
    public const double LineH = 15.0;
    public const double HeadH = 21.0;                // header row
    public const double PadX = 9.0;
    public const double PadY = 6.0;
    public const double HGap = 32.0;                 // minimum horizontal gap between nodes in a layer
    public const double VGap = 46.0;                 // clear space between layers - where channels run
    public const double Margin = 26.0;
    public const double PortStub = 14.0;             // straight run out of, and into, a terminal port
    public const int MaxTextChars = 44;              // clip instruction text per line
    public const int MaxCommentChars = 20;           // clip the trailing comment too
    public const int MaxLinesPerBlock = 40;          // very long blocks show the first N instructions in the node box;
                                                     // the full block still feeds the tip
    public const int MaxBlocks = 400;                // above this only a prefix of the blocks is graphed

    public static (FlowGraph? a, FlowGraph? b) For(FuncDiff d)
    {
        return d.Change switch
        {
            FuncChange.Modified => BuildPair(d),
            FuncChange.Added => (null, Build(d.B!, BlockChange.Added, "secondary", "added function")),
            FuncChange.Removed => (Build(d.A!, BlockChange.Removed, "primary", "removed function"), null),
            _ => (null, Build(d.B ?? d.A!, BlockChange.Unchanged, "secondary", "not modified")),
        };
    }

    // One function, one side; every block is `uniform`.
    public static FlowGraph Build(FuncInfo f, BlockChange uniform, string side, string subtitle)
    {
        FlowGraph g = Assemble(f, null, uniform);
        g.Name = f.Name;
        g.Side = side;
        g.SubTitle = subtitle + "  ·  " + f.RvaHex + "  ·  " + f.Size + " bytes";
        Layout(g);
        return g;
    }

    // A modified function: one graph per side, each instruction marked from
    // the diff rows, and the blocks of both sides then paired and classified.
    public static (FlowGraph a, FlowGraph b) BuildPair(FuncDiff d)
    {
        FuncInfo A = d.A!;
        FuncInfo B = d.B!;
        var markA = new Dictionary<ulong, InsnMark>(A.Insns.Count);
        var markB = new Dictionary<ulong, InsnMark>(B.Insns.Count);
        foreach (InsnRow r in d.Rows)
        {
            switch (r.Op)
            {
                case DiffOp.Equal:
                    if (r.A != null) markA[r.A.Address] = InsnMark.Equal;
                    if (r.B != null) markB[r.B.Address] = InsnMark.Equal;
                    break;
                case DiffOp.Add:
                    if (r.B != null) markB[r.B.Address] = InsnMark.Added;
                    break;
                case DiffOp.Remove:
                    if (r.A != null) markA[r.A.Address] = InsnMark.Removed;
                    break;
            }
        }

        FlowGraph ga = Assemble(A, markA, BlockChange.Unchanged);
        FlowGraph gb = Assemble(B, markB, BlockChange.Unchanged);
        MatchBlocks(d, ga, gb, markA, markB);

        ga.Name = d.Name;
        ga.Side = "primary";
        ga.SubTitle = A.RvaHex + "  ·  " + Count(ga);
        gb.Name = d.Name;
        gb.Side = "secondary";
        gb.SubTitle = B.RvaHex + "  ·  " + Count(gb);

        Layout(ga);
        Layout(gb);
        return (ga, gb);
    }

    private static string Count(FlowGraph g)
    {
        int mod = 0, add = 0, rem = 0;
        foreach (FlowBlock b in g.Blocks)
            switch (b.Change)
            {
                case BlockChange.Modified: mod++; break;
                case BlockChange.Added: add++; break;
                case BlockChange.Removed: rem++; break;
            }
        var sb = new StringBuilder();
        sb.Append(g.Blocks.Count).Append(" block").Append(g.Blocks.Count == 1 ? "" : "s");
        if (mod > 0) sb.Append("  ·  ").Append(mod).Append(" changed");
        if (add > 0) sb.Append("  ·  ").Append(add).Append(" added");
        if (rem > 0) sb.Append("  ·  ").Append(rem).Append(" removed");
        return sb.ToString();
    }

    // Pairs blocks across the two sides: every shared instruction votes for
    // the (block-in-A, block-in-B) pair it sits in, each block's favourite is
    // the partner with the most votes, and a pair holds only when the choice
    // is mutual. A paired block is Modified when either side holds an added or
    // removed instruction, else Unchanged; an unpaired block is Removed on the
    // original side and Added on the patched side.
    private static void MatchBlocks(FuncDiff d, FlowGraph ga, FlowGraph gb,
        Dictionary<ulong, InsnMark> markA, Dictionary<ulong, InsnMark> markB)
    {
        // address -> block id, per side, recovered from the node lines
        Dictionary<ulong, int> ownersA = BlockOwners(ga);
        Dictionary<ulong, int> ownersB = BlockOwners(gb);
        var votes = new Dictionary<long, int>();                    // (idA << 32 | idB) → shared-instruction count
        foreach (InsnRow r in d.Rows)
        {
            // Only Equal rows with an instruction on both sides vote; lines past the per-block cap
            // are not in the owner maps and cast no vote.
            if (r.Op != DiffOp.Equal || r.A == null || r.B == null) continue;
            if (!ownersA.TryGetValue(r.A.Address, out int ia)) continue;
            if (!ownersB.TryGetValue(r.B.Address, out int ib)) continue;
            // Packs two non-negative block ids into one key; the uint cast stops a sign extension
            // of ib from overwriting the high half.
            long key = ((long)ia << 32) | (uint)ib;
            votes[key] = votes.TryGetValue(key, out int c) ? c + 1 : 1;
        }
        // every block starts unpaired; each keeps its heaviest partner
        var partnerOf = new int[ga.Blocks.Count];
        var bestVotes = new int[ga.Blocks.Count];
        var partnerOfB = new int[gb.Blocks.Count];
        var bestVotesB = new int[gb.Blocks.Count];
        Array.Fill(partnerOf, -1);
        Array.Fill(partnerOfB, -1);
        foreach (var kv in votes)
        {
            // Unpacks the key built above: the high 32 bits are the A-side id, the low 32 bits the
            // B-side id.
            int ia = (int)(kv.Key >> 32), ib = (int)(uint)kv.Key, n = kv.Value;
            // Strict greater-than keeps the first pair seen on a tie, so tied favourites depend on
            // dictionary enumeration order.
            if (n > bestVotes[ia]) { bestVotes[ia] = n; partnerOf[ia] = ib; }
            if (n > bestVotesB[ib]) { bestVotesB[ib] = n; partnerOfB[ib] = ia; }
        }
        bool[] dirtyA = Dirty(ga, markA, InsnMark.Removed);
        bool[] dirtyB = Dirty(gb, markB, InsnMark.Added);
        for (int i = 0; i < ga.Blocks.Count; i++)
        {
            int j = partnerOf[i];
            // A block whose favourite prefers someone else stays unpaired even if it shares
            // instructions, and is then reported Removed or Added.
            bool mutual = j >= 0 && partnerOfB[j] == i;         // each is the other's heaviest partner
            ga.Blocks[i].Change = !mutual ? BlockChange.Removed
                : (dirtyA[i] || dirtyB[j]) ? BlockChange.Modified : BlockChange.Unchanged;
        }
        for (int j = 0; j < gb.Blocks.Count; j++)
        {
            int i = partnerOfB[j];
            bool mutual = i >= 0 && partnerOf[i] == j;
            gb.Blocks[j].Change = !mutual ? BlockChange.Added
                : (dirtyA[i] || dirtyB[j]) ? BlockChange.Modified : BlockChange.Unchanged;
        }
    }

    private static Dictionary<ulong, int> BlockOwners(FlowGraph g)
    {
        var owners = new Dictionary<ulong, int>();
        foreach (FlowBlock b in g.Blocks)
            foreach (GLine l in b.Lines)
                if (l.Addr.Length > 0 && ulong.TryParse(l.Addr.AsSpan().Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong a))
                    owners[a] = b.Id;
        return owners;
    }

    // Does this block contain at least one instruction carrying the given mark
    // (removed, on a block of the original; added, on a block of the patched
    // image)? Every instruction counts, also those past the lines the node shows.
    private static bool[] Dirty(FlowGraph g, Dictionary<ulong, InsnMark> marks, InsnMark kind)
    {
        var dirty = new bool[g.Blocks.Count];
        foreach (FlowBlock b in g.Blocks)
            foreach (var kv in marks)
                if (kv.Value == kind && kv.Key >= b.Start && kv.Key < b.End) { dirty[b.Id] = true; break; }
        return dirty;
    }

    // Basic-block formation:
    //   1. leaders are the function entry, every direct branch target inside
    //      the function, and every instruction after a branch, return or
    //      terminator - so a block is a straight run nothing else enters midway;
    //   2. each block contains everything from its leader up to but not
    //      including the next leader;
    //   3. successors: taken + fall-through for a conditional branch, target
    //      only for an unconditional one, nothing for a return/terminator
    //      (indirect jumps stay terminal: the tables aren't resolved), plain
    //      fall-through otherwise; a block left with no predecessor gets a
    //      link from the block before it.
    // The node lines are capped per block; the tip carries the full lines.
    private static FlowGraph Assemble(FuncInfo f, Dictionary<ulong, InsnMark>? marks, BlockChange uniform)
    {
        var graph = new FlowGraph();
        List<Insn> all = f.Insns;
        if (all.Count == 0)
        {
            graph.Note = "No disassembly for this function (data, or an unsupported architecture) - nothing to graph.";
            return graph;
        }

        var pos = new Dictionary<ulong, int>(all.Count);
        for (int i = 0; i < all.Count; i++) pos[all[i].Address] = i;

        // Block leaders: a branch target starts a block, and so does every
        // instruction following a transfer, return or terminator.
        var leaders = new SortedSet<int> { 0 };                     // ascending instruction-index order
        for (int i = 0; i < all.Count; i++)
        {
            Ctrl c = Classify(all[i], f.Arch);
            if (c.Cond || c.Uncond)
            {
                // A target that is not an instruction start in this function is ignored and splits
                // nothing.
                if (c.HasTarget && pos.TryGetValue(c.Target, out int t)) leaders.Add(t);
                if (i + 1 < all.Count) leaders.Add(i + 1);
            }
            else if ((c.Ret || c.Terminal) && i + 1 < all.Count)
                leaders.Add(i + 1);
        }

        int[] ls = leaders.ToArray();
        int take = ls.Length;
        bool capped = false;
        if (take > MaxBlocks) { take = MaxBlocks; capped = true; }

        var blockIdx = new Dictionary<int, int>(take);              // leader instruction-index → block id
        for (int i = 0; i < take; i++) blockIdx[ls[i]] = i;

        for (int b = 0; b < take; b++)
        {
            int s = ls[b];
            // The last kept block still ends at the next leader, even a capped one, so no
            // instruction of the shown prefix is dropped; with 500 leaders and MaxBlocks 400,
            // block 399 runs to leader 400.
            int e = b + 1 < ls.Length ? ls[b + 1] : all.Count;
            var block = new FlowBlock
            {
                Id = b,
                Start = all[s].Address,
                End = all[e - 1].Address + (ulong)Math.Max(1, all[e - 1].Bytes.Length),
                Label = b == 0 ? f.Name : "loc_" + all[s].Address.ToString("x"),
                Change = uniform,
            };

            // The node shows the first MaxLinesPerBlock instructions;
            // everything in the block still feeds the tip. Each line is the
            // instruction address in hex, the instruction text and its
            // trailing comment, each clipped to its cap, plus the mark the
            // diff gave it.
            int shown = Math.Min(e - s, MaxLinesPerBlock);
            var tip = new StringBuilder();
            for (int i = s; i < e; i++)
            {
                Insn ins = all[i];
                // The tip stops growing past about 8000 characters; the loop still runs on so the
                // node lines are built.
                if (tip.Length < 8000)
                {
                    tip.Append(ins.Address.ToString("x8")).Append("  ").Append(ins.Text);
                    if (ins.Comment.Length > 0) tip.Append("   ; ").Append(ins.Comment);
                    tip.Append('\n');
                }
                if (i >= s + shown) continue;
                string text = Clip(ins.Text, MaxTextChars);
                string comment = ins.Comment.Length > 0 ? Clip(ins.Comment, MaxCommentChars) : "";
                // A line counts as cut when either the text or the comment was clipped.
                bool cut = text.Length != ins.Text.Length || comment.Length != ins.Comment.Length;
                block.AnyCut |= cut;
                block.Lines.Add(new GLine
                {
                    Mark = marks != null && marks.TryGetValue(ins.Address, out InsnMark m) ? m : InsnMark.None,
                    Addr = ins.Address.ToString("x"),
                    Text = text,
                    Comment = comment,
                    Cut = cut,
                });
            }
            if (shown < e - s)
            {
                block.Clipped = true;
                block.HiddenLines = (e - s) - shown;
                block.AnyCut = true;
            }
            // right-align the hex addresses in this block, so the instruction
            // text lines up in one column
            int asz = 0;
            foreach (GLine l in block.Lines) asz = Math.Max(asz, l.Addr.Length);
            foreach (GLine l in block.Lines)
                if (l.Addr.Length < asz) l.Addr = l.Addr.PadLeft(asz);

            block.Tip = tip.ToString().TrimEnd('\n');
            graph.Blocks.Add(block);
        }

        // Edges - control flow out of each block's terminating instruction.
        for (int b = 0; b < take; b++)
        {
            // Same end rule as block formation: the last instruction before the next leader, or
            // the function's last instruction for the final block.
            int lastIdx = (b + 1 < ls.Length ? ls[b + 1] : all.Count) - 1;
            Ctrl c = Classify(all[lastIdx], f.Arch);
            // A capped graph has no block take, so the last kept block gets no fall-through edge
            // even though its code continues.
            bool fall = b + 1 < take;
            if (c.Ret || c.Terminal) continue;                      // no intra-function successor
            // Conditional => taken branch + fall-through.
            // Unconditional => target only.
            int target = -1;
            if ((c.Cond || c.Uncond) && c.HasTarget && pos.TryGetValue(c.Target, out int ti))
                if (blockIdx.TryGetValue(ti, out int tb)) target = tb;
            if (c.Uncond)
            {
                if (target >= 0) Link(graph, b, target, FlowEdgeKind.Unconditional);
            }
            else if (c.Cond)
            {
                if (target >= 0) Link(graph, b, target, FlowEdgeKind.True);
                // With no resolvable target the only visible exit is the fall-through, so it is
                // drawn as Unconditional rather than Sequential.
                if (fall) Link(graph, b, b + 1, target >= 0 ? FlowEdgeKind.Sequential : FlowEdgeKind.Unconditional);
            }
            else if (fall)
                Link(graph, b, b + 1, FlowEdgeKind.Unconditional);
        }

        // A block nothing branches or falls into gets a link from the block
        // before it, so the layering still places it sensibly.
        for (int i = 1; i < take; i++)
            if (graph.Blocks[i].Preds.Count == 0)
                Link(graph, i - 1, i, FlowEdgeKind.Sequential);

        if (capped) graph.Note = $"Large function - the graph shows the first {MaxBlocks} of {ls.Length} basic blocks.";
        return graph;
    }

    private static void Link(FlowGraph g, int from, int to, FlowEdgeKind kind)
    {
        FlowBlock a = g.Blocks[from];
        // A conditional whose target is the next block would otherwise add a second parallel edge;
        // the first kind recorded wins, so such a branch keeps True.
        for (int i = 0; i < a.Succs.Count; i++) if (a.Succs[i] == to) return;   // one edge per (from, to)
        a.Succs.Add(to);
        a.Kinds.Add(kind);
        g.Blocks[to].Preds.Add(from);
        g.Edges.Add(new FlowEdge { From = from, To = to, Kind = kind });
    }

    /// <summary>
    /// Keeps the result at exactly max characters: max - 1 kept plus one ellipsis; max must be at
    /// least 1.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    // --- control flow, per ISA ---------------------------------------------

    private readonly record struct Ctrl(bool Cond, bool Uncond, bool Ret, bool Terminal,
                                        bool HasTarget, ulong Target);

    private static readonly HashSet<string> X86Cond = new(StringComparer.Ordinal)
    {
        "ja", "jae", "jb", "jbe", "jc", "jcxz", "jecxz", "jrcxz", "je", "jg", "jge", "jl", "jle",
        "jna", "jnae", "jnb", "jnbe", "jnc", "jne", "jng", "jnge", "jnl", "jnle", "jno", "jnp",
        "jns", "jnz", "jo", "jp", "jpe", "jpo", "js", "jz", "loop", "loope", "loopne", "loopnz", "loopz",
    };
    private static readonly HashSet<string> X86Ret = new(StringComparer.Ordinal)
    { "ret", "retn", "retf", "iret", "iretd", "iretq", "sysret", "sysexit" };
    private static readonly HashSet<string> ArmCond = new(StringComparer.Ordinal)
    { "beq", "bne", "bcs", "bhs", "bcc", "blo", "bmi", "bpl", "bvs", "bvc", "bhi", "bls",
      "bge", "blt", "bgt", "ble", "cbz", "cbnz", "tbz", "tbnz" };

    private static Ctrl Classify(Insn ins, Arch arch)
    {
        string m = ins.Mnemonic;
        // An empty mnemonic reads as ordinary code that falls through.
        if (m.Length == 0) return default;
        bool hasTarget = TryTarget(ins.Operand, out ulong target);

        if (arch is Arch.Unknown or Arch.X86 or Arch.X64)
        {
            if (m == "jmp") return new Ctrl(false, true, false, false, hasTarget, target);
            if (X86Cond.Contains(m)) return new Ctrl(true, false, false, false, hasTarget, target);
            if (X86Ret.Contains(m)) return new Ctrl(false, false, true, false, false, 0);
            if (m is "ud2" or "ud0" or "ud1" or "hlt") return new Ctrl(false, false, false, true, false, 0);
            // Unknown architecture falls on to the ARM tests, so a mnemonic of either family is
            // still recognised.
            if (arch != Arch.Unknown) return default;               // call/int/etc. keep falling through
        }

        // Covers the ARM64 "b.cond" form such as "b.eq" besides the listed names.
        if (ArmCond.Contains(m) || (m.Length > 2 && m[0] == 'b' && m[1] == '.'))
            return new Ctrl(true, false, false, false, hasTarget, target);
        if (m == "b") return new Ctrl(false, true, false, false, hasTarget, target);
        if (m == "ret") return new Ctrl(false, false, true, false, false, 0);
        if (m == "bx")                                              // `bx lr` is the canonical leaf return
        {
            string op = ins.Operand.Trim();
            return op.Equals("lr", StringComparison.OrdinalIgnoreCase)
                ? new Ctrl(false, false, true, false, false, 0)
                : new Ctrl(false, false, false, true, false, 0);    // register-indirect jump
        }
        if (m is "br" or "braa" or "brab") return new Ctrl(false, false, false, true, false, 0);
        // Popping into pc returns from the function, so it ends the block like ret.
        if ((m is "pop" or "ldm" or "ldmia" or "ldmfd") && ins.Operand.Contains("pc", StringComparison.OrdinalIgnoreCase))
            return new Ctrl(false, false, true, false, false, 0);
        if (m is "udf" or "brk") return new Ctrl(false, false, false, true, false, 0);
        return default;
    }

    // Parses a direct branch target operand, e.g. "0x2c93", "#0x2c93" or the
    // last operand of "r0, 0x2d1b".
    private static bool TryTarget(string operand, out ulong target)
    {
        target = 0;
        if (operand.Length == 0) return false;
        int lastComma = operand.LastIndexOf(',');
        ReadOnlySpan<char> t = operand.AsSpan(lastComma + 1).Trim();
        if (t.Length > 0 && t[0] == '#') t = t[1..].Trim();
        // Only 0x-prefixed hex counts as a target; a symbol or a register yields none.
        if (t.Length < 3 || t[0] != '0' || (t[1] != 'x' && t[1] != 'X')) return false;
        t = t[2..];
        foreach (char ch in t) if (!Uri.IsHexDigit(ch)) return false;
        return ulong.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out target);
    }

    // --- layered layout -----------------------------------------------------
    //
    //   1. Layering  - longest path over the DAG made of every edge that
    //      doesn't close a cycle, so control flow reads top-to-bottom and a
    //      loop's back edge is an upward arrow. Back edges are classified by
    //      one DFS (white/grey/black colouring, iterative to rule out
    //      recursion overflow on deep functions).
    //   2. Long-edge dummies - one per intermediate layer.
    //   3. Ordering  - barycenter sweeps up and down to cut crossings
    //      between adjacent layers.
    //   4. Placement - nodes packed at their minimum gap per layer, then
    //      iterated median-of-neighbours with a constraint repair pass after
    //      each sweep; each layer is as tall as its tallest node.
    //   5. Routing   - orthogonal routes through the dummy channels for
    //      forward edges; a back edge gets its own lane right of the widest
    //      block, so a loop reads as a clean outside arc.
    private static void Layout(FlowGraph g)
    {
        int n = g.Blocks.Count;
        if (n == 0) { g.Width = g.Height = 0; return; }

        // metrics first: everything below reads block.W / block.H
        foreach (FlowBlock b in g.Blocks)
        {
            int cols = b.Label.Length + 6;
            foreach (GLine l in b.Lines) cols = Math.Max(cols, l.Cells);
            // A clipped block draws one extra footer row, counted into rows below.
            if (b.Clipped) cols = Math.Max(cols, 18);               // minimum width for a clipped block
            b.W = Math.Round(18 + cols * CharW);
            int rows = b.Lines.Count + (b.Clipped ? 1 : 0);
            // At least one row tall, so a block with no lines still has a body.
            b.H = Math.Round(2 * PadY + HeadH + Math.Max(1, rows) * LineH);
        }

        // --- 1. layering (longest path on the acyclic skeleton) ---
        var color = new byte[n];                                    // 0 white, 1 grey, 2 black
        // int.MaxValue marks an undiscovered block; every block is reached since the outer loop
        // starts a DFS from each.
        var rank = new int[n]; Array.Fill(rank, int.MaxValue);      // DFS discovery order
        int clock = 0;
        var back = new HashSet<long>();                             // (from << 32 | to) of every cycle-closing edge
        var stk = new Stack<(int v, int next)>();
        for (int s = 0; s < n; s++)
        {
            if (color[s] != 0) continue;
            color[s] = 1; rank[s] = clock++; stk.Push((s, 0));
            while (stk.Count > 0)
            {
                // The stack frame holds the next successor index, so popping and re-pushing with i
                // + 1 walks edges in order without recursion.
                var (v, i) = stk.Pop();
                List<int> ss = g.Blocks[v].Succs;
                if (i < ss.Count)
                {
                    stk.Push((v, i + 1));
                    int w = ss[i];
                    // An edge to a grey node points back into the current DFS path and so closes a
                    // cycle.
                    if (color[w] == 1 || w == v) back.Add(Key(v, w));   // closes a cycle (self-loop included)
                    else if (color[w] == 0) { color[w] = 1; rank[w] = clock++; stk.Push((w, 0)); }
                }
                else color[v] = 2;
            }
        }
        foreach (FlowEdge e in g.Edges) e.Back = back.Contains(Key(e.From, e.To));

        var depth = new int[n];
        var indeg = new int[n];
        foreach (FlowEdge e in g.Edges) if (!e.Back) indeg[e.To]++;
        var q = new Queue<int>();
        for (int v = 0; v < n; v++) if (indeg[v] == 0) q.Enqueue(v);
        int done = 0;
        while (q.Count > 0)
        {
            int v = q.Dequeue(); done++;
            for (int i = 0; i < g.Blocks[v].Succs.Count; i++)
            {
                int w = g.Blocks[v].Succs[i];
                if (back.Contains(Key(v, w))) continue;             // loop edges go "up"; they don't participate
                if (depth[w] < depth[v] + 1) depth[w] = depth[v] + 1;
                if (--indeg[w] == 0) q.Enqueue(w);
            }
        }
        // Since back edges are removed the rest is acyclic, so every block should be released;
        // this only keeps depths non-negative.
        if (done < n)                                               // nodes never released keep the depth they reached
            for (int v = 0; v < n; v++) if (indeg[v] > 0) depth[v] = Math.Max(depth[v], 0);
        for (int v = 0; v < n; v++) g.Blocks[v].Layer = depth[v];

        // --- 2. build the layer DAG, splitting long edges into chains ---
        var nodes = new List<LNode>(n);
        for (int i = 0; i < n; i++) nodes.Add(new LNode { Block = i, Layer = depth[i], W = g.Blocks[i].W, H = g.Blocks[i].H, Key = rank[i] == int.MaxValue ? i : rank[i] });

        var chains = new Dictionary<FlowEdge, List<int>>();         // long edge → its dummy node ids, top to bottom
        foreach (FlowEdge e in g.Edges)
        {
            if (e.Back) continue;
            int span = depth[e.To] - depth[e.From];
            if (span <= 1) continue;
            var ids = new List<int>(span - 1);
            // a dummy's order tie-break (Key) sits midway between its edge's
            // endpoints, so a run of dummies reads as a natural channel
            double mid = (nodes[e.From].Key + nodes[e.To].Key) / 2.0;
            for (int l = depth[e.From] + 1; l < depth[e.To]; l++)
            {
                nodes.Add(new LNode { Layer = l, W = 0, H = 0, Key = mid });
                ids.Add(nodes.Count - 1);
            }
            chains[e] = ids;
        }
        foreach (FlowEdge e in g.Edges)
        {
            if (e.Back) continue;
            chains.TryGetValue(e, out List<int>? chain);
            int prev = e.From;
            if (chain != null)
                foreach (int id in chain) { Connect(nodes, prev, id); prev = id; }
            Connect(nodes, prev, e.To);
        }

        int maxLayer = 0;
        foreach (LNode nd in nodes) maxLayer = Math.Max(maxLayer, nd.Layer);
        var layers = new List<int>[maxLayer + 1];
        for (int i = 0; i <= maxLayer; i++) layers[i] = new List<int>();
        for (int i = 0; i < nodes.Count; i++) layers[nodes[i].Layer].Add(i);

        // --- 3. ordering: barycenter sweeps ---
        foreach (List<int> layer in layers)
        {
            // Dummies and blocks share one key space, so a dummy seeds between its edge's
            // endpoints.
            layer.Sort((x, y) => nodes[x].Key.CompareTo(nodes[y].Key));    // seed: DFS order
            for (int i = 0; i < layer.Count; i++) nodes[layer[i]].Order = i;
        }
        for (int pass = 0; pass < 6; pass++)
        {
            // Even passes order each layer by the one above, odd passes by the one below; six
            // passes alternate three times each way.
            if ((pass & 1) == 0) for (int l = 1; l <= maxLayer; l++) Reorder(nodes, layers[l], up: true);
            else for (int l = maxLayer - 1; l >= 0; l--) Reorder(nodes, layers[l], up: false);
        }

        // --- 4. placement: iterated improvement ---
        foreach (List<int> layer in layers)
        {
            double x = 0;
            foreach (int id in layer) { nodes[id].X = x; x += nodes[id].W + HGap; }
        }
        for (int pass = 0; pass < 8; pass++)
        {
            if ((pass & 1) == 0) for (int l = 1; l <= maxLayer; l++) PlaceX(nodes, layers[l], up: true);
            else for (int l = maxLayer - 1; l >= 0; l--) PlaceX(nodes, layers[l], up: false);
        }
        var layerY = new double[maxLayer + 1];
        var layerH = new double[maxLayer + 1];
        double yy = 0;
        for (int l = 0; l <= maxLayer; l++)
        {
            double h = 0;
            foreach (int id in layers[l]) h = Math.Max(h, nodes[id].H);
            layerY[l] = yy; layerH[l] = h; yy += h + VGap;
        }
        foreach (LNode nd in nodes)
            if (nd.Block >= 0) { g.Blocks[nd.Block].X = nd.X; g.Blocks[nd.Block].Y = layerY[nd.Layer]; }

        // --- 5. routing + normalize ---
        Route(g, nodes, chains, layerY, layerH);

        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (FlowBlock b in g.Blocks) { minX = Math.Min(minX, b.X); minY = Math.Min(minY, b.Y); maxX = Math.Max(maxX, b.X + b.W); maxY = Math.Max(maxY, b.Y + b.H); }
        foreach (FlowEdge e in g.Edges) foreach (GPoint p in e.Points) { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
        // Shifts everything so the top-left of blocks and routes sits at Margin; back edges can
        // lie right of every block, so the routes count too.
        double shiftX = Margin - minX, shiftY = Margin - minY;
        foreach (FlowBlock b in g.Blocks) { b.X = Math.Round(b.X + shiftX); b.Y = Math.Round(b.Y + shiftY); }
        foreach (FlowEdge e in g.Edges) for (int i = 0; i < e.Points.Count; i++) e.Points[i] = new GPoint(Math.Round(e.Points[i].X + shiftX), Math.Round(e.Points[i].Y + shiftY));
        g.Width = Math.Round(maxX - minX + 2 * Margin);
        g.Height = Math.Round(maxY - minY + 2 * Margin);
    }

    private static long Key(int a, int b) => ((long)a << 32) | (uint)b;     // two block ids, both non-negative

    private static void Connect(List<LNode> nodes, int a, int b) { nodes[a].Down.Add(b); nodes[b].Up.Add(a); }

    private static void Reorder(List<LNode> nodes, List<int> layer, bool up)
    {
        if (layer.Count < 2) return;
        var bary = new double[layer.Count];
        for (int i = 0; i < layer.Count; i++)
        {
            List<int> nbrs = up ? nodes[layer[i]].Up : nodes[layer[i]].Down;
            // A node with no neighbours on that side keeps its current position as its barycenter.
            if (nbrs.Count == 0) { bary[i] = nodes[layer[i]].Order; continue; }
            double s = 0; foreach (int u in nbrs) s += nodes[u].Order;
            bary[i] = s / nbrs.Count;
        }
        int[] idx = Enumerable.Range(0, layer.Count).ToArray();
        // Ties keep the previous order, so equal barycenters do not shuffle the layer.
        Array.Sort(idx, (x, y) => bary[x] != bary[y] ? bary[x].CompareTo(bary[y]) : nodes[layer[x]].Order.CompareTo(nodes[layer[y]].Order));
        var next = new List<int>(layer.Count);
        foreach (int i in idx) next.Add(layer[i]);
        layer.Clear(); layer.AddRange(next);
        for (int i = 0; i < layer.Count; i++) nodes[layer[i]].Order = i;
    }

    private static void PlaceX(List<LNode> nodes, List<int> layer, bool up)
    {
        int n = layer.Count;
        if (n == 0) return;
        var want = new double[n];
        for (int i = 0; i < n; i++)
        {
            LNode nd = nodes[layer[i]];
            List<int> nbrs = up ? nd.Up : nd.Down;
            // A node with no neighbours on that side wants to stay where it is.
            if (nbrs.Count == 0) { want[i] = nd.X + nd.W / 2; continue; }
            // the median of the neighbours' (width-centred) centres
            var cc = new List<double>(nbrs.Count);
            foreach (int u in nbrs) cc.Add(nodes[u].X + nodes[u].W / 2);
            cc.Sort();
            want[i] = cc.Count % 2 == 1 ? cc[cc.Count / 2] : (cc[cc.Count / 2 - 1] + cc[cc.Count / 2]) / 2;
        }
        for (int i = 0; i < n; i++) nodes[layer[i]].X = want[i] - nodes[layer[i]].W / 2;
        // constraint repair: never closer than HGap, in either orientation
        for (int i = 1; i < n; i++) nodes[layer[i]].X = Math.Max(nodes[layer[i]].X, nodes[layer[i - 1]].X + nodes[layer[i - 1]].W + HGap);
        // Backward pass pulls nodes left toward their desired spot without breaking the gap to the
        // right.
        for (int i = n - 2; i >= 0; i--) nodes[layer[i]].X = Math.Min(nodes[layer[i]].X, nodes[layer[i + 1]].X - nodes[layer[i]].W - HGap);
        // A second forward pass restores any gap the backward pass closed, so the final layer
        // always keeps HGap.
        for (int i = 1; i < n; i++) nodes[layer[i]].X = Math.Max(nodes[layer[i]].X, nodes[layer[i - 1]].X + nodes[layer[i - 1]].W + HGap);
    }

    private static void Route(FlowGraph g, List<LNode> nodes, Dictionary<FlowEdge, List<int>> chains,
                              double[] layerY, double[] layerH)
    {
        // A detour lane just right of the widest node, one further out per
        // back edge, so two loops' return paths never overlap.
        double outerX = double.MinValue;
        foreach (FlowBlock b in g.Blocks) outerX = Math.Max(outerX, b.X + b.W);

        // Each edge leaves its source's bottom and enters its target's top at
        // a port spread evenly across the block's width, ordered by where the
        // other end of the edge lies. A block with two outgoing arcs then
        // draws two visibly separate lines instead of one over the other.
        var outAnchor = new Dictionary<FlowEdge, double>();         // where the edge heads after leaving its source
        var inAnchor = new Dictionary<FlowEdge, double>();          // where the edge comes from before reaching its target
        int bend = 0;
        var detourX = new Dictionary<FlowEdge, double>();
        foreach (FlowEdge e in g.Edges)
        {
            FlowBlock a = g.Blocks[e.From];
            FlowBlock b = g.Blocks[e.To];
            if (e.Back)
            {
                // First back edge sits 20 past the widest right edge, each later one 14 further
                // out: 20, 34, 48.
                double x = outerX + 20 + (bend++ * 14);
                detourX[e] = x;
                outAnchor[e] = x;
                inAnchor[e] = x;
                continue;
            }
            chains.TryGetValue(e, out List<int>? ch);
            // A dummy's X is its left edge, but dummies are zero-width, so this is also the
            // channel column.
            outAnchor[e] = ch is { Count: > 0 } ? nodes[ch[0]].X : b.X + b.W / 2;           // first dummy's column, or the target's centre
            inAnchor[e] = ch is { Count: > 0 } ? nodes[ch[^1]].X : a.X + a.W / 2;           // last dummy's column, or the source's centre
        }
        var outX = new Dictionary<FlowEdge, double>();
        var inX = new Dictionary<FlowEdge, double>();
        var outs = new Dictionary<int, List<FlowEdge>>();
        var ins = new Dictionary<int, List<FlowEdge>>();
        foreach (FlowEdge e in g.Edges)
        {
            if (!outs.TryGetValue(e.From, out List<FlowEdge>? outList)) outs[e.From] = outList = new List<FlowEdge>();
            outList.Add(e);
            if (!ins.TryGetValue(e.To, out List<FlowEdge>? inList)) ins[e.To] = inList = new List<FlowEdge>();
            inList.Add(e);
        }
        foreach (KeyValuePair<int, List<FlowEdge>> kv in outs)
        {
            int id = kv.Key;
            List<FlowEdge> es = kv.Value;
            es.Sort((x, y) => outAnchor[x].CompareTo(outAnchor[y]));
            FlowBlock b = g.Blocks[id];
            for (int i = 0; i < es.Count; i++)
                outX[es[i]] = b.X + b.W * (i + 1) / (es.Count + 1);
        }
        foreach (KeyValuePair<int, List<FlowEdge>> kv in ins)
        {
            int id = kv.Key;
            List<FlowEdge> es = kv.Value;
            es.Sort((x, y) => inAnchor[x].CompareTo(inAnchor[y]));
            FlowBlock b = g.Blocks[id];
            for (int i = 0; i < es.Count; i++)
                inX[es[i]] = b.X + b.W * (i + 1) / (es.Count + 1);
        }

        foreach (FlowEdge e in g.Edges)
        {
            FlowBlock a = g.Blocks[e.From];
            FlowBlock b = g.Blocks[e.To];
            double ax = outX[e], ay = a.Y + a.H, bx = inX[e], by = b.Y;
            // Every route clears the ports with its own straight run, so the
            // port columns stay visible instead of collapsing onto one bend.
            var way = new List<GPoint> { new(ax, ay) };
            if (e.Back)
            {
                double x = detourX[e];
                way.Add(new(ax, ay + PortStub));
                way.Add(new(x, ay + PortStub));
                way.Add(new(x, by - PortStub));
                way.Add(new(bx, by - PortStub));
                way.Add(new(bx, by));
                e.Points = Dedupe(way);
                continue;
            }
            way.Add(new GPoint(ax, ay + PortStub));
            if (chains.TryGetValue(e, out List<int>? ch))
            {
                foreach (int id in ch)
                {
                    double cx = nodes[id].X;
                    // The chain runs vertically through the gaps above and below each dummy's
                    // layer, midway in VGap.
                    way.Add(new(cx, layerY[nodes[id].Layer] - VGap / 2));       // the channel between layers
                    way.Add(new(cx, layerY[nodes[id].Layer] + layerH[nodes[id].Layer] + VGap / 2));
                }
            }
            way.Add(new GPoint(bx, by - PortStub));
            way.Add(new GPoint(bx, by));
            e.Points = Dedupe(Orthogonalize(way));
        }
    }

    // Turns a waypoint run into axis-aligned segments: between two points
    // that share neither column nor row, a bend is inserted at the middle row.
    private static List<GPoint> Orthogonalize(List<GPoint> way)
    {
        var result = new List<GPoint> { way[0] };
        for (int i = 1; i < way.Count; i++)
        {
            GPoint a = result[^1];
            GPoint b = way[i];
            bool sameCol = Math.Abs(a.X - b.X) < 0.5;
            bool sameRow = Math.Abs(a.Y - b.Y) < 0.5;
            if (!sameCol && !sameRow)
            {
                // The bend row is halfway between the two points, giving a horizontal jog in the
                // gap.
                double mid = (a.Y + b.Y) / 2;
                result.Add(new(a.X, mid));
                result.Add(new(b.X, mid));
            }
            result.Add(b);
        }
        return result;
    }

    private static List<GPoint> Dedupe(List<GPoint> pts)
    {
        var r = new List<GPoint>(pts.Count);
        foreach (GPoint p in pts)
        {
            if (r.Count > 0 && Math.Abs(r[^1].X - p.X) <= 0.5 && Math.Abs(r[^1].Y - p.Y) <= 0.5) continue;
            r.Add(p);
        }
        // A zero-length route still keeps two points so it draws as a segment.
        if (r.Count == 1) r.Add(pts[^1]);       // all points coincided; keep a real segment
        return r;
    }

    private sealed class LNode
    {
        public int Layer;
        public int Order;
        public double X;
        public double W;
        public double H;
        public double Key;
        public int Block = -1;
        public List<int> Up = new List<int>();
        public List<int> Down = new List<int>();
    }
}
