/*
 * Records the taskbar's auto-hide state the first time Hide runs, switches auto-hide on and hides
 * every taskbar window. Restore later puts the recorded state back. TaskbarTouched and
 * TaskbarWasAutoHide in Store.Cfg carry that state between the calls and are written through
 * Store.Save, so repeated Hide calls keep the first recorded value. Tick re-hides any taskbar
 * window that has become visible again, which is why it needs to be called repeatedly while docks
 * are up.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MultiDock
{
    // Auto-hide the Windows taskbar while docks are loaded, restore on quit.
    // The previous auto-hide state is remembered in the settings so it can
    // be put back; the taskbar windows are also hidden outright.
    public static class Taskbar
    {
        /// <summary>
        /// Collects the primary Shell_TrayWnd and then up to 16 Shell_SecondaryTrayWnd windows.
        /// Each FindWindowEx call searches after the previous handle and stops at the first miss.
        /// </summary>
        static List<IntPtr> Bars()
        {
            List<IntPtr> b = new List<IntPtr>();
            IntPtr p = Native.FindWindow("Shell_TrayWnd", null);
            if (p != IntPtr.Zero) b.Add(p);
            IntPtr s = IntPtr.Zero;
            for (int i = 0; i < 16; i++)
            {
                s = Native.FindWindowEx(IntPtr.Zero, s, "Shell_SecondaryTrayWnd", null);
                if (s == IntPtr.Zero) break;
                b.Add(s);
            }
            return b;
        }

        // ABM_GETSTATE / ABM_SETSTATE; ABS_AUTOHIDE = 1, ABS_ALWAYSONTOP = 2.
        static bool AutoHide
        {
            get
            {
                APPBARDATA abd = new APPBARDATA();
                abd.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                // ABM_GETSTATE needs no window handle. Bit 1 of the returned state is the
                // auto-hide flag.
                return ((uint)Native.SHAppBarMessage(4, ref abd) & 1u) != 0;
            }
            set
            {
                APPBARDATA abd = new APPBARDATA();
                abd.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                abd.hWnd = Native.FindWindow("Shell_TrayWnd", null);
                // True writes ABS_AUTOHIDE. False writes ABS_ALWAYSONTOP, which leaves auto-hide
                // off.
                abd.lParam = new IntPtr(value ? 1 : 2);
                Native.SHAppBarMessage(10, ref abd);
            }
        }

        public static void Hide()
        {
            try
            {
                // Only an untouched configuration records the current state, so a second Hide
                // cannot overwrite the original value with "auto-hide on".
                if (!Store.Cfg.TaskbarTouched)
                {
                    Store.Cfg.TaskbarWasAutoHide = AutoHide;
                    Store.Cfg.TaskbarTouched = true;
                    Store.Save();
                }
                AutoHide = true;
                Tick();
            }
            catch { }
        }

        public static void Tick()
        {
            try
            {
                // ShowWindow with 0 hides the window, and it is called only for bars that are
                // currently visible.
                foreach (IntPtr h in Bars())
                    if (Native.IsWindowVisible(h)) Native.ShowWindow(h, 0);
            }
            catch { }
        }

        public static void Restore()
        {
            try
            {
                // Does nothing unless Hide recorded a state.
                if (!Store.Cfg.TaskbarTouched) return;
                AutoHide = Store.Cfg.TaskbarWasAutoHide;
                // SW_SHOWNA brings the bars back without activating them.
                foreach (IntPtr h in Bars())
                    Native.ShowWindow(h, Native.SW_SHOWNA);
                // Clearing the flag lets the next Hide record the state afresh.
                Store.Cfg.TaskbarTouched = false;
                Store.Save();
            }
            catch { }
        }
    }
}
