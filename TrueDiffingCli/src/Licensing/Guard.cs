using System.Diagnostics;

namespace TrueDiffing.Licensing;

public static class Guard
{
    /// <summary>True when a managed debugger is attached to this process.</summary>
    public static bool DebuggerDetected() => Debugger.IsAttached;
}
