using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace MultiDock
{
    // ── One-line prompt ──────────────────────────────────────────────────
    // A small modal dialog with a text box, OK and Cancel.
    public class InputBox : Window
    {
        readonly TextBox box;

        // Null when cancelled, so the caller can tell a cancel from an emptied box.
        public static string Ask(string title, string value)
        {
            var w = new InputBox(title, value);
            return w.ShowDialog() == true ? w.box.Text : null;
        }

        InputBox(string title, string value)
        {
            Title = title;
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            // The dock is topmost; this keeps the dialog from opening behind it.
            Topmost = true;
            FontFamily = Ui.Font;
            SetResourceReference(BackgroundProperty, "WinBg");

            var root = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
            box = new TextBox { Text = value, Style = (Style)Ui.Res("FieldBox") };
            root.Children.Add(box);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
            };
            Button ok = Ui.Btn("OK", delegate { DialogResult = true; });
            ok.IsDefault = true;                              // Enter
            // IsCancel (Escape too) closes a modal window with a false result by itself.
            Button cancel = Ui.Btn("Cancel", delegate { });
            cancel.IsCancel = true;
            cancel.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(ok);
            row.Children.Add(cancel);
            root.Children.Add(row);
            Content = root;

            // Selected, so typing replaces the old text outright.
            Loaded += delegate { box.Focus(); box.SelectAll(); };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle only exists from here on.
            Native.DarkTitleBar(new WindowInteropHelper(this).Handle, Ui.Dark);
        }
    }
}
