/*
 * View-model rows for a diff view and three small WPF dialogs. FnItem and StrRow turn FuncDiff and
 * StringItem results into a badge, display text and a frozen brush, and StrRow also breaks
 * modified strings into coloured TextRun pieces for inline rendering. RegistrationWindow reads and
 * updates the shared LicenseManager.Current, re-reading its state after each request.
 * SettingsWindow edits a clone of GlobalSettings.Instance and saves it only on Save.
 * ShortcutsWindow builds its key-reference tables in code rather than markup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TrueDiffing.Diff;

namespace TrueDiffing
{
    /// <summary>One function entry: status + address + name.</summary>
    public sealed class FnItem
    {
        public required FuncDiff Diff { get; init; }
        public string Name { get; init; } = "";
        public string Addr { get; init; } = "";
        public string Badge { get; init; } = "";
        public Brush Color { get; init; } = Brushes.Gray;

        /// <summary>
        /// Builds a row from one function diff; only Added, Removed and Modified get their own
        /// badge, and every other change value falls to NO CHANGE.
        /// </summary>
        public static FnItem From(FuncDiff d)
        {
            // Name and address come from B when it is non-null, otherwise from A.
            var fn = d.B ?? d.A;
            var (badge, c) = d.Change switch
            {
                FuncChange.Added    => ("NEW", System.Windows.Media.Color.FromRgb(0x3F, 0xB9, 0x50)),
                FuncChange.Removed  => ("DEL", System.Windows.Media.Color.FromRgb(0xF8, 0x51, 0x49)),
                FuncChange.Modified => ("MOD", System.Windows.Media.Color.FromRgb(0xD6, 0xA8, 0x3A)),
                _                   => ("NO CHANGE", System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xB2)),
            };
            var brush = new SolidColorBrush(c);
            // A frozen brush is read-only, so WPF can share it without change tracking and use it
            // from any thread.
            brush.Freeze();
            return new FnItem { Diff = d, Name = fn.Name, Addr = fn.RvaHex, Badge = badge, Color = brush };
        }
    }

    /// <summary>One string entry — a status badge plus its text.</summary>
    public sealed class StrRow
    {
        public string Badge { get; init; } = "";
        public string Display { get; init; } = "";
        public string Full { get; init; } = "";
        public string Tip { get; init; } = "";
        public Brush Color { get; init; } = Brushes.Gray;
        public IReadOnlyList<TextRun> Runs { get; init; } = Array.Empty<TextRun>();

        /// <summary>
        /// Creates the shared static brushes below; freezing makes them immutable so one instance
        /// can serve every row.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }

        private static readonly Brush AddBrush = Frozen(0x3F, 0xB9, 0x50);
        private static readonly Brush RemBrush = Frozen(0xF8, 0x51, 0x49);
        private static readonly Brush ModBrush = Frozen(0xD6, 0xA8, 0x3A);
        private static readonly Brush Muted = Frozen(0x9A, 0xA4, 0xB0);

        /// <summary>
        /// Unlike FnItem.From there is no unchanged case: any change value other than Added or
        /// Removed is shown as MOD.
        /// </summary>
        public static StrRow From(StringItem s)
        {
            var (badge, brush) = s.Change switch
            {
                StringChange.Added    => ("NEW", AddBrush),
                StringChange.Removed  => ("DEL", RemBrush),
                _                     => ("MOD", ModBrush),
            };

            // For a modified string, render it as an inline diff so the user can see
            // exactly what changed rather than re-reading two near-identical strings.
            var runs = new List<TextRun>();
            // Display is plain text that mirrors what the runs show, so the tooltip matches the
            // coloured rendering.
            string display;
            if (s.Change == StringChange.Modified)
            {
                // InlineDiff.Compute returns segment lists for the old and new text; a segment
                // with Changed set is drawn bold, in the removed colour on the old side and the
                // added colour on the new side, and unchanged segments are muted.
                var (a, b) = InlineDiff.Compute(s.Old, s.New);
                foreach (var seg in a)
                    runs.Add(new TextRun(seg.Text, seg.Changed ? RemBrush : Muted, seg.Changed));
                // The arrow separator uses the same spacing as display, so the plain and coloured
                // forms line up.
                runs.Add(new TextRun("   →   ", ModBrush));
                foreach (var seg in b)
                    runs.Add(new TextRun(seg.Text, seg.Changed ? AddBrush : Muted, seg.Changed));
                display = $"{s.Old}   →   {s.New}";
            }
            else
            {
                // Added and removed strings are a single run in the badge colour, taken from Text
                // rather than Old or New.
                runs.Add(new TextRun(s.Text, brush));
                display = s.Text;
            }

            // Full joins both sides with a space, so text from either the old or the new string
            // appears in it.
            return new StrRow
            {
                Badge = badge,
                Display = display,
                Full = s.Old + " " + s.New,
                Tip = display,
                Color = brush,
                Runs = runs,
            };
        }
    }

    /// <summary>One coloured piece of a string row; Bold marks a changed part.</summary>
    public sealed record TextRun(string Text, Brush Brush, bool Bold = false);

}

namespace TrueDiffing
{
    public partial class RegistrationWindow : Window
    {
        public RegistrationWindow()
        {
            InitializeComponent();
            ThemeHelper.EnableDarkTitleBar(this);

            // Prefills any email already known to the license manager so the user does not retype
            // it.
            EmailBox.Text = Licensing.LicenseManager.Current.Email ?? "";
            ShowStatus();
        }

        /// <summary>
        /// Refreshes the status line and trial button from the current license; both handlers call
        /// it after their request so the window reflects the new state.
        /// </summary>
        private void ShowStatus()
        {
            var lic = Licensing.LicenseManager.Current;
            StatusText.Text = lic.Message;
            StatusText.Foreground = lic.State switch
            {
                Licensing.LicenseState.Licensed => (Brush)FindResource("Gold"),
                Licensing.LicenseState.Trial    => (Brush)FindResource("Accent"),
                _                               => (Brush)FindResource("Fg"),
            };

            // Trial is offered only while unlicensed; during a trial the same button re-requests
            // it under a different label.
            TrialBtn.IsEnabled = !lic.IsLicensed;
            TrialBtn.Content = lic.State == Licensing.LicenseState.Trial
                ? "Refresh trial" : "Start 7-day trial";
        }

        /// <summary>
        /// Async void is the form WPF event handlers take; both buttons stay disabled until the
        /// trial request returns, so it cannot be sent twice.
        /// </summary>
        private async void OnStartTrial(object sender, RoutedEventArgs e)
        {
            TrialBtn.IsEnabled = RegisterBtn.IsEnabled = false;
            ResultText.Foreground = (Brush)FindResource("SubFg");
            ResultText.Text = "Starting your 7-day trial…";

            var (ok, msg) = await Licensing.LicenseManager.Current.RegisterTrialAsync();
            ResultText.Text = msg;
            ResultText.Foreground = ok
                ? (Brush)FindResource("Gold")
                : new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75));
            // ShowStatus resets TrialBtn from the new license state, so only RegisterBtn needs
            // re-enabling explicitly.
            ShowStatus();
            RegisterBtn.IsEnabled = true;
            // Setting DialogResult also closes the window and is only allowed when it was opened
            // with ShowDialog; the caller sees true only after success.
            if (ok) { DialogResult = true; Close(); }
        }

        /// <summary>
        /// Disables only the register button during the request; the trial button keeps its earlier
        /// state until ShowStatus runs.
        /// </summary>
        private async void OnRegister(object sender, RoutedEventArgs e)
        {
            RegisterBtn.IsEnabled = false;
            ResultText.Foreground = (Brush)FindResource("SubFg");
            ResultText.Text = "Contacting the license server…";

            // Email and key are sent exactly as typed, without trimming.
            var (ok, msg) = await Licensing.LicenseManager.Current.RegisterAsync(EmailBox.Text, KeyBox.Text);
            ResultText.Text = msg;
            ResultText.Foreground = ok
                ? (Brush)FindResource("Gold")
                : new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75));
            ShowStatus();
            RegisterBtn.IsEnabled = true;

            if (ok) { DialogResult = true; Close(); }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}

namespace TrueDiffing
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            ThemeHelper.EnableDarkTitleBar(this);
            LoadFrom(GlobalSettings.Instance);
        }

        /// <summary>
        /// Copies settings into the controls; FontSize uses the invariant culture so the text
        /// parses back in OnSave regardless of the user's locale.
        /// </summary>
        private void LoadFrom(GlobalSettings s)
        {
            IgnoreWsChk.IsChecked = s.IgnoreWhitespace;
            IgnoreBlankMovesChk.IsChecked = s.IgnoreBlankLineMoves;
            ShowUnchangedChk.IsChecked = s.ShowUnchangedFunctions;
            IncludeGraphsChk.IsChecked = s.IncludeGraphsInReport;
            FontSizeBox.Text = s.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
            AutoUpdateChk.IsChecked = s.AutoUpdate;
        }

        /// <summary>
        /// Shows the defaults of a fresh GlobalSettings in the controls only; nothing is stored
        /// unless Save is then pressed.
        /// </summary>
        private void OnRestore(object sender, RoutedEventArgs e) => LoadFrom(new GlobalSettings());

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Editing a clone keeps any fields not on this form unchanged and leaves the live
            // instance untouched until Save succeeds.
            var s = GlobalSettings.Instance.Clone();
            // IsChecked is a nullable bool, so comparing with true maps both unchecked and
            // indeterminate to false.
            s.IgnoreWhitespace = IgnoreWsChk.IsChecked == true;
            s.IgnoreBlankLineMoves = IgnoreBlankMovesChk.IsChecked == true;
            s.ShowUnchangedFunctions = ShowUnchangedChk.IsChecked == true;
            s.IncludeGraphsInReport = IncludeGraphsChk.IsChecked == true;
            s.AutoUpdate = AutoUpdateChk.IsChecked == true;
            // Font size text that does not parse is ignored, keeping the previous value; for
            // example "12,5" fails under the invariant culture.
            if (double.TryParse(FontSizeBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var fs))
                s.FontSize = fs;
            s.Save();
            DialogResult = true;
            Close();
        }
    }
}

namespace TrueDiffing
{
    public partial class ShortcutsWindow : Window
    {
        /// <summary>
        /// One table entry: the key text for the left column and its description for the right.
        /// </summary>
        readonly record struct Shortcut(string Keys, string What);

        public ShortcutsWindow()
        {
            InitializeComponent();
            ThemeHelper.EnableDarkTitleBar(this);
            // Keeps the window inside the screen's work area, since the tables can be taller than
            // a small display.
            ThemeHelper.FitToWorkArea(this);

            Fill(FilesRows,
                new Shortcut("Ctrl+O",        "Open the first file (the original)"),
                new Shortcut("Ctrl+Shift+O",  "Open the second file (the modified one)"));

            Fill(CompareRows,
                new Shortcut("F5",     "Run the comparison - press again to cancel it"),
                new Shortcut("Esc",    "Cancel the running comparison, or clear the search box you are in"),
                new Shortcut("Ctrl+S", "Export the self-contained HTML report"));

            Fill(ResultRows,
                new Shortcut("Ctrl+F",   "Jump to the search box of the tab you are on"),
                new Shortcut("↑  ↓",     "Step through the list - works from inside the search box too"),
                new Shortcut("Ctrl+G",   "Switch the detail pane between Code and Graph"));

            Fill(ZoomRows,
                new Shortcut("Ctrl  +", "Zoom in"),
                new Shortcut("Ctrl  −", "Zoom out"),
                new Shortcut("Ctrl+0", "Fit the graph to the panel"),
                new Shortcut("Ctrl+1", "Actual size (100 %)"));

            Fill(GraphRows,
                new Shortcut("Ctrl+wheel", "Zoom about the mouse pointer"),
                new Shortcut("Drag",       "Pan the graph"),
                new Shortcut("←  ↑  →  ↓", "Pan the graph"),
                new Shortcut("PgUp  PgDn", "Pan a screenful at a time"),
                new Shortcut("Home  End",  "Jump to the top / bottom of the graph"),
                new Shortcut("Hover",      "Show a block's full, untruncated disassembly"));
        }

        /// <summary>
        /// Adds its two columns on every call, so each grid must be filled only once; column 0
        /// sizes to the widest key and column 1 takes the rest.
        /// </summary>
        private void Fill(Grid grid, params Shortcut[] rows)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < rows.Length; i++)
            {
                // Row i gets an auto-height row, and both cells are placed in it, so the keys and
                // descriptions stay paired.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var key = new Border { Style = (Style)FindResource("Key") };
                key.Child = new TextBlock { Text = rows[i].Keys, Style = (Style)FindResource("KeyText") };
                Grid.SetRow(key, i); Grid.SetColumn(key, 0);
                grid.Children.Add(key);

                var desc = new TextBlock { Text = rows[i].What, Style = (Style)FindResource("Desc") };
                Grid.SetRow(desc, i); Grid.SetColumn(desc, 1);
                grid.Children.Add(desc);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
