using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MultiDock
{
    // ── Now playing panel ────────────────────────────────────────────────
    // The cover, the track and its player, with previous, play/pause and next.
    public class MusicPopup : GlassWindow
    {
        static MusicPopup current;

        // Widgets.Tick keeps Media.Wanted on while this is true.
        public static bool IsOpen { get { return current != null; } }

        public static void Open(DockWindow dock, DockItem item)
        {
            // A second call while the panel is open closes it and opens nothing, so the dock
            // button toggles the panel.
            if (current != null)
            {
                current.SafeClose();
                return;
            }
            current = new MusicPopup(dock, item);
            current.Show();
        }

        readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// -2 makes the first Fill build the panel, as long as no state carries version -2.
        /// </summary>
        int shown = -2;                                   // version that is on screen

        MusicPopup(DockWindow dock, DockItem item) : base(true)
        {
            Width = 320; Height = 158;

            Fill();

            // The worker publishes a new state when the track or the play state changes; this
            // picks it up, so the play/pause glyph follows a press.
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += (s, e) => Fill();
            timer.Start();

            OverItem(dock, item);
            // Only clear the slot if it still points here, so the closing panel never drops the
            // reference to a newer one.
            Closed += (s, e) => { timer.Stop(); if (current == this) current = null; };
        }

        // Rebuilds the panel only when the version changes, not on every tick.
        void Fill()
        {
            MediaState m = Media.Current;
            if (m.Version == shown) return;
            shown = m.Version;

            var body = new StackPanel { Margin = new Thickness(16) };
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
            top.ColumnDefinitions.Add(new ColumnDefinition());

            var cover = new Border { Width = 88, Height = 88, CornerRadius = new CornerRadius(10) };
            if (m.Art != null)
            {
                // Fills the square and crops the overflow, as the dock tile does.
                cover.Background = new ImageBrush(m.Art) { Stretch = Stretch.UniformToFill };
            }
            else
            {
                // The dock tile's pink placeholder with its note.
                cover.Background = new LinearGradientBrush(Color.FromRgb(0xfb, 0x5c, 0x74), Color.FromRgb(0xfa, 0x23, 0x3b), 90);
                TextBlock note = Glyph("\uE8D6", 40);
                note.Foreground = Brushes.White;
                cover.Child = note;
            }
            top.Children.Add(cover);

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            info.Children.Add(Line(m.Has ? m.Title : "Nothing is playing", 14.5, "Fg", true));
            if (m.Has)
            {
                // Some players leave the artist blank; an empty line would leave a gap.
                if (m.Artist.Length > 0) info.Children.Add(Line(m.Artist, 12.5, "Sub", false));
                info.Children.Add(Line(m.App, 11, "Sub", false));
            }
            Grid.SetColumn(info, 1);
            top.Children.Add(info);
            body.Children.Add(top);

            var keys = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
            };
            keys.Children.Add(Key("\uE892", Media.Prev));
            keys.Children.Add(Key(m.Playing ? "\uE769" : "\uE768", Media.Toggle));
            keys.Children.Add(Key("\uE893", Media.Next));
            body.Children.Add(keys);
            Root.Child = body;
        }

        static TextBlock Line(string text, double size, string brushKey, bool bold)
        {
            TextBlock t = Ui.Text(text, size, brushKey, bold);
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.Margin = new Thickness(0, 1, 0, 1);
            return t;
        }

        static TextBlock Glyph(string code, double size)
        {
            TextBlock t = Ui.Text(code, size, "Fg");
            t.FontFamily = (FontFamily)Ui.Res("IconFont");
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.VerticalAlignment = VerticalAlignment.Center;
            return t;
        }

        // The worker runs the command; the glyph changes when the new state comes back.
        static Button Key(string code, int command)
        {
            var b = new Button
            {
                Style = (Style)Ui.Res("Cell"), Content = Glyph(code, 14), Width = 24, Height = 24,
                Margin = new Thickness(10, 0, 10, 0),
            };
            b.Click += (s, e) => Media.Send(command);
            return b;
        }
    }
}
