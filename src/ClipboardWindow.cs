/*
 * Shows a single search-and-pick window over the session's clipboard history in ClipHistory.
 * Toggle opens it only with Pro, records which window was in front, and closes an open instance
 * instead of opening a second one. Typing refilters the list, arrow keys and the mouse move a
 * selection, and Return or a click calls Paste. Paste writes the chosen clip back through
 * ClipHistory.Apply, closes the window, returns the foreground to the recorded window and sends a
 * synthetic Ctrl+V. Losing activation also closes the window, and Dismiss makes closing happen
 * once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace MultiDock
{
    /// <summary>
    /// The clipboard history window: search box on top, entries below, newest first.
    ///
    /// It takes the keyboard focus so the box is ready to type in immediately, and gives
    /// it back as soon as you pick something — which means the thing you choose can be
    /// pasted with Ctrl+V in the app you were in before. Focus stealing is normally a bad
    /// trick; here it is the whole point of the feature.
    /// </summary>
    public class ClipboardWindow : Window
    {
        /// <summary>
        /// WinW is the fixed width in WPF units, also used by Place to centre the window; RowH is
        /// the height of each list row.
        /// </summary>
        const double WinW = 560, RowH = 56;

        static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(242, 242, 245));
        static readonly Brush Sub = new SolidColorBrush(Color.FromRgb(154, 154, 164));
        /// <summary>
        /// Background of the selected row; the other rows are transparent.
        /// </summary>
        static readonly Brush SelBg = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));

        /// <summary>
        /// The open instance, or null. Dismiss clears it, which is how Toggle decides between
        /// opening and closing.
        /// </summary>
        static ClipboardWindow current;

        public static void Toggle()
        {
            if (!License.Pro) { BuyWindow.Open(); return; }
            if (current != null) { current.Dismiss(); return; }
            try
            {
                current = new ClipboardWindow();
                // Read before Show and Activate, so it is the window the user was working in;
                // Paste later hands the foreground back to it.
                current.prevFg = Native.GetForegroundWindow();
                current.Show();
                current.Activate();
            }
            catch (Exception ex) { current = null; Program.Log("clipboard open: " + ex); }
        }

        // ----- state -----
        readonly Border root;
        readonly TextBox box;
        readonly StackPanel listPanel;
        readonly System.Collections.Generic.List<ClipHistory.Clip> shown = new System.Collections.Generic.List<ClipHistory.Clip>();
        /// <summary>
        /// Index into shown, not into ClipHistory.Items; Fill resets it to 0.
        /// </summary>
        int sel;
        /// <summary>
        /// Set by Dismiss so that a second Dismiss call returns at once.
        /// </summary>
        bool closing;

        ClipboardWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            FontFamily = Ui.Font;
            Width = WinW;
            Title = "Clipboard";

            root = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(242, 28, 28, 32)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
            };

            var stack = new StackPanel();

            // ----- search box -----
            var search = new Grid { Height = 52 };
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            search.ColumnDefinitions.Add(new ColumnDefinition());
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var glass = new TextBlock
            {
                Text = ((char)0xE8C8).ToString(), FontFamily = (FontFamily)Ui.Res("IconFont"),
                FontSize = 18, Foreground = Sub,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            search.Children.Add(glass);

            box = new TextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Fg, CaretBrush = Fg,
                FontSize = 18,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 0, 10, 2),
            };
            Grid.SetColumn(box, 1);
            search.Children.Add(box);

            var caption = new TextBlock { Text = "Clipboard history", Foreground = Sub, FontSize = 11.5,
                                          VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            Grid.SetColumn(caption, 2);
            search.Children.Add(caption);

            stack.Children.Add(search);

            // ----- list -----
            var rule = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)), BorderThickness = new Thickness(0, 1, 0, 0) };
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 460, Margin = new Thickness(8, 8, 8, 8) };
            listPanel = new StackPanel();
            scroll.Content = listPanel;
            rule.Child = scroll;
            stack.Children.Add(rule);

            root.Child = stack;
            Content = root;

            // ----- wiring -----
            box.TextChanged += delegate { Fill(); };
            box.PreviewKeyDown += OnKey;
            // Any loss of activation, such as clicking another app, closes the list.
            Deactivated += delegate { Dismiss(); };
            SizeChanged += delegate { Place(); };
            Loaded += delegate
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // Forces this window to the foreground before focusing the box, so typing goes to
                // the search field at once.
                Native.ForceForeground(hwnd);
                box.Focus();
                Keyboard.Focus(box);
            };
            // Position and contents are set before the window is first shown.
            Place();
            Fill();
        }

        void Place()
        {
            var r = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            double d = Program.Dpi;
            // Screen bounds are physical pixels, so they are divided by Program.Dpi. A 1920 × 1080
            // primary screen at Dpi 1.25 is 1536 × 864 units, which gives Left 488 and Top about
            // 190, 22% of the way down.
            Left = (r.Left / d) + ((r.Width / d) - WinW) / 2;
            Top = (r.Top / d) + (r.Height / d) * 0.22;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new WindowInteropHelper(this).Handle;
            Native.AddExStyle(hwnd, Native.WS_EX_TOOLWINDOW);      // not in Alt+Tab
            // Turns on the native blur behind the window with the given colour value, then rounds
            // the corners.
            Native.SetBlur(hwnd, true, unchecked((int)0x90181818));
            Native.RoundCorners(hwnd, true);
        }

        void OnKey(object s, KeyEventArgs e)
        {
            // Keys are caught in the preview phase, so arrows and Return act on the list instead
            // of reaching the text box's caret handling.
            if (e.Key == Key.Escape) { Dismiss(); e.Handled = true; return; }
            if (e.Key == Key.Down) { Move(1); e.Handled = true; return; }
            if (e.Key == Key.Up) { Move(-1); e.Handled = true; return; }
            if (e.Key == Key.Return) { Paste(sel); e.Handled = true; return; }
        }

        void Move(int d)
        {
            if (shown.Count == 0) return;
            // Wraps both ways. C#'s % keeps the sign, so with five rows, moving up from 0 gives
            // -1, which the next line turns into 4.
            sel = (sel + d) % shown.Count;
            if (sel < 0) sel += shown.Count;
            Paint();
            if (sel < listPanel.Children.Count) ((FrameworkElement)listPanel.Children[sel]).BringIntoView();
        }

        // ----- list -----
        void Fill()
        {
            // The query is trimmed and lower-cased. An empty query lists every clip, images
            // included; any text excludes images, since they have no text to match.
            string q = box.Text.Trim().ToLowerInvariant();
            shown.Clear();
            foreach (var c in ClipHistory.Items)
            {
                // Case-insensitive substring match: both sides are lower-cased and compared
                // ordinally.
                if (q.Length == 0 || (!c.IsImage && c.Text != null && c.Text.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0))
                    shown.Add(c);
            }
            // Every refilter puts the selection back on the first match.
            sel = 0;
            Paint();
        }

        /// <summary>
        /// Rebuilds every row from scratch, so each hover change or arrow move re-creates the whole
        /// list.
        /// </summary>
        void Paint()
        {
            listPanel.Children.Clear();
            // With nothing to show, the message tells an empty history apart from a search with no
            // hits.
            if (shown.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text = ClipHistory.Items.Count == 0 ? "Nothing copied yet" : "No matches",
                    Foreground = Sub, FontSize = 13.5, Margin = new Thickness(12, 14, 0, 16)
                };
                listPanel.Children.Add(empty);
                return;
            }
            for (int i = 0; i < shown.Count; i++) listPanel.Children.Add(Row(shown[i], i));
        }

        Border Row(ClipHistory.Clip c, int index)
        {
            var b = new Border
            {
                Height = RowH,
                CornerRadius = new CornerRadius(10),
                Background = index == sel ? SelBg : Brushes.Transparent,
                Padding = new Thickness(10, 0, 12, 0),
                Cursor = Cursors.Hand,
            };
            // Hover moves the selection, and the list is repainted only when the index actually
            // changes.
            b.MouseEnter += delegate { if (sel != index) { sel = index; Paint(); } };
            // index is captured per row, so a click pastes the clip that row was built for.
            b.MouseLeftButtonUp += delegate { Paste(index); };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // thumbnail / badge
            FrameworkElement thumb;
            // Image clips show a cropped thumbnail filled from the image itself; text clips get a
            // fixed coloured badge with an icon glyph.
            if (c.IsImage && c.Image != null)
            {
                thumb = new Border
                {
                    Width = 38, Height = 34, CornerRadius = new CornerRadius(6), ClipToBounds = true,
                    Background = new ImageBrush(c.Image) { Stretch = Stretch.UniformToFill }
                };
            }
            else
            {
                var badge = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
                                         Background = new SolidColorBrush(Color.FromRgb(94, 92, 230)) };
                badge.Child = new TextBlock { Text = ((char)0xE8C8).ToString(), FontFamily = (FontFamily)Ui.Res("IconFont"),
                                              FontSize = 15, Foreground = Brushes.White,
                                              HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                thumb = badge;
            }
            thumb.VerticalAlignment = VerticalAlignment.Center;
            thumb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            grid.Children.Add(thumb);

            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            var t1 = new TextBlock { Text = c.Preview, Foreground = Fg, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis };
            var t2 = new TextBlock { Text = Ago(c.At), Foreground = Sub, FontSize = 11, Margin = new Thickness(0, 1, 0, 0) };
            col.Children.Add(t1);
            col.Children.Add(t2);
            Grid.SetColumn(col, 1);
            grid.Children.Add(col);

            b.Child = grid;
            return b;
        }

        static string Ago(DateTime at)
        {
            // Uses local time, the same clock Capture stamps At with. Example: 135 minutes gives
            // "2 h ago"; 1440 minutes or more falls back to the short date.
            double m = (DateTime.Now - at).TotalMinutes;
            if (m < 1) return "just now";
            if (m < 60) return (int)m + " min ago";
            if (m < 1440) return (int)(m / 60) + " h ago";
            return at.ToString("d");
        }

        // ----- actions -----
        void Paste(int i)
        {
            // Return with an empty list calls this with 0, which the range check ignores.
            if (i < 0 || i >= shown.Count) return;
            var c = shown[i];
            // Another program holding the clipboard makes the write fail: the list stays open and
            // nothing is pasted.
            if (!ClipHistory.Apply(c)) return;

            // Give the keyboard back to whatever was in front, then paste into it.
            var to = prevFg;
            // Dismiss runs first, so this window is closing before the previous one is brought
            // back.
            Dismiss();
            try { if (to != IntPtr.Zero) Native.SetForegroundWindow(to); } catch { }
            // The keystrokes are sent from a pool thread after a short pause, which gives the
            // previous window time to become foreground before Ctrl+V arrives.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    System.Threading.Thread.Sleep(110);
                    Native.keybd_event(0x11, 0, 0, UIntPtr.Zero);          // Ctrl down
                    Native.keybd_event(0x56, 0, 0, UIntPtr.Zero);          // V down
                    Native.keybd_event(0x56, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);        // V up
                    Native.keybd_event(0x11, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);        // Ctrl up
                }
                catch { }
            });
        }

        /// <summary>
        /// Window that was in front when Toggle opened this one; zero means no window is brought
        /// back.
        /// </summary>
        IntPtr prevFg;

        void Dismiss()
        {
            // Close can raise Deactivated, whose handler calls Dismiss again; the flag makes that
            // second call return.
            if (closing) return;
            closing = true;
            current = null;
            try { Close(); } catch { }
        }
    }
}
