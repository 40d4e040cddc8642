using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace MultiDock {
// One captured notification.
public class Note {
    public uint Id;
    public string App = "";
    public string AppId = "";
    public string Title = "";
    public string Body = "";
    public System.Windows.Media.Imaging.BitmapSource Logo;
    public DateTime At = DateTime.Now;
}

// Live notification capture via the WinRT UserNotification listener, shown in the
// Island. Windows 10 or newer only.
//
// The WinRT types are named only inside NoInlining methods, so a missing type or
// assembly fails there and the polling loop can mark the feature unsupported.
public static class Notifs {
    // the Island flips this with its big toggle
    public static volatile bool Wanted = false;
    public static volatile string Status = "";

    private static Thread worker;
    private static bool broken, primed, asked;
    private static HashSet<uint> seen = new HashSet<uint>();

    /// <summary>
    /// Calling this again is a no-op once the thread exists.
    /// </summary>
    public static void Start() {
        if (worker != null) return;
        worker = new Thread(Loop);
        worker.IsBackground = true;
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
    }

    private static void Loop() {
        while (true) {
            if (Wanted && !broken) {
                try { Poll(); }
                catch (Exception ex) {
                    // only a missing WinRT type or a load failure is permanent;
                    // anything else is one bad pass and gets retried
                    if (ex is TypeLoadException || ex is System.IO.FileNotFoundException
                        || ex is PlatformNotSupportedException || ex is InvalidCastException) {
                        broken = true; Status = "unsupported";
                        Program.Log("notifications: " + ex.Message);
                    }
                }
            }
            Thread.Sleep(1200);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Poll() {
        UserNotificationListener l = UserNotificationListener.Current;
        UserNotificationListenerAccessStatus st = l.GetAccessStatus();
        // ask at most once per run
        if (st != UserNotificationListenerAccessStatus.Allowed && !asked) {
            asked = true;
            try { st = Media.Wait(l.RequestAccessAsync()); } catch { }
        }
        if (st != UserNotificationListenerAccessStatus.Allowed) { Status = "denied"; return; }
        Status = "ok";

        IReadOnlyList<UserNotification> list =
            Media.Wait(l.GetNotificationsAsync(NotificationKinds.Toast));
        // Only ids absent from the previous pass count as new. The first pass just records a
        // baseline, so toasts already present at startup are never shown.
        if (list == null) return;

        HashSet<uint> now = new HashSet<uint>();
        List<Note> fresh = new List<Note>();
        foreach (UserNotification u in list) {
            now.Add(u.Id);
            if (!primed || seen.Contains(u.Id)) continue;
            Note note = null;
            try { note = Read(u); } catch { }
            if (note != null) fresh.Add(note);
        }
        // Replacing the set rather than adding to it drops ids that have left the list, so the set
        // tracks only live toasts.
        seen = now;
        primed = true;                       // first pass only establishes the baseline
        if (fresh.Count == 0) return;
        // Oldest first, so Island.Push receives them in arrival order.
        fresh.Sort(delegate (Note a, Note b) { return a.At.CompareTo(b.At); });
        try {
            // Pushed on the UI thread. If no Application exists during shutdown, the call throws
            // and the batch is dropped.
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate () {
                foreach (Note n in fresh) Island.Push(n);
            }));
        } catch { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Note Read(UserNotification u) {
        Note n = new Note();
        n.Id = u.Id;
        try { n.At = u.CreationTime.LocalDateTime; } catch { }
        try { n.App = u.AppInfo.DisplayInfo.DisplayName ?? ""; } catch { }
        try { n.AppId = u.AppInfo.AppUserModelId ?? ""; } catch { }
        // Matched on display name, so any app with that name is filtered too.
        if (n.App == "MultiDock") return null;     // our own toasts

        // the first text element carries the title, the rest the body
        try {
            NotificationBinding b = u.Notification.Visual.GetBinding(KnownNotificationBindings.ToastGeneric);
            if (b != null) {
                IReadOnlyList<AdaptiveNotificationText> t = b.GetTextElements();
                // For example, texts "Meeting", "Room 4" and "in 5 min" give Title "Meeting" and
                // Body "Room 4  in 5 min". Empty texts are skipped and line breaks become spaces.
                List<string> body = new List<string>();
                foreach (AdaptiveNotificationText e in t) {
                    string s = (e.Text ?? "").Trim();
                    if (s.Length == 0) continue;
                    if (n.Title.Length == 0) n.Title = s; else body.Add(s);
                }
                n.Body = string.Join("  ", body.ToArray()).Replace("\r", " ").Replace("\n", " ");
            }
        } catch { }
        // A toast with no title, body or app name yields no Note. If the title is still empty, it
        // falls back to the app name, then to "Notification".
        if (n.Title.Length == 0 && n.Body.Length == 0 && n.App.Length == 0) return null;
        if (n.Title.Length == 0) n.Title = n.App.Length > 0 ? n.App : "Notification";

        try {
            n.Logo = Media.LoadArt(u.AppInfo.DisplayInfo.GetLogo(new Windows.Foundation.Size(64, 64)));
        } catch { }
        return n;
    }
}
}
