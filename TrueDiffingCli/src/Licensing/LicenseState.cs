namespace TrueDiffing.Licensing;

/// The result of evaluating the installed license against the current clock.
public enum LicenseState
{
    /// A valid license is installed.
    Licensed,
    /// No license installed; trial running.
    Trial,
    /// Trial or license has run out.
    Expired,
    /// Stored state failed its integrity check.
    Tampered,
    /// Neither a trial nor a license is present.
    Unlicensed,
}
