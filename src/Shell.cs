/*
 * Wraps Windows shell and window-manager calls in static helpers: launching paths, listing
 * launchable apps through the AppsFolder namespace, the recycle bin, the Win key, the desktop
 * toggle and listing top-level windows. Late-bound COM objects are created on each call, and most
 * failures are swallowed so the caller gets null, false, or an empty or partial list instead of an
 * exception. Open is different: it lets Process.Start errors reach the caller. Windows() is the
 * one stateful path: each call ages a per-PID cache that ProcInfo fills with a process's exe path
 * and AppUserModelID, so the window list can be rebuilt often without reopening every process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace MultiDock
{
    // ================================================================= Shell =

    public static class Shell
    {
        /// <summary>
        /// Read once when the type initialises, then used by Windows() and IsOurs to leave out this
        /// process's own windows.
        /// </summary>
        static readonly uint ownPid = (uint)Process.GetCurrentProcess().Id;
        /// <summary>
        /// Maps a PID to a two-element array {exe, aumid}, each lower-cased or null. Failed lookups
        /// are cached as well, including ones where both values are null.
        /// </summary>
        static readonly Dictionary<uint, string[]> pidCache = new Dictionary<uint, string[]>();
        /// <summary>
        /// Counts Windows() calls since the last clear. It starts at 0, and the increment makes it
        /// 46 on the 46th call, which clears the cache and resets it to 0.
        /// </summary>
        static int pidCacheAge;

        /// <summary>
        /// Reads a .lnk file through the late-bound WScript.Shell object and returns its target
        /// lower-cased. The result is null if the target is empty or is not an existing file, which
        /// includes folder targets, or if any COM call throws.
        /// </summary>
        public static string ResolveLink(string lnk)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                dynamic sc = ((dynamic)shell).CreateShortcut(lnk);
                string target = sc.TargetPath as string;
                if (!string.IsNullOrEmpty(target) && File.Exists(target))
                    return target.ToLowerInvariant();
            }
            catch { }
            return null;
        }

        // Everything Windows can launch, via the shell's AppsFolder namespace.
        // Keyed by the lower-cased exe path so it lines up with a running
        // process's MainModule (covers Store and installer Start Menu apps).
        public static List<AppEntry> AllApps()
        {
            List<AppEntry> list = new List<AppEntry>();
            try
            {
                Type t = Type.GetTypeFromProgID("Shell.Application");
                object shell = Activator.CreateInstance(t);
                // Each item's Path is its parsing name inside this namespace, so it is not a plain
                // file path.
                dynamic apps = ((dynamic)shell).NameSpace("shell:AppsFolder");
                foreach (dynamic item in (System.Collections.IEnumerable)apps.Items())
                {
                    try
                    {
                        AppEntry e = new AppEntry();
                        e.Name = item.Name as string;
                        string p = item.Path as string;
                        // Items without a display name or a parsing name are dropped.
                        if (string.IsNullOrEmpty(e.Name) || string.IsNullOrEmpty(p)) continue;
                        // The shell: prefix makes Open pass the entry to explorer.exe instead of
                        // ShellExecute.
                        e.Path = "shell:AppsFolder\\" + p;
                        try
                        {
                            // This lookup is wrapped separately so a missing property only leaves
                            // Target null and does not drop the entry. Only .exe targets are kept.
                            string target = item.ExtendedProperty("System.Link.TargetParsingPath") as string;
                            if (!string.IsNullOrEmpty(target) && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                e.Target = target.ToLowerInvariant();
                        }
                        catch { }

                        // Drops entries by name, for example "Foo Uninstall" or "Foo Help". The
                        // match runs on the lower-cased name, so case does not matter.
                        string low = e.Name.ToLowerInvariant();
                        if (low.Contains("uninstall") || low.EndsWith(" help") ||
                            low.Contains("readme") || low.EndsWith(" website")) continue;

                        // skip doc/url/executable-less items that can't target a window
                        if (e.Target == null &&
                            (p.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                            || p.EndsWith(".url", StringComparison.OrdinalIgnoreCase)
                            || p.EndsWith(".chm", StringComparison.OrdinalIgnoreCase)
                            || p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                            || p.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                            || p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))) continue;

                        list.Add(e);
                    }
                    catch { }
                }
            }
            catch { }
            // Runs even if enumeration failed partway, so any partial list still comes back sorted
            // by name with case ignored.
            list.Sort(delegate(AppEntry a, AppEntry b) {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }

        public static void Open(string path)
        {
            // Shell namespace paths and "::" CLSID paths are handed to explorer.exe in quotes,
            // because ShellExecute of the bare string is not used for them.
            if (path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("::"))
            {
                Process.Start("explorer.exe", "\"" + path + "\"");
                return;
            }
            ProcessStartInfo psi = new ProcessStartInfo(path);
            psi.UseShellExecute = true;
            try
            {
                string dir = Path.GetDirectoryName(path);
                // Starts the program in its own folder when the path has an existing parent
                // directory. Any failure here just keeps the default working directory.
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) psi.WorkingDirectory = dir;
            }
            catch { }
            Process.Start(psi);
        }

        // Select the file in its folder (/select,) — only makes sense for real
        // filesystem paths, not shell: namespace ones.
        public static void Reveal(string path)
        {
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch { }
        }

        // Synthesized Win key press and release.
        public static void PressWin()
        {
            // A key-down followed by a key-up, both with no scan code, so the system sees a
            // complete press of the left Win key.
            Native.keybd_event(Native.VK_LWIN, 0, 0, UIntPtr.Zero);
            Native.keybd_event(Native.VK_LWIN, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        /// <summary>
        /// Late-bound Shell.Application call that shows the desktop or brings the windows back.
        /// Errors are ignored.
        /// </summary>
        public static void ToggleDesktop()
        {
            try
            {
                Type t = Type.GetTypeFromProgID("Shell.Application");
                object shell = Activator.CreateInstance(t);
                ((dynamic)shell).ToggleDesktop();
            }
            catch { }
        }

        public static bool TrashFull()
        {
            try
            {
                SHQUERYRBINFO info = new SHQUERYRBINFO();
                // cbSize has to be set before the call. A null root path asks about the bins on
                // all drives.
                info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
                // A return of 0 (S_OK) means the count is valid. Any other result, or an
                // exception, reports the bin as empty.
                if (Native.SHQueryRecycleBin(null, ref info) == 0)
                    return info.i64NumItems > 0;
            }
            catch { }
            return false;
        }

        public static void EmptyTrash()
        {
            // A null root empties every drive's bin. Flags 0 keeps the default confirmation
            // prompt, progress UI and sound.
            try { Native.SHEmptyRecycleBin(IntPtr.Zero, null, 0); }
            catch { }
        }

        // Proper recycle bin behaviour — what Explorer does when you press Delete.
        public static void Recycle(string[] files)
        {
            foreach (string f in files)
            {
                try
                {
                    // Directories are checked first. Paths that are neither a directory nor a file
                    // are skipped, and a failure on one path does not stop the rest.
                    if (Directory.Exists(f))
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                            f, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    else if (File.Exists(f))
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                            f, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
                catch { }
            }
        }

        // (exe path, AppUserModelID) for a process; each may be null.
        // Cached per PID and cleared periodically — opening the process for AUMID
        // every 250 ms per window is otherwise wasted kernel calls.
        static string[] ProcInfo(uint pid)
        {
            string[] cached;
            if (pidCache.TryGetValue(pid, out cached)) return cached;

            string exe = null, aumid = null;
            // Limited-query access is enough for the image name and the AUMID. If OpenProcess
            // fails, both values stay null and that result is cached.
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h != IntPtr.Zero)
            {
                try
                {
                    StringBuilder sb = new StringBuilder(1024);
                    // len goes in as the buffer size in characters and comes back as the length
                    // that was written.
                    int len = sb.Capacity;
                    if (Native.QueryFullProcessImageName(h, 0, sb, ref len))
                        exe = sb.ToString().ToLowerInvariant();

                    StringBuilder ab = new StringBuilder(256);
                    int alen = ab.Capacity;
                    // Processes without an app identity return a non-success code here, so aumid
                    // stays null for them.
                    if (Native.GetApplicationUserModelId(h, ref alen, ab) == Native.ERROR_SUCCESS && ab.Length > 0)
                        aumid = ab.ToString().ToLowerInvariant();
                }
                catch { }
                finally { Native.CloseHandle(h); }
            }
            cached = new string[] { exe, aumid };
            // Stored even when both values are null, so a process that cannot be queried is not
            // reopened until the next cache clear.
            pidCache[pid] = cached;
            return cached;
        }

        public static List<WinInfo> Windows()
        {
            if (++pidCacheAge > 45) { pidCache.Clear(); pidCacheAge = 0; }
            List<WinInfo> list = new List<WinInfo>();
            // Always returns true so EnumWindows keeps going. A failure on one window only skips
            // that window.
            EnumWindowsProc cb = delegate(IntPtr h, IntPtr l) {
                try
                {
                    if (!Native.IsWindowVisible(h)) return true;
                    int ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
                    // Tool windows are skipped, and so are owned windows unless they set
                    // WS_EX_APPWINDOW to ask for a taskbar button.
                    if ((ex & Native.WS_EX_TOOLWINDOW) != 0) return true;
                    if (Native.GetWindow(h, Native.GW_OWNER) != IntPtr.Zero &&
                        (ex & Native.WS_EX_APPWINDOW) == 0) return true;

                    int cloaked;
                    // Cloaked windows are dropped, such as those on another virtual desktop. This
                    // only happens when the DWM query succeeds.
                    if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out cloaked, 4) == 0
                        && cloaked != 0) return true;

                    string title = Native.Title(h);
                    if (title.Length == 0) return true;

                    string cls = Native.ClassName(h);
                    // The desktop and taskbar host windows have titles but are not application
                    // windows.
                    if (cls == "Progman" || cls == "WorkerW" ||
                        cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd") return true;

                    uint pid;
                    Native.GetWindowThreadProcessId(h, out pid);

                    // UWP frames: take the process of the hosted CoreWindow
                    // instead of ApplicationFrameHost's.
                    IntPtr cw;
                    if (cls == "ApplicationFrameWindow")
                    {
                        cw = Native.FindWindowEx(h, IntPtr.Zero, "Windows.UI.Core.CoreWindow", null);
                        // A frame with no hosted CoreWindow is skipped, since its app process
                        // cannot be found.
                        if (cw == IntPtr.Zero) return true;
                        Native.GetWindowThreadProcessId(cw, out pid);
                    }
                    // PID 0 means the owner lookup failed.
                    if (pid == ownPid || pid == 0) return true;

                    string[] pi = ProcInfo(pid);
                    if (pi[0] == null && pi[1] == null) return true;  // no elevation

                    WinInfo w = new WinInfo();
                    w.Hwnd = h;
                    w.Exe = pi[0];
                    w.Aumid = pi[1];
                    w.Title = title;
                    list.Add(w);
                }
                catch { }
                return true;
            };
            Native.EnumWindows(cb, IntPtr.Zero);
            // Keeps the delegate reachable until EnumWindows returns, so the callback is not
            // collected while native code still calls it.
            GC.KeepAlive(cb);
            return list;
        }

        public static bool IsOurs(IntPtr h)
        {
            uint pid; Native.GetWindowThreadProcessId(h, out pid);
            // True when the window belongs to this process.
            return pid == ownPid;
        }

        public static void Activate(IntPtr h)
        {
            // The restore is posted first so a minimised window is not left iconic.
            // SetForegroundWindow is then asked to raise it.
            if (Native.IsIconic(h)) Native.ShowWindowAsync(h, Native.SW_RESTORE);
            Native.SetForegroundWindow(h);
        }

        public static void Minimize(IntPtr h)
        {
            // ShowWindowAsync posts the request, so a hung target window cannot block the caller.
            Native.ShowWindowAsync(h, Native.SW_MINIMIZE);
        }

        public static void Close(IntPtr h)
        {
            // Posting WM_CLOSE returns at once. The target app decides whether to close, prompt or
            // ignore it.
            Native.PostMessage(h, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        // FileDescription is what Explorer's tooltips use — "Visual Studio Code"
        public static string NiceName(string exe, string fallback)
        {
            try
            {
                // Blank or whitespace-only descriptions fall through, for example to "code" for an
                // exe named code.exe.
                string d = FileVersionInfo.GetVersionInfo(exe).FileDescription;
                if (!string.IsNullOrEmpty(d) && d.Trim().Length > 0) return d.Trim();
            }
            catch { }
            // The fallback is used only if extracting the file name throws.
            try { return Path.GetFileNameWithoutExtension(exe); }
            catch { return fallback; }
        }
    }
}
