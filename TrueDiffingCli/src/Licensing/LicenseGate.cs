namespace TrueDiffing.Licensing;

/// <summary>The checks a licensed command passes before it runs.</summary>
public static class LicenseGate
{
    /// <summary>True only while the current state is Licensed (a trial is not).</summary>
    public static bool Licensed => LicenseManager.Current.State == LicenseState.Licensed;

    /// <summary>Re-reads and re-verifies the stored token; throws when it no longer verifies or the state is Tampered.</summary>
    public static void RequireGenuineOrThrow()
    {
        var lic = LicenseManager.Current;
        if (lic.State == LicenseState.Tampered) throw new InvalidOperationException(lic.Message);
        if (lic.State is LicenseState.Licensed or LicenseState.Trial && LicenseManager.ReadStored(out string? reason) == null)
            throw new InvalidOperationException("the stored license no longer verifies (" + reason + ").");
    }
}
