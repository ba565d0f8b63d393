/*
 * Runs the main window's compare workflow. Open stores the two chosen paths, and CompareAsync
 * checks the license state, runs a binary or text diff on a worker thread and keeps the result in
 * _binary or _text. BuildPages, Filter and ShowDetail then turn that result into the report page,
 * the filtered function and string lists, and the detail pane. _cts is non-null only while a
 * comparison runs, so F5 and the Compare button cancel instead of starting a second run. The graph
 * half lays out FlowGraphBuilder's blocks and edges on canvases and keeps zoom and drag state in
 * _zoom, _dragFrom and _dragOffset.
 */
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.IO.Path;
using TrueDiffing.Diff;
using TrueDiffing.Licensing;

namespace TrueDiffing
{
    /// <summary>
    /// The main window: the two files, the comparison, and its results as a report page, a functions
    /// list with a code or graph detail pane, and a strings list.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        /// <summary>
        /// Both paths must be set before CompareAsync will run a comparison.
        /// </summary>
        private string? _fileA, _fileB;
        /// <summary>
        /// Set only while CompareAsync runs; while it exists, F5, Escape and the Compare button
        /// cancel rather than start.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// After a comparison at most one of these two fields holds a result; the other is set to
        /// null.
        /// </summary>
        private BinaryDiffResult? _binary;
        private TextDiffResult? _text;
        /// <summary>
        /// Rebuilt from the binary result after each comparison, and left empty after a text
        /// comparison, as is _strs.
        /// </summary>
        private List<FnItem> _fns = new();
        private List<StrRow> _strs = new();

        public MainWindow()
        {
            InitializeComponent();
            ThemeHelper.EnableDarkTitleBar(this);
            // New settings (a font size) apply at once: the pages are built again.
            GlobalSettings.Changed += BuildPages;
            // Unsubscribing on close stops GlobalSettings from calling BuildPages on a window that
            // is already closed.
            Closed += (_, _) => GlobalSettings.Changed -= BuildPages;
            // No result exists yet, so this first build shows the report page's prompt.
            BuildPages();
        }

        // ---------------- files and comparing ----------------

        private void Open(bool first)
        {
            var dlg = new OpenFileDialog { Title = first ? "Open the first file (the original)" : "Open the second file (the modified one)" };
            // Cancelling the dialog leaves both the stored path and the path box unchanged.
            if (dlg.ShowDialog(this) != true) return;
            // The path box and the field are assigned together, so the box shows the file that
            // will be compared.
            if (first) PathA.Text = _fileA = dlg.FileName;
            else PathB.Text = _fileB = dlg.FileName;
        }

