using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MultiDock
{
    // ── Launchpad ────────────────────────────────────────────────────────
    // Every installed app in a scrolling grid. Picking one opens it, or, when
    // a dock asked for it (Add › App…), pins it to that dock.
    public class Launcher : GlassWindow
    {
        static Launcher current;

        public static void Open(DockWindow dock)
        {
            // A second call while the launcher is open closes it, so the launchpad item toggles it.
            if (current != null)
            {
                current.SafeClose();
                return;
            }
            current = new Launcher(dock);
            current.Show();
        }

        readonly DockWindow dock;                       // null: picking opens the app
        // Six 100-wide tiles fit a row beside the scroll bar: 640 - 2 - 16 - 17 = 605.
        readonly WrapPanel grid = new WrapPanel { Margin = new Thickness(8, 0, 8, 8), HorizontalAlignment = HorizontalAlignment.Center };

        Launcher(DockWindow dock) : base(true)
        {
            this.dock = dock;
            Width = 640; Height = 520;

            var body = new DockPanel();
            TextBlock title = Ui.Text(dock == null ? "Apps" : "Add an app to the dock", 16, "Fg", true);
            title.Margin = new Thickness(20, 14, 20, 10);
            DockPanel.SetDock(title, Dock.Top);
            body.Children.Add(title);
            body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = grid });
            Root.Child = body;

            grid.Children.Add(Note("Loading apps…"));
            // Reading the AppsFolder takes a moment, so it runs off the UI thread as in Spotlight.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                List<AppEntry> apps = Shell.AllApps();
                Dispatcher.BeginInvoke((Action)delegate { Fill(apps); });
            });

            // It belongs to no dock item, so it sits in the middle of the dock's screen, or of the
            // primary screen when the launchpad item opened it. Pixels over Program.Dpi give WPF
            // units, as in Spotlight.Place.
            System.Drawing.Rectangle r = dock != null ? dock.MonitorBounds : System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            double s = Program.Dpi;
            Left = r.Left / s + (r.Width / s - Width) / 2;
            Top = r.Top / s + (r.Height / s - Height) / 2;

            // Only clear the slot if it still points here, so a closing launcher never drops a
            // newer one.
            Closed += (o, e) => { if (current == this) current = null; };
            Loaded += (o, e) => Activate();
        }

        static TextBlock Note(string text)
        {
            TextBlock t = Ui.Text(text, 13, "Sub");
            t.Margin = new Thickness(12, 4, 12, 4);
            return t;
        }

        void Fill(List<AppEntry> apps)
        {
            // The launcher may have closed while the list was being read.
            if (current != this) return;
            grid.Children.Clear();
            if (apps.Count == 0) grid.Children.Add(Note("No apps found"));
            foreach (AppEntry app in apps) grid.Children.Add(Tile(app));
        }

        Button Tile(AppEntry app)
        {
            var img = new Image { Width = 48, Height = 48, Margin = new Thickness(0, 0, 0, 6) };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            // Icons load one by one below input priority, so hundreds of uncached icons never
            // freeze the grid; those left when the launcher closes are skipped.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
            {
                if (current == this) img.Source = Icons.Master(app.Path);
            });
            TextBlock name = Ui.Text(app.Name, 12, "Fg");
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.TextAlignment = TextAlignment.Center;
            name.Width = 90;

            var stack = new StackPanel();
            stack.Children.Add(img);
            stack.Children.Add(name);
            var tile = new Button { Style = (Style)Ui.Res("Cell"), Content = stack, Width = 100, Height = 100, ToolTip = app.Name };
            tile.Click += delegate { Pick(app); };
            return tile;
        }

        void Pick(AppEntry app)
        {
            // Closed first, so a failure message is not left behind a topmost launcher.
            SafeClose();
            if (dock != null)
            {
                dock.AddApp(app);
                return;
            }
            // Reported as DockWindow.Click reports a failed launch.
            try { Shell.Open(app.Path); }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open \"" + app.Name + "\".\n\n" + ex.Message, "MultiDock",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
