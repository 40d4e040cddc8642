/*
 * Provides two overlay windows for drags. Backdrop is a borderless, topmost, click-through plate
 * that callers move over a target rectangle with Place, tint with SetTint and hide with Park; it
 * remembers the last rectangle, so repeated Place calls with the same bounds skip the native call.
 * Ghost is one lazily built transparent window holding an image; Show sets the image and size, and
 * Follow keeps it centred on the pointer until Hide.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MultiDock
{
    /// <summary>
    /// A click-through, mostly invisible plate that shows where a drop would go.
    /// </summary>
    public class Backdrop : Window
    {
        /// <summary>
        /// Native handle, zero until OnSourceInitialized runs; each public method returns early
        /// while it is zero, so calls made before the window exists are dropped.
        /// </summary>
        IntPtr h;
        int ly, lw, lh;
        bool shown;
        int lx = int.MinValue;

        public Backdrop()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Background = Brushes.Transparent;
            // Starts tiny and far off-screen so showing the window puts nothing visible on screen
            // until a real position is set.
            Left = -32000; Top = -32000; Width = 10; Height = 10;
            Title = "MultiDock backdrop";
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Native.AddExStyle(h, Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            System.Windows.Interop.HwndSource.FromHwnd(h).CompositionTarget.BackgroundColor = Colors.Transparent;
            Native.RoundCorners(h, true);
        }

        public void SetTint(bool dark)
        {
            if (h == IntPtr.Zero) return;
            // Barely-there wash. It says "drop here" and nothing else.
            Native.SetBlur(h, true, dark ? 0x30201C1C : 0x30F8F6F6);
        }

        public void Place(int x, int y, int w, int hgt)
        {
            if (h == IntPtr.Zero) return;
            // Skips the native call when the plate is already visible at the same bounds; after
            // Park, shown is false, so the same bounds are applied again.
            if (shown && x == lx && y == ly && w == lw && hgt == lh) return;
            lx = x; ly = y; lw = w; lh = hgt;
            // The values go straight to SetWindowPos, so they are physical pixels, not WPF units.
            Native.SetWindowPos(h, IntPtr.Zero, x, y, w, hgt,
                Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_SHOWWINDOW);
            shown = true;
        }

        public void Park()
        {
            if (h == IntPtr.Zero || !shown) return;
            // Only hides; size and position stay, and the remembered rectangle lasts until the
            // next Place overwrites it.
            Native.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0,
                Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_HIDEWINDOW);
            shown = false;
        }
    }

    /// <summary>The icon dragged from the dock that follows the cursor while dragging.</summary>
    public static class Ghost
    {
        static Window w;
        static System.Windows.Controls.Image img;
        static double half;

        public static void Show(ImageSource src, double size)
        {
            if (w == null)
            {
                w = new Window();
                w.WindowStyle = WindowStyle.None;
                w.AllowsTransparency = true;
                w.Background = Brushes.Transparent;
                w.ShowInTaskbar = false;
                w.Topmost = true;
                w.ShowActivated = false;
                w.IsHitTestVisible = false;
                img = new System.Windows.Controls.Image();
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                w.Content = img;
                // Attached before the first Show, so the click-through and no-activate styles are
                // applied when the handle is created.
                w.SourceInitialized += delegate
                {
                    Native.AddExStyle(new System.Windows.Interop.WindowInteropHelper(w).Handle,
                        Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
                };
            }
            img.Source = src;
            img.Opacity = 0.9;
            w.Width = size; w.Height = size;
            half = size / 2f;
            Follow();
            w.Show();
        }

        public static void Follow()
        {
            if (w == null) return;
            POINT p; Native.GetCursorPos(out p);
            // GetCursorPos gives physical pixels, and dividing by Program.Dpi converts them to WPF
            // units. Cursor at (300, 200), Dpi 1.5 and size 64 put the window at Left 168, Top
            // about 101.3.
            w.Left = (p.X / Program.Dpi) - half;
            w.Top = (p.Y / Program.Dpi) - half;
        }

        public static void Hide() { if (w != null) w.Hide(); }
    }
}
