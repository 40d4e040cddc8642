using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MultiDock
{
    // ── Calendar panel ───────────────────────────────────────────────────
    // Today's full date over this month's grid, laid out the way the current
    // culture lays out a week.
    public class CalendarPopup : GlassWindow
    {
        static CalendarPopup current;

        public static void Open(DockWindow dock, DockItem item)
        {
            // A second call while the panel is open closes it, so the dock button toggles it.
            if (current != null)
            {
                current.SafeClose();
                return;
            }
            current = new CalendarPopup(dock, item);
            current.Show();
        }

        CalendarPopup(DockWindow dock, DockItem item) : base(true)
        {
            DateTime now = DateTime.Now;
            DateTimeFormatInfo f = CultureInfo.CurrentCulture.DateTimeFormat;
            int first = (int)f.FirstDayOfWeek;
            // Blank cells before the 1st: with Monday first and the 1st on a Wednesday, two.
            int lead = ((int)new DateTime(now.Year, now.Month, 1).DayOfWeek - first + 7) % 7;
            int days = DateTime.DaysInMonth(now.Year, now.Month);

            var body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
            TextBlock date = Ui.Text(now.ToString("D"), 15, "Fg", true);
            date.Height = 22;
            date.Margin = new Thickness(4, 0, 0, 8);
            body.Children.Add(date);

            var grid = new UniformGrid { Columns = 7 };
            // ShortestDayNames is indexed from Sunday, like DayOfWeek.
            for (int i = 0; i < 7; i++) grid.Children.Add(Cell(f.ShortestDayNames[(first + i) % 7], "Sub", false));
            for (int i = 0; i < lead; i++) grid.Children.Add(new Border());
            for (int d = 1; d <= days; d++) grid.Children.Add(Cell(d.ToString(), "Fg", d == now.Day));
            body.Children.Add(grid);
            Root.Child = body;

            // Every cell is 34 × 30, so the size is known before the panel is shown: the name row
            // plus the weeks this month spans, the margins, and 2 for the 1 px border.
            int rows = 1 + (lead + days + 6) / 7;
            Width = 7 * 34 + 32 + 2;
            Height = 14 + 22 + 8 + rows * 30 + 14 + 2;

            OverItem(dock, item);
            // Only clear the slot if it still points here, so the closing panel never drops the
            // reference to a newer one.
            Closed += (s, e) => { if (current == this) current = null; };
        }

        // Today gets the red of the calendar tile's weekday, with white text.
        static Border Cell(string text, string brushKey, bool today)
        {
            TextBlock t = Ui.Text(text, 12.5, brushKey, today);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.VerticalAlignment = VerticalAlignment.Center;
            var b = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Margin = new Thickness(4, 2, 4, 2), Child = t,
            };
            if (today)
            {
                b.Background = new SolidColorBrush(Color.FromRgb(0xff, 0x3b, 0x30));
                t.Foreground = Brushes.White;
            }
            return b;
        }
    }
}
