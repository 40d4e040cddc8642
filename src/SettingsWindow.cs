/*
 * Builds the settings window entirely in code: a tab strip of segmented buttons (General plus one
 * per configured dock) above a scrollable page that is cleared and rebuilt on every Refresh. Open
 * creates the window on first use or reuses the existing one, selects the tab for the given dock
 * and brings it forward; the Closed handler clears the static reference so a later Open builds a
 * new window. Each page is assembled by calling Card to start a bordered group and then Row for
 * each setting, which appends into the most recently started card. Control callbacks write
 * straight into the shared Store.Cfg objects and then ask Program to save, redraw or resync;
 * changes that alter which rows should appear call Refresh again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace MultiDock
{
    // General · one tab per dock (Dock 1, Dock 2…).
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The open instance, or null when there is none; Open and RefreshIfOpen go through it, so
        /// these paths never create a second window.
        /// </summary>
        private static SettingsWindow current;

        public static void Open(DockWindow dock)
        {
            if (current == null)
            {
                current = new SettingsWindow();
                current.Show();
            }
            // A null dock selects General (-1); a dock whose config is not in the list also gets
            // -1 from IndexOf, and Refresh clamps an index that is too large.
            current.selected = dock == null ? -1 : Store.Cfg.Docks.IndexOf(dock.Cfg);
            current.Refresh();
            // Restored from minimised first so the window is actually visible when Activate brings
            // it forward.
            if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
            current.Activate();
        }

        /// <summary>
        /// Does nothing when the window is closed, so callers need not check.
        /// </summary>
        public static void RefreshIfOpen()
        {
            if (current != null) current.Refresh();
        }

        /// <summary>
        /// Holds the tab strip; it is cleared and refilled on each Refresh.
        /// </summary>
        private readonly StackPanel tabs = new StackPanel();
        private readonly StackPanel page = new StackPanel();
        /// <summary>
        /// Set by Card and used by Row, so every Row call must come after a Card call on the same
        /// page build.
        /// </summary>
        private StackPanel cardBody;
        /// <summary>
        /// -1 means the General tab; any other value is an index into Store.Cfg.Docks.
        /// </summary>
        private int selected = -1;

        /// <summary>
        /// Private, so windows are only made through Open.
        /// </summary>
        private SettingsWindow()
        {
            Title = "MultiDock Settings";
            Width = 640;
            Height = 720;
            MinWidth = 560;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = Ui.Font;
            SetResourceReference(BackgroundProperty, "WinBg");
            // Any failure to load the icon is swallowed, and the window opens with the default
            // icon instead.
            try { Icon = BitmapFrame.Create(new Uri(Assembly.GetExecutingAssembly().Location)); } catch { }

            var outer = new DockPanel();
            tabs.Orientation = Orientation.Horizontal;
            var tabsScroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = tabs,
                Margin = new Thickness(20, 16, 20, 6)
            };
            // The tab strip docks to the top; the page's scroll viewer, added last, fills the rest
            // because DockPanel fills with its last child.
            DockPanel.SetDock(tabsScroll, Dock.Top);
            outer.Children.Add(tabsScroll);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            page.Margin = new Thickness(20, 4, 20, 20);
            scroll.Content = page;
            outer.Children.Add(scroll);
            Content = outer;

            // Clearing the static here lets the next Open build a fresh window instead of touching
            // a closed one.
            Closed += (s, e) => current = null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Done here because OnSourceInitialized is the first point at which the window handle
            // exists.
            Native.DarkTitleBar(new WindowInteropHelper(this).Handle, Ui.Dark);
        }

        // A card of rows under an optional caption.
        private void Card(string title)
        {
            // A title becomes a caption above the card, outside its border; an untitled card gets
            // a top margin instead so it still stands apart.
            if (title != null)
            {
                var cap = Ui.Text(title, 12, "Sub", true);
                cap.Margin = new Thickness(6, 16, 0, 6);
                page.Children.Add(cap);
            }
            var card = new Border { CornerRadius = new CornerRadius(10) };
            card.SetResourceReference(Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Line");
            card.BorderThickness = new Thickness(1);
            if (title == null)
                card.Margin = new Thickness(0, 12, 0, 0);
            // Replacing cardBody makes every following Row land in this card until the next Card
            // call.
            cardBody = new StackPanel();
            card.Child = cardBody;
            page.Children.Add(card);
        }

        private void Row(string label, string hint, FrameworkElement control)
        {
            // A divider goes only between rows, never above the first row of a card.
            if (cardBody.Children.Count > 0)
            {
                var divider = new Border { Height = 1, Margin = new Thickness(14, 0, 0, 0) };
                divider.SetResourceReference(Border.BackgroundProperty, "Line");
                cardBody.Children.Add(divider);
            }
            // Two columns: the star column takes the remaining width for label and hint, and the
            // auto column is sized to the control, which sits on the right.
            var grid = new Grid { Margin = new Thickness(14, 9, 12, 9), MinHeight = 26 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(Ui.Text(label, 13, "Fg", false));
            if (hint != null)
            {
                var help = Ui.Text(hint, 11.5, "Sub", false);
                help.TextWrapping = System.Windows.TextWrapping.Wrap;
                help.Margin = new Thickness(0, 2, 12, 0);
                words.Children.Add(help);
            }
            grid.Children.Add(words);
            // A null control gives a text-only row, as the Tips card uses.
            if (control != null)
            {
                control.VerticalAlignment = VerticalAlignment.Center;
                control.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                Grid.SetColumn(control, 1);
                grid.Children.Add(control);
            }
            cardBody.Children.Add(grid);
        }

        private static CheckBox Toggle(bool value, Action<bool> changed)
        {
            var c = new CheckBox { Style = (Style)Ui.Res("Toggle"), IsChecked = value };
            // Click is used rather than Checked/Unchecked, so setting the initial IsChecked above
            // does not invoke the callback.
            c.Click += (s, e) => changed(c.IsChecked == true);
            return c;
        }

        private static FrameworkElement Slide(double min, double max, double value, double step,
                                              Func<double, string> show, Action<double> changed)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Snapping to ticks keeps values on multiples of step from Minimum; for example 20 to
            // 128 with step 2 allows 20, 22, 24 and so on.
            var s = new Slider { Minimum = min, Maximum = max, Value = value, Width = 190, SmallChange = step, LargeChange = step,
                                 IsSnapToTickEnabled = true, TickFrequency = step };
            var label = Ui.Text(show(value), 12, "Sub", false);
            label.Width = 50;
            label.TextAlignment = System.Windows.TextAlignment.Right;
            label.VerticalAlignment = VerticalAlignment.Center;
            // ValueChanged fires for every snapped value while dragging, so the label and the
            // callback run many times in one drag; the handler is attached after Value is set, so
            // construction does not trigger it.
            s.ValueChanged += (a, b) => { label.Text = show(s.Value); changed(s.Value); };
            row.Children.Add(s);
            row.Children.Add(label);
            return row;
        }

        // Options laid out as buttons in a row, the choice lit with the accent.
        private static FrameworkElement Seg(string[] values, string[] labels, string currentValue, Action<string> changed)
        {
            var holder = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(1) };
            holder.SetResourceReference(Border.BackgroundProperty, "Field");
            holder.SetResourceReference(Border.BorderBrushProperty, "Line");
            holder.BorderThickness = new Thickness(1);
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            string group = Guid.NewGuid().ToString();       // own mutual-exclusion scope
            for (int i = 0; i < values.Length; i++)
            {
                // Copied into a local so each click handler keeps its own value; capturing the
                // shared loop counter would give every button the final index.
                var v = values[i];
                var b = new RadioButton
                {
                    Style = (Style)Ui.Res("Seg"),
                    Content = labels[i],
                    GroupName = group,
                    FontFamily = Ui.Font,
                    IsChecked = v == currentValue
                };
                // Click fires even on the button that is already checked, so clicking the current
                // tab still runs changed and rebuilds the page.
                b.Click += (s, e) => changed(v);
                row.Children.Add(b);
            }
            holder.Child = row;
            return holder;
        }

        /// <summary>
        /// Turns a 0-to-1 fraction into whole percent, e.g. 0.35 becomes "35%".
        /// </summary>
        private static string Pct(double v) { return Math.Round(v * 100) + "%"; }

        private void Refresh()
        {
            var docks = Store.Cfg.Docks;
            // Clamps after docks are removed; with no docks this becomes -1 and the General page
            // is shown.
            if (selected >= docks.Count) selected = docks.Count - 1;

            // One tab per dock, then a + that opens a fresh one.
            tabs.Children.Clear();
            // Tab values are indexes as strings, with "-1" for General, so selected.ToString()
            // lights the matching tab.
            var values = new List<string> { "-1" };
            var labels = new List<string> { "General" };
            for (int i = 0; i < docks.Count; i++)
            {
                values.Add(i.ToString());
                labels.Add("Dock " + (i + 1));
            }
            tabs.Children.Add(Seg(values.ToArray(), labels.ToArray(), selected.ToString(), v => { selected = int.Parse(v); Refresh(); }));
            // After the new dock is made, the last index in the list is selected and the page
            // rebuilt.
            var add = Ui.Btn("+  New dock", () => { Program.NewDock(0); selected = Store.Cfg.Docks.Count - 1; Refresh(); });
            add.Margin = new Thickness(10, 0, 0, 0);
            tabs.Children.Add(add);

            // The whole page is rebuilt; there is no in-place update of existing controls.
            page.Children.Clear();
            if (selected < 0) { General(); return; }
            DockPage(docks[selected]);
        }

        private void General()
        {
            var cfg = Store.Cfg;

            // ---- Licence ----
            Card("Licence");
            // Three states pick the hint: registered, trial ended, or days of trial left.
            string licLine = License.Valid
                ? "Registered to " + License.Owner
                : License.TrialOver
                    ? "Trial ended — island, widgets and previews are paused"
                    : License.TrialLeft + " day(s) left in your free trial";
            // The buy button appears only while unregistered; a registered copy gets a remove row
            // instead.
            Row(License.Valid ? "MultiDock is activated" : "MultiDock", licLine,
                License.Valid ? null : Ui.Btn("Buy / enter key", () => BuyWindow.Open()));
            if (License.Valid)
                Row("Remove licence from this PC", null, Ui.Btn("Remove", () => { License.Remove(); Program.RefreshLicense(); Refresh(); }));

            // ---- System ----
            Card("System");
            Row("Open MultiDock when Windows starts", null,
                Toggle(Program.StartsWithWindows, v => Program.StartsWithWindows = v));
            Row("Hide the Windows taskbar", "It returns exactly as it was when you turn this off or quit MultiDock. The Windows key still opens Start.",
                Toggle(cfg.HideTaskbar, v => Program.SetHideTaskbar(v)));
            Row("Ctrl + Alt + D hides or shows all docks", null,
                Toggle(cfg.Hotkey, v => { cfg.Hotkey = v; Program.SyncHotkey(); Program.SaveSoon(); }));
            Row("Alt + Space opens Spotlight search", "Type to open apps, find files, change a Windows setting, do a quick sum or search the web.",
                Toggle(cfg.Spotlight, v => { cfg.Spotlight = v; Program.SyncHotkey(); Program.SaveSoon(); }));
            Row("Ctrl + Alt + ↑ shows all windows", "Mission Control: every open window as a live thumbnail. Click one to jump to it.",
                Toggle(cfg.MissionControl, v => { cfg.MissionControl = v; Program.SyncHotkey(); Program.SaveSoon(); }));
            Row("Top-left hot corner opens Mission Control", "Nudge the pointer into the top-left corner of the main screen to show all windows.",
                Toggle(cfg.HotCorners, v => { cfg.HotCorners = v; Program.SyncTimers(); Program.SaveSoon(); }));
            Row("Ctrl + Alt + V remembers what you copy", "Clipboard history: the last text and images you copied, kept only in memory and forgotten when MultiDock closes.",
                Toggle(cfg.ClipboardHistory, v => { cfg.ClipboardHistory = v; Program.SyncHotkey(); Program.SaveSoon(); }));
            Card("Island");
            Row("Show the island at the top of the screen",
                "A small black pill with the time and weather, or the song that is playing. Point at it to open the player, date, weather and system load.",
                Toggle(cfg.Island, v => { cfg.Island = v; Island.Sync(); Program.SaveSoon(); }));
            // Read once while the page is built, so the hint reflects the status at the last
            // Refresh; "denied" and "unsupported" each get their own hint, and any other value
            // gets the default hint.
            string nStatus = Notifs.Status;
            Row("Show notifications in the island",
                nStatus == "denied"
                    ? "Windows is blocking this. Turn on Settings → Privacy & security → Notifications → Let apps access your notifications."
                    : nStatus == "unsupported"
                        ? "This version of Windows does not let apps read notifications."
                        : "Mail, chat and other app notifications drop down from the island. They stay on this PC.",
                Toggle(cfg.IslandNotes, v => { cfg.IslandNotes = v; Program.SaveSoon(); }));

            Card("Weather");
            // A null city shows as an empty box.
            var city = new System.Windows.Controls.TextBox { Style = (Style)Ui.Res("FieldBox"), Width = 190, Text = cfg.WeatherCity ?? "" };
            Action commit = () =>
            {
                string v = city.Text.Trim();
                // Trimmed text is compared with null treated as empty, so unchanged text, or text
                // with only added spaces, neither saves nor refreshes the weather.
                if (v == (cfg.WeatherCity ?? "")) return;
                cfg.WeatherCity = v;
                Program.SaveSoon();
                Weather.Refresh();
            };
            // Commits on Enter and on losing focus; pressing Enter and then tabbing away runs
            // commit twice, but the second run returns early because the value already matches.
            city.LostFocus += (s, e) => commit();
            city.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) commit(); };
            Row("City", "Leave it empty to use the approximate place of your internet connection. Press Enter to apply.", city);

            // The empty value stands for Auto, and a null WeatherUnit is mapped to it so Auto is
            // lit.
            string[] uVal = { "", "C", "F" }, uText = { "Auto", "°C", "°F" };
            Row("Temperature", null, Seg(uVal, uText, cfg.WeatherUnit ?? "", v =>
            {
                cfg.WeatherUnit = v;
                Program.SaveSoon();
                Weather.Refresh();
            }));

            // ---- Your setup ----
            Card("Your setup");
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var exp = Ui.Btn("Export…", () => Export());
            exp.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(exp);
            buttons.Children.Add(Ui.Btn("Import…", () => Import()));
            Row("Back up or move your docks", "Saves every dock, its apps and its look into one file.", buttons);

            // ---- Tips ----
            Card("Tips");
            Row("Drag apps, files and folders onto a dock to add them", "Drag an icon off the dock to remove it, or onto another dock to move it.", null);
            Row("Click an open app to bring it forward", "Click it again to minimise it. Middle-click or Shift-click opens a new window.", null);
            Row("Drop files on the Recycle Bin icon to delete them", null, null);

            // ToString(3) shows major, minor and build, e.g. "MultiDock 1.4.2".
            var version = Ui.Text("MultiDock " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3), 11.5, "Sub", false);
            version.Margin = new Thickness(6, 16, 0, 0);
            page.Children.Add(version);
        }

        private void DockPage(DockConfig d)
        {
            // May be null, for example when no window exists for this dock; apply then only saves
            // the config.
            var live = Program.WindowFor(d);
            // Any change: redraw the dock and save.
            Action apply = () => { if (live != null) live.Rebuild(); Program.SaveSoon(); };
            // Used for changes that add or remove rows on this page, so the page is rebuilt after
            // the dock is redrawn and timers are resynced.
            Action applyAndRefresh = () => { apply(); Program.SyncTimers(); Refresh(); };

            // Read when the page is built; changing the edge calls Refresh, so the page is rebuilt
            // with the rows for the new mode.
            bool floating = d.Edge == "Free";

            Card("Position");
            Row("Screen edge", null, Seg(new[] { "Bottom", "Left", "Right", "Top", "Free" },
                                         new[] { "Bottom", "Left", "Right", "Top", "Floating" },
                                         d.Edge, v =>
            {
                // With a live window the switch goes through MakeFloating; without one, only the
                // config field changes.
                if (v == "Free") { if (live != null) live.MakeFloating(); else d.Edge = "Free"; }
                else d.Edge = v;
                applyAndRefresh();
            }));
            if (floating)
            {
                // The direction row shows only for a floating dock; the alignment, gap, auto-hide
                // and reserve rows show only for one fixed to an edge.
                Row("Direction", "Drag the dock by its background to move it.", Seg(new[] { "H", "V" },
                                                            new[] { "Horizontal", "Vertical" },
                                                            d.Vertical ? "V" : "H", v => { d.Vertical = v == "V"; apply(); }));
            }
            else
            {
                Row("Alignment", null, Seg(new[] { "Start", "Center", "End" },
                                           new[] { "Start", "Centre", "End" }, d.Align, v => { d.Align = v; apply(); }));
                Row("Distance from the edge", null, Slide(0, 40, d.EdgeGap, 1, v => v + " px",
                                                          v => { d.EdgeGap = (int)v; apply(); }));
                Row("Hide automatically", "The dock slides away and returns when the pointer touches the edge.", Toggle(d.AutoHide,
                                                            v => { d.AutoHide = v; apply(); Program.SyncTimers(); }));
                Row("Keep windows clear of the dock", "Maximised windows stop at the dock instead of going under it.", Toggle(d.Reserve,
                                                            v => { d.Reserve = v; apply(); }));
            }
            var screens = System.Windows.Forms.Screen.AllScreens;
            // The display picker is shown only when more than one screen exists.
            if (screens.Length > 1)
            {
                var values = new List<string>();
                var labels = new List<string>();
                for (int i = 0; i < screens.Length; i++) { values.Add(i.ToString()); labels.Add("Display " + (i + 1)); }
                // A stored monitor beyond the current screens is shown as the last display; e.g.
                // Monitor 3 with two screens lights Display 2.
                int m = Math.Min(d.Monitor, screens.Length - 1);
                Row("Display", null, Seg(values.ToArray(), labels.ToArray(), m.ToString(), v =>
                {
                    d.Monitor = int.Parse(v);
                    if (d.Edge == "Free")
                    {
                        // A floating dock is moved near the chosen display's working-area corner:
                        // e.g. Left 1920 with Program.Dpi 1.5 gives 1920 / 1.5 + 120 = 1400.
                        d.X = screens[d.Monitor].WorkingArea.Left / Program.Dpi + 120;
                        d.Y = screens[d.Monitor].WorkingArea.Top / Program.Dpi + 120;
                    }
                    apply();
                }));
            }

            Card("Size");
            Row("Icon size", null, Slide(20, 128, d.IconSize, 2, v => v + " px", v => { d.IconSize = (int)v; apply(); }));
            Row("Magnification", "Icons grow under the pointer.", Toggle(d.Magnify, v => { d.Magnify = v; applyAndRefresh(); }));
            // The magnified-size slider exists only while magnification is on, which is why the
            // toggle above uses applyAndRefresh.
            if (d.Magnify)
                Row("Magnified size", null, Slide(1.10, 2.50, d.MagnifyScale, 0.05,
                                                  v => "×" + v.ToString("0.00"), v => { d.MagnifyScale = v; apply(); }));
            Row("Space between icons", null, Slide(0, 24, d.Spacing, 1, v => v + " px", v => { d.Spacing = (int)v; apply(); }));

            Card("Look");
            Row("Colour", null, Seg(new[] { "Auto", "Light", "Dark" }, new[] { "Match Windows", "Light", "Dark" }, d.Theme,
                                    v => { d.Theme = v; apply(); }));
            Row("Frosted glass", "Blurs whatever is behind the dock.", Toggle(d.Glass, v => { d.Glass = v; apply(); }));
            // Tint and corner sliders store 0-to-1 fractions and show them as percent through Pct.
            Row("Tint strength", null, Slide(0.0, 1.0, d.Opacity, 0.05, Pct, v => { d.Opacity = v; apply(); }));
            Row("Corner roundness", null, Slide(0.0, 1.0, d.Radius, 0.05, Pct, v => { d.Radius = v; apply(); }));

            Card("Behaviour");
            Row("Show names when pointing at icons", null, Toggle(d.Labels, v => { d.Labels = v; apply(); }));
            Row("Window previews", "Point at an open app to see its windows; click one to switch to it.", Toggle(d.Previews, v => { d.Previews = v; apply(); }));
            Row("Dot under open apps", null, Toggle(d.Indicators, v => { d.Indicators = v; apply(); }));
            Row("Show open apps that are not pinned", "They appear after a divider, like on a Mac.", Toggle(d.ShowRunning,
                                                        v => { d.ShowRunning = v; apply(); Program.PollNow(); }));
            Row("Bounce icons while an app opens", null, Toggle(d.Bounce, v => { d.Bounce = v; apply(); }));

            Card(null);
            // The toggle is the inverse of Closed: on means the dock is shown.
            Row("Show this dock", "A closed dock keeps its apps and settings.", Toggle(!d.Closed, v => { d.Closed = !v; apply(); }));
            Row("Delete this dock", null, Ui.Btn("Delete…", () =>
            {
                // The confirmation names the dock's item count; anything other than OK leaves the
                // dock untouched.
                if (MessageBox.Show(this, "Delete this dock and its " + d.Items.Count + " item(s)?", "MultiDock",
                                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                Program.DeleteDock(d);
                // Keeps the selection in range: deleting the last of three docks moves from index
                // 2 to 1, and deleting the only dock leaves -1, the General tab.
                selected = Math.Min(selected, Store.Cfg.Docks.Count - 1);
                Refresh();
            }));
        }

        private void Export()
        {
            var dlg = new SaveFileDialog { FileName = "MultiDock settings.json", Filter = "MultiDock settings|*.json" };
            // Cancelling the dialog returns without writing anything.
            if (dlg.ShowDialog(this) != true) return;
            // A failed write is reported with the exception message, and the window stays open.
            try { Store.Write(dlg.FileName); }
            catch (Exception ex) { MessageBox.Show(this, "Could not save the file.\n\n" + ex.Message, "MultiDock"); }
        }

        private void Import()
        {
            var dlg = new OpenFileDialog { Filter = "MultiDock settings|*.json" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var cfg = Store.Read(dlg.FileName);
                // An empty or unreadable result throws into the catch below, so it gets the same
                // error box as a failed read.
                if (cfg == null || cfg.Docks == null || cfg.Docks.Count == 0) throw new Exception("The file has no docks in it.");
                // Nothing is replaced until the user confirms; Cancel keeps the current docks.
                if (MessageBox.Show(this, "Replace your current " + Store.Cfg.Docks.Count + " dock(s) with the " + cfg.Docks.Count + " in this file?",
                                    "MultiDock", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                // The imported config is normalised before its docks are handed to Program.
                Store.Normalize(cfg);
                Program.ReplaceDocks(cfg.Docks);
                // Returns to General, since indexes from the old dock list no longer match the
                // imported docks.
                selected = -1;
                Refresh();
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not read that file.\n\n" + ex.Message, "MultiDock"); }
        }
    }
}
