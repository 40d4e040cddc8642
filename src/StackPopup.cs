using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MultiDock
{
    // ── Stack ────────────────────────────────────────────────────────────
    // A folder item's contents over its icon: folders first, then files, by
    // name. The header opens the folder itself.
    public class StackPopup : GlassWindow
    {
        static StackPopup current;

        public static void Open(DockWindow dock, DockItem item)
        {
            // A second call while the stack is open closes it, so the folder item toggles it.
            if (current != null)
            {
                current.SafeClose();
                return;
            }
            current = new StackPopup(dock, item);
            current.Show();
        }

        const double RowH = 32;

        StackPopup(DockWindow dock, DockItem item) : base(true)
        {
            string folder = item.Cfg.Path;
            FileSystemInfo[] entries = null;
            string note = null;
            try
            {
                // Hidden entries such as desktop.ini stay out, as in File Explorer.
                entries = new DirectoryInfo(folder).GetFileSystemInfos()
                    .Where(f => (f.Attributes & FileAttributes.Hidden) == 0)
                    .OrderBy(f => f is FileInfo)
                    .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
                if (entries.Length == 0) note = "This folder is empty";
            }
            catch { note = "This folder can't be read"; }

            // Sized to its rows before Place, which needs the height: 2 border + 12 margin + 36
            // header + 9 rule = 59, then the rows, scrolling past 480.
            int rows = note != null ? 1 : entries.Length;
            Width = 300; Height = Math.Min(480, 59 + rows * RowH);

            var body = new DockPanel { Margin = new Thickness(6) };
            Button head = Row(folder, new DirectoryInfo(folder).Name, 24, true);
            DockPanel.SetDock(head, Dock.Top);
            body.Children.Add(head);
            var rule = new Border { Height = 1, Margin = new Thickness(4, 4, 4, 4) };
            rule.SetResourceReference(Border.BackgroundProperty, "Line");
            DockPanel.SetDock(rule, Dock.Top);
            body.Children.Add(rule);

            var list = new StackPanel();
            if (note != null)
            {
                TextBlock t = Ui.Text(note, 13, "Sub");
                t.Margin = new Thickness(12, 7, 12, 7);
                list.Children.Add(t);
            }
            else foreach (FileSystemInfo f in entries) list.Children.Add(Row(f.FullName, f.Name, 20, false));
            body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
            Root.Child = body;

            OverItem(dock, item);
            // Only clear the slot if it still points here, so the closing stack never drops the
            // reference to a newer one.
            Closed += (s, e) => { if (current == this) current = null; };
        }

        // One clickable line: icon and name, opening path.
        Button Row(string path, string name, int size, bool bold)
        {
            var img = new Image { Width = size, Height = size, Margin = new Thickness(0, 0, 10, 0) };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            // Icons load one by one below input priority, so a big folder opens at once; those
            // left when the stack closes are skipped.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
            {
                if (current == this) img.Source = Icons.Master(path);
            });
            TextBlock text = Ui.Text(name, bold ? 14 : 13, "Fg", bold);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.VerticalAlignment = VerticalAlignment.Center;

            // The Cell template centres its content, so the line gets a fixed width to read
            // left-aligned.
            var line = new DockPanel { Width = 250 };
            DockPanel.SetDock(img, Dock.Left);
            line.Children.Add(img);
            line.Children.Add(text);
            var row = new Button { Style = (Style)Ui.Res("Cell"), Content = line, Height = size + 12, ToolTip = name };
            row.Click += delegate
            {
                // Closed first, so a failure message is not left behind a topmost stack.
                SafeClose();
                // Reported as DockWindow.Click reports a failed launch.
                try { Shell.Open(path); }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not open \"" + name + "\".\n\n" + ex.Message, "MultiDock",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            return row;
        }
    }
}
