/*
 * FocusTimer keeps one countdown in static state: Start sets EndUtc and Running, and a 250 ms
 * DispatcherTimer calls OnTick until the deadline passes. On expiry OnTick clears Running, stops
 * the ticker, calls Island.Current.PokeTimer and opens TimerDoneWindow with the label. Parse turns
 * a typed query into seconds and a label, while Clock and Spoken format durations for display.
 * TimerDoneWindow.Show closes any earlier notice, then shows a centred card and plays beeps on a
 * pool thread. Its "+5 minutes" button calls FocusTimer.Start again with the same label.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MultiDock
{
    // Kronometre/Pomodoro. Girilen sureyi geri sayiyor; bitince bildirim penceresi aciyor.
    public static class FocusTimer
    {
        /// <summary>
        /// Running is the only flag that LeftSeconds and OnTick check; EndUtc has meaning only
        /// while it is true.
        /// </summary>
        public static bool Running;
        /// <summary>
        /// The deadline is kept in UTC, so local clock shifts such as daylight saving do not move
        /// it.
        /// </summary>
        public static DateTime EndUtc;
        /// <summary>
        /// Label outlives Stop, so Add on a stopped timer restarts with the previous label.
        /// </summary>
        public static string Label = "";

        // "2 hours 30min", "25dk", "45 min quick timer", "zamanlayici 10 dk". Longer units come
        // first, since the first alternative that fits wins: "min" must not stop at "m".
        static readonly Regex Part = new Regex(@"(\d+)\s*(hours|hour|hrs|hr|h|saat|saniye|sa|minutes|minute|mins|min|m|dakika|dk|seconds|second|secs|sec|sn|s)?", RegexOptions.IgnoreCase);

        /// <summary>
        /// A keyword counts only as the whole query or followed by a space, tried in array order
        /// with the first hit winning; "zaman" therefore does not match "zamanlayici ...".
        /// </summary>
        static readonly string[] Keywords = { "timer", "pomodoro", "zamanlayici", "zamanlayıcı", "zaman", "sure", "süre", "countdown", "focus", "odak", "odaklan" };

        public static int LeftSeconds
        {
            // Rounds up, so 0.2 s left reads as 1 and the display reaches 0 only at or after the
            // deadline.
            get { if (!Running) return 0; double s = (EndUtc - DateTime.UtcNow).TotalSeconds; return s > 0 ? (int)Math.Ceiling(s) : 0; }
        }

        public static string Clock()
        {
            // For 3725 s: h=1, m=2, sec=5, giving "1:02:05"; 125 s gives "2:05" with no hour
            // field.
            int s = LeftSeconds, h = s / 3600, m = (s % 3600) / 60, sec = s % 60;
            if (h > 0) return h + ":" + m.ToString("00") + ":" + sec.ToString("00");
            return m + ":" + sec.ToString("00");
        }

        /// <summary>
        /// Created once on the first Start and reused, so the Tick handler is attached only once.
        /// </summary>
        static DispatcherTimer tick;

        public static void Start(int seconds, string label)
        {
            // Zero or negative input still starts a one-second countdown.
            if (seconds < 1) seconds = 1;
            EndUtc = DateTime.UtcNow.AddSeconds(seconds);
            Label = label ?? "";
            Running = true;
            if (tick == null)
            {
                tick = new DispatcherTimer();
                tick.Interval = TimeSpan.FromMilliseconds(250);
                tick.Tick += (s, e) => OnTick();
            }
            tick.Start();
            if (Island.Current != null) Island.Current.PokeTimer();
        }

        public static void Add(int seconds)
        {
            // When stopped, Add starts a fresh countdown of that length; when running, it moves
            // the existing deadline.
            if (!Running) { Start(seconds, Label); return; }
            EndUtc = EndUtc.AddSeconds(seconds);
        }

        public static void Stop()
        {
            Running = false;
            if (tick != null) tick.Stop();
            if (Island.Current != null) Island.Current.PokeTimer();
        }

        static void OnTick()
        {
            // A tick that arrives after Stop just halts the ticker.
            if (!Running) { if (tick != null) tick.Stop(); return; }
            if (DateTime.UtcNow >= EndUtc)
            {
                // Running is cleared and the ticker stopped before the window opens, so later
                // ticks cannot open a second notice.
                string label = Label;
                Running = false;
                if (tick != null) tick.Stop();
                if (Island.Current != null) Island.Current.PokeTimer();
                TimerDoneWindow.Show(label);
            }
        }

        /// <summary>"timer" / "pomodoro" gibi bir anahtar kelimeyle ya da birimli bir sureyle
        /// baslayan sorguyu saniyeye ve etikete cevirir. Yalniz anahtar kelime 25 dakika verir.</summary>
        public static bool Parse(string query, out int seconds, out string label)
        {
            seconds = 0; label = "";
            if (string.IsNullOrEmpty(query)) return false;
            // Matching and the label both work on this lowercased, trimmed text; the label gets
            // only its first letter capitalised later.
            string low = query.Trim().ToLowerInvariant();
            bool keyword = false;
            foreach (string k in Keywords)
            {
                if (low == k || low.StartsWith(k + " "))
                {
                    keyword = true;
                    low = low.Substring(k.Length).Trim();
                    break;
                }
            }
            // A bare keyword means 1500 s, i.e. 25 minutes.
            if (keyword && low.Length == 0) { seconds = 1500; return true; }

            // rest starts as the whole remainder; each counted number-with-unit is blanked out of
            // it, and what is left becomes the label.
            int total = 0; bool hadUnit = false, hadNumber = false; string rest = low;
            foreach (Match p in Part.Matches(low))
            {
                int n;
                if (!p.Success || p.Value.Trim().Length == 0 || !int.TryParse(p.Groups[1].Value, out n)) continue;
                hadNumber = true;
                string u = p.Groups[2].Value.ToLowerInvariant();
                int mul;
                // A number without a unit counts as minutes only after a keyword ("timer 10" gives
                // 600); otherwise mul stays 0 and the number stays in the label.
                if (u.Length == 0) mul = keyword ? 60 : 0;
                else if (u[0] == 'h' || u == "sa" || u == "saat") mul = 3600;
                else if (u[0] == 's') mul = 1;
                else mul = 60;
                if (u.Length > 0) hadUnit = true;
                // Example "2 hours 30min": 2*3600 + 30*60 = 9000. Replace blanks every occurrence
                // of the matched text in rest.
                if (mul != 0) { total += n * mul; rest = rest.Replace(p.Value, " "); }
            }
            // Without a keyword, at least one explicit unit is required, so "10 apples" is
            // rejected.
            if (total <= 0 || (!hadUnit && !keyword) || !hadNumber) return false;

            seconds = total;
            // Example "25 min for reading": rest becomes "for reading", the leading "for" is
            // stripped and the label is "Reading".
            label = Regex.Replace(rest, @"\s+", " ").Trim();
            label = Regex.Replace(label, @"^(for|to|of|icin|için)\b\s*", "", RegexOptions.IgnoreCase).Trim();
            if (label.Length > 0) label = char.ToUpper(label[0]) + label.Substring(1);
            return true;
        }

        /// <summary>"1 hour 30 minutes" gibi okunabilir sure; saat varsa saniye yazilmaz.</summary>
        public static string Spoken(int seconds)
        {
            // Example 3661 s: h=1, m=1, s=1. Because hours are present the seconds are dropped,
            // giving "1 hour 1 minute"; 0 gives an empty string.
            int h = seconds / 3600, m = (seconds % 3600) / 60, s = seconds % 60;
            var parts = new List<string>();
            if (h > 0) parts.Add(h + (h == 1 ? " hour" : " hours"));
            if (m > 0) parts.Add(m + (m == 1 ? " minute" : " minutes"));
            if (s > 0 && h == 0) parts.Add(s + (s == 1 ? " second" : " seconds"));
            return string.Join(" ", parts.ToArray());
        }
    }

    /// <summary>Sure dolunca gelen glass bildirim: "Time's up" + Dismiss / +5 min.</summary>
    public class TimerDoneWindow : Window
    {
        /// <summary>
        /// The notice currently open, if any; Show replaces it, and the Closed handler clears it.
        /// </summary>
        static TimerDoneWindow current;
        /// <summary>
        /// Kept as a field because Animate scales it after Loaded.
        /// </summary>
        readonly Border card;

        /// <summary>
        /// Every step is wrapped so that a failure is only logged and does not escape into OnTick's
        /// dispatcher callback.
        /// </summary>
        public static void Show(string label)
        {
            try
            {
                if (current != null) { try { current.Close(); } catch { } current = null; }
                current = new TimerDoneWindow(label);
                current.Show();
                // The window handle exists only after Show, so forcing it to the foreground has to
                // come next.
                IntPtr h = new WindowInteropHelper(current).Handle;
                Native.ForceForeground(h);
                Chime();
            }
            catch (Exception ex) { Program.Log("timer done: " + ex.Message); }
        }

        // Bag dongusu - window silinmis olsa bile sesle fark edilir.
        static void Chime()
        {
            // Console.Beep blocks for the length of each tone (two rounds of 170 + 210 + 90 ms,
            // about 0.94 s), so it runs off the UI thread; errors are swallowed.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { for (int i = 0; i < 2; i++) { Console.Beep(784, 170); Console.Beep(1047, 210); Thread.Sleep(90); } }
                catch { }
            });
        }

        TimerDoneWindow(string label)
        {
            // A borderless, transparent window lets only the rounded card be visible.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
            ShowInTaskbar = false; Topmost = true; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
            FontFamily = Ui.Font; Title = "MultiDock";

            card = new Border { Width = 332, CornerRadius = new CornerRadius(22), Background = new SolidColorBrush(Color.FromArgb(250, 27, 27, 32)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)), BorderThickness = new Thickness(1), Padding = new Thickness(24, 22, 24, 20) };
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // Yesil cember + beyaz kronometre ikonu
            var face = new Grid { Width = 70, Height = 70, Margin = new Thickness(0, 0, 0, 14) };
            face.Children.Add(new Ellipse { Fill = new LinearGradientBrush(Color.FromRgb(48, 209, 88), Color.FromRgb(10, 132, 255), 90) });
            face.Children.Add(new TextBlock { Text = "\uE916", FontFamily = (FontFamily)Ui.Res("IconFont"), FontSize = 34, Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(face);

            stack.Children.Add(new TextBlock { Text = "Time's up", FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(244, 244, 247)),
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"), HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(label) ? "Your focus timer has finished." : label, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(158, 158, 168)),
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 18), HorizontalAlignment = HorizontalAlignment.Center });

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            row.Children.Add(Btn("Dismiss", false, () => Close()));
            // Start replaces the deadline outright, so this snoozes for 300 s from now with the
            // same label.
            row.Children.Add(Btn("+5 minutes", true, delegate { FocusTimer.Start(300, label); Close(); }));
            stack.Children.Add(row);

            card.Child = stack; Content = card;
            // Escape and Enter both dismiss; neither one snoozes.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape || e.Key == Key.Enter) Close(); };
            // The check keeps a window that has already been replaced from clearing the newer
            // instance.
            Closed += (s, e) => { if (current == this) current = null; };
            // With SizeToContent the real size is known only after layout, so placement is redone
            // on each size change; the call at the end of the constructor still sees zero size.
            SizeChanged += (s, e) => Place();
            Loaded += (s, e) => Animate();
            Place();
        }

        /// <summary>
        /// The accent button is solid blue with no border; the other is a faint translucent fill
        /// with a thin light border. Both get the rounded template.
        /// </summary>
        static System.Windows.Controls.Button Btn(string text, bool accent, Action click)
        {
            var b = new System.Windows.Controls.Button { Content = text, FontFamily = Ui.Font, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = accent ? System.Windows.Media.Brushes.White : new SolidColorBrush(Color.FromRgb(230, 230, 236)),
                Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(5, 0, 5, 0), Padding = new Thickness(18, 9, 18, 10),
                BorderThickness = new Thickness(accent ? 0 : 1), BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)) };
            b.Background = accent ? new SolidColorBrush(Color.FromRgb(10, 132, 255)) : new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
            b.Template = RoundTemplate();
            b.Click += (s, e) => click();
            return b;
        }

        static ControlTemplate RoundTemplate()
        {
            // A fresh template is built for each button; a Border bound to the button's
            // Background, BorderBrush, BorderThickness and Padding replaces the default chrome, so
            // the colours set in Btn show through.
            var t = new ControlTemplate(typeof(System.Windows.Controls.Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            return t;
        }

        void Place()
        {
            // Screen bounds are divided by Program.Dpi before use alongside
            // ActualWidth/ActualHeight.
            var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds; double dpi = Program.Dpi;
            // Horizontally centred, and placed 42% down the free vertical space: on a 1080-unit
            // screen with a 280-unit window, Top = 800 * 0.42 = 336, a little above the middle.
            Left = bounds.Left / dpi + (bounds.Width / dpi - ActualWidth) / 2; Top = bounds.Top / dpi + (bounds.Height / dpi - ActualHeight) * 0.42;
        }

        void Animate()
        {
            var scale = new System.Windows.Media.ScaleTransform(0.92, 0.92); card.RenderTransform = scale; card.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            // BackEase with EaseOut overshoots slightly past 1 before it settles, while the window
            // opacity fades in over 170 ms.
            var a = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = new BackEase { Amplitude = .5, EasingMode = EasingMode.EaseOut } };
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, a); scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, a);
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170)));
        }

        /// <summary>
        /// This is the first point where the HWND exists, so the native extended style, blur and
        /// corner rounding are applied here; WS_EX_TOOLWINDOW keeps the window out of Alt+Tab.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr h = new WindowInteropHelper(this).Handle;
            Native.AddExStyle(h, Native.WS_EX_TOOLWINDOW);
            Native.SetBlur(h, true, unchecked((int)0x90181818));
            Native.RoundCorners(h, true);
        }
    }
}
