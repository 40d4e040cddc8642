/*
 * Shows a weather popup from the dock, opened and closed by the same call. The constructor calls
 * Weather.Start, calls Weather.Refresh when there is no data yet, builds the panel, and then
 * rebuilds it on a 500 ms timer through Fill. Fill rebuilds only when Weather.Current carries a
 * Version it hasn't shown yet. Build turns one WeatherState into the whole panel, and Snapshot
 * reuses it to render offscreen to a PNG. Closing stops the timer, restores the dock's popup state
 * and clears the static instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MultiDock
{
    // ── Weather panel ────────────────────────────────────────────────────
    // A frosted window over a sky that matches the conditions: the current
    // temperature and details, the next six hours and a five-day outlook.
    public class WeatherPopup : GlassWindow
    {
        /// <summary>
        /// The one open popup. It is set by Open and cleared by the Closed handler.
        /// </summary>
        static WeatherPopup current;

        public static void Open(DockWindow dock, DockItem item)
        {
            // A second Open while a popup exists closes it and returns without making a new one,
            // so the dock item acts as a toggle.
            if (current != null)
            {
                current.SafeClose();
                return;
            }
            current = new WeatherPopup(dock, item);
            current.Show();
        }

        /// <summary>
        /// Builds a white label whose alpha sets its emphasis. For example, 152 gives about 60%
        /// opacity for the footer, and 255 gives full white for headline values.
        /// </summary>
        static TextBlock T(string s, double size, byte alpha, bool bold)
        {
            var t = new TextBlock { Text = s, FontSize = size, FontFamily = Ui.Font };
            if (bold) t.FontWeight = FontWeights.SemiBold;
            t.Foreground = new SolidColorBrush(Color.FromArgb(alpha, 255, 255, 255));
            return t;
        }

        readonly System.Windows.Threading.DispatcherTimer timer =
            new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// The WeatherState.Version last built. At -2, the first Fill builds unless Current.Version
        /// is also -2.
        /// </summary>
        int shown = -2;                                   // build that is on screen

        WeatherPopup(DockWindow dock, DockItem item) : base(true)
        {
            // Same 340×452 size that Snapshot lays out and renders.
            Width = 340; Height = 452;
            Root.BorderThickness = new Thickness(0);
            Weather.Wanted = true;                          // keep the outlook alive while it's open
            Weather.Start();
            if (!Weather.Current.Has) Weather.Refresh();

            // Builds once right away so the window has content before the first timer tick.
            Fill();

            // Keeps polling for the fresh fetch — no placeholder sticks around
            // once the data turns up.
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += (s, e) => Fill();
            timer.Start();

            Widgets.Place(this, dock, item);
            // Set here and reversed in Closed, together with the Calm/Kick pair.
            dock.PopupOpen = true;
            dock.Calm();
            Closed += (s, e) =>
            {
                timer.Stop();
                dock.PopupOpen = false;
                dock.Kick();
                // Clears the static only if it still points to this window, so a newer popup is
                // not forgotten.
                if (current == this) current = null;
            };
            Loaded += (s, e) => Activate();
        }

        /// <summary>
        /// A 1 px divider with 12 above and 10 below, at alpha 56.
        /// </summary>
        static Border Line()
        {
            return new Border
            {
                Height = 1, Margin = new Thickness(0, 12, 0, 10),
                Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
            };
        }

        // Puts the freshest weather on screen — replaces the panel whenever a
        // new build is the current one.
        void Fill()
        {
            WeatherState st = Weather.Current;
            // The timer calls this twice a second. An unchanged Version costs one comparison, and
            // a new one replaces the whole child tree.
            if (st.Version == shown) return;
            shown = st.Version;
            // Passes the window's own CornerRadius so the sky gradient follows its rounded
            // corners.
            Root.Child = Build(st, Root.CornerRadius);
        }

        // ── Snapshot (for tests / screenshots) ─────────────────────────────
        public static void Snapshot(string file)
        {
            // Runs synchronously on the calling thread. It polls up to 150 × 100 ms (15 s) for
            // Tried, then renders whatever Current holds, which may still be the placeholder.
            Weather.Refresh();
            for (int i = 0; i < 150 && !Weather.Current.Tried; i++)
                System.Threading.Thread.Sleep(100);

            Border panel = Build(Weather.Current, new CornerRadius(8));
            panel.Width = 340; panel.Height = 452;
            // The panel sits in no window, so Measure and Arrange must give it a size before it
            // can be rendered.
            panel.Measure(new Size(340, 452));
            panel.Arrange(new Rect(0, 0, 340, 452));
            panel.UpdateLayout();

            // 680×904 pixels at 192 DPI is the 340×452 layout at twice the scale.
            var rtb = new RenderTargetBitmap(680, 904, 96 * 2, 96 * 2, PixelFormats.Pbgra32);
            rtb.Render(panel);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = System.IO.File.Create(file)) png.Save(fs);
        }

        // The full panel with live data, for Open and for Snapshot alike.
        static Border Build(WeatherState w, CornerRadius corners)
        {
            Color top, bottom;
            // Without data, the sky uses code 3 with the daytime look.
            Weather.Sky(w.Has ? w.Code : 3, !w.Has || w.Day, out top, out bottom);

            var panel = new Border { CornerRadius = corners, Background = new LinearGradientBrush(top, bottom, 90) };
            var body = new StackPanel { Margin = new Thickness(20, 16, 20, 12) };
            panel.Child = body;

            // Placeholder branch. Tried separates "still fetching" from "fetched and failed", and
            // only the failure adds the hint text.
            if (!w.Has)
            {
                // Nothing to show yet — the build replaces this panel the
                // moment the data lands. Keep it light and honest.
                body.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                var glyph = Weather.Icon(3, true, 96);
                glyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                body.Children.Add(glyph);
                TextBlock msg = T(w.Tried ? "Weather is unavailable" : "Getting the weather…", 16, 255, true);
                msg.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                msg.Margin = new Thickness(0, 8, 0, 6);
                body.Children.Add(msg);
                if (w.Tried)
                {
                    TextBlock why = T("Check the internet connection, or type your city in MultiDock Settings → General → Weather.",
                                      12.5, 200, false);
                    why.TextWrapping = TextWrapping.Wrap;
                    why.TextAlignment = TextAlignment.Center;
                    body.Children.Add(why);
                }
                return panel;
            }

            var head = new Grid();
            var headText = new StackPanel();
            // Falls back to "Weather" when Place is empty. The 190 px cap keeps a long name clear
            // of the icon on the right.
            TextBlock title = T(string.IsNullOrEmpty(w.Place) ? "Weather" : w.Place, 16, 255, true);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.MaxWidth = 190;
            title.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            headText.Children.Add(title);
            TextBlock temp = T(Weather.Deg(w.Temp), 60, 255, false);
            temp.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
            temp.FontWeight = FontWeights.Light;
            // Negative margins pull the 60 pt figure closer to the lines above and below it.
            temp.Margin = new Thickness(0, -8, 0, -6);
            headText.Children.Add(temp);
            headText.Children.Add(T(Weather.Describe(w.Code), 14, 255, true));
            // High and low come from the first day, and only when at least one day exists.
            if (w.Days.Count > 0)
            {
                TextBlock hilo = T("H " + Weather.Deg(w.Days[0].Hi) + "   L " + Weather.Deg(w.Days[0].Lo),
                                   12.5, 208, false);
                hilo.Margin = new Thickness(0, 2, 0, 0);
                headText.Children.Add(hilo);
            }
            head.Children.Add(headText);
            Image icon = Weather.Icon(w.Code, w.Day, 104);
            icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            icon.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 4, -4, 0);
            head.Children.Add(icon);
            body.Children.Add(head);

            // Units follow the Celsius flag, km/h or mph. Wind is rounded, so 12.6 shows as 13.
            TextBlock stats = T("Feels like " + Weather.Deg(w.Feels) + "   ·   Wind " + Math.Round(w.Wind) +
                                (w.Celsius ? " km/h" : " mph") + "   ·   Humidity " + w.Humidity + "%",
                                12, 208, false);
            stats.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(stats);
            body.Children.Add(Line());

            // The next hours across, hour over condition over temperature.
            var hours = new Grid();
            // At most six columns. Fewer hours give fewer columns, and the default star columns
            // share the width equally.
            int hourCount = Math.Min(6, w.Hours.Count);
            for (int i = 0; i < hourCount; i++)
            {
                hours.ColumnDefinitions.Add(new ColumnDefinition());
                WeatherHour h = w.Hours[i];
                var col = new StackPanel();
                // The first column reads "Now". Later ones show the 24-hour hour, such as "14".
                var when = T(i == 0 ? "Now" : h.Time.ToString("HH"), 11.5, 208, i == 0);
                when.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                col.Children.Add(when);
                Image ico = Weather.Icon(h.Code, h.Day, 30);
                ico.Margin = new Thickness(0, 4, 0, 3);
                col.Children.Add(ico);
                TextBlock t = T(Weather.Deg(h.Temp), 13.5, 255, true);
                t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                col.Children.Add(t);
                Grid.SetColumn(col, i);
                hours.Children.Add(col);
            }
            body.Children.Add(hours);
            body.Children.Add(Line());

            // Over the next five days — lows and highs against one shared range
            // so the summary bars read true next to one another.
            double floor = double.MaxValue, ceil = double.MinValue;
            // floor and ceil span only the days that get drawn, up to five.
            int dayCount = Math.Min(5, w.Days.Count);
            for (int i = 0; i < dayCount; i++) { floor = Math.Min(floor, w.Days[i].Lo); ceil = Math.Max(ceil, w.Days[i].Hi); }
            // Clamped to at least 1 so equal lows and highs don't divide by zero. With lows and
            // highs between 10 and 25, span is 15. With no days, no rows are drawn.
            double span = Math.Max(1, ceil - floor);

            for (int i = 0; i < dayCount; i++)
            {
                WeatherDay d = w.Days[i];
                var row = new Grid();
                row.Height = 27;
                // Fixed columns of 86+34+40+96+40 = 296 px fit the 300 px left inside the body's
                // 20 px side margins. The 96 matches the bar scale below.
                foreach (double width in new double[] { 86, 34, 40, 96, 40 })
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });

                // Later days use the current culture's full day name, trimmed with an ellipsis if
                // it overflows 86 px.
                TextBlock day = T(i == 0 ? "Today" : System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(d.Date.DayOfWeek),
                                  13, 255, i == 0);
                day.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                day.TextTrimming = TextTrimming.CharacterEllipsis;
                row.Children.Add(day);
                // Daily icons always use the daytime variant.
                Image ico = Weather.Icon(d.Code, true, 24);
                Grid.SetColumn(ico, 1);
                row.Children.Add(ico);
                TextBlock lo = T(Weather.Deg(d.Lo), 13, 184, false);
                lo.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                lo.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                lo.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(lo, 2);
                row.Children.Add(lo);

                // The day's own range sits on the week's — wherever it falls.
                var bar = new Grid();
                bar.Height = 5;
                bar.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                var trough = new Border();
                trough.CornerRadius = new CornerRadius(2.5);
                trough.Background = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
                bar.Children.Add(trough);
                // Example with floor 10 and span 15, for a day from 13 to 19: left is 3/15×96 =
                // 19.2 and the width is 6/15×96 = 38.4. The 6 px minimum keeps a sliver visible
                // when Hi equals Lo.
                double left = (d.Lo - floor) / span * 96, rangeWidth = Math.Max(6, (d.Hi - d.Lo) / span * 96);
                var range = new Border();
                range.CornerRadius = new CornerRadius(2.5);
                range.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                range.Margin = new Thickness(left, 0, 0, 0);
                range.Width = rangeWidth;
                // Angle 0 runs the fill left to right, from cool blue at the low end to warm
                // yellow at the high end.
                range.Background = new LinearGradientBrush(Color.FromRgb(127, 224, 255), Color.FromRgb(255, 200, 61), 0);
                bar.Children.Add(range);
                Grid.SetColumn(bar, 3);
                row.Children.Add(bar);

                TextBlock hi = T(Weather.Deg(d.Hi), 13, 255, true);
                hi.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                hi.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                Grid.SetColumn(hi, 4);
                row.Children.Add(hi);
                body.Children.Add(row);
            }

            // "t" is the current culture's short time pattern for the fetch time At.
            TextBlock foot = T("Updated " + w.At.ToString("t") + "  ·  Weather data by Open-Meteo.com", 10.5, 152, false);
            foot.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(foot);

            return panel;
        }
    }
}
