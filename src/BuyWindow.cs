/*
 * Shows a single licence window. Without a valid licence it sells the paid features and accepts a
 * key; with one, it offers to remove the licence. Open creates the window on first use, restores
 * it if minimised and brings it forward. The Closed handler clears the shared instance, so the
 * next Open builds a fresh window from the current licence state. MaybeNag opens it at most once
 * per 20 hours and saves the time of the last reminder through Store. A successful activation or
 * removal calls Program.RefreshLicense before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MultiDock
{
    public class BuyWindow : Window
    {
        public const string BuyUrl = "https://store.example";

        private static BuyWindow current;
        private TextBox keyBox;
        private TextBlock msg;

        public static void Open()
        {
            if (current == null) { current = new BuyWindow(); current.Owner = null; }
            if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
            current.Show();
            current.Activate();
        }

        /// Once in a while, remind quietly.
        public static void MaybeNag()
        {
            // LastNagUtc holds UTC ticks. Zero means never reminded and maps to DateTime.MinValue,
            // so the first call always opens the window.
            var last = Store.Cfg.LastNagUtc > 0 ? new DateTime(Store.Cfg.LastNagUtc, DateTimeKind.Utc) : DateTime.MinValue;
            // Example: a last reminder at 08:00 UTC and now 02:00 the next day gives 18 hours, so
            // nothing happens; at 04:00 it is 20 hours and the window opens.
            if ((DateTime.UtcNow - last).TotalHours < 20) return;
            // The time is saved before opening, so closing the window at once still counts as a
            // reminder.
            Store.Cfg.LastNagUtc = DateTime.UtcNow.Ticks;
            Store.Save();
            Open();
        }

        BuyWindow()
        {
            Title = "MultiDock";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = Ui.Font;
            SetResourceReference(BackgroundProperty, "WinBg");
            // The window icon is taken from the running executable's file; any failure leaves the
            // default icon.
            try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(System.Reflection.Assembly.GetExecutingAssembly().Location)); } catch { }
            Closed += delegate { current = null; };

            var root = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };

            root.Children.Add(Ui.Text(License.TrialOver ? "Your free trial has ended" : "MultiDock", 21, "Fg", true));
            // Three cases: a valid licence thanks the owner, an ended trial lists what is paused,
            // and otherwise the remaining trial days are shown.
            var sub = Ui.Text(License.Valid
                ? "Thank you — registered to " + License.Owner + "."
                : License.TrialOver
                    ? "The dock keeps working. The island, the widgets and the window previews are paused until you unlock them."
                    : (License.TrialLeft + " day(s) left in your free trial. Everything is unlocked."), 13, "Sub", false);
            sub.TextWrapping = TextWrapping.Wrap;
            sub.Margin = new Thickness(0, 6, 0, 16);
            root.Children.Add(sub);

            if (!License.Valid)
            {
                var box = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 14, 16, 16), BorderThickness = new Thickness(1) };
                box.SetResourceReference(Border.BackgroundProperty, "CardBg");
                box.SetResourceReference(Border.BorderBrushProperty, "Line");

                var c = new StackPanel();
                c.Children.Add(Ui.Text("Unlock everything — one payment, no subscription", 13.5, "Fg", true));
                foreach (var g in new[] {
                    "The island at the top: time, weather, music and notifications",
                    "Live widgets: clock, calendar, weather, music, system, battery",
                    "Window previews when you point at an open app",
                    "Every future update"})
                {
                    var li = Ui.Text("•  " + g, 12.5, "Sub", false);
                    li.TextWrapping = TextWrapping.Wrap;
                    li.Margin = new Thickness(2, 6, 0, 0);
                    c.Children.Add(li);
                }

                var buy = Ui.Btn("Buy MultiDock", delegate { try { Shell.Open(BuyUrl); } catch { } });
                buy.HorizontalAlignment = HorizontalAlignment.Left;
                buy.Margin = new Thickness(0, 14, 0, 0);
                c.Children.Add(buy);

                box.Child = c;
                root.Children.Add(box);

                // The label's margin is set through the last child of root, which is the text just
                // added.
                root.Children.Add(Ui.Text("Already bought? Paste your licence key", 12, "Sub", true));
                ((TextBlock)root.Children[root.Children.Count - 1]).Margin = new Thickness(2, 18, 0, 6);

                keyBox = new TextBox();
                keyBox.Style = (Style)Ui.Res("FieldBox");
                keyBox.TextWrapping = TextWrapping.Wrap;
                keyBox.Height = 58;
                // Multi-line input with wrapping, so a long key pasted with line breaks still
                // fits; the whole text goes to License.Apply.
                keyBox.AcceptsReturn = true;
                keyBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                root.Children.Add(keyBox);

                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
                var ok = Ui.Btn("Activate", DoActivate);
                row.Children.Add(ok);
                msg = Ui.Text("", 12.5, "Sub", false);
                msg.VerticalAlignment = VerticalAlignment.Center;
                msg.Margin = new Thickness(12, 0, 0, 0);
                row.Children.Add(msg);
                root.Children.Add(row);
            }
            else
            {
                // Removing the licence refreshes the program's licence state, then closes this
                // window.
                root.Children.Add(Ui.Btn("Remove this licence from this PC", delegate { License.Remove(); Program.RefreshLicense(); Close(); }));
            }

            Content = root;
        }

        void DoActivate()
        {
            string owner;
            // License.Apply reports success and the owner name. On failure the window stays open
            // and the error appears beside the button.
            if (License.Apply(keyBox.Text, out owner))
            {
                Program.RefreshLicense();
                msg.Text = "";
                MessageBox.Show(this, "Thank you, " + owner + "! Everything is unlocked.", "MultiDock");
                Close();
            }
            else
            {
                msg.SetResourceReference(TextBlock.ForegroundProperty, "Fg");
                msg.Foreground = Brushes.IndianRed;
                msg.Text = "That key did not work. Check you copied all of it.";
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The title bar follows Ui.Dark; this needs a native handle, which is why it runs here
            // and not in the constructor.
            Native.DarkTitleBar(new System.Windows.Interop.WindowInteropHelper(this).Handle, Ui.Dark);
        }
    }
}