        /// <summary>
        /// The method runs on the UI thread up to each await, and the diff runs on a pool thread.
        /// Progress&lt;T&gt; posts each report back to the context it was created on, so the
        /// progress bar and status text are updated on the UI thread.
        /// </summary>
        private async Task CompareAsync()
        {
            if (_fileA == null || _fileB == null)
            {
                StatusText.Text = "Open the first file (Ctrl+O) and the second file (Ctrl+Shift+O) first.";
                return;
            }
            // Comparing is locked unless a license or a running trial is in place.
            var lic = LicenseManager.Current;
            // When the user is neither licensed nor in a trial, the method returns even after
            // registration succeeds, so the user has to press F5 again.
            if (!lic.IsLicensed && lic.State != LicenseState.Trial)
            {
                if (App.Ask(this, lic.Message + "\n\nComparing needs a license or a running trial. Open registration now?",
                        "TrueDiffing - License required", MessageBoxImage.Warning))
                    lic.ShowRegistration(this);
                return;
            }

            var s = GlobalSettings.Instance;
            // Local copies let the worker lambdas keep the paths from the start of the run, even
            // if Open changes the fields during it.
            string a = _fileA, b = _fileB;
            // If either file is judged an executable, both files go through the binary diff; only
            // when neither is does the text diff run.
            bool binary = BinaryDiff.LooksLikeExecutable(a) || BinaryDiff.LooksLikeExecutable(b);
            // _cts is set before the first await, so a second F5 during the run finds it and
            // cancels.
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            var progress = new Progress<DiffProgress>(p => { Progress.Value = p.Fraction; StatusText.Text = p.Status; });
            CompareBtn.Content = "Cancel (F5)";
            try
            {
                // Each branch sets both fields in one tuple assignment, which clears the other
                // kind's result from any earlier comparison.
                if (binary)
                    (_binary, _text) = (await Task.Run(() => BinaryDiff.Compare(a, b, s.ShowUnchangedFunctions, progress, ct)), null);
                else
                    (_binary, _text) = (null, await Task.Run(() => TextDiff.Compare(a, b, s.IgnoreWhitespace, s.IgnoreBlankLineMoves, progress, ct)));
                // Rows are listed as added, then removed, modified and unchanged; a text
                // comparison leaves both lists empty.
                _fns = _binary == null ? new() : _binary.Added.Concat(_binary.Removed).Concat(_binary.Modified).Concat(_binary.Unchanged).Select(FnItem.From).ToList();
                _strs = _binary == null ? new() : _binary.Strings.Items.Select(StrRow.From).ToList();
                // Filter is called directly so the lists show the new rows even when the boxes
                // were already empty and no text change was raised.
                FnSearch.Clear(); StrSearch.Clear();
                Filter();
                BuildPages();
                StatusText.Text = "Comparison complete.";
            }
            catch (OperationCanceledException) { StatusText.Text = "Comparison cancelled."; }
            catch (Exception ex)
            {
                // A failed or cancelled run never reaches the assignments, so the previous result
                // stays in the fields and on the pages.
                StatusText.Text = "Comparison failed.";
                App.Show(this, ex.Message, "TrueDiffing - comparison failed", MessageBoxImage.Error);
            }
            finally
            {
                // This runs on every outcome, so _cts is null again and the next F5 starts a
                // comparison instead of cancelling.
                _cts.Dispose(); _cts = null;
                CompareBtn.Content = "Compare (F5)";
                Progress.Value = 0;
            }
        }

        private void Export()
        {
            // The names come from whichever result exists; if neither exists, nothing has been
            // compared yet.
            string? a = _binary?.FileA ?? _text?.FileA, b = _binary?.FileB ?? _text?.FileB;
            if (a == null) { StatusText.Text = "Compare two files first, then export the report."; return; }
            // The default file name joins both base names, e.g. app_v1.exe and app_v2.exe give
            // app_v1_vs_app_v2.html.
            var dlg = new SaveFileDialog
            {
                Filter = "HTML report (*.html)|*.html",
                FileName = $"{Path.GetFileNameWithoutExtension(a)}_vs_{Path.GetFileNameWithoutExtension(b)}.html"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The graphs setting decides whether flow graphs and their drawing script are
                // embedded in the report.
                File.WriteAllText(dlg.FileName, HtmlReport.Build(_binary, _text, Version, DateTime.UtcNow,
                    GlobalSettings.Instance.IncludeGraphsInReport), Encoding.UTF8);
                StatusText.Text = "Report written to " + dlg.FileName;
            }
            catch (Exception ex) { App.Show(this, ex.Message, "TrueDiffing - export failed", MessageBoxImage.Error); }
        }

        // ---------------- results ----------------

        private void BuildPages()
        {
            // The page shows the binary result if there is one, else the text result, else a
            // prompt; because it uses the current font size, a settings change rebuilds it.
            double fs = GlobalSettings.Instance.FontSize;
            ReportViewer.Document = _binary != null ? ReportView.BuildBinary(_binary, fs)
                : _text != null ? ReportView.BuildText(_text, fs)
                : ReportView.Empty("Open the first file (Ctrl+O) and the second file (Ctrl+Shift+O), then press F5 to compare.");
            // The detail pane is rebuilt as well, since it also depends on the font size and on
            // the current result.
            ShowDetail();
        }

