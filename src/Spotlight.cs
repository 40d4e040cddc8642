/*
 * A floating search launcher that turns each keystroke into a ranked list of actions and runs the
 * chosen one. Toggle opens or closes the single instance. Every text change calls Rebuild, which
 * clears hits, lets each Add source append scored Hit entries, sorts them by score descending,
 * caps them at 40, and has Paint redraw all rows with sel highlighted. The app list is a static
 * cache that a pool thread refreshes under appsGate. File search also runs on a pool thread and
 * posts its results back, where they are dropped if the query has moved on (queryStamp) or the
 * window is closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MultiDock
{
    // ⌘-Space for Windows. Slim window over the middle of the screen,
    // search box on top, results below, live as you type.
    public class Spotlight : Window
    {
        /// <summary>
        /// Fixed window width in WPF units; Place also uses it to center the window horizontally.
        /// </summary>
        private const double WinW = 640;
        private const double BoxH = 60;
        /// <summary>
        /// Together with MaxRows this sets the scroller's MaxHeight to 56 * 8 + 12 = 460, so rows
        /// past the eighth scroll instead of growing the window.
        /// </summary>
        private const double RowH = 56;
        private const double MaxRows = 8;

        /// <summary>
        /// The open instance, or null. Toggle sets it, Dismiss clears it, and the background app
        /// refresh reads it to decide whether to redraw.
        /// </summary>
        private static Spotlight current;

        public static void Toggle()
        {
            if (!License.Pro) { BuyWindow.Open(); return; }

            // A second call while the window is open closes it rather than opening another.
            if (current != null) { current.Dismiss(); return; }

            // The window opens at once with whatever list is cached, possibly an empty one; a
            // running refresh calls Rebuild again when it finishes.
            EnsureApps();
            current = new Spotlight();
            current.Show();
            current.Activate();
            // Focus is set again in Loaded, because the window may not yet own the foreground at
            // this point.
            current.box.Focus();
        }

        // app index gets built in the background
        private static List<AppEntry> apps = new List<AppEntry>();
        /// <summary>
        /// MinValue makes the very first check count as stale.
        /// </summary>
        private static DateTime appsAt = DateTime.MinValue;
        /// <summary>
        /// Guards apps and appsAt as a pair. The shown code replaces the list reference rather than
        /// editing the list, so readers take the reference under the lock and iterate it
        /// afterwards.
        /// </summary>
        private static readonly object appsGate = new object();

        private static void EnsureApps()
        {
            bool stale;
            // The cache is stale when empty or older than five minutes; for example, a list built
            // six minutes ago triggers a rebuild. The timestamp changes only after a build ends,
            // so two quick calls can each queue one.
            lock (appsGate) { stale = apps.Count == 0 || (DateTime.UtcNow - appsAt).TotalMinutes > 5; }
            if (!stale) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Builds the list on a pool thread. If this throws, the catch below keeps the
                    // old list and timestamp, so the next Toggle tries again.
                    List<AppEntry> fresh = Shell.AllApps();
                    lock (appsGate) { apps = fresh; appsAt = DateTime.UtcNow; }
                    // Reads current into a local because Dismiss can null it on the UI thread at
                    // any time.
                    Spotlight s = current;
                    // Rebuild touches controls, so it is marshalled to the window's dispatcher;
                    // the closing check skips a window that was dismissed before the callback ran.
                    if (s != null) s.Dispatcher.BeginInvoke((Action)delegate
                    {
                        if (!s.closing) s.Rebuild();
                    });
                }
                catch { }
            });
        }

        private readonly Border root;
        private readonly TextBox box;
        private readonly StackPanel listPanel;
        private readonly ScrollViewer scroller;
        private readonly Border listWrap;
        /// <summary>
        /// Results in display order; after Paint, hit i is listPanel child i.
        /// </summary>
        private readonly List<Hit> hits = new List<Hit>();
        /// <summary>
        /// Index of the highlighted hit; Rebuild resets it to 0.
        /// </summary>
        private int sel;
        /// <summary>
        /// Bumped by each Rebuild. Background file queries capture it and discard their results if
        /// it has changed since.
        /// </summary>
        private int queryStamp;
        /// <summary>
        /// Set once by Dismiss; later Dismiss calls and late async callbacks check it and do
        /// nothing.
        /// </summary>
        private bool closing;

        private static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(242, 242, 245));
        private static readonly Brush SubFg = new SolidColorBrush(Color.FromRgb(154, 154, 164));
        private static readonly Brush SelBg = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));

        /// <summary>
        /// Rows of keyword, title and settings URI. Several keywords share one target, and
        /// AddSettings shows each target once, using the first matching row in table order.
        /// </summary>
        private static readonly string[,] Settings = {
            { "wifi", "Wi-Fi settings", "ms-settings:network-wifi" },
            { "wi-fi", "Wi-Fi settings", "ms-settings:network-wifi" },
            { "wireless", "Wi-Fi settings", "ms-settings:network-wifi" },
            { "network", "Network settings", "ms-settings:network-status" },
            { "bluetooth", "Bluetooth settings", "ms-settings:bluetooth" },
            { "display", "Display settings", "ms-settings:display" },
            { "screen", "Display settings", "ms-settings:display" },
            { "sound", "Sound settings", "ms-settings:sound" },
            { "volume", "Sound settings", "ms-settings:sound" },
            { "audio", "Sound settings", "ms-settings:sound" },
            { "battery", "Battery settings", "ms-settings:batterysaver" },
            { "power", "Power settings", "ms-settings:powersleep" },
            { "update", "Windows Update", "ms-settings:windowsupdate" },
            { "apps", "Apps & features", "ms-settings:appsfeatures" },
            { "startup", "Startup apps", "ms-settings:startupapps" },
            { "mouse", "Mouse settings", "ms-settings:mousetouchpad" },
            { "keyboard", "Keyboard settings", "ms-settings:keyboard" },
            { "printer", "Printers & scanners", "ms-settings:printers" },
            { "bluetooth devices", "Devices", "ms-settings:devices" },
            { "storage", "Storage settings", "ms-settings:storagesense" },
            { "theme", "Themes", "ms-settings:themes" },
            { "wallpaper", "Background", "ms-settings:personalization-background" },
            { "notifications", "Notification settings", "ms-settings:notifications" },
            { "settings", "Windows Settings", "ms-settings:" }
        };

        /// <summary>
        /// Private, so instances come only from Toggle.
        /// </summary>
        private Spotlight()
        {
            WindowStyle = WindowStyle.None;
            // WPF allows a transparent window only with WindowStyle.None, which is set above.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            // Height follows content while width stays fixed, so collapsing the result list
            // shrinks the window back to the search row.
            SizeToContent = SizeToContent.Height;
            FontFamily = Ui.Font;
            Width = WinW;
            Title = "MultiDock Search";

            root = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(242, 28, 28, 32)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16)
            };

            StackPanel stack = new StackPanel();

            // search row
            Grid boxRow = new Grid { Height = BoxH };
            // A 58-unit column for the magnifier glyph; the text box fills the rest.
            boxRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            boxRow.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock glass = new TextBlock
            {
                Text = ((char)0xE721).ToString(),
                FontFamily = Ui.Res("IconFont"),
                FontSize = 22,
                Foreground = SubFg,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            boxRow.Children.Add(glass);
            box = new TextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Fg,
                CaretBrush = Fg,
                FontSize = 24,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                Padding = new Thickness(0, 0, 16, 2),
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI")
            };
            Grid.SetColumn(box, 1);
            // Each edit rebuilds the whole list synchronously; only the file search is
            // asynchronous.
            box.TextChanged += delegate { Rebuild(); };
            // PreviewKeyDown sees the arrows and Enter before the TextBox handles them as caret
            // movement.
            box.PreviewKeyDown += OnKey;
            boxRow.Children.Add(box);
            stack.Children.Add(boxRow);

            // results
            listWrap = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Visibility = Visibility.Collapsed
            };
            // Auto scrollbar with the MaxHeight cap means a scrollbar appears only once the rows
            // exceed about eight.
            scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = RowH * MaxRows + 12,
                Margin = new Thickness(8, 8, 8, 8)
            };
            listPanel = new StackPanel { Margin = new Thickness(0) };
            scroller.Content = listPanel;
            listWrap.Child = scroller;
            stack.Children.Add(listWrap);

            root.Child = stack;
            Content = root;

            // Clicking anywhere else closes the launcher.
            Deactivated += delegate { Dismiss(); };
            Loaded += delegate
            {
                // The window handle exists by Loaded, so it can be forced to the foreground before
                // keyboard focus is taken.
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                Native.ForceForeground(h);
                box.Focus();
                Keyboard.Focus(box);
            };
            // The window is recentered whenever it resizes. Top does not depend on height, so
            // extra rows extend it downward.
            SizeChanged += delegate { Place(); };
            Place();
        }

        private void Place()
        {
            // Screen bounds are in physical pixels and are divided by Program.Dpi to get WPF
            // units. For example, 2560x1440 at 1.25 gives 2048x1152, so Left = (2048 - 640) / 2 =
            // 704 and Top = 1152 * 0.20 = 230.4.
            System.Drawing.Rectangle r = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            double scale = Program.Dpi;
            Left = r.Left / scale + (r.Width / scale - WinW) / 2;
            Top = r.Top / scale + (r.Height / scale) * 0.20;
        }

        /// <summary>
        /// The earliest point where an HWND exists and the window is not yet shown. Tool-window
        /// style keeps it out of Alt+Tab, and the blur and rounded corners are applied here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Native.AddExStyle(h, Native.WS_EX_TOOLWINDOW);
            Native.SetBlur(h, true, unchecked((int)0x90181818));
            Native.RoundCorners(h, true);
        }

        /// <summary>
        /// Clears current before closing, so a Toggle during shutdown opens a fresh window. Any
        /// exception from Close is ignored.
        /// </summary>
        private void Dismiss()
        {
            if (closing) return;
            closing = true;
            current = null;
            try { Close(); } catch { }
        }

        private void OnKey(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Dismiss(); e.Handled = true; return; }
            if (e.Key == Key.Down) { Move(1); e.Handled = true; return; }
            if (e.Key == Key.Up) { Move(-1); e.Handled = true; return; }
            // Enter runs the highlighted hit; Launch ignores an index outside the list.
            if (e.Key == Key.Return) { Launch(sel); e.Handled = true; return; }
        }

        /// <summary>
        /// Wraps around at both ends. With 5 hits, sel 0 and d = -1, C#'s % gives -1, and adding 5
        /// makes it 4. Paint redraws every row to move the highlight, then the selected row is
        /// scrolled into view.
        /// </summary>
        private void Move(int d)
        {
            if (hits.Count == 0) return;
            int count = hits.Count;
            sel = (sel + d) % count;
            if (sel < 0) sel += count;
            Paint();
            if (sel < listPanel.Children.Count)
                ((FrameworkElement)listPanel.Children[sel]).BringIntoView();
        }

        /// <summary>
        /// Reads the action, closes the window, then runs the action. An exception from the action
        /// is logged and the window stays closed.
        /// </summary>
        private void Launch(int i)
        {
            if (i < 0 || i >= hits.Count) return;
            Action go = hits[i].Run;
            Dismiss();
            try { if (go != null) go(); }
            catch (Exception ex) { Program.Log("spotlight run: " + ex.Message); }
        }

        // ---------- results ----------

        private void Rebuild()
        {
            // The query is trimmed, so whitespace alone gives no hits and hides the list.
            string q = box.Text.Trim();
            int stamp = ++queryStamp;
            hits.Clear();

            if (q.Length > 0)
            {
                // Sources run in a fixed order, but the sort alone decides placement. Fixed scores
                // are 2000 for calc, 1800 for a timer, 1500 for an existing path, 500 for a URL
                // and -100 for web search; the others come from Match plus a bonus.
                AddCalc(q);
                AddTimer(q);
                AddCommands(q);
                AddClipboard(q);
                AddApps(q);
                AddSettings(q);
                AddPathOrUrl(q);
                AddWeb(q);

                hits.Sort(delegate(Hit a, Hit b) { return b.Score.CompareTo(a.Score); });
                // The cap applies before file results arrive; QueryFiles can later add up to 8
                // more without trimming again.
                if (hits.Count > 40) hits.RemoveRange(40, hits.Count - 40);

                // Queued before Paint, but its results come back through the dispatcher, so they
                // can only land after this Rebuild has finished.
                QueryFiles(q, stamp);
            }

            sel = 0;
            Paint();
        }

        private void Paint()
        {
            // Every row is recreated on each call. Row handlers capture their index, so rows must
            // be rebuilt whenever the order of hits changes.
            listPanel.Children.Clear();
            for (int i = 0; i < hits.Count; i++)
                listPanel.Children.Add(Row(hits[i], i));
            listWrap.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private Border Row(Hit h, int index)
        {
            Border row = new Border
            {
                Height = RowH,
                CornerRadius = new CornerRadius(10),
                Background = index == sel ? SelBg : Brushes.Transparent,
                Padding = new Thickness(10, 0, 12, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Hovering selects the row. The repaint replaces the row under the pointer, so the sel
            // check makes a repeated enter a no-op.
            row.MouseEnter += delegate { if (sel != index) { sel = index; Paint(); } };
            row.MouseLeftButtonUp += delegate { Launch(index); };

            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            g.ColumnDefinitions.Add(new ColumnDefinition());

            // Thumb returns the item's icon image, or a tinted tile with a glyph when there is
            // none.
            FrameworkElement icon = Thumb(h);
            icon.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            g.Children.Add(icon);

            StackPanel texts = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            TextBlock title = new TextBlock
            {
                Text = h.Title,
                Foreground = Fg,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            texts.Children.Add(title);
            // The secondary line is added only when there is text, so single-line rows center
            // their title.
            if (!string.IsNullOrEmpty(h.Sub))
            {
                TextBlock sub = new TextBlock
                {
                    Text = h.Sub,
                    Foreground = SubFg,
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 1, 0, 0)
                };
                texts.Children.Add(sub);
            }
            Grid.SetColumn(texts, 1);
            g.Children.Add(texts);

            row.Child = g;
            return row;
        }

        private static FrameworkElement Thumb(Hit h)
        {
            if (h.Img != null)
            {
                Image img = new Image { Source = h.Img, Width = 34, Height = 34 };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                return img;
            }
            Border tile = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(h.Tint)
            };
            TextBlock glyph = new TextBlock
            {
                Text = ((char)(h.Glyph == 0 ? 0xE71D : h.Glyph)).ToString(),
                FontFamily = Ui.Res("IconFont"),
                FontSize = 17,
                Foreground = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            tile.Child = glyph;
            return tile;
        }

        // ---------- matching ----------

        // higher score = better match
        private static double Match(string name, string q)
        {
            // -1 means no match, and every caller treats a negative score as rejection.
            if (string.IsNullOrEmpty(name)) return -1;
            string n = name.ToLowerInvariant();

            if (n == q) return 1000;
            if (n.StartsWith(q)) return 600 - n.Length * 0.2;

            // starts a word inside the name
            string[] parts = n.Split(' ', '-', '_', '.');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                if (p.StartsWith(q) && p.Length > 0) return 400 - n.Length * 0.2;
            }

            int at = n.IndexOf(q, StringComparison.Ordinal);
            // Matches earlier in the name score higher.
            if (at >= 0) return 220 - at - n.Length * 0.1;

            // subsequence
            int qi = 0;
            // Greedy walk through the name: each query character must appear after the previous
            // one, not necessarily adjacent.
            for (int i = 0; i < n.Length && qi < q.Length; i++)
                if (n[i] == q[qi]) qi++;
            if (qi == q.Length) return 80 - n.Length * 0.1;

            return -1;
        }

        /// <summary>
        /// Scores every cached app, sorts the candidates and adds only the best eight. The +50
        /// lifts apps above settings and commands that match equally well.
        /// </summary>
        private void AddApps(string q)
        {
            string lq = q.ToLowerInvariant();
            List<AppEntry> list;
            // Only the reference is taken under the lock; iteration happens outside it on the list
            // that was current at that moment.
            lock (appsGate) { list = apps; }

            // score every match, then keep the best 8
            int shown = 0;
            List<Hit> cand = new List<Hit>();
            foreach (AppEntry e in list)
            {
                double score = Match(e.Name, lq);
                if (score < 0) continue;
                Hit h = new Hit
                {
                    Title = e.Name,
                    Sub = "Application",
                    Score = score + 50,
                    Glyph = 0xECAA,
                    Tint = Color.FromRgb(10, 132, 255)
                };
                // Each delegate captures its own loop variable, because C# foreach variables are
                // per iteration.
                h.Run = delegate { Shell.Open(e.Path); };
                // If icon extraction fails, Img stays null and Thumb draws the tinted tile
                // instead.
                try { h.Img = Icons.Master(e.Path); } catch { }
                cand.Add(h);
            }
            cand.Sort(delegate(Hit x, Hit y) { return y.Score.CompareTo(x.Score); });
            foreach (Hit h in cand)
            {
                hits.Add(h);
                if (++shown >= 8) break;
            }
        }

        /// <summary>
        /// Evaluates arithmetic with DataTable.Compute. For example, "2+3*4" gives 14, "1,5*2"
        /// becomes "1.5*2" and gives 3, and "1/3" prints as 0.3333333333, since the format keeps at
        /// most ten decimals.
        /// </summary>
        private void AddCalc(string q)
        {
            // only digits and operators, anything else is left to the other sources
            bool hasDigit = false, hasOp = false;
            foreach (char ch in q)
            {
                if (Char.IsDigit(ch)) hasDigit = true;
                else if (ch == '+' || ch == '*' || ch == '/' || ch == '%' || ch == '-') hasOp = true;
                else if (ch != '.' && ch != ',' && ch != '(' && ch != ')' && ch != ' ') return;
            }
            // Both a digit and an operator are required, so "42" or "(7)" alone produce no
            // calculator row.
            if (!(hasDigit && hasOp)) return;

            try
            {
                string expr = q.Replace(",", ".");
                object v = new System.Data.DataTable().Compute(expr, "");
                // Compute errors and null results simply add no row.
                if (v == null || v == DBNull.Value) return;
                double d = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                string txt = d.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
                Hit h = new Hit
                {
                    Title = txt,
                    Sub = q + " = " + txt + "   ·   Enter to copy",
                    Glyph = 0xE94E,
                    Tint = Color.FromRgb(255, 159, 10),
                    Score = 2000
                };
                // Enter copies the formatted result; clipboard failures are ignored.
                h.Run = delegate { try { Clipboard.SetText(txt); } catch { } };
                hits.Add(h);
            }
            catch { }
        }

        // a typed duration -> a focus timer
        private void AddTimer(string q)
        {
            int secs;
            string label;
            // FocusTimer.Parse decides whether the text is a duration, and the seconds and label
            // it returns are captured for Start.
            if (!FocusTimer.Parse(q, out secs, out label)) return;

            Hit h = new Hit
            {
                Title = "Start a " + FocusTimer.Spoken(secs) + " timer",
                Sub = string.IsNullOrEmpty(label) ? "Focus timer · a chime when it's done" : label + " · a chime when it's done",
                Glyph = 0xE916,
                Tint = Color.FromRgb(48, 209, 88),
                Score = 1800
            };
            h.Run = delegate { FocusTimer.Start(secs, label); };
            hits.Add(h);
        }

        // shortcuts for windows and mission control
        private void AddCommands(string q)
        {
            // Takes the best Match over several synonyms and adds a single row with a +120 bonus.
            // For example, "win" is a prefix of "windows": 600 - 7 * 0.2 = 598.6, plus 120 gives
            // 718.6.
            string lq = q.ToLowerInvariant();
            string[] words = new string[] { "windows", "mission control", "mission", "show windows", "all windows", "expose", "pencereler" };
            double best = -1;
            foreach (string w in words)
            {
                double m = Match(w, lq);
                if (m > best) best = m;
            }
            if (best < 0) return;

            Hit h = new Hit
            {
                Title = "Show all windows",
                Sub = "Mission Control · Ctrl+Alt+Up",
                Glyph = 0xE737,
                Tint = Color.FromRgb(94, 92, 230),
                Score = best + 120
            };
            h.Run = delegate { MissionControl.Open(); };
            hits.Add(h);
        }

        private void AddClipboard(string q)
        {
            // Same synonym-and-best-score scheme as AddCommands, opening the clipboard history
            // window.
            string lq = q.ToLowerInvariant();
            string[] words = new string[] { "clipboard", "clip", "clips", "history", "pano", "kopyala" };
            double best = -1;
            foreach (string w in words)
            {
                double m = Match(w, lq);
                if (m > best) best = m;
            }
            if (best < 0) return;

            Hit h = new Hit
            {
                Title = "Clipboard history",
                Sub = "Recent copies · Ctrl+Alt+V",
                Glyph = 0xE8C8,
                Tint = Color.FromRgb(94, 92, 230),
                Score = best + 120
            };
            h.Run = delegate { ClipboardWindow.Toggle(); };
            hits.Add(h);
        }

        private void AddSettings(string q)
        {
            string lq = q.ToLowerInvariant();
            // Tracks targets already added, because several keywords point at the same settings
            // page.
            HashSet<string> done = new HashSet<string>();

            for (int p = 0; p < Settings.GetLength(0); p++)
            {
                string label = Settings[p, 1];
                double m = Match(Settings[p, 0], lq);
                if (m < 0) continue;
                string target = Settings[p, 2];
                // The first matching row in table order sets the score. For "wi", "wifi" gives 600
                // - 0.8 + 30 = 629.2, and the later "wi-fi" and "wireless" rows are skipped.
                if (done.Contains(target)) continue; // multiple keywords
                done.Add(target);

                Hit h = new Hit
                {
                    Title = label,
                    Sub = "Windows settings",
                    Glyph = 0xE713,
                    Tint = Color.FromRgb(94, 92, 230),
                    Score = m + 30
                };
                h.Run = delegate { Shell.Open(target); };
                hits.Add(h);
            }
        }

        /// <summary>
        /// Tries the text as a file-system path first, then as a bare URL. Environment variables
        /// such as %USERPROFILE% are expanded before the existence check.
        /// </summary>
        private void AddPathOrUrl(string q)
        {
            string expanded;
            try
            {
                // Malformed paths can throw here; the catch lets the URL test still run.
                expanded = Environment.ExpandEnvironmentVariables(q);
                if (File.Exists(expanded) || Directory.Exists(expanded))
                {
                    Hit h = new Hit
                    {
                        Title = Path.GetFileName(expanded.TrimEnd('\\')),
                        Sub = expanded,
                        Glyph = 0xE8E5,
                        Tint = Color.FromRgb(48, 176, 88),
                        Score = 1500
                    };
                    if (string.IsNullOrEmpty(h.Title)) h.Title = expanded;
                    h.Run = delegate { Shell.Open(expanded); };
                    try { h.Img = Icons.Master(expanded); } catch { }
                    hits.Add(h);
                    // An existing path returns early, so it never also shows as a URL.
                    return;
                }
            }
            catch { }

            // looks like a url
            if (q.Contains(" ") == false && q.Contains(".") && q.IndexOf('.') > 0 && q.IndexOf('.') < q.Length - 1)
            {
                string url = (q.StartsWith("http://") || q.StartsWith("https://")) ? q : "https://" + q;
                Hit h = new Hit
                {
                    Title = "Open " + q,
                    Sub = url,
                    Glyph = 0xE774,
                    Tint = Color.FromRgb(10, 132, 255),
                    Score = 500
                };
                h.Run = delegate { Shell.Open(url); };
                hits.Add(h);
            }
        }

        /// <summary>
        /// Added for every non-empty query. At -100 it normally sorts below the other sources, and
        /// the query is URL-escaped into the search link.
        /// </summary>
        private void AddWeb(string q)
        {
            Hit h = new Hit
            {
                Title = "Search the web for “" + q + "”",
                Sub = "Google",
                Glyph = 0xF6FA,
                Tint = Color.FromRgb(98, 102, 114),
                Score = -100
            };
            string url = "https://www.google.com/search?q=" + Uri.EscapeDataString(q);
            h.Run = delegate { Shell.Open(url); };
            hits.Add(h);
        }

        // Windows search index, queried off the UI thread,
        // results appended when they land
        private void QueryFiles(string q, int stamp)
        {
            if (q.Length < 2) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                List<Hit> found = new List<Hit>();
                try
                {
                    // Doubling single quotes keeps the query text inside the SQL string literal.
                    string esc = q.Replace("'", "''");
                    string sql = "SELECT TOP 8 System.ItemNameDisplay, System.ItemPathDisplay, System.ItemType " +
                                 "FROM SystemIndex WHERE System.ItemNameDisplay LIKE '" + esc + "%' " +
                                 "AND System.ItemType <> '.lnk' ORDER BY System.DateModified DESC";
                    using (System.Data.OleDb.OleDbConnection conn = new System.Data.OleDb.OleDbConnection(
                        "Provider=Search.CollatorDSO;Extended Properties='Application=Windows';"))
                    {
                        conn.Open();
                        using (System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand(sql, conn))
                        using (System.Data.OleDb.OleDbDataReader rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                string name = rd[0] as string;
                                string path = rd[1] as string;
                                if (string.IsNullOrEmpty(path)) continue;
                                Hit h = new Hit
                                {
                                    Title = string.IsNullOrEmpty(name) ? Path.GetFileName(path) : name,
                                    Sub = path,
                                    Glyph = 0xE8A5,
                                    Tint = Color.FromRgb(48, 176, 88)
                                };
                                // File rows score 300 plus the Match score, so a title Match
                                // rejects yields 299.
                                h.Score = 300 + Match(h.Title, q.ToLowerInvariant());
                                h.Run = delegate { Shell.Open(path); };
                                found.Add(h);
                            }
                        }
                    }
                }
                catch { return; }

                if (found.Count == 0) return;
                // Runs on the UI thread at Background priority. Results are dropped if the window
                // is closing or a newer Rebuild has changed queryStamp.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
                {
                    if (closing || stamp != queryStamp) return;
                    foreach (Hit h in found)
                    {
                        // Icons are loaded here on the UI thread; a failure leaves the tile
                        // fallback.
                        try { h.Img = Icons.Master(h.Sub); } catch { }
                        hits.Add(h);
                    }
                    // The file rows are merged into the ranking and everything is repainted; sel
                    // keeps its index, so the highlight stays at the same row position.
                    hits.Sort(delegate(Hit a, Hit b) { return b.Score.CompareTo(a.Score); });
                    Paint();
                });
            });
        }
    }
}
