// MultiDock - live-thumbnail group preview
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MultiDock
{
    // On-demand live previews: a popup exists only while the user holds an item with a
    // group over the dock. Each window gets a DWM thumbnail, which is GPU-composited, so
    // no pixels are copied into this process. Windows whose thumbnail has no usable size
    // (for example minimized ones) show their icon instead.
    public class PreviewPopup : GlassWindow
    {
        /// <summary>
        /// Sizes in device-independent units: each thumbnail box is BoxW by BoxH, with Pad on its
        /// sides and bottom and a HeadH title row above it.
        /// </summary>
        const double BoxW = 204, BoxH = 126, Pad = 8, HeadH = 24, Edge = 6;

        /// <summary>
        /// The one open popup, if any. Show and CloseCurrent replace it. The Closed handler clears
        /// it only while it still points at that instance, so a newer popup is not dropped.
        /// </summary>
        static PreviewPopup current;
        public static DockItem CurrentItem { get { return current == null ? null : current.item; } }
        public static bool IsOpen { get { return current != null; } }
        public static bool IsOpenFor(DockWindow d) { return current != null && current.dock == d; }

        /// <summary>
        /// Showing again for the same item does nothing, so repeated hover calls keep the popup
        /// that is already open. Any other popup is closed first, and an item with no windows gets
        /// no popup. The dock is kicked here and again when the popup closes.
        /// </summary>
        public static void Show(DockWindow dock, DockItem item)
        {
            if (current != null && current.item == item) return;
            CloseCurrent();
            if (item.Wins.Count == 0) return;
            current = new PreviewPopup(dock, item);
            current.Show();
            dock.Kick();
        }
        public static void CloseCurrent()
        {
            // current is cleared before SafeClose, so the Closed handler and any call to Show made
            // during the close see no open popup.
            var c = current; if (c == null) return;
            current = null; c.SafeClose();
        }

        readonly DockWindow dock;
        readonly DockItem item;
        readonly List<Cell> cells = new List<Cell>();
        readonly StackPanel panel = new StackPanel();
        readonly DispatcherTimer timer = new DispatcherTimer();
        class Cell
        {
            public WinInfo Win;
            public IntPtr Thumb;
            public Border Outer, Host;
            public UIElement Fallback;
        }

        readonly bool horizontal;
        IntPtr self;
        DateTime lastIn = DateTime.Now;

        PreviewPopup(DockWindow dock, DockItem item) : base(false)
        {
            this.dock = dock; this.item = item;
            ShowActivated = false; Focusable = false;
            string edge;
            dock.ItemAnchor(item, true, out edge);
            // Only the edge reported by ItemAnchor is used here. Bottom or Top lays the boxes out
            // in a row, and any other edge lays them out in a column.
            horizontal = edge == "Bottom" || edge == "Top";

            // How many boxes fit along the dock's own axis, so the popup stays on the screen.
            var mb = dock.MonitorBounds;
            double dpi = Program.Dpi;
            // Monitor length along the dock axis, converted from device pixels with Program.Dpi,
            // less 60. Example: 1920 px wide at dpi 1.0 gives 1860, and each horizontal box takes
            // 204 + 16 = 220, so cap is 8. Vertical docks divide by 170 instead. cap is never
            // below 1.
            double along = (horizontal ? mb.Width / dpi : mb.Height / dpi) - 60;
            int cap = Math.Max(1, (int)(along / (horizontal ? BoxW + 2 * Pad : 170)));

            panel.Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical;
            panel.Margin = new Thickness(6);
            foreach (var w in item.Wins)
            {
                // Windows past cap are left out of the popup rather than wrapped onto another
                // line.
                if (cells.Count >= cap) break;
                cells.Add(MakeCell(w));
            }
            Root.Child = panel;
            Arrange();

            timer.Interval = TimeSpan.FromMilliseconds(100);
            timer.Tick += (s, e) => Tick();
            // Registration needs this window's handle, which is set in OnSourceInitialized, and a
            // laid-out host to measure against, so it waits for Loaded.
            Loaded += (s, e) =>
            {
                foreach (var c in cells) Native.DwmRegisterThumbnail(self, c.Win.Hwnd, out c.Thumb);
                UpdateThumbs();
                timer.Start();
            };
            // Closing stops polling and unregisters every thumbnail still held.
            Closed += (s, e) =>
            {
                timer.Stop();
                foreach (var c in cells) Release(c);
                if (current == this) current = null;
                dock.Kick();
            };
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // WS_EX_NOACTIVATE, together with ShowActivated and Focusable set off, keeps the popup
            // from taking activation when it is shown or clicked.
            self = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Native.AddExStyle(self, Native.WS_EX_NOACTIVATE);
        }

        Cell MakeCell(WinInfo w)
        {
            var c = new Cell { Win = w };

            // Close x in the header, collapsed until the box is hovered.
            var head = new Grid { Height = HeadH, Width = BoxW };
            var title = Ui.Text(w.Title, 12, "Fg");
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(2, 0, 26, 0);
            head.Children.Add(title);
            var mark = new System.Windows.Controls.TextBlock();
            mark.Text = "\uE8BB"; mark.FontFamily = (FontFamily)Ui.Res("IconFont"); mark.FontSize = 9;
            mark.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Fg");
            var close = new Button { Style = (Style)Ui.Res("Cell"), Content = mark, Width = 22, Height = 22,
                HorizontalAlignment = HorizontalAlignment.Right, ToolTip = "Close window",
                Visibility = Visibility.Collapsed };
            // This closes the target window only. Tick removes the cell later, once the window is
            // gone or hidden.
            close.Click += (s, e) => Shell.Close(c.Win.Hwnd);
            head.Children.Add(close);

            c.Host = new Border { Width = BoxW, Height = BoxH, CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Color.FromArgb(0x26, 0x80, 0x80, 0x88)),
                Margin = new Thickness(0, 4, 0, 0) };
            var ico = Ui.Icon(item.IconPath, 48);
            ico.HorizontalAlignment = HorizontalAlignment.Center; ico.VerticalAlignment = VerticalAlignment.Center;
            // The icon fills the host until UpdateThumbs hides it. DWM draws the thumbnail over
            // the host's rectangle, not inside the WPF visual tree.
            c.Host.Child = ico; c.Fallback = ico;   // shown when there is no thumbnail

            var stack = new StackPanel { Width = BoxW };
            stack.Children.Add(head); stack.Children.Add(c.Host);
            c.Outer = new Border { Padding = new Thickness(Pad, 4, Pad, Pad), CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = stack };
            Brush hot = new SolidColorBrush(Color.FromArgb(0x38, 0x80, 0x80, 0x88));
            c.Outer.MouseEnter += (s, e) => { c.Outer.Background = hot; close.Visibility = Visibility.Visible; };
            c.Outer.MouseLeave += (s, e) => { c.Outer.Background = Brushes.Transparent; close.Visibility = Visibility.Collapsed; };
            c.Outer.MouseLeftButtonUp += (s, e) =>
            {
                IntPtr h = c.Win.Hwnd;   // capture before CloseCurrent nulls current
                CloseCurrent();
                Shell.Activate(h);
            };
            // Middle click closes the window itself.
            c.Outer.MouseDown += (s, e) =>
            {
                // Other buttons fall through, so a left click still reaches the MouseLeftButtonUp
                // handler that activates the window.
                if (e.ChangedButton == MouseButton.Middle)
                {
                    Shell.Close(c.Win.Hwnd);
                    e.Handled = true;
                }
            };
            panel.Children.Add(c.Outer);
            return c;
        }
        void Release(Cell c)
        {
            // A zero handle marks a cell that was never registered or was already released, so
            // calling Release again does nothing.
            if (c.Thumb != IntPtr.Zero)
            {
                try { Native.DwmUnregisterThumbnail(c.Thumb); } catch { }
                c.Thumb = IntPtr.Zero;
            }
        }

        void Arrange()
        {
            // n is at least 1, so an empty popup keeps the size of one box. Example, horizontal
            // with 3 cells: pw = 3 × 220 = 660 and ph = 126 + 16 + 24 = 166. Adding 14 to each
            // gives a popup of 674 by 180.
            int n = Math.Max(1, cells.Count);
            double pw = horizontal ? n * (BoxW + 2 * Pad) : BoxW + 2 * Pad;
            double ph = horizontal ? BoxH + 2 * Pad + HeadH : n * (BoxH + 2 * Pad + HeadH);
            Width = pw + 12 + 2; Height = ph + 12 + 2;
            string edge;
            Point a = dock.ItemAnchor(item, true, out edge);
            double left, top;
            // The popup sits above the anchor for a bottom dock, below it for a top dock, to its
            // right for a left dock, and to its left for any other edge. It is centred on the
            // anchor along the dock axis.
            if (edge == "Bottom") { left = a.X - Width / 2; top = a.Y - Height; }
            else if (edge == "Top") { left = a.X - Width / 2; top = a.Y; }
            else if (edge == "Left") { left = a.X; top = a.Y - Height / 2; }
            else { left = a.X - Width; top = a.Y - Height / 2; }
            // Clamp along both axes so the popup stays inside the monitor.
            var mb = dock.MonitorBounds; double dpi = Program.Dpi;
            // This keeps the popup 6 units inside the monitor. If the popup is wider or taller
            // than the monitor, Max wins and pins it to the left or top edge.
            Left = Math.Max(mb.Left / dpi + 6, Math.Min(mb.Right / dpi - Width - 6, left));
            Top = Math.Max(mb.Top / dpi + 6, Math.Min(mb.Bottom / dpi - Height - 6, top));
        }

        void UpdateThumbs()
        {
            double dpi = Program.Dpi;
            foreach (var c in cells)
            {
                if (c.Thumb == IntPtr.Zero) continue;
                try
                {
                    SIZE src;
                    // A thumbnail is shown only if the size query succeeds and the source is wider
                    // than zero and taller than 60 pixels. Otherwise it is hidden and the icon is
                    // shown instead.
                    bool has = Native.DwmQueryThumbnailSourceSize(c.Thumb, out src) == 0 && src.cx > 0 && src.cy > 60;
                    var props = new DWM_THUMBNAIL_PROPERTIES();
                    // dwFlags selects which fields DWM applies. When has is false, rcDestination
                    // stays zeroed and fVisible hides the thumbnail.
                    props.dwFlags = Native.DWM_TNP_RECTDESTINATION | Native.DWM_TNP_OPACITY | Native.DWM_TNP_VISIBLE | Native.DWM_TNP_SOURCECLIENTAREAONLY;
                    props.opacity = 255;
                    props.fVisible = has ? 1 : 0;
                    // Zero asks DWM to draw the whole window, frame included, not just the client
                    // area.
                    props.fSourceClientAreaOnly = 0;
                    if (has)
                    {
                        // Letterbox inside the box instead of stretching.
                        Point at = c.Host.TransformToAncestor(this).Transform(new Point(0, 0));
                        double bW = BoxW * dpi, bH = BoxH * dpi;   // box in device px
                        // Example at dpi 1 with a 1920x1080 source: min(204/1920, 126/1080) =
                        // 0.10625, so w = 204 and h ≈ 114.75. The thumbnail is then offset about
                        // 5.6 px down to centre it. A 100x80 source keeps scale 1 and is centred
                        // both ways.
                        double scale = Math.Min(1.0, Math.Min(bW / src.cx, bH / src.cy));  // never upscale past source
                        double w = src.cx * scale, h = src.cy * scale;
                        double x = at.X * dpi + (bW - w) / 2, y = at.Y * dpi + (bH - h) / 2;
                        props.rcDestination.Left = (int)Math.Round(x); props.rcDestination.Top = (int)Math.Round(y);
                        props.rcDestination.Right = (int)Math.Round(x + w); props.rcDestination.Bottom = (int)Math.Round(y + h);
                    }
                    Native.DwmUpdateThumbnailProperties(c.Thumb, ref props);
                    // Hidden rather than Collapsed, so the icon keeps its layout slot.
                    c.Fallback.Visibility = has ? Visibility.Hidden : Visibility.Visible;
                }
                catch { }
            }
        }

        void Tick()
        {
            bool changed = false;
            // The loop runs backwards so that RemoveAt does not shift indices not yet visited.
            for (int i = cells.Count - 1; i >= 0; i--)
            {
                var c = cells[i];
                bool show = Native.IsWindow(c.Win.Hwnd) && Native.IsWindowVisible(c.Win.Hwnd);
                if (!show) { Release(c); panel.Children.Remove(c.Outer); cells.RemoveAt(i); changed = true; }
            }
            if (cells.Count == 0 || !dock.IsVisible) { CloseCurrent(); return; }
            if (changed)
            {
                Arrange();
                // Thumbnail rectangles are computed at Loaded priority, after layout has applied
                // the new size from Arrange and moved the hosts.
                Dispatcher.BeginInvoke(new Action(UpdateThumbs), DispatcherPriority.Loaded);
            }
            // The cursor position is converted from device pixels to DIPs and compared with the
            // popup bounds widened by 10 on each side.
            POINT pt; Native.GetCursorPos(out pt); double dpi = Program.Dpi;
            double x = pt.X / dpi, y = pt.Y / dpi;
            bool over = x >= Left - 10 && x <= Left + Width + 10 && y >= Top - 10 && y <= Top + Height + 10;
            // Hovering the popup or this item on the dock refreshes lastIn. The popup closes only
            // after more than 320 ms outside both. With a 100 ms tick, that means it closes about
            // 320 to 420 ms after the cursor leaves.
            if (over || dock.HoverItem == item) { lastIn = DateTime.Now; return; }
            if ((DateTime.Now - lastIn).TotalMilliseconds > 320) CloseCurrent();
        }
    }
}
