/*
 * Maps block change states and flow edge kinds to fixed hex color strings and short badge labels
 * for drawing a flow graph. Node returns a fill, stroke and title color triple for a change, Edge
 * picks one edge color, and Badge gives a three-letter tag. Values without their own switch arm
 * fall back to the neutral node colors, EdgeUncond, or an empty badge.
 */
namespace TrueDiffing.Diff {

public static class FlowPalette {
    public const string Bg = "#1b1b1f";
    public const string NodeFill = "#23232a";
    public const string NodeStroke = "#3b3b45";
    public const string NodeTitle = "#d8d8de";

    public const string ModFill = "#2b2417"; // orange wash
    public const string ModStroke = "#d6a83a";
    public const string ModTitle = "#e3b341";

    public const string AddFill = "#12261a"; // green wash
    public const string AddStroke = "#3fb950";
    public const string AddTitle = "#56d364";

    public const string RemFill = "#2a1618"; // red wash
    public const string RemStroke = "#f85149";
    public const string RemTitle = "#ff7b72";

    public const string LineAddr = "#6f7681";
    public const string LineText = "#dfe3e8";
    public const string LineCmt = "#c1a262";
    public const string LineAdd = "#56d364";
    public const string LineRem = "#ff7b72";
    public const string LineDim = "#8b8b95";

    public const string EdgeUncond = "#7d8590";
    public const string EdgeTrue = "#3fb950";
    public const string EdgeFalse = "#f85149";
    public const string EdgeSeq = "#5c6270";

    /// <summary>
    /// Any change value other than Modified, Added or Removed falls to the default arm and gets the
    /// neutral NodeFill, NodeStroke and NodeTitle triple.
    /// </summary>
    public static (string Fill, string Stroke, string Title) Node(BlockChange c) => c switch {
        BlockChange.Modified => (ModFill, ModStroke, ModTitle),
        BlockChange.Added => (AddFill, AddStroke, AddTitle),
        BlockChange.Removed => (RemFill, RemStroke, RemTitle),
        _ => (NodeFill, NodeStroke, NodeTitle),
    };

    /// <summary>
    /// Any kind other than True, False or Sequential falls to the default arm and uses EdgeUncond.
    /// </summary>
    public static string Edge(FlowEdgeKind k) => k switch {
        FlowEdgeKind.True => EdgeTrue,
        FlowEdgeKind.False => EdgeFalse,
        FlowEdgeKind.Sequential => EdgeSeq,
        _ => EdgeUncond,
    };

    /// <summary>
    /// Returns an empty string for any change value other than Modified, Added or Removed.
    /// </summary>
    public static string Badge(BlockChange c) => c switch {
        BlockChange.Modified => "MOD",
        BlockChange.Added => "NEW",
        BlockChange.Removed => "DEL",
        _ => "",
    };
}

}
