using System;
namespace MultiDock
{
    // TEMPORARY: replaced by the real windows
    public static class Launcher { public static void Open(DockWindow d) { } }
    public static class StackPopup { public static void Open(DockWindow d, DockItem i) { } }
    public static class InputBox { public static string Ask(string t, string v) { return null; } }
    public static class CalendarPopup { public static void Open(DockWindow d, DockItem i) { } }
    public static class MusicPopup { public static bool IsOpen; public static void Open(DockWindow d, DockItem i) { } }
}