        private void ShowDetail()
        {
            // The toggle decides which of the two detail views is visible. The graph canvas is
            // emptied on every call, so earlier graphs never stay behind the code view.
            bool graph = GraphToggle.IsChecked == true;
            CodeViewer.Visibility = graph ? Visibility.Collapsed : Visibility.Visible;
            GraphScroll.Visibility = graph ? Visibility.Visible : Visibility.Collapsed;
            GraphCanvas.Children.Clear();
            // With nothing selected, the pane explains what to do; the text differs without a
            // binary result, because only binary comparisons list functions.
            if (FnList.SelectedItem is not FnItem fn)
                CodeViewer.Document = ReportView.Empty(_binary != null ? "Select a function to see its code." : "Compare two executables to list their functions.");
            else if (graph)
                DrawGraphs(fn.Diff);
            else
                CodeViewer.Document = ReportView.BuildFunction(fn.Diff, GlobalSettings.Instance.FontSize);
        }

        private void OnFilter(object sender, TextChangedEventArgs e) => Filter();

        private void Filter()
        {
            // Functions match on their name or address, strings on their full text.
            FnList.ItemsSource = Matching(_fns, FnSearch.Text, f => f.Name + " " + f.Addr);
            StrList.ItemsSource = Matching(_strs, StrSearch.Text, r => r.Full);
        }

        /// <summary>
        /// An empty query returns the same list instance. Any other query returns a new list of
        /// case-insensitive substring matches, e.g. "init" matches "InitTable" but not "start".
        /// </summary>
        private static List<T> Matching<T>(List<T> all, string query, Func<T, string> text) =>
            query.Length == 0 ? all : all.Where(x => text(x).Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        /// <summary>
        /// Moves the selection and clamps it to the list: Up on the first item stays there, and
        /// Down with no selection (index -1) selects index 0.
        /// </summary>
        private static void Step(ListBox list, int by)
        {
            if (list.Items.Count == 0) return;
            list.SelectedIndex = Math.Clamp(list.SelectedIndex + by, 0, list.Items.Count - 1);
            list.ScrollIntoView(list.SelectedItem);
        }

        private void OnFunctionSelected(object sender, SelectionChangedEventArgs e) => ShowDetail();
        private void OnDetailMode(object sender, RoutedEventArgs e) => ShowDetail();

        // ---------------- keys and menus ----------------

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Every key starts out handled and only the default arm unmarks it, so base handling
            // runs only for keys that are not shortcuts.
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool inGraph = GraphScroll.IsVisible;
            // This is the list that belongs to the focused search box, or null when neither box
            // has focus; Up, Down and the second Escape arm act only when it is set.
            var search = Keyboard.FocusedElement == FnSearch ? FnList : Keyboard.FocusedElement == StrSearch ? StrList : null;
            e.Handled = true;
            switch (e.Key)
            {
                case Key.O when ctrl: Open(first: !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); break;
                case Key.S when ctrl: Export(); break;
                // F5 toggles: it cancels a running comparison or starts one without awaiting it,
                // and CompareAsync reports its own errors.
                case Key.F5: if (_cts != null) _cts.Cancel(); else _ = CompareAsync(); break;
                // The Escape arms are tried in order, so a running comparison is cancelled before
                // any search box is cleared.
                case Key.Escape when _cts != null: _cts.Cancel(); break;
                // The cast holds because search is non-null only when focus is on one of the two
                // search boxes.
                case Key.Escape when search != null: ((TextBox)Keyboard.FocusedElement).Clear(); break;
                // Ctrl+F focuses the functions search on tab index 1 or the strings search on tab
                // index 2, and does nothing on any other tab.
                case Key.F when ctrl:
                    (Tabs.SelectedIndex == 1 ? FnSearch : Tabs.SelectedIndex == 2 ? StrSearch : null)?.Focus();
                    break;
                case Key.Up when search != null: Step(search, -1); break;
                case Key.Down when search != null: Step(search, 1); break;
                case Key.G when ctrl: GraphToggle.IsChecked = GraphToggle.IsChecked != true; break;
                // The zoom keys act only while the graph is visible, and they zoom about the
                // centre of the viewport.
                case Key.OemPlus or Key.Add when ctrl && inGraph: ZoomAbout(_zoom * ZoomStep, Center()); break;
                case Key.OemMinus or Key.Subtract when ctrl && inGraph: ZoomAbout(_zoom / ZoomStep, Center()); break;
                case Key.D0 or Key.NumPad0 when ctrl && inGraph: Fit(); break;
                case Key.D1 or Key.NumPad1 when ctrl && inGraph: ZoomAbout(1, Center()); break;
                default: e.Handled = false; break;
            }
            if (!e.Handled) base.OnPreviewKeyDown(e);
        }

