/*
 * Full-screen topmost overlay on the primary screen that shows each window from Shell.Windows as a
 * tile with a live DWM thumbnail, its app icon and title. Open is gated on License.Pro, and the
 * static current field keeps a single instance that Toggle either shuts or opens. The constructor
 * lays out tiles in Build and records each preview rectangle in DIPs. OnSourceInitialized captures
 * the window handle, Loaded registers thumbnails against it, and PlaceThumbs scales them into
 * those rectangles in physical pixels. Every way out goes through Shut, and Closed unregisters the
 * thumbnails.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace MultiDock
{
    public class MissionControl : Window
    {
        /// <summary>
        /// MX and MY are the outer margins of the tile grid in DIPs; Pad insets the preview inside
        /// each tile; TitleH is the title row height.
        /// </summary>
        const double MX = 72, MY = 64, Pad = 14;
        const double TitleH = 26;

        static readonly Brush Dim = new SolidColorBrush(Color.FromArgb(230, 14, 14, 18));
        static readonly Brush HostBg = new SolidColorBrush(Color.FromArgb(48, 128, 128, 136));
        static readonly Brush Hot = new SolidColorBrush(Color.FromArgb(85, 156, 156, 176));
        static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(236, 236, 240));

        static MissionControl current;

        /// <summary>
        /// Host is the preview area in window DIPs; Thumb stays zero until registration succeeds.
        /// </summary>
        class Cell { public WinInfo Win; public IntPtr Thumb; public Rect Host; }

        readonly List<Cell> cells = new List<Cell>();
        readonly Canvas canvas = new Canvas();
        IntPtr self;
        bool closing;
        /// <summary>
        /// K is Program.Dpi, used as pixels per DIP: DIPs times K gives pixels.
        /// </summary>
        readonly double Wdip, Hdip, K;

        public static bool IsOpen { get { return current != null; } }

        public static void Toggle()
        {
            if (current != null) current.Shut(); else Open();
        }

        public static void Open()
        {
            // Pro feature.
            if (!License.Pro) { BuyWindow.Open(); return; }
            // A second Open while the overlay is shown does nothing.
            if (current != null) return;
            List<WinInfo> wins = Shell.Windows();
            current = new MissionControl(wins);
            current.Show();
            IntPtr h = new WindowInteropHelper(current).Handle;
            // Brought to the foreground after Show so key presses reach it; losing activation
            // later closes it.
            Native.ForceForeground(h);
        }

        MissionControl(List<WinInfo> wins)
        {
            WindowStyle = WindowStyle.None;
            // Not layered: DWM draws no thumbnails on a per-pixel transparent window. The see-through
            // dim comes from the blur set in OnSourceInitialized, as on the dock's backdrop plate.
            AllowsTransparency = false;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            FontFamily = Ui.Font;
            Title = "MultiDock";

            System.Drawing.Rectangle a = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            K = Program.Dpi;
            Left = a.Left / K; Top = a.Top / K;
            // Screen bounds are in pixels; at K = 1.25 a 2560x1440 screen becomes 2048x1152 DIPs.
            Wdip = a.Width / K; Hdip = a.Height / K;
            Width = Wdip; Height = Hdip;

            Border back = new Border();
            back.Background = Dim;
            back.Width = Wdip; back.Height = Hdip;
            // The canvas has no background, so clicks that miss every tile fall through to this
            // backdrop and close the overlay.
            back.MouseLeftButtonDown += delegate { Shut(); };

            Grid stage = new Grid();
            stage.Children.Add(back);
            canvas.Width = Wdip;
            canvas.Height = Hdip;
            stage.Children.Add(canvas);
            Content = stage;

            if (wins.Count == 0) {
                TextBlock none = new TextBlock();
                none.Text = "No open windows";
                none.Foreground = Fg;
                none.FontSize = 20;
                none.HorizontalAlignment = HorizontalAlignment.Center;
                none.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumnSpan(none, 1);
                stage.Children.Add(none);
            } else {
                Build(wins);
            }

            PreviewKeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Key == Key.Escape || e.Key == Key.Up) Shut();
            };
            // Deactivation also follows a tile click or a close, where the closing flag in Shut
            // makes the extra call harmless.
            Deactivated += delegate { Shut(); };
            Loaded += delegate
            {
                foreach (Cell c in cells) {
                    // Needs self, which is set in OnSourceInitialized before Loaded. A failed
                    // registration leaves Thumb zero, and only the icon shows in that tile.
                    try { Native.DwmRegisterThumbnail(self, c.Win.Hwnd, out c.Thumb); }
                    catch { }
                }
                PlaceThumbs();
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            };
            Closed += delegate
            {
                // Clears current too, for closes that did not come through Shut.
                foreach (Cell c in cells) Release(c);
                if (current == this) current = null;
            };
        }

        void Build(List<WinInfo> wins)
        {
            int n = wins.Count;
            // Build only runs with at least one window. For 7 windows, cols = ceil(sqrt 7) = 3 and
            // rows = ceil(7/3) = 3.
            int cols = (int)Math.Ceiling(Math.Sqrt(n));
            int rows = (int)Math.Ceiling((double)n / cols);
            // Grid layout; a short last row is centred.
            double areaW = Wdip - 2 * MX, areaH = Hdip - 2 * MY;
            double cellW = areaW / cols, cellH = areaH / rows;

            for (int i = 0; i < n; i++) {
                int col = i % cols, row = i / cols;
                int inRow = Math.Min(cols, n - row * cols);
                // For 7 windows the last row holds 1, so offX = (3 - 1) * cellW / 2 = cellW, which
                // puts that tile in the middle column.
                double offX = (cols - inRow) * cellW / 2;
                double x = MX + col * cellW + (row == rows - 1 ? offX : 0);
                double y = MY + row * cellH;

                Cell cell = new Cell();
                cell.Win = wins[i];

                Border outer = new Border();
                // Leaves a 5 DIP gap on every side of each tile, which matches the +5 offsets
                // below.
                outer.Width = cellW - 10;
                outer.Height = cellH - 10;
                outer.CornerRadius = new CornerRadius(12);
                outer.Background = Brushes.Transparent;
                outer.Cursor = Cursors.Hand;
                Canvas.SetLeft(outer, x + 5);
                Canvas.SetTop(outer, y + 5);

                Grid g = new Grid();
                RowDefinition rd = new RowDefinition();
                RowDefinition tr = new RowDefinition();
                tr.Height = new GridLength(TitleH);
                g.RowDefinitions.Add(rd);
                g.RowDefinitions.Add(tr);

                Border host = new Border();
                host.CornerRadius = new CornerRadius(8);
                host.Background = HostBg;
                host.Margin = new Thickness(Pad, Pad, Pad, 4);
                Image fallback = new Image();
                fallback.Width = 56;
                fallback.Height = 56;
                fallback.HorizontalAlignment = HorizontalAlignment.Center;
                fallback.VerticalAlignment = VerticalAlignment.Center;
                // Uses the exe path when known, otherwise the shell apps-folder path built from
                // Aumid. Any failure leaves the icon empty.
                try { fallback.Source = Icons.Master(!string.IsNullOrEmpty(cell.Win.Exe) ? cell.Win.Exe : "shell:AppsFolder\\" + cell.Win.Aumid); } catch { }
                host.Child = fallback;
                g.Children.Add(host);

                // App icon and a single-line title beneath the preview.
                StackPanel strip = new StackPanel();
                strip.Orientation = Orientation.Horizontal;
                strip.HorizontalAlignment = HorizontalAlignment.Center;
                strip.VerticalAlignment = VerticalAlignment.Center;
                Image iconImg = new Image();
                iconImg.Width = 16; iconImg.Height = 16;
                iconImg.Margin = new Thickness(0, 0, 6, 0);
                // The title strip reuses the same icon source.
                iconImg.Source = fallback.Source;
                TextBlock lbl = new TextBlock();
                lbl.Text = cell.Win.Title;
                lbl.Foreground = Fg;
                lbl.FontSize = 12.5;
                lbl.TextTrimming = TextTrimming.CharacterEllipsis;
                lbl.MaxWidth = cellW - 60;
                lbl.VerticalAlignment = VerticalAlignment.Center;
                strip.Children.Add(iconImg);
                strip.Children.Add(lbl);
                Grid.SetRow(strip, 1);
                g.Children.Add(strip);

                // Close button, shown on hover.
                TextBlock closeX = new TextBlock();
                closeX.Text = "\uE8BB";
                closeX.FontFamily = (FontFamily)Ui.Res("IconFont");
                closeX.FontSize = 10;
                closeX.Foreground = Fg;
                Button closeBtn = new Button();
                closeBtn.Style = (Style)Ui.Res("Cell");
                closeBtn.Content = closeX;
                closeBtn.Width = 24; closeBtn.Height = 24;
                closeBtn.HorizontalAlignment = HorizontalAlignment.Left;
                closeBtn.VerticalAlignment = VerticalAlignment.Top;
                closeBtn.Margin = new Thickness(16, 16, 0, 0);
                closeBtn.Visibility = Visibility.Hidden;
                // Captured per iteration, so each tile's handlers act on their own window.
                IntPtr hw = cell.Win.Hwnd;
                // Closes the target window and then the overlay.
                closeBtn.Click += delegate { Shell.Close(hw); Shut(); };
                g.Children.Add(closeBtn);

                outer.Child = g;
                outer.MouseEnter += delegate { outer.Background = Hot; closeBtn.Visibility = Visibility.Visible; };
                outer.MouseLeave += delegate { outer.Background = Brushes.Transparent; closeBtn.Visibility = Visibility.Hidden; };
                outer.MouseLeftButtonUp += delegate
                {
                    // The overlay is shut before the chosen window is activated, so the topmost
                    // overlay is already going when that window comes forward.
                    Shut();
                    Shell.Activate(hw);
                };
                canvas.Children.Add(outer);

                // Mirrors the tile layout: the tile's offset, then Pad on three sides, 4 below the
                // host and the title row. A 400x300 cell gives 362 by 246 DIPs.
                cell.Host = new Rect(x + 5 + Pad, y + 5 + Pad, cellW - 10 - Pad * 2, cellH - 10 - Pad - 4 - TitleH);
                cells.Add(cell);
            }
        }

        void PlaceThumbs()
        {
            foreach (Cell c in cells) {
                // Tiles whose registration failed keep only their icon.
                if (c.Thumb == IntPtr.Zero) continue;
                try {
                    SIZE src;
                    // A zero return is success; a failed query or an empty source hides that
                    // thumbnail.
                    bool has = Native.DwmQueryThumbnailSourceSize(c.Thumb, out src) == 0 && src.cx > 0 && src.cy > 0;
                    DWM_THUMBNAIL_PROPERTIES p = new DWM_THUMBNAIL_PROPERTIES();
                    p.dwFlags = Native.DWM_TNP_RECTDESTINATION | Native.DWM_TNP_OPACITY |
                                Native.DWM_TNP_VISIBLE | Native.DWM_TNP_SOURCECLIENTAREAONLY;
                    p.opacity = 255;
                    p.fVisible = has ? 1 : 0;
                    // Shows the whole source window including its frame, not only the client area.
                    p.fSourceClientAreaOnly = 0;
                    if (has) {
                        // The destination rectangle is in physical pixels, so the DIP rectangle is
                        // scaled by K.
                        double w = c.Host.Width * K, h = c.Host.Height * K;
                        // Fits while keeping the aspect ratio: a 1920x1080 source in 362x246 gives
                        // s ≈ 0.1885, so 362x203.6, centred about 21 pixels down.
                        double s = Math.Min(w / src.cx, h / src.cy);
                        double dw = src.cx * s, dh = src.cy * s;
                        double x = c.Host.X * K + (w - dw) / 2, y = c.Host.Y * K + (h - dh) / 2;
                        p.rcDestination.Left = (int)Math.Round(x);
                        p.rcDestination.Top = (int)Math.Round(y);
                        p.rcDestination.Right = (int)Math.Round(x + dw);
                        p.rcDestination.Bottom = (int)Math.Round(y + dh);
                    }
                    Native.DwmUpdateThumbnailProperties(c.Thumb, ref p);
                } catch { }
            }
        }

        void Release(Cell c)
        {
            if (c.Thumb != IntPtr.Zero) {
                try { Native.DwmUnregisterThumbnail(c.Thumb); } catch { }
                // Zeroing makes a repeated Release do nothing.
                c.Thumb = IntPtr.Zero;
            }
        }

        void Shut()
        {
            // Shut can be reached from several handlers during one close, such as a click followed
            // by Deactivated, so only the first call acts.
            if (closing) return;
            closing = true;
            if (current == this) current = null;
            try { Close(); } catch { }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            self = new WindowInteropHelper(this).Handle;
            // A tool window stays out of the taskbar and Alt+Tab.
            Native.AddExStyle(self, Native.WS_EX_TOOLWINDOW);
            // A transparent composition background lets the blur set next show behind the dim
            // backdrop.
            HwndSource.FromHwnd(self).CompositionTarget.BackgroundColor = Colors.Transparent;
            Native.SetBlur(self, true, 0x30201C1C);
        }
    }
}
