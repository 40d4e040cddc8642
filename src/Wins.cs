using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace MultiDock
{
    // ---------------- data ----------------

    public class WinInfo
    {
        public IntPtr Hwnd;
        public string Exe;      // full path
        public string Aumid;    // package app user model id, may be empty
        public string Title;
    }

    public class AppEntry
    {
        public string Name;     // button tooltip
        public string Path;     // what gets launched
        /// <summary>
        /// Matched instead of Path when comparing entries, because different Paths can resolve to
        /// the same target.
        /// </summary>
        public string Target;   // resolved real target (for comparison)
    }
}