        private void OnOpenFirst(object sender, RoutedEventArgs e) => Open(first: true);
        private void OnOpenSecond(object sender, RoutedEventArgs e) => Open(first: false);
        /// <summary>
        /// This is the same start-or-cancel toggle as F5.
        /// </summary>
        private void OnCompare(object sender, RoutedEventArgs e) { if (_cts != null) _cts.Cancel(); else _ = CompareAsync(); }
        private void OnExport(object sender, RoutedEventArgs e) => Export();
        private void OnExit(object sender, RoutedEventArgs e) => Close();
        private void OnSettings(object sender, RoutedEventArgs e) => new SettingsWindow { Owner = this }.ShowDialog();
        private void OnShortcuts(object sender, RoutedEventArgs e) => new ShortcutsWindow { Owner = this }.ShowDialog();
        private void OnRegister(object sender, RoutedEventArgs e) => LicenseManager.Current.ShowRegistration(this);
        private void OnActivations(object sender, RoutedEventArgs e) => new ActivationsWindow { Owner = this }.ShowDialog();
        /// <summary>
        /// The check is started without awaiting; CheckAsync shows its own messages when it is not
        /// silent.
        /// </summary>
        private void OnCheckUpdates(object sender, RoutedEventArgs e) => _ = UpdateChecker.CheckAsync(this, silent: false);
        private void OnLegal(object sender, RoutedEventArgs e) => new LegalWindow { Owner = this }.ShowDialog();

        // ---------------- the function graph ----------------

        private const double ZoomStep = 1.2, GraphTitleH = 40, GraphGap = 40;
        /// <summary>
        /// If Cascadia Mono is not installed, WPF uses the next family in the list, Consolas.
        /// </summary>
        private static readonly FontFamily Mono = new("Cascadia Mono, Consolas");
        /// <summary>
        /// Mirrors GraphScale's ScaleX and ScaleY and stays between 0.1 and 4.
        /// </summary>
        private double _zoom = 1;
        /// <summary>
        /// _dragFrom is set only during a drag, and _dragOffset holds the scroll offsets from the
        /// moment the drag began.
        /// </summary>
        private Point? _dragFrom;
        private Point _dragOffset;

        /// <summary>The selected function's graphs, side by side for a modified function's primary and secondary.</summary>
        private void DrawGraphs(FuncDiff d)
        {
            // For returns one or two graphs; a null side is skipped.
            var (a, b) = FlowGraphBuilder.For(d);
            // x is the left edge of the next graph's column, and h is the tallest graph so far.
            double x = 0, h = 0;
            foreach (var g in new[] { a, b })
            {
                if (g == null) continue;
                // The title at y 0 and the optional note at y 18 sit in the GraphTitleH band above
                // each graph's canvas.
                Text(GraphCanvas, x, 0, $"{g.Name}  ({g.Side})  ·  {g.SubTitle}", Hex(FlowPalette.NodeTitle), FontWeights.SemiBold);
                if (g.Note != null) Text(GraphCanvas, x, 18, g.Note, Hex(FlowPalette.ModTitle), FontWeights.Normal);
                var c = new Canvas { Width = g.Width, Height = g.Height };
                // Edges are added before blocks, so the blocks are drawn over the lines.
                foreach (var e in g.Edges) DrawEdge(c, e);
                foreach (var blk in g.Blocks) DrawBlock(c, blk);
                Canvas.SetLeft(c, x); Canvas.SetTop(c, GraphTitleH);
                GraphCanvas.Children.Add(c);
                // Each column is at least 300 wide. For example, graphs 200 and 500 wide put the
                // second graph at x 340 and make x 880 at the end.
                x += Math.Max(g.Width, 300) + GraphGap;
                h = Math.Max(h, g.Height);
            }
            // An explicit size lets the ScrollViewer scroll over every graph; Fit also reads this
            // size.
            GraphCanvas.Width = x;
            GraphCanvas.Height = h + GraphTitleH;
        }

