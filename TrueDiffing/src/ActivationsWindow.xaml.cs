/*
 * Shows how many device seats the registered licence uses, which devices hold them, and how many
 * are left. Each load, on open and on Refresh, first checks whether this device is licensed. An
 * unlicensed device gets a short hint without asking for activations. A licensed one clears the
 * old results, fetches activation data from LicenseManager, and fills the summary text, device
 * grid and note.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TrueDiffing.Licensing;

namespace TrueDiffing
{
    /// <summary>
    /// Shows how many of the licence's device seats are in use (and which devices), so a
    /// buyer can see why a further registration would be refused and free a seat.
    /// </summary>
    public partial class ActivationsWindow : Window
    {
        /// <summary>
        /// One shared error brush, used for failed fetches and for the no-seats-left state.
        /// </summary>
        private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75));

        public ActivationsWindow()
        {
            InitializeComponent();
            ThemeHelper.EnableDarkTitleBar(this);
            // Data is fetched once the window has loaded rather than in the constructor, so the
            // window appears before the awaited server call finishes.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Only the hint text differs between a trial and any other unlicensed state.
            if (!LicenseManager.Current.IsLicensed)
            {
                SeatsText.Text = "No license registered on this device.";
                SeatsText.Foreground = (Brush)FindResource("Fg");
                EmailText.Text = LicenseManager.Current.State == LicenseState.Trial
                    ? "You are on a trial. Register a license key (Help ▸ Register) to activate this device."
                    : "Register a license key (Help ▸ Register) first.";
                Grid.ItemsSource = null; NoteText.Text = "";
                return;
            }
            // Clearing the text and grid before the await means a refresh that then fails shows
            // only the error, not the previous device list.
            SeatsText.Text = "Loading…"; SeatsText.Foreground = (Brush)FindResource("Fg"); EmailText.Text = "";
            NoteText.Text = ""; Grid.ItemsSource = null;

            var info = await LicenseManager.Current.GetActivationsAsync();
            // Reached is tested before Ok: the first covers no answer at all, the second an answer
            // without usable data; both put the Error text, or nothing, in the note.
            if (!info.Reached) { SeatsText.Text = "Could not reach the license server."; SeatsText.Foreground = Red; NoteText.Text = info.Error ?? ""; return; }
            if (!info.Ok) { SeatsText.Text = "Activations unavailable."; SeatsText.Foreground = Red; NoteText.Text = info.Error ?? ""; return; }

            Grid.ItemsSource = info.Activations;
            SeatsText.Text = $"{info.Used} of {info.Max} device(s) used - {info.Left} remaining";
            // Left comes from the server, not computed here; e.g. Used 3, Max 3, Left 0 gives "3
            // of 3 device(s) used - 0 remaining" in red plus the contact note.
            SeatsText.Foreground = info.Left > 0 ? (Brush)FindResource("Gold") : Red;
            EmailText.Text = "Licensed to " + info.Email;
            NoteText.Text = info.Left > 0
                ? "Registering a new device uses one of the remaining slots."
                : "You have reached the device limit. To activate more devices, contact " + info.Contact + ".";
            NoteText.Foreground = info.Left > 0 ? (Brush)FindResource("SubFg") : Red;
        }

        /// <summary>
        /// Refresh reruns the whole load, including the licensed check.
        /// </summary>
        private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadAsync();
        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
