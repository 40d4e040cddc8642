/*
 * Drives the dock's widget tiles. Tick, called from the main loop, collects the widget kinds on
 * visible docks and starts or flags the media, weather and notification sources that they or the
 * island need. It reads CPU and memory while the system widget shows, and compares each kind's
 * state string with the last one; a change drops the cached tile and tells the caller to repaint.
 * Render then draws a 256-pixel tile for a kind, or a padlock face without Pro. Label gives the
 * hover text, Click opens the matching popup or system page, and Place positions a popup against
 * its dock item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MultiDock
{
    // The widgets: each is drawn by Widgets.Render and, when clicked, opens a
    // popup or the matching system page.

    public static class Widgets
    {
        /// <summary>
        /// Kinds and Names are parallel arrays: the name for Kinds[i] is Names[i].
        /// </summary>
        public static readonly string[] Kinds =
            { "w-clock", "w-calendar", "w-weather", "w-music", "w-system", "w-battery" };
        public static readonly string[] Names =
            { "Clock", "Calendar", "Weather", "Music", "System monitor", "Battery" };

        /// <summary>
        /// Any kind with the w- prefix counts as a widget, even one not listed in Kinds.
        /// </summary>
        public static bool Is(string kind) { return kind != null && kind.StartsWith("w-"); }
        public static string NameOf(string kind)
        {
            // Kinds not listed fall back to the generic name "Widget".
            int i = Array.IndexOf(Kinds, kind);
            return i < 0 ? "Widget" : Names[i];
        }

        // ---------- System numbers ----------

        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
        [DllImport("kernel32.dll")] static extern bool GetSystemTimes(
            out long idle, out long kernel, out long user);

        /// <summary>
        /// Last computed percentages and gigabytes, shared by the system tile, its label and its
        /// state key.
        /// </summary>
        public static int Cpu, Ram;
        public static double RamUsedGb, RamTotalGb;
        /// <summary>
        /// Counters from the previous GetSystemTimes call; they stay zero until the first
        /// successful reading.
        /// </summary>
        static long lastIdle, lastTotal;

        public static void ReadSystem()
        {
            try
            {
                // CPU is the busy share over the last poll, which is why there
                // has to be a second reading to take the difference against.
                long idle, kernelT, user;
                if (GetSystemTimes(out idle, out kernelT, out user))
                {
                    long total = kernelT + user;            // kernel already counts idle
                    long dTotal = total - lastTotal, dIdle = idle - lastIdle;
                    // The first reading only sets the baseline and leaves Cpu unchanged. Example:
                    // 1000 ticks of total time with 750 idle gives 25%; the result is clamped to
                    // 0..100.
                    if (lastTotal != 0 && dTotal > 0)
                        Cpu = (int)Math.Round(Math.Max(0, Math.Min(100,
                            100.0 * (dTotal - dIdle) / dTotal)));
                    lastTotal = total; lastIdle = idle;
                }

                var m = new MEMORYSTATUSEX();
                // dwLength must hold the struct size before the call, as the API requires.
                m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                if (GlobalMemoryStatusEx(ref m))
                {
                    Ram = (int)m.dwMemoryLoad;
                    // Bytes are divided by 2^30. A machine with 16 GiB total and 6 GiB available
                    // gives RamTotalGb 16 and RamUsedGb 10.
                    RamTotalGb = m.ullTotalPhys / 1073741824.0;
                    RamUsedGb = (m.ullTotalPhys - m.ullAvailPhys) / 1073741824.0;
                }
            }
            catch { }
        }

        // No battery (a desktop) is not an error. The docks still offer the
        // widget and it reads "AC".
        public static bool HasBattery(out int percent, out bool charging)
        {
            // These defaults are what callers see whenever the method returns false.
            percent = 100; charging = false;
            try
            {
                System.Windows.Forms.PowerStatus p = System.Windows.Forms.SystemInformation.PowerStatus;
                System.Windows.Forms.BatteryChargeStatus st = p.BatteryChargeStatus;
                // The no-system-battery flag, or a life fraction above 1, is treated as no
                // battery.
                if ((st & System.Windows.Forms.BatteryChargeStatus.NoSystemBattery) != 0 ||
                    p.BatteryLifePercent > 1f) return false;
                // BatteryLifePercent is a 0..1 fraction, so 0.835 becomes 84.
                percent = (int)Math.Round(p.BatteryLifePercent * 100);
                // Charging here means running on mains power, whether or not the battery is
                // actually filling.
                charging = p.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online;
                return true;
            }
            catch { return false; }
        }

        // ---------- States ----------

        static readonly Dictionary<string, string> lastKey = new Dictionary<string, string>();

        // Called from the main loop. Tells the caller which docks need to be
        // repainted this second, and starts/stops the things that watch the
        // outside world.
        public static bool Tick(List<DockWindow> docks)
        {
            bool dirty = false;

            // Each kind in use on a visible dock, listed once; widgets on hidden docks keep no
            // source running.
            var active = new List<string>();
            foreach (var dock in docks)
                if (dock.IsVisible)
                    foreach (var it in dock.Items)
                        if (Is(it.Cfg.Kind) && !active.Contains(it.Cfg.Kind))
                            active.Add(it.Cfg.Kind);

            bool mpOpen = MusicPopup.IsOpen, island = Island.Active;
            // Media starts when the music widget, its popup or the island needs it, and Wanted is
            // set false when none of them does.
            if (active.Contains("w-music") || mpOpen || island) Media.Start();
            Media.Wanted = active.Contains("w-music") || mpOpen || island;

            // CPU and memory are read only while a system tile is shown and the island is not
            // expanded.
            if (active.Contains("w-system") && !Island.IsExpanded) ReadSystem();

            // Weather follows the same pattern as media: it starts when the weather widget or the
            // island needs it, and Wanted is cleared otherwise.
            if (active.Contains("w-weather") || island) Weather.Start();
            Weather.Wanted = active.Contains("w-weather") || island;

            // Notifications only run while the island is there to show them
            // and its notes setting (Store.Cfg.IslandNotes) is on.
            Notifs.Wanted = island && Store.Cfg.IslandNotes;
            // Notifs.Wanted is always assigned, but Start is called only when it is true.
            if (Notifs.Wanted) Notifs.Start();

            foreach (string kind in active)
            {
                // A changed state string forgets the cached tile named "tile:" plus the kind and
                // marks the result dirty; the first tick for a kind always counts as a change.
                // Kinds that leave the docks keep their last string.
                string k = StateKeyGated(kind);
                if (!lastKey.TryGetValue(kind, out string prev) || prev != k)
                {
                    lastKey[kind] = k;
                    Icons.Forget("tile:" + kind);
                    dirty = true;
                }
            }
            return dirty;
        }

        // One string per widget that changes exactly when its face should.
        // Sits behind Pro so a drawn tile and a drawn locked tile can't share
        // a cache entry by accident.
        static string Gate(string key) { return License.Pro ? key : "locked"; }

        /// <summary>
        /// Each key changes only when the drawn face would: the clock every second, the calendar
        /// each day, music and weather when their Version moves, system when either whole
        /// percentage changes, and battery when presence, level or charging changes.
        /// </summary>
        static string StateKey(string kind)
        {
            var now = DateTime.Now;
            if (kind == "w-clock") return now.ToString("HHmmss");
            if (kind == "w-calendar") return now.ToString("yyyyMMdd");
            if (kind == "w-music") return Media.Current.Version.ToString();
            if (kind == "w-weather") return Weather.Current.Version.ToString();
            if (kind == "w-system") return Cpu + "|" + Ram;
            if (kind == "w-battery")
            {
                int p; bool c; bool b = Widgets.HasBattery(out p, out c);
                return b + "|" + p + "|" + c;
            }
            return "";
        }

        /// <summary>
        /// Without Pro every kind maps to the same key, so gaining or losing Pro changes the key
        /// and forces a redraw.
        /// </summary>
        static string StateKeyGated(string kind)
        {
            return License.Pro ? StateKey(kind) : "locked";
        }

        // ---------- Tooltip line ----------

        public static string Label(string kind)
        {
            // Returns null for non-widgets and for kinds that none of the branches handles.
            if (!Is(kind)) return null;
            var now = DateTime.Now;
            if (kind == "w-clock") return now.ToString("t") + "  ·  " + now.ToString("dddd");
            if (kind == "w-calendar") return now.ToString("D");
            if (kind == "w-music")
            {
                var m = Media.Current;
                if (!m.Has) return "Nothing is playing";
                return string.IsNullOrEmpty(m.Artist) ? m.Title : m.Title + "  —  " + m.Artist;
            }
            if (kind == "w-weather")
            {
                var w = Weather.Current;
                // Tried tells a failed attempt apart from one still in progress.
                if (!w.Has) return w.Tried ? "Weather is unavailable" : "Getting the weather…";
                return (string.IsNullOrEmpty(w.Place) ? "" : w.Place + "  ·  ")
                     + Weather.Deg(w.Temp) + "  " + Weather.Describe(w.Code);
            }
            if (kind == "w-system") return "CPU " + Cpu + "%  ·  Memory " + Ram + "%";
            if (kind == "w-battery")
            {
                int p; bool c;
                if (!Widgets.HasBattery(out p, out c)) return "Plugged in (no battery)";
                return "Battery " + p + "%" + (c ? "  ·  charging" : "");
            }
            return null;
        }

        // ---------- Click ----------

        public static void Click(DockWindow dock, DockItem it)
        {
            // Without Pro, a click opens the buy window instead of the widget's action. Clock and
            // calendar share one popup.
            if (!License.Pro) { BuyWindow.Open(); return; }
            string k = it.Cfg.Kind;
            if (k == "w-clock" || k == "w-calendar") CalendarPopup.Open(dock, it);
            else if (k == "w-music") MusicPopup.Open(dock, it);
            else if (k == "w-weather") WeatherPopup.Open(dock, it);
            else if (k == "w-system") { try { System.Diagnostics.Process.Start("taskmgr.exe"); } catch { } }
            else if (k == "w-battery") { try { Shell.Open("ms-settings:powersleep"); } catch { } }
        }

        // Put a popup above its icon, never off the edge of its own screen.
        public static void Place(Window win, DockWindow dock, DockItem item)
        {
            string edge;
            // ItemAnchor gives the anchor point and the edge the dock sits on; the popup opens
            // away from that edge.
            Point a = dock.ItemAnchor(item, out edge);
            double left, top;
            // Bottom puts the popup centred above the anchor, Top centred below it, Left to its
            // right; any other edge is treated as a right-hand dock and opens to the left.
            if (edge == "Bottom") { left = a.X - win.Width / 2; top = a.Y - win.Height; }
            else if (edge == "Top") { left = a.X - win.Width / 2; top = a.Y; }
            else if (edge == "Left") { left = a.X; top = a.Y - win.Height / 2; }
            else { left = a.X - win.Width; top = a.Y - win.Height / 2; }

            System.Drawing.Rectangle b = dock.MonitorBounds; double s = Program.Dpi;
            // Clamped to the dock's monitor with a 6-unit margin. On a 1920-pixel-wide monitor at
            // Dpi 1, a 300-wide popup asked to start at 1700 is pulled back to 1614.
            win.Left = Math.Max(b.Left / s + 6, Math.Min(b.Right / s - win.Width - 6, left));
            win.Top = Math.Max(b.Top / s + 6, Math.Min(b.Bottom / s - win.Height - 6, top));
        }

        // ==================== renderer ====================

        static readonly Typeface Face =
            new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                         FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        static readonly Typeface Regular =
            new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                         FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        static readonly Typeface Glyphs =
            new Typeface("Segoe Fluent Icons, Segoe MDL2 Assets");

        /// <summary>
        /// Each brush is frozen before it is returned.
        /// </summary>
        static Brush B(byte r, byte g, byte b)
        {
            var s = new SolidColorBrush(Color.FromRgb(r, g, b)); s.Freeze(); return s;
        }
        static Brush BA(byte a, byte r, byte g, byte b)
        {
            var s = new SolidColorBrush(Color.FromArgb(a, r, g, b)); s.Freeze(); return s;
        }
        static FormattedText Txt(string s, Typeface f, double size, Brush b)
        {
            // Text is shaped with the current UI culture and always laid out left to right.
            return new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, f, size, b);
        }
        static void Centre(DrawingContext dc, FormattedText t, double cx, double cy)
        {
            // Places the text so the centre of its measured box lands on (cx, cy).
            dc.DrawText(t, new Point(cx - t.Width / 2, cy - t.Height / 2));
        }

        /// <summary>
        /// The rounded plate inside the 256-pixel canvas has a 22-unit margin on each side, so its
        /// centre is (128, 128), the point every drawing below uses as its centre.
        /// </summary>
        static readonly Rect TileRect = new Rect(22, 22, 212, 212);
        const double TileRad = 48;

        static void Plate(DrawingContext dc, Color top, Color bottom)
        {
            dc.DrawRoundedRectangle(
                new LinearGradientBrush(top, bottom, 90), null,
                TileRect, TileRad, TileRad);
            var rim = new LinearGradientBrush(Color.FromArgb(72, 255, 255, 255),
                                              Color.FromArgb(0, 255, 255, 255), 90);
            // A 3-unit rim inset by 1.5 keeps the stroke inside the plate edge; it fades from a
            // white highlight at the top to nothing at the bottom.
            dc.DrawRoundedRectangle(null, new Pen(rim, 3), new Rect(23.5, 23.5, 209, 209), 46.5, 46.5);
        }

        static Pen Round(Brush b, double w)
        {
            return new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        }

        // A clock hand from the centre: positive length is the business end.
        static void Hand(DrawingContext dc, Pen p, double turns, double len, double tail)
        {
            // turns is a fraction of a full circle from twelve, clockwise. Example: 0.25 gives sx
            // 1 and sy 0, so the hand points right; tail extends past the centre the opposite way.
            double a = turns * Math.PI * 2;
            double sx = Math.Sin(a), sy = -Math.Cos(a);
            dc.DrawLine(p, new Point(128 - sx * tail, 128 - sy * tail),
                           new Point(128 + sx * len, 128 + sy * len));
        }
        static void Arc(DrawingContext dc, Pen p, double r, double share)
        {
            // Near-zero shares draw nothing and near-full ones draw a whole circle, since a single
            // arc cannot end on its own start point.
            if (share <= 0.002) return;
            if (share >= 0.999) { dc.DrawEllipse(null, p, new Point(128, 128), r, r); return; }
            double a = share * Math.PI * 2;
            var geo = new StreamGeometry();
            using (StreamGeometryContext c = geo.Open())
            {
                // The arc starts at twelve and sweeps clockwise; the large-arc flag is set past
                // half a turn, or the shorter way round would be drawn.
                c.BeginFigure(new Point(128, 128 - r), false, false);
                c.ArcTo(new Point(128 + r * Math.Sin(a), 128 - r * Math.Cos(a)),
                        new Size(r, r), 0, share > 0.5, SweepDirection.Clockwise, true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(null, p, geo);
        }

        // The one that actually paints: a 256 px tile for one widget, or the
        // locked face without Pro.
        public static BitmapSource Render(string kind)
        {
            // Everything is drawn into a DrawingVisual, which Grab then rasterises.
            var dv = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
            using (DrawingContext dc = dv.RenderOpen())
            {
                // Without Pro the padlock face replaces every kind.
                if (!License.Pro) { DrawLocked(dc, kind); dc.Close(); CloseDraw(dv); return Grab(dv); }
                // The final else draws the battery for any kind not matched before it, unknown
                // ones included.
                if (kind == "w-clock") DrawClock(dc);
                else if (kind == "w-calendar") DrawCalendar(dc);
                else if (kind == "w-music") DrawMusic(dc);
                else if (kind == "w-weather") DrawWeather(dc);
                else if (kind == "w-system") DrawSystem(dc);
                else DrawBattery(dc);
            }
            return Grab(dv);
        }

        // ---- the padlock face ----
        // A grey tile with a padlock. Deliberately not the widget's own face:
        // trying to use it should read as "that needs Pro", not as a stuck
        // value.
        static void CloseDraw(DrawingVisual dv) { }
        static BitmapSource Grab(DrawingVisual dv)
        {
            // 256 × 256 pixels at 96 DPI, so one drawing unit is one pixel; the bitmap is frozen
            // before it is returned.
            var bmp = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv); bmp.Freeze(); return bmp;
        }

        static void DrawLocked(DrawingContext dc, string kind)
        {
            Plate(dc, Color.FromRgb(0x33, 0x33, 0x38), Color.FromRgb(0x1a, 0x1a, 0x1d));
            // The glyph sits a little above centre and the widget's name below it.
            Centre(dc, Txt("\uE72E", Glyphs, 86, BA(0xE0, 255, 255, 255)), 128, 118);
            Centre(dc, Txt(NameOf(kind), Face, 22, BA(0xB0, 255, 255, 255)), 128, 188);
        }

        static void DrawClock(DrawingContext dc)
        {
            Plate(dc, Color.FromRgb(0x3c, 0x3c, 0x40), Color.FromRgb(0x16, 0x16, 0x18));
            Brush face = new LinearGradientBrush(Colors.White, Color.FromRgb(0xe4, 0xe4, 0xea), 90);
            dc.DrawEllipse(face, null, new Point(128, 128), 92, 92);

            Brush ink = B(0x1c, 0x1c, 0x1e);
            Pen heavy = Round(ink, 5), light = Round(BA(0x90, 0x1c, 0x1c, 0x1e), 2.5);
            // Only multiples of five get past the checks, so twelve marks are drawn from radius 72
            // to 84; 0, 15, 30 and 45 use the heavy pen and the rest the light one.
            for (int i = 0; i < 60; i++)
            {
                bool major = i % 5 == 0;
                if (!major && i % 5 != 0) continue;
                double a = i / 60.0 * Math.PI * 2;
                double sx = Math.Sin(a), sy = -Math.Cos(a);
                double r = major ? 72 : 80, outer = 84;
                if (!major) continue;
                dc.DrawLine(i % 15 == 0 ? heavy : light,
                            new Point(128 + sx * r, 128 + sy * r),
                            new Point(128 + sx * outer, 128 + sy * outer));
            }

            var now = DateTime.Now;
            double sec = now.Second;
            // Minutes and hours include their smaller units, so the hands move between marks. At
            // 3:30:00 the hour value is 3.5, a turn of about 0.29.
            double min = now.Minute + sec / 60.0;
            double hour = now.Hour % 12 + min / 60.0;
            Hand(dc, Round(ink, 10), hour / 12, 46, 0);
            Hand(dc, Round(ink, 7), min / 60, 70, 0);
            var red = B(0xff, 0x95, 0x00);
            // Only the second hand has a tail, reaching 16 units past the centre.
            Hand(dc, Round(red, 3), sec / 60, 76, 16);
            dc.DrawEllipse(red, null, new Point(128, 128), 7, 7);
            dc.DrawEllipse(Brushes.White, null, new Point(128, 128), 2.5, 2.5);
        }

        static void DrawCalendar(DrawingContext dc)
        {
            Plate(dc, Color.FromRgb(0xff, 0xff, 0xff), Color.FromRgb(0xec, 0xec, 0xf0));
            var now = DateTime.Now;
            // Abbreviated weekday in the current culture, upper-cased, with trailing dots removed.
            string dow = CultureInfo.CurrentCulture.DateTimeFormat
                .GetAbbreviatedDayName(now.DayOfWeek).ToUpper(CultureInfo.CurrentCulture).TrimEnd('.');
            Centre(dc, Txt(dow, Face, 40, B(0xff, 0x3b, 0x30)), 128, 66);
            Centre(dc, Txt(now.Day.ToString(), Regular, 118, B(0x1c, 0x1c, 0x1e)), 128, 150);
        }

        static void DrawMusic(DrawingContext dc)
        {
            var m = Media.Current;
            if (m.Art != null)
            {
                dc.PushClip(new RectangleGeometry(TileRect, TileRad, TileRad));
                double w = m.Art.PixelWidth, h = m.Art.PixelHeight;
                // Scales the art to cover the whole tile and crops the overflow. Art of 300 × 200
                // gives s = max(212/300, 212/200) = 1.06, so it is drawn 318 × 212 and clipped at
                // the sides.
                double s = Math.Max(TileRect.Width / w, TileRect.Height / h);
                dc.DrawImage(m.Art, new Rect(128 - w * s / 2, 128 - h * s / 2, w * s, h * s));
                dc.Pop();
                dc.DrawRoundedRectangle(null, new Pen(BA(0x40, 255, 255, 255), 3),
                                        new Rect(23.5, 23.5, 209, 209), 46.5, 46.5);
            }
            else
            {
                Plate(dc, Color.FromRgb(0xfb, 0x5c, 0x74), Color.FromRgb(0xfa, 0x23, 0x3b));
                Centre(dc, Txt("\uE8D6", Glyphs, 112, Brushes.White), 128, 128);
            }

            // A play-state badge in the corner when there is a track.
            if (m.Has && m.Art != null)
            {
                // Corner badge: three bars while playing, two upright bars otherwise.
                dc.DrawEllipse(BA(0xd8, 0x14, 0x14, 0x18), new Pen(BA(0x50, 255, 255, 255), 2),
                               new Point(194, 194), 30, 30);
                if (m.Playing)
                {
                    Pen pl = Round(Brushes.White, 7);
                    dc.DrawLine(pl, new Point(182, 204), new Point(182, 192));
                    dc.DrawLine(pl, new Point(194, 204), new Point(194, 180));
                    dc.DrawLine(pl, new Point(206, 204), new Point(206, 188));
                }
                else
                {
                    Pen pa = Round(Brushes.White, 8);
                    dc.DrawLine(pa, new Point(186, 184), new Point(186, 204));
                    dc.DrawLine(pa, new Point(202, 184), new Point(202, 204));
                }
            }
        }

        static void DrawWeather(DrawingContext dc)
        {
            var w = Weather.Current;
            Color a, b;
            // Without data, the sky and art use code 2 and daytime, and the temperature text
            // becomes dashes.
            Weather.Sky(w.Has ? w.Code : 2, !w.Has || w.Day, out a, out b);
            Plate(dc, a, b);
            Weather.Art(dc, w.Has ? w.Code : 2, !w.Has || w.Day, 128, 96, 128);
            // A real temperature is centred at x 134, slightly right of the middle; the dashes
            // stay at 128.
            Centre(dc, Txt(w.Has ? Weather.Deg(w.Temp) : "--", Face, 64, Brushes.White),
                   w.Has ? 134 : 128, 186);
        }

        static void DrawSystem(DrawingContext dc)
        {
            // An Activity ring: two arcs that start at twelve, CPU outside.
            Plate(dc, Color.FromRgb(0x34, 0x36, 0x3e), Color.FromRgb(0x14, 0x15, 0x1a));
            Brush track = BA(0x30, 255, 255, 255);
            dc.DrawEllipse(null, new Pen(track, 13), new Point(128, 128), 80, 80);
            dc.DrawEllipse(null, new Pen(track, 13), new Point(128, 128), 60, 60);

            // The CPU colour changes at 60% and again at 85%; memory always uses one colour on the
            // inner ring.
            Brush cpuBrush = Cpu >= 85 ? B(0xff, 0x45, 0x3a)
                           : Cpu >= 60 ? B(0xff, 0x9f, 0x0a) : B(0x30, 0xd1, 0x58);
            // Both arcs lie over the faint full tracks drawn above, at the same radius and width.
            Arc(dc, Round(cpuBrush, 13), 80, Cpu / 100.0);
            Arc(dc, Round(B(0x0a, 0x84, 0xff), 13), 60, Ram / 100.0);

            Centre(dc, Txt(Cpu.ToString(), Face, 50, Brushes.White), 128, 122);
            Centre(dc, Txt("CPU", Face, 17, BA(0xB0, 255, 255, 255)), 128, 154);
        }

        static void DrawBattery(DrawingContext dc)
        {
            Plate(dc, Color.FromRgb(0x34, 0x36, 0x3e), Color.FromRgb(0x14, 0x15, 0x1a));
            int pct; bool charging;
            bool hasBattery = HasBattery(out pct, out charging);

            Rect outer = new Rect(54, 78, 136, 70);
            dc.DrawRoundedRectangle(null, new Pen(BA(0xE0, 255, 255, 255), 6), outer, 17, 17);
            dc.DrawRoundedRectangle(BA(0xE0, 255, 255, 255), null,
                                    new Rect(195, 100, 9, 26), 4, 4);

            // Blue without a battery, red at 20% or below when not charging, green otherwise.
            Brush fill = !hasBattery ? B(0x0a, 0x84, 0xff)
                       : (pct <= 20 && !charging) ? B(0xff, 0x45, 0x3a) : B(0x30, 0xd1, 0x58);
            // Fill width is the inner 116 units times the level, never below 6%. At 50% it is 58
            // units; at 0% it is still about 7, so the bar stays visible; without a battery it is
            // full.
            double w = (outer.Width - 20) * Math.Max(0.06, (hasBattery ? pct : 100) / 100.0);
            dc.DrawRoundedRectangle(fill, null,
                new Rect(outer.X + 10, outer.Y + 10, w, outer.Height - 20), 9, 9);

            // The glyph shows while charging and on machines without a battery.
            if (charging || !hasBattery)
                Centre(dc, Txt("\uE945", Glyphs, 40, Brushes.White), 122, 113);
            Centre(dc, Txt(hasBattery ? pct + "%" : "AC", Face, 40, Brushes.White), 128, 186);
        }

        // ---------- System numbers ----------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct MEMORYSTATUSEX
        {
            /// <summary>
            /// Field order and sizes must match the native MEMORYSTATUSEX layout, which the
            /// sequential layout keeps for marshalling.
            /// </summary>
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                         ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }
    }
}
