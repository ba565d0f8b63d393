/*
 * Runs LicenseManager.Current against token files in the temporary settings folder and reads the
 * state that results. Store writes or deletes the token and evaluates again, so each test sets its
 * own starting state.
 */
using System.Text;
using TrueDiffing.Licensing;
using Xunit;

namespace TrueDiffing.Tests;

/// <summary>The licence checks Program runs before a compare; the stored files live in a temporary folder.</summary>
public class LicensingTests
{
    /// <summary>
    /// Assumes LicenseManager keeps its token at this same place, below the folder set up by
    /// TestFiles.
    /// </summary>
    static readonly string TokenPath = Path.Combine(TestFiles.SettingsDir, "license.token");

    static void Store(string? token)
    {
        Directory.CreateDirectory(TestFiles.SettingsDir);
        // Deleting a file that does not exist does not throw, so Store(null) is safe to repeat.
        if (token == null) File.Delete(TokenPath); else File.WriteAllText(TokenPath, token);
        // Needed because Current evaluated the file once already; the task is already complete, so
        // blocking on it cannot deadlock.
        LicenseManager.Current.InitializeAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void NoStoredLicenseIsUnlicensed()
    {
        Store(null);

        Assert.Equal(LicenseState.Unlicensed, LicenseManager.Current.State);
        Assert.False(LicenseGate.Licensed);
        Assert.False(LicenseManager.Current.IsLicensed);
        Assert.NotEmpty(LicenseManager.Current.Message);
    }

    [Fact]
    public void ATokenThatFailsItsSignatureIsTampered()
    {
        // Trailing padding is removed from the payload text. It also has no "device", so it could
        // not pass ReadStored even with a valid signature.
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "{\"typ\":\"license\",\"product\":\"truediffing\",\"email\":\"a@b.c\",\"exp\":4102444800}")).TrimEnd('=');
        try
        {
            // The signature was never made for this payload, so SignedEnvelope.Verify fails, the
            // file exists, and Evaluate gives Tampered.
            Store($"{{\"data\":\"{payload}\",\"sig\":\"{Convert.ToBase64String(new byte[384])}\"}}");

            Assert.Equal(LicenseState.Tampered, LicenseManager.Current.State);
            Assert.False(LicenseGate.Licensed);
            // RequireGenuineOrThrow throws on the Tampered state itself, before it re-reads the
            // file.
            Assert.Throws<InvalidOperationException>(LicenseGate.RequireGenuineOrThrow);
        }
        finally { Store(null); }
    }

    [Fact]
    public async Task RegisteringWithoutTheServerFailsAndKeepsTheStoredState()
    {
        Store(null);

        // No licence server is reachable, so the request fails and RegisterAsync returns a message
        // instead of throwing.
        var (ok, message) = await LicenseManager.Current.RegisterAsync("user@example.com", "AAAA-BBBB");
        var (trialOk, _) = await LicenseManager.Current.RegisterTrialAsync();

        Assert.False(ok);
        Assert.False(trialOk);
        Assert.StartsWith("Could not reach the license server", message);
        // A token is written only after a verified reply, so a failed request leaves no file.
        Assert.False(File.Exists(TokenPath));
        // Evaluate runs only after a token is stored, so the state from Store(null) is unchanged.
        Assert.Equal(LicenseState.Unlicensed, LicenseManager.Current.State);
    }
}
