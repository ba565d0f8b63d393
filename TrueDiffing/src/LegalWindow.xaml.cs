/*
 * Builds the legal notice when the window is constructed, turning each LegalNotice block into a
 * styled element appended to Body in the listed order. Headings, bullets, footnotes and plain
 * paragraphs differ in font size, colour and spacing, all drawn from theme resources. The report
 * button hands a prefilled mailto link to the system's mail handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TrueDiffing
{
    /// <summary>
    /// Legal notice. Shows the ownership / piracy-warning text and lets the user report infringement by e-mail.
    /// </summary>
    public partial class LegalWindow : Window
    {
        public LegalWindow()
        {
            InitializeComponent();
            ThemeHelper.EnableDarkTitleBar(this);
            BuildBody();
        }

        private void BuildBody()
        {
            foreach (var b in LegalNotice.Blocks)
            {
                switch (b.Kind)
                {
                    case LegalBlockKind.Heading:  Heading(b.Text);       break;
                    case LegalBlockKind.Bullet:   Bullet(b.Text);        break;
                    case LegalBlockKind.Footnote: Para(b.Text, true);    break;
                    // Any kind other than the three matched, including new ones, renders as a
                    // normal paragraph.
                    default:                      Para(b.Text);          break;
                }
            }
        }

        private void Heading(string text)
        {
            // Its top margin of 16 separates each heading from the block above it.
            Body.Children.Add(new TextBlock
            {
                Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Gold"), Margin = new Thickness(0, 16, 0, 4),
                TextWrapping = TextWrapping.Wrap
            });
        }

        private void Para(string text, bool small = false)
        {
            // Footnotes (small) get 10pt text, the secondary colour, no bottom gap and 15 line
            // height, against 11.5pt, 6 and 17 for normal paragraphs.
            Body.Children.Add(new TextBlock
            {
                Text = text, FontSize = small ? 10 : 11.5, Foreground = (Brush)FindResource(small ? "SubFg" : "Fg"),
                Margin = new Thickness(0, 0, 0, small ? 0 : 6), TextWrapping = TextWrapping.Wrap,
                LineHeight = small ? 15 : 17
            });
        }

        private void Bullet(string text)
        {
            // Left indent of 8 sets bullets in from paragraphs; LastChildFill lets the text take
            // the remaining width.
            var row = new DockPanel { Margin = new Thickness(8, 0, 0, 4), LastChildFill = true };
            var dot = new TextBlock
            {
                Text = "•", Foreground = (Brush)FindResource("Gold"), Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            // Added after the docked dot so it fills the rest of the row and its wrapped lines
            // stay aligned past the bullet.
            row.Children.Add(new TextBlock
            {
                Text = text, Foreground = (Brush)FindResource("Fg"), TextWrapping = TextWrapping.Wrap, LineHeight = 17
            });
            Body.Children.Add(row);
        }

        private void OnReport(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell pass the mailto link to the registered mail app;
                // if that fails, the empty catch leaves the click with no effect.
                Process.Start(new ProcessStartInfo("mailto:legal@vendor.example?subject=TrueDiffing%20-%20Piracy%20report") { UseShellExecute = true });
            }
            catch { }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
