using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace TrueDiffing.Approval;

/// <summary>
/// Release approval for the desktop program: the running executable's hash is registered with the
/// approval server, and the process ends when no signed approval comes back.
/// </summary>
public static class ReleaseGate
{
    public static void EnforceAtStartup(string product)
    {
        const int Refused = unchecked((int)0x80004003);
        string? pp = Environment.ProcessPath;
        if (pp == null || !File.Exists(pp)) Environment.Exit(Refused);
        string hex = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(pp))).ToLowerInvariant();
        string version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        var body = new Dictionary<string, object?>
        {
            ["typ"] = "release", ["product"] = product.ToLowerInvariant(), ["productHash"] = hex, ["version"] = version,
        };
        try
        {
            var (tok, p, _) = Task.Run(() => ServerHttp.PostSignedAsync("/register", body)).GetAwaiter().GetResult();
            if (tok == null || !string.Equals(ServerHttp.Text(p, "productHash"), hex, StringComparison.OrdinalIgnoreCase))
                Environment.Exit(Refused);
            bool Flag(string name) => p.TryGetProperty(name, out var v) && v.GetBoolean();
            // The same rule as the command-line program: an unapproved release stops only while the
            // server both enforces approval and applies it to any release.
            if (!Flag("approved") && Flag("enforced") && Flag("anyRelease")) Environment.Exit(Refused);
        }
        catch { Environment.Exit(Refused); }
    }
}
