/*
 * Gives popup windows shared chrome: each is borderless, topmost, transparent and kept off the
 * taskbar. A themed one-pixel border becomes the content. Once the native handle exists, the
 * window is marked as a tool window and gets a tinted backdrop blur and rounded corners. Escape,
 * deactivation and callers all close it through SafeClose. OverItem anchors a derived popup to a
 * dock item.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace MultiDock {

// themed borderless acrylic window
public class GlassWindow : Window {
    protected Border Root;
    private bool closing;

    public GlassWindow(bool closeWhenInactive) {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = Ui.Font;

        Root = new Border();
        Root.SetResourceReference(Border.BackgroundProperty, "GlassBg");
        Root.SetResourceReference(Border.BorderBrushProperty, "Line");
        Root.BorderThickness = new Thickness(1);
        Root.CornerRadius = new CornerRadius(Program.Win11 ? 8 : 0);
        Content = Root;

        Closing += delegate (object sender, CancelEventArgs args) { closing = true; };
        if (closeWhenInactive) Deactivated += delegate (object sender, EventArgs args) { SafeClose(); };
        PreviewKeyDown += delegate (object s, KeyEventArgs e) { if (e.Key == Key.Escape) SafeClose(); };
    }

    public void SafeClose() {
        // WPF throws if Close is called again while Closing is running. The flag set by the
        // Closing handler therefore turns later calls into a no-op.
        if (closing) return;
        closing = true;
        try { Close(); } catch { }
    }

    /// <summary>
    /// A dock popup sits over its item, and the dock stays calm and shown until it closes.
    /// </summary>
    protected void OverItem(DockWindow dock, DockItem item) {
        Widgets.Place(this, dock, item);
        dock.PopupOpen = true;
        dock.Calm();
        Closed += delegate (object sender, EventArgs args) { dock.PopupOpen = false; dock.Kick(); };
        Loaded += delegate (object sender, RoutedEventArgs args) { Activate(); };
    }

    protected override void OnSourceInitialized(EventArgs e) {
        base.OnSourceInitialized(e);
        // The HWND first exists here, so the native styles cannot be applied in the constructor.
        IntPtr h = new WindowInteropHelper(this).Handle;
        Native.AddExStyle(h, Native.WS_EX_TOOLWINDOW);
        Native.SetBlur(h, true, Ui.Dark ? 0x30201C1C : 0x30F8F6F6);
        Native.RoundCorners(h, true);
    }
}
}
