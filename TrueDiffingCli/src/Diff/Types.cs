namespace TrueDiffing.Diff;

public enum Arch { Unknown, X86, X64, Arm, Arm64 }

/// <summary>
/// The order of these members sets their underlying values, so reordering changes any stored or
/// compared numbers.
/// </summary>
public enum BlockChange { Unchanged, Modified, Added, Removed }
public enum FuncChange { Added, Removed, Modified, Unchanged }
public enum DiffOp { Equal, Add, Remove }
public enum LineOp { Equal, Add, Remove, Modify }
public enum InsnMark { Equal, Added, Removed, None } // per-instruction marker within a block
public enum FlowEdgeKind { Unconditional, True, False, Sequential }

/// Classification for the strings pane: present only in B (Added), only in
/// A (Removed), or changed (Modified).
public enum StringChange { Added, Removed, Modified }
