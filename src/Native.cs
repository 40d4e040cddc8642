/*
 * Wraps user32, kernel32, shell32 and dwmapi through P/Invoke. Sequential structs mirror the
 * native layouts these calls read and write, and structs passed by ref are filled in place.
 * Constants name the flag, command and message values passed to the calls. A few helpers wrap
 * multi-step calls. ForceForeground, SetBlur, RoundCorners and DarkTitleBar swallow exceptions, so
 * a failing call leaves the window as it was.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace MultiDock {
// The Win32 structures below keep the native field order and sizes; SHAppBarMessage and the DWM
// calls read them as laid out here.
public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

[StructLayout(LayoutKind.Sequential)]
public struct POINT { public int X, Y; }

[StructLayout(LayoutKind.Sequential)]
public struct RECT { public int Left, Top, Right, Bottom; }

[StructLayout(LayoutKind.Sequential)]
public struct SIZE { public int cx, cy; }

/// <summary>
/// Callers must set cbSize to Marshal.SizeOf of this struct before calling SHAppBarMessage. uEdge
/// takes one of the ABE_ values, and rc carries the requested or granted screen rectangle in
/// pixels.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct APPBARDATA {
    public int cbSize;
    public IntPtr hWnd;
    public uint uCallbackMessage;
    public uint uEdge;
    public RECT rc;
    public IntPtr lParam;
}

/// <summary>
/// The caller must fill cbSize here too. SHQueryRecycleBin writes the total byte size and the item
/// count into the two 64-bit fields.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SHQUERYRBINFO {
    public int cbSize;
    public long i64Size;
    public long i64NumItems;
}

/// <summary>
/// Data points to unmanaged memory holding the attribute payload, and Size is that payload's byte
/// count. SetBlur fills both from an ACCENT_POLICY.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WINCOMPATTR {
    public int Attribute;
    public IntPtr Data;
    public int Size;
}

[StructLayout(LayoutKind.Sequential)]
public struct ACCENT_POLICY {
    public int State;
    public int Flags;
    public int Color;
    public int AnimationId;
}

/// <summary>
/// DwmUpdateThumbnailProperties reads only the fields whose DWM_TNP_ bits are set in dwFlags.
/// Opacity runs from 0 to 255, and the two int fields are Win32 BOOLs where nonzero means true.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct DWM_THUMBNAIL_PROPERTIES {
    public uint dwFlags;
    public RECT rcDestination;
    public RECT rcSource;
    public byte opacity;
    public int fVisible;
    public int fSourceClientAreaOnly;
}

public static class Native {
    public const int GWL_EXSTYLE = -20;
    public const int GWL_STYLE = -16;
    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_TRANSPARENT = 0x20;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const int WS_EX_APPWINDOW = 0x00040000;
    /// <summary>
    /// These are bit flags meant to be ORed together. For example, SWP_NOMOVE | SWP_NOSIZE |
    /// SWP_NOACTIVATE is 0x13 and changes only z-order or visibility, without moving, resizing or
    /// focusing the window.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
                      SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040, SWP_HIDEWINDOW = 0x0080;
    public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    public const uint ABE_LEFT = 0, ABE_TOP = 1, ABE_RIGHT = 2, ABE_BOTTOM = 3;
    public const uint ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3;
    public const int ABN_POSCHANGED = 1;
    public const uint DWM_TNP_RECTDESTINATION = 0x1, DWM_TNP_OPACITY = 0x4, DWM_TNP_VISIBLE = 0x8,
                      DWM_TNP_SOURCECLIENTAREAONLY = 0x10;
    /// <summary>
    /// A keystroke synthesized with keybd_event needs a second call with KEYEVENTF_KEYUP, or the
    /// key stays logically held down.
    /// </summary>
    public const byte VK_LWIN = 0x5B;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const int ERROR_SUCCESS = 0;
    public const uint GW_OWNER = 4;
    public const int DWMWA_CLOAKED = 14;
    public const int SW_RESTORE = 9, SW_MINIMIZE = 6, SW_SHOWNA = 8;
    public const uint WM_CLOSE = 0x0010;

    /// <summary>
    /// These 32-bit variants read and write a window's style words, which fit in an int. GWL_STYLE
    /// and GWL_EXSTYLE are the indexes.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after,
        int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);

    // 3 = GW_HWNDPREV (z-order), 2 = GW_HWNDNEXT (z-order).
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hwnd, StringBuilder sb, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hwnd, StringBuilder sb, int max);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool BringWindowToTop(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] public static extern bool ShowWindowAsync(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT r);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
    /// <summary>
    /// PostMessage returns without waiting for the target. Posting WM_CLOSE asks a window to close
    /// as its close button would, and the window may refuse.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);

    [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

    // Clipboard
    [DllImport("user32.dll")] public static extern bool AddClipboardFormatListener(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    // Global hotkeys
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    [DllImport("user32.dll")] private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WINCOMPATTR data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string s);
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    // Live thumbnails: the DWM composites a running window directly, no blur, no lag.
    [DllImport("dwmapi.dll")] public static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr src, out IntPtr thumb);
    [DllImport("dwmapi.dll")] public static extern int DwmUnregisterThumbnail(IntPtr thumb);
    [DllImport("dwmapi.dll")] public static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref DWM_THUMBNAIL_PROPERTIES p);
    [DllImport("dwmapi.dll")] public static extern int DwmQueryThumbnailSourceSize(IntPtr thumb, out SIZE size);

    /// <summary>
    /// Handles from OpenProcess must be released with CloseHandle.
    /// PROCESS_QUERY_LIMITED_INFORMATION is enough access for the image-name and AppUserModelID
    /// queries below.
    /// </summary>
    [DllImport("kernel32.dll")] public static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr h);
    /// <summary>
    /// size is in/out: pass in the buffer capacity in chars and get back the length written.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder sb, ref int size);
    /// <summary>
    /// Returns a Win32 error code, ERROR_SUCCESS on success. len is in/out, like size above.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetApplicationUserModelId(IntPtr h, ref int len, StringBuilder sb);

    [DllImport("shell32.dll")] public static extern UIntPtr SHAppBarMessage(uint msg, ref APPBARDATA data);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);

    // A bare SetForegroundWindow from a non-foreground process is often refused.
    // Attaching our input queue to the foreground thread makes activation land.
    public static void ForceForeground(IntPtr hwnd) {
        try {
            IntPtr fg = GetForegroundWindow();
            uint ignored;
            // The process id is discarded; AttachThreadInput needs only the thread id.
            uint their = GetWindowThreadProcessId(fg, out ignored);
            uint our = GetCurrentThreadId();
            bool attached = false;
            // their is 0 when no window has focus, and attaching a thread to itself is skipped. So
            // the queues are joined only when another thread owns the foreground. Detaching only
            // after a successful attach keeps the two queues from staying joined.
            if (their != 0 && their != our) attached = AttachThreadInput(their, our, true);
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
            if (attached) AttachThreadInput(their, our, false);
        } catch { }
    }

    /// <summary>
    /// Works as a read-modify-write that only ORs bits in and never clears them. An ex-style of
    /// 0x100 with WS_EX_TOOLWINDOW becomes 0x180, and a second call changes nothing.
    /// </summary>
    public static void AddExStyle(IntPtr h, int bits) {
        SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | bits);
    }

    // Acrylic: blur the backdrop behind a window.
    public static void SetBlur(IntPtr h, bool on, int abgrTint) {
        ACCENT_POLICY a = new ACCENT_POLICY();
        // on selects the nonzero accent state and off resets it to 0. The tint is copied into
        // Color unchanged.
        a.State = on ? 4 : 0;
        a.Color = abgrTint;
        // The payload must sit in unmanaged memory for the call. The finally block frees it even
        // if marshaling or the call throws. The call's return value is ignored.
        IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ACCENT_POLICY)));
        try {
            Marshal.StructureToPtr(a, p, false);
            WINCOMPATTR data = new WINCOMPATTR {
                Attribute = 19, Data = p, Size = Marshal.SizeOf(typeof(ACCENT_POLICY))
            };
            SetWindowCompositionAttribute(h, ref data);
        } catch { } finally { Marshal.FreeHGlobal(p); }
    }

    // DWMWCP_ROUND on 11, nothing on 10: no fake Win11 corners where there are none
    public static void RoundCorners(IntPtr h, bool round) {
        try {
            int v = round ? 2 : 1; // DWMWCP_ROUND : DWMWCP_DONOTROUND
            // The HRESULTs of both calls are ignored, so a rejected attribute fails silently.
            DwmSetWindowAttribute(h, 33, ref v, 4);
            int none = -2;         // remove the 1px DWM border on 11
            DwmSetWindowAttribute(h, 34, ref none, 4);
        } catch { }
    }

    public static void DarkTitleBar(IntPtr h, bool dark) {
        // v is 1 or 0 to match dark and is passed with size 4, the byte size of an int. The
        // HRESULT is ignored.
        try { int v = dark ? 1 : 0; DwmSetWindowAttribute(h, 20, ref v, 4); } catch { }
    }

    /// <summary>
    /// Copies at most 255 chars plus a terminator into the buffer. A failed call leaves the builder
    /// empty, so the method returns "".
    /// </summary>
    public static string ClassName(IntPtr h) {
        StringBuilder sb = new StringBuilder(256);
        GetClassName(h, sb, 256);
        return sb.ToString();
    }

    /// <summary>
    /// Titles longer than 511 chars come back truncated. A window with no text, or an invalid
    /// handle, yields "".
    /// </summary>
    public static string Title(IntPtr h) {
        StringBuilder sb = new StringBuilder(512);
        GetWindowText(h, sb, 512);
        return sb.ToString();
    }
}
}
