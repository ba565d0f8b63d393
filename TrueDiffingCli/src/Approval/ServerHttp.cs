using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using TrueDiffing.Licensing;

namespace TrueDiffing.Approval;

/// <summary>
/// Shared HTTP factory for the approval/licensing server. The transport pins TLS 1.2/1.3.
/// </summary>
public static class ServerHttp
{
    /// <summary>The approval and licence server that every request goes to.</summary>
    public const string BaseUrl = "https://api.vendor.example";

    /// <summary>Reject any TLS below 1.2 so the handshake cannot be downgraded.</summary>
    public static HttpClientHandler CreateHandler() => new()
    {
        SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        AutomaticDecompression = System.Net.DecompressionMethods.None
    };

    /// <summary>
    /// Posts <paramref name="body"/> (its typ and product included) with a fresh cnonce and the time, and
    /// returns the reply's token and payload once the token verifies with <see cref="SignedEnvelope"/> and
    /// echoes typ, product and cnonce; otherwise the token is null and Error says why. A server that can't
    /// be reached throws, so callers can tell "no answer" from "refused".
    /// </summary>
    public static async Task<(string? Token, JsonElement Payload, string? Error)> PostSignedAsync(string path, Dictionary<string, object?> body)
    {
        string cn = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        body["cnonce"] = cn;
        body["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var hc = new HttpClient(CreateHandler()) { Timeout = TimeSpan.FromSeconds(12) };
        using var rs = await hc.PostAsync(BaseUrl + path, JsonContent.Create(body)).ConfigureAwait(false);
        string text = await rs.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonElement o;
        try { o = JsonSerializer.Deserialize<JsonElement>(text); }
        catch (JsonException) { return (null, default, $"the server answered {(int)rs.StatusCode} without a readable reply."); }
        string? tok = o.ValueKind == JsonValueKind.Object && o.TryGetProperty("token", out var t) ? t.GetString() : null;
        if (string.IsNullOrWhiteSpace(tok))
            return (null, default, o.ValueKind == JsonValueKind.Object && o.TryGetProperty("error", out var e) ? e.GetString() : $"the server answered {(int)rs.StatusCode} without a token.");
        var pl = SignedEnvelope.Verify(tok);
        if (pl == null) return (null, default, "the server's reply failed signature verification.");
        JsonElement p;
        try { p = JsonSerializer.Deserialize<JsonElement>(pl); }
        catch (JsonException) { return (null, default, "the server's reply has an unreadable payload."); }
        // A reply counts only when it answers this very request: same typ, product and nonce.
        foreach (var key in new[] { "typ", "product", "cnonce" })
            if (Text(p, key) != (string?)body[key]) return (null, default, $"the server's reply does not match the request ({key}).");
        return (tok, p, null);
    }

    /// <summary>A string member of a payload, or null.</summary>
    public static string? Text(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