        private static void DrawBlock(Canvas c, FlowBlock b)
        {
            // The fill, border and title colours come from the block's change kind, and the badge
            // reuses the border colour.
            var (fill, stroke, title) = FlowPalette.Node(b.Change);
            var head = new DockPanel { Height = FlowGraphBuilder.HeadH };
            var badge = new TextBlock { Text = FlowPalette.Badge(b.Change), Foreground = Hex(stroke), FontWeight = FontWeights.Bold };
            // The badge must be added before the label: a DockPanel's last child fills the
            // remaining space, so the label takes everything left of the badge.
            DockPanel.SetDock(badge, Dock.Right);
            head.Children.Add(badge);
            head.Children.Add(new TextBlock { Text = b.Label, Foreground = Hex(title), FontWeight = FontWeights.Bold });

            // With a fixed height and BlockLineHeight, every line is exactly LineH tall, the unit
            // FlowGraphBuilder uses for block sizes.
            var body = new TextBlock { LineHeight = FlowGraphBuilder.LineH, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
            foreach (var l in b.Lines)
            {
                // A break goes only between lines, so the body never ends with an empty line.
                if (body.Inlines.Count > 0) body.Inlines.Add(new LineBreak());
                body.Inlines.Add(new Run(l.Addr + "  ") { Foreground = Hex(FlowPalette.LineAddr) });
                body.Inlines.Add(new Run(l.Text) { Foreground = Hex(LineColour(l.Mark)) });
                if (l.Comment.Length > 0)
                    body.Inlines.Add(new Run("   ; " + l.Comment) { Foreground = Hex(FlowPalette.LineCmt) });
            }
            // Lines the builder left out are summed up in one dimmed line, e.g. "+12 more".
            if (b.HiddenLines > 0)
                body.Inlines.Add(new Run($"\n+{b.HiddenLines} more") { Foreground = Hex(FlowPalette.LineDim) });

            var panel = new DockPanel();
            // The head is docked to the top and the body is added last, so the body fills the rest
            // of the box.
            DockPanel.SetDock(head, Dock.Top);
            panel.Children.Add(head);
            panel.Children.Add(body);
            var box = new Border
            {
                Width = b.W, Height = b.H, Background = Hex(fill), BorderBrush = Hex(stroke), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(FlowGraphBuilder.PadX, FlowGraphBuilder.PadY, FlowGraphBuilder.PadX, FlowGraphBuilder.PadY),
                Child = panel, ToolTip = new TextBlock { Text = b.Tip, FontFamily = Mono },
            };
            // The font is set as an inherited property on the border, so every TextBlock inside
            // uses it.
            TextElement.SetFontFamily(box, Mono);
            TextElement.SetFontSize(box, FlowGraphBuilder.FontSize);
            Canvas.SetLeft(box, b.X); Canvas.SetTop(box, b.Y);
            c.Children.Add(box);
        }

        private static string LineColour(InsnMark m) => m switch
        {
            InsnMark.Added => FlowPalette.LineAdd,
            InsnMark.Removed => FlowPalette.LineRem,
            _ => FlowPalette.LineText,
        };

        private static void DrawEdge(Canvas c, FlowEdge e)
        {
            var brush = Hex(FlowPalette.Edge(e.Kind));
            var line = new Polyline { Stroke = brush, StrokeThickness = 1.4 };
            foreach (var p in e.Points) line.Points.Add(new Point(p.X, p.Y));
            c.Children.Add(line);
            // An edge with fewer than two points gets only its line and no arrow head.
            if (e.Points.Count < 2) return;
            // The arrow head sits on the last point, pointing along the last segment.
            var (from, to) = (e.Points[^2], e.Points[^1]);
            var dir = new Vector(to.X - from.X, to.Y - from.Y);
            // When the last two points are equal there is no direction, so no head is drawn.
            if (dir.Length == 0) return;
            dir.Normalize();
            // side is dir turned 90 degrees, giving a head 8 long and 8 wide. For a downward edge
            // ending at (100,50), the corners are (100,50), (96,42) and (104,42).
            var side = new Vector(-dir.Y, dir.X);
            var tip = new Point(to.X, to.Y);
            c.Children.Add(new Polygon { Fill = brush, Points = { tip, tip - dir * 8 + side * 4, tip - dir * 8 - side * 4 } });
        }

        private static void Text(Canvas c, double x, double y, string text, Brush brush, FontWeight weight)
        {
            var t = new TextBlock { Text = text, Foreground = brush, FontWeight = weight };
            Canvas.SetLeft(t, x); Canvas.SetTop(t, y);
            c.Children.Add(t);
        }

        /// <summary>
        /// Each call makes a new brush from the colour string and freezes it, which makes the brush
        /// read-only.
        /// </summary>
        private static Brush Hex(string hex)
        {
            var b = (Brush)new BrushConverter().ConvertFromString(hex)!;
            b.Freeze();
            return b;
        }

        // Zoom keeps the graph point under `at` (a point of the viewport) where it is.
        private void ZoomAbout(double zoom, Point at)
        {
            double old = _zoom;
            // The requested zoom is clamped, so repeated Ctrl+Plus stops at 4 and repeated
            // Ctrl+Minus stops at 0.1.
            _zoom = Math.Clamp(zoom, 0.1, 4);
            GraphScale.ScaleX = GraphScale.ScaleY = _zoom;
            // The layout is updated first, so the scroll extent reflects the new scale before the
            // offsets are set.
            GraphScroll.UpdateLayout();
            // For example, going from zoom 1 to 2 with at.X 100 and offset 50 moves content point
            // 150 to 300; the new offset of 200 keeps that point 100 from the viewport's left
            // edge.
            double f = _zoom / old;
            GraphScroll.ScrollToHorizontalOffset((GraphScroll.HorizontalOffset + at.X) * f - at.X);
            GraphScroll.ScrollToVerticalOffset((GraphScroll.VerticalOffset + at.Y) * f - at.Y);
        }

        private Point Center() => new(GraphScroll.ViewportWidth / 2, GraphScroll.ViewportHeight / 2);

        private void Fit()
        {
            // An unset Width is NaN, and NaN fails "is > 0", so nothing happens before a graph has
            // sized the canvas.
            if (GraphCanvas.Width is not > 0 || GraphCanvas.Height is not > 0) return;
            // The smaller ratio makes the whole canvas fit in both directions, e.g. an 800x600
            // viewport and a 1600x400 canvas give 0.5.
            ZoomAbout(Math.Min(GraphScroll.ViewportWidth / GraphCanvas.Width, GraphScroll.ViewportHeight / GraphCanvas.Height), default);
            GraphScroll.ScrollToHome();
        }

        private void OnGraphWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl, the wheel event is left for the ScrollViewer's normal scrolling.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            // Zooming about the pointer keeps the graph point under the cursor in place.
            ZoomAbout(e.Delta > 0 ? _zoom * ZoomStep : _zoom / ZoomStep, e.GetPosition(GraphScroll));
            e.Handled = true;
        }

        private void OnGraphDragStart(object sender, MouseButtonEventArgs e)
        {
            GraphScroll.Focus();
            _dragFrom = e.GetPosition(GraphScroll);
            _dragOffset = new Point(GraphScroll.HorizontalOffset, GraphScroll.VerticalOffset);
            // Capturing the mouse keeps move and button-up events coming to the canvas when the
            // pointer leaves it mid-drag.
            GraphCanvas.CaptureMouse();
        }

        private void OnGraphDrag(object sender, MouseEventArgs e)
        {
            if (_dragFrom is not { } from) return;
            var now = e.GetPosition(GraphScroll);
            // Offsets are computed from the drag's start, not step by step, so a drag 30 to the
            // right shows content 30 further left than where it began.
            GraphScroll.ScrollToHorizontalOffset(_dragOffset.X - (now.X - from.X));
            GraphScroll.ScrollToVerticalOffset(_dragOffset.Y - (now.Y - from.Y));
        }

        private void OnGraphDragEnd(object sender, MouseButtonEventArgs e)
        {
            _dragFrom = null;
            GraphCanvas.ReleaseMouseCapture();
        }
    }
}
