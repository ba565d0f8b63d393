using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace TrueDiffing
{
    /// <summary>The dark look every window asks for, and keeping a window on the screen.</summary>
    public static class ThemeHelper
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Draws the window on the dark palette from App.xaml and asks the window manager for a dark
        /// title bar once the window has a handle. Where the attribute can't apply (an older Windows)
        /// the title bar simply stays light.
        /// </summary>
        public static void EnableDarkTitleBar(Window w)
        {
            w.Background = (Brush)w.FindResource("Bg");
            w.Foreground = (Brush)w.FindResource("Fg");
            w.SourceInitialized += (_, _) =>
            {
                try
                {
                    int on = 1;
                    DwmSetWindowAttribute(new WindowInteropHelper(w).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
            };
        }

        /// <summary>Shrinks the window so it fits within the screen's work area.</summary>
        public static void FitToWorkArea(Window w)
        {
            var area = SystemParameters.WorkArea;
            if (w.Height > area.Height) w.Height = area.Height;
            if (w.Width > area.Width) w.Width = area.Width;
        }
    }
}
