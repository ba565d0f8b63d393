using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TrueDiffing.Approval;

/// <summary>Verifier for the license server's signed-envelope format: {data, sig} with
/// data the base64url JSON payload and sig RSASSA-PKCS1-v1_5/SHA-256 over those bytes.</summary>
public static class SignedEnvelope
{
    /// <summary>The release-signing public key (PEM, SPKI). The private half never
    /// leaves the server.</summary>
    private static readonly string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAwCeaGQVn1yr0wreVJBci
        Sm56wmxa2SBCpxNXEhd9RuniW5lrOpftsmy7KXdWIAwQTZkzjabu8BH2FzM9UQpS
        xFxi/S2RqVdbxE9lOQ0kSEi+3r1kIAb/WvWOoSDm90NJ5QZytw4m8DrPjBoiZbLO
        7AFtDRYeR8CDfy5YH4Yl9VBJ7fKovUAper62KoeMB0VLyzY8oGyGGAI+NnttQu+a
        AnvP+9HGX09Iw/tT4iZ4uLB+jMxlFIS8PhWbxsA5YCHlTE5AjKh5/gVtTq4UWi2s
        Ji3ifJ11LXfWayeFuR4MN9GUvOc5RZjvNHt+4fAR9cyHIIej9HaZy42nIueQY5fX
        +lLw4v805CaS/lLMPEyAWYZBkRp+lN6wS6W9/chgZd/PF2A2awJIQK7hFRSgDoIY
        50tRZ0PsmIW7vGRDjKaBnGqvfJ7hroZA2VP45OLTDxnuZG8GbI2/+KukpPSUJUao
        bm5GhIUy5z+ADdFToxpmxuRWePaIbjR9U5Ad6uZ2NpG9AgMBAAE=
        -----END PUBLIC KEY-----

        """;

    /// <summary>Verify the envelope and return the raw payload JSON bytes (else null).</summary>
    public static byte[]? Verify(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            var doc = JsonSerializer.Deserialize<Envelope>(raw);
            if (doc?.data == null || doc.sig == null) return null;

            // The signature covers the ASCII base64url text as sent, not the decoded JSON.
            // Verifying the decoded bytes would always fail.
            var dataBytes = System.Text.Encoding.ASCII.GetBytes(doc.data); // signed bytes = the base64url text
            // The signature uses standard base64, unlike data. A URL-safe signature makes this
            // throw, and that becomes a null result.
            var sig = Convert.FromBase64String(doc.sig);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKey);
            if (!rsa.VerifyData(dataBytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;

            // Decoding happens only after verification, so unverified data is never handed back.
            return Base64UrlDecode(doc.data);
        }
        catch { return null; }
    }

    private static byte[] Base64UrlDecode(string s)
    {
        string t = s.Replace('-', '+').Replace('_', '/');
        // Restores padding stripped by base64url. A remainder of 1 is left alone and makes the
        // decode throw.
        switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
        return Convert.FromBase64String(t);
    }

    // ---- envelope type ({data, sig}) ----
    private sealed class Envelope
    {
        public string? data { get; set; }
        public string? sig { get; set; }
    }
}
