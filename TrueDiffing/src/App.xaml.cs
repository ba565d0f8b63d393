/*
 * Starts the application in a fixed order: error handler, release gate, licence initialisation, a
 * possible forced exit, launch notice, optional update check. The licence state decides the path.
 * Tampered with the block flag closes the app after one dialog. Trial, Expired and Tampered
 * otherwise each get a launch message, and the last two offer registration. Show and Ask wrap
 * message boxes so they attach to the main window when one exists.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace TrueDiffing
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Hooked first so exceptions raised on the UI thread during the rest of startup get a
            // dialog.
            DispatcherUnhandledException += OnUnhandled;
            TrueDiffing.Approval.ReleaseGate.EnforceAtStartup("TrueDiffing");
            // Validate the licence (if any) before deciding what state the app is in.
            try { await Licensing.LicenseManager.Current.InitializeAsync(); } catch { }

            // An install flagged as tampered, with the anti-analysis block set, may not run at all.
            if (Licensing.LicenseManager.Current.State == Licensing.LicenseState.Tampered
                && Licensing.LicenseManager.Current.AntiAnalysisBlock)
            {
                // Reached only when the state is Tampered and the block flag is also set.
                MessageBox.Show(Licensing.LicenseManager.Current.Message + "\n\nTrueDiffing will now close.",
                    "TrueDiffing - integrity check failed", MessageBoxButton.OK, MessageBoxImage.Error);
                // The process ends with exit code 94 once the user dismisses the dialog.
                Environment.Exit(94);
                return;
            }

            // A Tampered state without the block flag reaches this point and gets the locked
            // notice instead of an exit.
            NotifyLicenseOnLaunch();

            if (GlobalSettings.Instance.AutoUpdate)
            {
                // Runs only when the global setting is on, without user-facing prompts (silent),
                // and any exception thrown while starting the check is discarded so startup
                // finishes.
                try { UpdateChecker.CheckAsync(Current?.MainWindow, silent: true); } catch { }
            }
        }

        /// <summary>
        /// Tells the user where they stand with their licence as soon as the app opens,
        /// and can take them straight to registration (Help ▸ Register).
        /// </summary>
        private static void NotifyLicenseOnLaunch()
        {
            var lic = Licensing.LicenseManager.Current;
            // Owner may be null if no main window exists yet; Show and Ask then open unowned
            // boxes.
            var owner = Current?.MainWindow;

            if (lic.State == Licensing.LicenseState.Trial)
            {
                int left = lic.DaysLeft;
                // Singular only for exactly one day: 1 gives "1 day remaining", 0 or 5 give
                // "days".
                string unit = left == 1 ? "" : "s";
                string msg = $"You are using a TrueDiffing trial.\n\n{left} day{unit} remaining.\n\n"
                           + "Register a license key (Help ▸ Register) to keep using TrueDiffing once the trial ends.";
                Show(owner, msg, "TrueDiffing - Trial", MessageBoxImage.Information);
            }
            else if (lic.State == Licensing.LicenseState.Expired)
            {
                string msg = "Your TrueDiffing trial has ended and no valid license key was entered.\n\n"
                           + "TrueDiffing is now locked until you register. Enter your license key to continue.\n\n"
                           + "Open registration now?";
                // Registration opens only if the user answers Yes.
                if (Ask(owner, msg, "TrueDiffing - Trial expired", MessageBoxImage.Error))
                    lic.ShowRegistration(owner);
            }
            else if (lic.State == Licensing.LicenseState.Tampered)
            {
                string msg = lic.Message + "\n\nTrueDiffing is locked, but you can still enter a license key "
                           + "or update to the latest version.\n\nOpen registration now?";
                if (Ask(owner, msg, "TrueDiffing - License required", MessageBoxImage.Warning))
                    lic.ShowRegistration(owner);
            }
            // Other states get no launch notification.
        }

        /// <summary>
        /// Uses the owner overload only when an owner is given.
        /// </summary>
        internal static void Show(Window? owner, string msg, string caption, MessageBoxImage icon)
        { if (owner != null) MessageBox.Show(owner, msg, caption, MessageBoxButton.OK, icon); else MessageBox.Show(msg, caption, MessageBoxButton.OK, icon); }

        /// <summary>
        /// Returns true only for Yes; any other result counts as declining.
        /// </summary>
        internal static bool Ask(Window? owner, string msg, string caption, MessageBoxImage icon)
            => (owner != null ? MessageBox.Show(owner, msg, caption, MessageBoxButton.YesNo, icon) : MessageBox.Show(msg, caption, MessageBoxButton.YesNo, icon)) == MessageBoxResult.Yes;

        private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "TrueDiffing - unexpected error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the app running after showing just the exception message.
            e.Handled = true;
        }
    }
}
