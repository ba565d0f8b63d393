/*
 * Checks for, downloads and starts a newer installer. A signed request returns the latest version,
 * a download URL and the installer's SHA-256. If that version is higher and the user agrees, the
 * installer is downloaded, its hash is checked against the signed one, and the file is written to
 * the temp folder and started, after which the application shuts down. Silent mode hides the
 * refused, up-to-date and error messages; the offer and a hash mismatch are still shown.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using TrueDiffing.Approval;

namespace TrueDiffing
{
    /// <summary>
    /// Asks the vendor's server for the newest version and, when it is newer than this one, offers to
    /// download and start its installer. Silent, it says nothing unless there is an update.
    /// </summary>
    public static class UpdateChecker
    {
        private const string Caption = "TrueDiffing - Updates";

        public static async Task CheckAsync(Window? owner, bool silent)
        {
            // The running entry assembly's version as three parts, or 0.0.0 when none is
            // available; the server compares against it.
            string current = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
            try
            {
                var (tok, p, error) = await ServerHttp.PostSignedAsync("/update",
                    new() { ["typ"] = "update", ["product"] = "truediffing", ["version"] = current });
                // A null token means the request was refused, and error is shown with the reason.
                if (tok == null) { if (!silent) App.Show(owner, "The update check was refused: " + error, Caption, MessageBoxImage.Warning); return; }
                string? latest = ServerHttp.Text(p, "version"), url = ServerHttp.Text(p, "url"), sha = ServerHttp.Text(p, "sha256");
                // The program counts as up to date when the reply's version is missing, cannot be
                // parsed or is not higher, or when there is no URL. For example, 1.5.0 against
                // 1.4.2 continues, while 1.4.2 against 1.4.2 stops.
                if (!Version.TryParse(latest, out var v) || v <= Version.Parse(current) || url == null)
                {
                    if (!silent) App.Show(owner, $"TrueDiffing {current} is the latest version.", Caption, MessageBoxImage.Information);
                    return;
                }
                string ask = $"TrueDiffing {latest} is available (you have {current}).\n\nDownload and install it now?";
                if (!App.Ask(owner, ask, Caption, MessageBoxImage.Question)) return;

                // The client uses ServerHttp's handler, like the check itself, and allows up to
                // five minutes for the download.
                using var hc = new HttpClient(ServerHttp.CreateHandler()) { Timeout = TimeSpan.FromMinutes(5) };
                byte[] setup = await hc.GetByteArrayAsync(url);
                // The installer must be the one the signed reply names.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(setup)), sha, StringComparison.OrdinalIgnoreCase))
                {
                    // A reply without sha256 also ends here, because null never equals the
                    // computed hex string.
                    App.Show(owner, "The downloaded installer does not match the signed update; it was not started.", Caption, MessageBoxImage.Error);
                    return;
                }
                // The file is named after the version, e.g. TrueDiffing-1.5.0-setup.exe in the
                // temp folder, and an existing file of that name is overwritten.
                string path = Path.Combine(Path.GetTempPath(), $"TrueDiffing-{latest}-setup.exe");
                await File.WriteAllBytesAsync(path, setup);
                // Shell execute starts the installer as a separate process, and the application
                // then shuts down.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                Application.Current?.Shutdown();
            }
            catch (Exception ex)
            {
                // Network, file and process-start failures all end up here, and are shown only
                // when the check is not silent.
                if (!silent) App.Show(owner, "Could not check for updates: " + ex.Message, Caption, MessageBoxImage.Warning);
            }
        }
    }
}
