using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using TrueDiffing.Licensing;

namespace TrueDiffing.Approval;

/// <summary>
/// Shared HTTP factory for the approval/licensing server. The transport pins TLS 1.2/1.3.
/// </summary>
public static class ServerHttp
{
    /// <summary>Reject any TLS below 1.2 so the handshake cannot be downgraded.</summary>
    public static HttpClientHandler CreateHandler() => new()
    {
        SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        AutomaticDecompression = System.Net.DecompressionMethods.None
    };
}
