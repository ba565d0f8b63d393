/*
 * Defines the data model for a control-flow graph view: blocks carry display lines, change state,
 * truncation counts and layout coordinates, and edges carry a kind, a back-edge flag and routed
 * points. The graph holds both collections plus overall size and an optional note.
 */
namespace TrueDiffing.Diff;

public readonly record struct GPoint(double X, double Y);

/// <summary>區塊內文的一行顯示列。<see cref="Cells"/> 為字元寬度估值。</summary>
public sealed class GLine
{
    public string Addr = "";        // 位址欄
    public InsnMark Mark;
    public string Text = "";        // 指令文字
    public string Comment = "";     // 註記
    public bool Cut;

    /// <summary>
    /// Estimates width in characters: for example, Addr "0x1000" (6) + 2 + Text "ret" (3) = 11, and
    /// a one-character comment adds 1 + 3 for 15.
    /// </summary>
    public int Cells => Addr.Length + 2 + Text.Length + (Comment.Length > 0 ? Comment.Length + 3 : 0);
}

public sealed class FlowBlock
{
    public int Id;
    public ulong Start, End;        // 起始/結束位址
    public string Label = "";
    public BlockChange Change;
    public bool Clipped;            // 區塊內文有被上限截斷
    public int HiddenLines;         // 被截斷的行數
    public bool AnyCut;
    public List<GLine> Lines = new();
    public string Tip = "";

    // ---- 排版結果 ----
    public double X, Y, W, H;
    public int Layer;
    public List<int> Succs = new();
    public List<FlowEdgeKind> Kinds = new();
    public List<int> Preds = new();
}

public sealed class FlowEdge
{
    public int From, To;
    public FlowEdgeKind Kind;
    public bool Back;               // 回邊
    public List<GPoint> Points = new();
}

public sealed class FlowGraph
{
    public string Name = "";
    public string Side = "";
    public string SubTitle = "";    // 副標題
    public List<FlowBlock> Blocks = new();
    public List<FlowEdge> Edges = new();
    public double Width, Height;
    public string? Note;
    /// <summary>
    /// Emptiness depends only on blocks; a graph with edges but no blocks still counts as empty.
    /// </summary>
    public bool IsEmpty => Blocks.Count == 0;
}
