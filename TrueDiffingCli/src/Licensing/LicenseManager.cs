/*
 * Keeps the licence state of this install, derived from a signed token stored in the settings
 * folder. The single instance evaluates the token when it is created, and again on InitializeAsync
 * or after a registration stores a new token. Evaluate checks in order for an attached debugger, a
 * missing file, and a token that fails ReadStored, and only then reads the payload's type and
 * expiry. RegisterAsync and RegisterTrialAsync post to the licence server and write the returned
 * token only when its payload names this device. GetActivationsAsync sends the stored token back
 * and fills an ActivationInfo with the seats.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TrueDiffing.Approval;

namespace TrueDiffing.Licensing;

/// <summary>
/// The licence of this install: the signed token the licence server returned, kept beside
/// settings.json, and its state against the clock. One per process.
/// </summary>
public sealed partial class LicenseManager
{
    /// <summary>
    /// Built on first use of the class, so its constructor runs Evaluate before any caller reads
    /// State.
    /// </summary>
    public static LicenseManager Current { get; } = new();

    /// <summary>
    /// Sent in every request and compared with the payload's "product", so a token issued for
    /// another product is refused.
    /// </summary>
    private const string Product = "truediffing";
    /// <summary>
    /// Fixed when the class initialises, so the settings folder must already resolve to its final
    /// place by then; the tests set their temporary folder in a module initializer for this reason.
    /// </summary>
    private static readonly string TokenPath = Path.Combine(GlobalSettings.Dir, "license.token");

    /// <summary>This device's id: a hash of the machine and user names, so a token is bound to one seat.</summary>
    internal static readonly string DeviceId = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)))[..32].ToLowerInvariant();

    /// <summary>
    /// Unlicensed only until the constructor's Evaluate replaces it; after that every Evaluate path
    /// calls Set exactly once.
    /// </summary>
    public LicenseState State { get; private set; } = LicenseState.Unlicensed;
    public string Message { get; private set; } = "";
    public string? Email { get; private set; }
    public int DaysLeft { get; private set; }
    /// <summary>
    /// Matches LicenseGate.Licensed: a running trial gives false here too.
    /// </summary>
    public bool IsLicensed => State == LicenseState.Licensed;
    /// <summary>Set when a debugger or analysis tool was seen; the desktop program then won't run.</summary>
    public bool AntiAnalysisBlock { get; private set; }

    /// <summary>
    /// Evaluating here means Current is never read with a state that was not derived from the
    /// stored file.
    /// </summary>
    private LicenseManager() => Evaluate();

    /// <summary>Loads the stored licence and evaluates it again.</summary>
    public Task InitializeAsync()
    {
        // Runs synchronously, and the returned task is already complete.
        Evaluate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds State, Message, Email, DaysLeft and AntiAnalysisBlock from the token file, and
    /// returns at the first outcome it reaches.
    /// </summary>
    private void Evaluate()
    {
        // Cleared first so that values from an earlier evaluation do not remain on an Unlicensed,
        // Tampered or other result.
        Email = null; DaysLeft = 0; AntiAnalysisBlock = false;
        // Checked before the token file is touched, so a debugger gives Tampered even when a valid
        // licence is stored.
        if (Guard.DebuggerDetected())
        {
            AntiAnalysisBlock = true;
            Set(LicenseState.Tampered, "A debugger or analysis tool is attached to TrueDiffing.");
            return;
        }
        // A missing file gives Unlicensed, but a file that exists and fails verification gives
        // Tampered in the next step.
        if (!File.Exists(TokenPath)) { Set(LicenseState.Unlicensed, "No license is registered on this device. Register a license key or start a trial."); return; }
        var p = ReadStored(out string? reason);
        if (p == null) { Set(LicenseState.Tampered, "The stored license failed its integrity check (" + reason + ")."); return; }

        // A missing or non-integer "exp" leaves exp null, and left is then null too.
        var exp = p.Value.TryGetProperty("exp", out var e) && e.TryGetInt64(out long s) ? DateTimeOffset.FromUnixTimeSeconds(s) : (DateTimeOffset?)null;
        var left = exp - DateTimeOffset.UtcNow;
        switch (ServerHttp.Text(p.Value, "typ"))
        {
            case "license":
                Email = ServerHttp.Text(p.Value, "email");
                if (left <= TimeSpan.Zero) Set(LicenseState.Expired, "Your license has expired. Register a new license key to continue.");
                else Set(LicenseState.Licensed, $"Licensed to {Email}.");
                break;
            case "trial":
                // Whole days are rounded up: 2.1 days left shows 3, half a day shows 1. Exactly
                // zero, a past expiry or a missing "exp" gives 0.
                DaysLeft = left is { } l && l > TimeSpan.Zero ? (int)Math.Ceiling(l.TotalDays) : 0;
                // Zero days is treated as ended, so a trial is Expired as soon as its time has run
                // out.
                if (DaysLeft == 0) Set(LicenseState.Expired, "Your trial has ended. Register a license key to continue.");
                else Set(LicenseState.Trial, $"Trial - {DaysLeft} day(s) remaining.");
                break;
            // A payload that verifies and names this product and device but has any other "typ" is
            // still treated as Tampered.
            default:
                Set(LicenseState.Tampered, "The stored license failed its integrity check (unknown type).");
                break;
        }
    }

    /// <summary>
    /// The only place where State and Message are changed, so the two always describe the same
    /// outcome.
    /// </summary>
    private void Set(LicenseState state, string message) { State = state; Message = message; }

    /// <summary>The stored token's payload when it verifies and names this product and device; else null and why.</summary>
    internal static JsonElement? ReadStored(out string? reason)
    {
        // Each return with null sets reason first, so callers can show why.
        reason = null;
        string tok;
        try { tok = File.ReadAllText(TokenPath); }
        catch (Exception ex) { reason = "unreadable: " + ex.Message; return null; }
        // The signature is checked before the payload is parsed, so no unsigned content is ever
        // read as JSON.
        var pl = SignedEnvelope.Verify(tok);
        if (pl == null) { reason = "bad signature"; return null; }
        try
        {
            var p = JsonSerializer.Deserialize<JsonElement>(pl);
            // Product is checked before device, so a token that is wrong on both counts reports
            // "another product".
            if (ServerHttp.Text(p, "product") != Product) reason = "another product";
            else if (ServerHttp.Text(p, "device") != DeviceId) reason = "another device";
            else return p;
        }
        catch (JsonException) { reason = "unreadable payload"; }
        return null;
    }

    public Task<(bool ok, string message)> RegisterAsync(string email, string key) =>
        AskForTokenAsync("license", new() { ["email"] = email, ["key"] = key });

    public Task<(bool ok, string message)> RegisterTrialAsync() => AskForTokenAsync("trial", new());

    /// <summary>Asks the server for a licence or trial token; only a verified reply for this device is stored.</summary>
    private async Task<(bool ok, string message)> AskForTokenAsync(string typ, Dictionary<string, object?> body)
    {
        // These keys are written after the caller's entries, so they replace any same-named keys
        // in body.
        body["typ"] = typ; body["product"] = Product; body["device"] = DeviceId;
        (string? token, JsonElement p, string? error) reply;
        // Only network and timeout failures become a message here; any other exception reaches the
        // caller.
        try { reply = await ServerHttp.PostSignedAsync("/register", body).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return (false, "Could not reach the license server: " + ex.Message); }
        if (reply.token == null) return (false, "The license server refused the request: " + reply.error);
        // The reply is checked for this device before anything is written, so a refused reply
        // never replaces the stored token.
        if (ServerHttp.Text(reply.p, "device") != DeviceId) return (false, "The license server's reply is for another device.");

        Directory.CreateDirectory(GlobalSettings.Dir);
        // Overwrites any earlier token, even one that was still valid.
        File.WriteAllText(TokenPath, reply.token);
        // ok is taken from re-reading the file just written, so it also needs a signature that
        // verifies and an expiry that has not passed; an already expired token returns false with
        // the Expired message.
        Evaluate();
        return (State is LicenseState.Licensed or LicenseState.Trial, Message);
    }

    /// <summary>The licence's device seats, as the server reports them for the stored token.</summary>
    public async Task<ActivationInfo> GetActivationsAsync()
    {
        // Reached stays false only when the HTTP call throws; every later outcome sets it.
        var info = new ActivationInfo();
        string tok;
        try { tok = File.ReadAllText(TokenPath); }
        catch (Exception ex) { info.Reached = true; info.Error = "No stored license: " + ex.Message; return info; }
        var body = new Dictionary<string, object?> { ["typ"] = "activations", ["product"] = Product, ["device"] = DeviceId, ["token"] = tok };
        (string? token, JsonElement p, string? error) reply;
        try { reply = await ServerHttp.PostSignedAsync("/activations", body).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { info.Error = ex.Message; return info; }
        info.Reached = true;
        if (reply.token == null) { info.Error = reply.error; return info; }
        // A reply for another device gives the same refusal as in AskForTokenAsync.
        if (ServerHttp.Text(reply.p, "device") != DeviceId) { info.Error = "The license server's reply is for another device."; return info; }
        // Parsed into a separate instance and then copied across, so the Reached, Ok and Error
        // already set on info are kept.
        try { JsonSerializer.Deserialize<ActivationInfo>(reply.p, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!.CopyTo(info); }
        catch (JsonException ex) { info.Error = "Unreadable reply: " + ex.Message; return info; }
        // Set only after the reply was parsed, so Ok implies Reached and Error is null.
        info.Ok = true;
        return info;
    }
}

/// <summary>The seats of a licence: how many are used, and by which devices.</summary>
public sealed class ActivationInfo
{
    public bool Reached { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<Activation> Activations { get; set; } = new();
    public int Used { get; set; }
    public int Max { get; set; }
    /// <summary>
    /// Clamped at zero: Max 3 with Used 5 gives 0, not -2.
    /// </summary>
    public int Left => Math.Max(0, Max - Used);
    public string? Email { get; set; }
    public string? Contact { get; set; }

    /// <summary>
    /// Copies only the seat data fields, leaving the target's status fields unchanged.
    /// </summary>
    internal void CopyTo(ActivationInfo o) { o.Activations = Activations; o.Used = Used; o.Max = Max; o.Email = Email; o.Contact = Contact; }
}

/// <summary>One device that holds a seat.</summary>
public sealed class Activation
{
    public string Device { get; set; } = "";
    public string Name { get; set; } = "";
    public string Activated { get; set; } = "";
}
