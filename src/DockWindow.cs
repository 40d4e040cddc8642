/*
 * Draws one dock as a transparent, topmost, borderless WPF window: a rounded pill of icons along a
 * screen edge or floating anywhere, with magnification, auto-hide, running-window dots, hover
 * labels, drag reordering and context menus. Rebuild drives setup in a fixed order: SyncItems
 * merges configured items with running-but-unpinned ones, Measure works out DPI-snapped sizes,
 * Place positions the window, ApplyVisibility shows or hides it, and Kick starts the frame loop.
 * OnFrame eases the animated values each frame, and Surface's OnRender calls Paint, which calls
 * Compute to turn those values into displaced positions. Layout works in (a, b) dock coordinates
 * that R and ToAB convert to and from window coordinates. Drags between docks share state through
 * Program.DragItem and Program.DragSource, and the desktop strip is reserved with AppBar messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;

namespace MultiDock {
    /// <summary>
    /// Holds one dock's configuration and runtime items. Most edits to Cfg are followed by Apply(),
    /// which rebuilds the layout and then calls Store.Save().
    /// </summary>
    public class DockWindow : Window {
        /// <summary>
        /// Data format that marks a drag of a dock item. The payload "1" carries nothing; the
        /// dragged item itself travels in Program.DragItem.
        /// </summary>
        const string DragFormat = "MultiDockItem";
        /// <summary>
        /// Length along the edge that Retarget gives each separator (non-icon item), in
        /// device-independent units.
        /// </summary>
        const double SepLen = 13;

        public DockConfig Cfg;
        /// <summary>
        /// Rebuilt by SyncItems: pinned items first, in Cfg.Items order, then runSep and the
        /// transient items. PinnedCount and IndexFor depend on this ordering.
        /// </summary>
        public readonly List<DockItem> Items = new List<DockItem>();
        /// <summary>
        /// Items for running but unpinned apps. They are kept across rebuilds and updated or
        /// removed by UpdateRunning.
        /// </summary>
        readonly List<DockItem> transients = new List<DockItem>();
        /// <summary>
        /// One shared separator object placed between pinned and transient items. It is marked
        /// Transient, so PinnedCount stops at it.
        /// </summary>
        DockItem runSep;

        /// <summary>
        /// The element that renders the dock; all drawing happens in Paint through its OnRender.
        /// </summary>
        readonly Surface surface;
        /// <summary>
        /// Separate window that supplies the blur behind the pill. UpdateBackdrop moves it under
        /// the pill in device pixels, or parks it.
        /// </summary>
        readonly Backdrop backdrop;
        IntPtr hwnd;

        // geometry (device-independent)
        double S, G, padA, padB, thick, gapEdge, rad, inset, k = 1, mag = 1;
        /// <summary>
        /// winLen and winThick are the window size along and across the edge. L0 is the target pill
        /// length computed by Retarget.
        /// </summary>
        double winLen, winThick, L0;
        /// <summary>
        /// Lpx is the bitmap size for a fully magnified icon. Spx is the bitmap size at rest.
        /// </summary>
        int Spx, Lpx;
        bool vertical;
        string anchor = "Bottom";
        /// <summary>
        /// Working area of the dock's monitor in device pixels. Measure stretches it back over the
        /// dock's own reserved strip.
        /// </summary>
        Rectangle work;

        // animation
        double magAmt, magTarget, cursorA;
        /// <summary>
        /// hideT runs from 0 (fully shown) to 1 (tucked past the screen edge) and eases toward
        /// hideTarget.
        /// </summary>
        double hideT, hideTarget;
        /// <summary>
        /// curL0 is an eased copy of L0, so the pill's length animates. pillA0 and pillA1 are the
        /// pill ends after magnification displacement, set by Compute.
        /// </summary>
        double curL0, pillA0, pillA1;
        bool animating;
        readonly Stopwatch clock = new Stopwatch();
        long lastTick;

        // interaction
        DockItem hover, pressItem;
        Point pressPoint;
        /// <summary>
        /// menuOpen, moving and mouseInside feed the busy checks in Track, FastTick and the preview
        /// logic. escaped records Esc during a drag, so the item is not removed.
        /// </summary>
        bool menuOpen, moving, escaped, trashHover, suppressed, mouseInside;
        public bool PopupOpen;
        POINT moveStart;
        double moveLeft, moveTop;
        /// <summary>
        /// -1 means no gap. Otherwise it is the index in Items before which Retarget opens an empty
        /// slot of S + G for a drop.
        /// </summary>
        int dropIndex = -1;
        /// <summary>
        /// Config of the item being dragged. SyncItems leaves it out of Items, so the row closes up
        /// around the missing icon.
        /// </summary>
        ItemConfig dragHidden;
        /// <summary>
        /// Last time the pointer or a menu kept the dock shown. FastTick hides the dock 650 ms
        /// after this.
        /// </summary>
        DateTime lastInside = DateTime.Now;
        /// <summary>
        /// Window that was active before the pointer came onto the dock. Click uses it to cycle
        /// windows or minimise the active one.
        /// </summary>
        IntPtr lastForeground = IntPtr.Zero;
        /// <summary>
        /// Cached result of Shell.TrashFull. A change forgets the trash icon and enables "Empty
        /// Recycle Bin".
        /// </summary>
        bool trashFull;

        static readonly Typeface LabelFace = new Typeface("Segoe UI Variable Text, Segoe UI");
        static readonly Pen[] ShadowPens = MakeShadowPens();
        /// <summary>
        /// Frozen brushes cannot change and skip change tracking, so the many per-frame brushes
        /// cost less.
        /// </summary>
        static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        /// <summary>
        /// Builds 14 one-pixel shadow rings whose alpha fades outward as 34·f². f runs from 14/15
        /// for the inner ring (alpha 29) down to 1/15 for the outer ring (alpha 0).
        /// </summary>
        static Pen[] MakeShadowPens() {
            var pens = new Pen[14];
            for (int i = 0; i < pens.Length; i++) {
                double f = 1 - (i + 1) / (double)(pens.Length + 1);
                pens[i] = new Pen(Frozen(Color.FromArgb((byte)(34 * f * f), 0, 0, 0)), 1.2);
                pens[i].Freeze();
            }
            return pens;
        }
        /// <summary>
        /// Alpha 1 instead of 0. In a window with AllowsTransparency, fully transparent pixels pass
        /// clicks through, so this keeps the pill area hit-testable while it looks empty.
        /// </summary>
        static readonly Brush HitBrush = Frozen(Color.FromArgb(1, 0, 0, 0));
        bool closeHot, closeDown;
        /// <summary>
        /// Set by each Paint and Rect.Empty when the close handle is not drawn, so Contains checks
        /// against it fail.
        /// </summary>
        Rect closeRect = Rect.Empty;

        /// <summary>
        /// Shows the backdrop and makes it this window's owner, which keeps the dock above its
        /// blur. Rebuild runs before a window handle exists, so the hwnd checks skip Place and the
        /// tint until OnSourceInitialized.
        /// </summary>
        public DockWindow(DockConfig cfg) {
            Cfg = cfg;
            Title = "MultiDock";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            ShowActivated = false;
            AllowDrop = true;
            UseLayoutRounding = false;

            backdrop = new Backdrop();
            backdrop.Show();
            Owner = backdrop;

            surface = new Surface { Dock = this };
            RenderOptions.SetBitmapScalingMode(surface, BitmapScalingMode.HighQuality);
            Content = surface;

            // Marked Transient so SyncItems never files it under a config and PinnedCount treats
            // it as the end of the pinned run.
            runSep = new DockItem { Cfg = new ItemConfig { Separator = true, Name = "", Kind = "" }, Transient = true };
            Rebuild();
        }

        /// <summary>
        /// First point where the window handle exists. WS_EX_TOOLWINDOW keeps the dock out of the
        /// Alt+Tab list, and the registered message becomes the AppBar callback that Hook listens
        /// for.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);
            hwnd = new WindowInteropHelper(this).Handle;
            Native.AddExStyle(hwnd, Native.WS_EX_TOOLWINDOW);
            backdrop.SetTint(Dark);
            barMsg = Native.RegisterWindowMessage("MultiDockAppBar");
            HwndSource.FromHwnd(hwnd).AddHook(Hook);
            // Deferred to Loaded priority so the first Reposition runs after the window has
            // finished its initial layout.
            Dispatcher.BeginInvoke(new Action(Reposition), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        protected override void OnClosing(CancelEventArgs e) {
            base.OnClosing(e);
            // Gives back the reserved strip and closes this dock's preview only when the close was
            // not cancelled.
            if (!e.Cancel) { DropReserve(); if (PreviewPopup.IsOpenFor(this)) PreviewPopup.CloseCurrent(); }
        }

        // ---- desktop reservation (AppBar) -------------------------------------------
        bool barOn; bool barForce;
        uint barMsg, barEdge;
        int barT;
        RECT barRect;
        Rectangle barMon;

        /// <summary>
        /// True only for edge-docked, always-visible, open docks with reservation turned on. A
        /// floating or auto-hiding dock never pushes other windows aside.
        /// </summary>
        bool WantReserve { get {
            return Cfg.Reserve && Cfg.Edge != "Free" && !Cfg.AutoHide && !Cfg.Closed && !Program.DocksHidden;
        } }

        APPBARDATA BarData() {
            return new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)), hWnd = hwnd };
        }
        /// <summary>
        /// Trims a monitor-sized rect to a strip t pixels thick on the given edge. Any edge other
        /// than left, top or right is treated as bottom; for example, a 1080-high monitor with t =
        /// 80 gets Top = 1000.
        /// </summary>
        static void BarThickness(ref RECT r, uint edge, int t) {
            if (edge == Native.ABE_LEFT) r.Right = r.Left + t;
            else if (edge == Native.ABE_TOP) r.Bottom = r.Top + t;
            else if (edge == Native.ABE_RIGHT) r.Left = r.Right - t;
            else r.Top = r.Bottom - t;
        }
        /// Tell Windows this strip of the desktop belongs to the dock, so maximised windows
        /// keep clear of it. Does nothing when edge, thickness and monitor are unchanged.
        void SyncReserve() {
            // Without a handle there is nothing to register, so Measure's early calls are ignored.
            if (hwnd == IntPtr.Zero) return;
            if (!WantReserve) { DropReserve(); return; }
            // The edge comes from anchor, so a floating dock would map to left or bottom.
            // WantReserve has already excluded that case.
            uint e = anchor == "Left" ? Native.ABE_LEFT : anchor == "Top" ? Native.ABE_TOP : anchor == "Right" ? Native.ABE_RIGHT : Native.ABE_BOTTOM;
            // Strip thickness in device pixels. For example, gapEdge 8 and thick 60 give 8 + 60 +
            // 6 = 74 DIPs; at k = 1.25 that is 92.5, which Math.Round takes to the even value 92.
            var t = (int)Math.Round((gapEdge + thick + Math.Min(gapEdge, 6)) * k);
            var mon = Screen.Bounds;
            // Skips all shell calls when nothing has changed. barForce, set from Hook, bypasses
            // this check once.
            if (barOn && !barForce && e == barEdge && t == barT && mon == barMon) return;
            barForce = false;
            try {
                var d = BarData();
                // First registration passes the callback message to ABM_NEW. barRect is cleared so
                // the first SETPOS always counts as a move.
                if (!barOn) { d.uCallbackMessage = barMsg; Native.SHAppBarMessage(Native.ABM_NEW, ref d); barOn = true; barRect = default(RECT); }
                d.uEdge = e;
                d.rc.Left = mon.Left; d.rc.Top = mon.Top; d.rc.Right = mon.Right; d.rc.Bottom = mon.Bottom;
                BarThickness(ref d.rc, e, t);
                // ABM_QUERYPOS can move or shrink the rect around other appbars. Thickness is
                // reapplied afterwards so the strip keeps its width from whichever edge the shell
                // settled on.
                Native.SHAppBarMessage(Native.ABM_QUERYPOS, ref d);
                BarThickness(ref d.rc, e, t);
                bool moved = d.rc.Left != barRect.Left || d.rc.Top != barRect.Top || d.rc.Right != barRect.Right || d.rc.Bottom != barRect.Bottom;
                // ABM_SETPOS is sent only when the rect differs from the last one set. Repeating
                // it with the same rect would make the shell post more position-change notices.
                if (moved) Native.SHAppBarMessage(Native.ABM_SETPOS, ref d);
                barRect = d.rc; barEdge = e; barT = t; barMon = mon;
            }
            catch (Exception ex) { Program.Log("reserve: " + ex.Message); }
        }
        /// <summary>
        /// Unregisters the appbar so the work area returns to normal. Shell errors are ignored
        /// here, and barOn is cleared first.
        /// </summary>
        public void DropReserve() {
            if (!barOn) return;
            barOn = false;
            try { var d = BarData(); Native.SHAppBarMessage(Native.ABM_REMOVE, ref d); } catch { }
        }

        /// <summary>
        /// Stops the frame loop and closes the backdrop window that this dock owns.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            StopAnim();
            try { backdrop.Close(); } catch { }
        }

        // ----- appearance ------------------------------------------------------------------

        public bool Dark { get { return Cfg.Theme == "Dark" || (Cfg.Theme != "Light" && Program.SystemDark); } }

        Forms.Screen Screen {
            get {
                var all = Forms.Screen.AllScreens;
                // A negative or out-of-range monitor index falls back to the primary screen
                // instead of throwing.
                if (Cfg.Monitor >= 0 && Cfg.Monitor < all.Length) return all[Cfg.Monitor];
                return Forms.Screen.PrimaryScreen;
            }
        }

        /// <summary>
        /// Rounds a DIP value to the nearest whole device pixel. At k = 1.5, 10.2 becomes 15.3
        /// pixels, which rounds to 15 pixels, or 10 DIPs.
        /// </summary>
        double Snap(double v) { return Math.Round(v * k) / k; }

        /// <summary>
        /// At hideT = 1 this shifts all drawing by gapEdge + thick + 18 toward the screen edge,
        /// which takes the pill fully out of the window. In-between values slide it.
        /// </summary>
        double HideOff { get { return hideT * (gapEdge + thick + 18); } }

        /// (a, b) → window coords: a runs along the edge, b goes 0 at the inner edge → +thickness outward.
        Rect R(double a, double b, double la, double lb) {
            b -= HideOff;
            switch (anchor) {
                case "Top": return new Rect(winLen / 2 + a, b, la, lb);
                case "Left": return new Rect(b, winLen / 2 + a, lb, la);
                case "Right": return new Rect(winThick - b - lb, winLen / 2 + a, lb, la);
                default: return new Rect(winLen / 2 + a, winThick - b - lb, la, lb);
            }
        }
        /// <summary>
        /// Inverse of R for a single point. HideOff is added back, so a pointer maps to the same b
        /// it would have with the dock fully shown.
        /// </summary>
        void ToAB(Point p, out double a, out double b) {
            switch (anchor) {
                case "Top": a = p.X - winLen / 2; b = p.Y; break;
                case "Left": a = p.Y - winLen / 2; b = p.X; break;
                case "Right": a = p.Y - winLen / 2; b = winThick - p.X; break;
                default: a = p.X - winLen / 2; b = winThick - p.Y; break;
            }
            b += HideOff;
        }

        // ----- item bookkeeping ------------------------------------------------------------

        int PinnedCount {
            get {
                int n = 0;
                foreach (var it in Items) { if (it.Transient) break; n++; }
                return n;
            }
        }

        /// <summary>
        /// Widgets and special kinds get a "tile:" icon name. Plain paths are sorted into folders,
        /// store apps (matched by AUMID) or programs (matched by exe path). Everything is
        /// lower-cased so that Match can compare with ==.
        /// </summary>
        DockItem NewItem(ItemConfig c) {
            var it = new DockItem { Cfg = c };
            if (c.Separator) return it;
            string kind = c.Kind ?? "", path = c.Path ?? "";
            if (kind == "trash") it.IconPath = Icons.TrashPath;
            else if (kind != "") it.IconPath = "tile:" + kind;
            else {
                it.IconPath = path;
                // Paths starting with "shell:" are never folders. An exception from the file
                // system leaves IsFolder false.
                try { it.IsFolder = !path.StartsWith("shell:") && Directory.Exists(path); } catch { }
                if (!it.IsFolder) {
                    // Store app: a shell:AppsFolder path, matched against the window's AUMID.
                    if (path.StartsWith("shell:AppsFolder\\", StringComparison.OrdinalIgnoreCase)) {
                        it.MatchAumid = path.Substring("shell:AppsFolder\\".Length).ToLowerInvariant();
                        if (!string.IsNullOrEmpty(c.Target)) it.MatchExe = c.Target.ToLowerInvariant();
                    }
                    else
                    if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) {
                        // The resolved target is written back into the config, so later rebuilds
                        // skip resolving the shortcut. An empty string records a failed resolution
                        // and means no exe match.
                        if (c.Target == null) c.Target = Shell.ResolveLink(path) ?? "";
                        if (c.Target != "") it.MatchExe = c.Target.ToLowerInvariant();
                    }
                    else if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) it.MatchExe = path.ToLowerInvariant();
                }
            }
            return it;
        }

        /// <summary>
        /// Reusing DockItem objects keeps each item's position, window list and bounce state across
        /// rebuilds. Only pinned items are reused through byCfg, because transients live in their
        /// own list.
        /// </summary>
        void SyncItems() {
            // reuse existing runtime info objects where the config is the same
            var byCfg = new Dictionary<ItemConfig, DockItem>();
            foreach (var it in Items) if (!it.Transient) byCfg[it.Cfg] = it;
            Items.Clear();
            foreach (var c in Cfg.Items) {
                // The dragged item's config is skipped, so the row closes up during a drag; the
                // config itself stays in Cfg.Items.
                if (ReferenceEquals(c, dragHidden)) continue;
                DockItem it;
                if (!byCfg.TryGetValue(c, out it)) it = NewItem(c);
                Items.Add(it);
            }
            if (Cfg.ShowRunning && transients.Count > 0) {
                // runSep is added only when something precedes it, so a dock with only running
                // apps has no leading separator.
                if (Items.Count > 0) Items.Add(runSep);
                foreach (var it in transients) if (!ReferenceEquals(it.Cfg, dragHidden)) Items.Add(it);
            }
        }

        /// <summary>
        /// Order matters. Items must be final before Measure sizes the row, and Place needs the
        /// handle, so it is skipped until OnSourceInitialized. Kick repaints and starts any easing
        /// toward the new targets.
        /// </summary>
        public void Rebuild() {
            SyncItems();
            Measure();
            if (hwnd != IntPtr.Zero) {
                backdrop.SetTint(Dark);
                Place();
            }
            ApplyVisibility();
            Kick();
        }

        /// <summary>
        /// Re-derives all geometry from config and DPI. The loop makes up to 5 passes, shrinking
        /// the icon until the row fits in the working area minus 48 DIPs, but never below 20. For
        /// example, maxRun 1000 with L0 1300 at icon 48 retries at 48·1000/1300·0.985 ≈ 36.4.
        /// </summary>
        void Measure() {
            k = Program.Dpi;
            vertical = Cfg.Edge == "Left" || Cfg.Edge == "Right" || (Cfg.Edge == "Free" && Cfg.Vertical);
            anchor = Cfg.Edge == "Free" ? (Cfg.Vertical ? "Left" : "Bottom") : Cfg.Edge;
            mag = Cfg.Magnify ? Cfg.MagnifyScale : 1;
            G = Cfg.Spacing;
            gapEdge = Cfg.Edge == "Free" ? 20 : Cfg.EdgeGap;
            work = Screen.WorkingArea;
            double maxRun = (vertical ? work.Height : work.Width) / k - 48;

            double icon = Cfg.IconSize;
            for (int pass = 0; pass < 5; pass++) {
                // At least 16 device pixels. S is then derived back from the whole pixel count, so
                // icons land on pixel boundaries.
                Spx = Math.Max(16, (int)Math.Round(icon * k));
                S = Spx / k;
                // For example, S = 48 gives padB = round(6.24) + 3 = 9 and padA = 11.
                padB = Math.Round(S * 0.13) + 3;
                padA = padB + 2;
                Retarget();
                if (L0 <= maxRun || icon <= 20) break;
                icon = Math.Max(20, icon * maxRun / L0 * 0.985);
            }
            // Pixel size of the bitmap for a fully magnified icon. For example, Spx 48 with mag 2
            // gives 96.
            Lpx = (int)Math.Ceiling(Spx * mag);

            thick = S + 2 * padB;
            // Cfg.Radius scales half the thickness, capped at thick/2. For example, thick 66 with
            // Radius 0.5 gives Math.Round(16.5) = 16.
            rad = Math.Min(thick / 2, Math.Round(Cfg.Radius * thick / 2));
            double backdropRadius = Program.Win11 ? 7 : 0;
            // Zero without glass. With glass, it grows with the part of rad that exceeds the
            // backdrop's own corner radius (7 when Program.Win11). It is both the margin the blur
            // is shrunk by and the width of the glass edge stroke.
            inset = Cfg.Glass ? Math.Max(0, (rad - backdropRadius) * 0.293) + 0.5 : 0;

            // largest possible window along the edge while something is magnified
            double hm = 2.7 * (mag - 1) * S + 34;
            // For example, S 48 with mag 2 gives hm = 2.7·48 + 34 = 163.6 DIPs of room on each
            // side.
            winLen = Snap(L0 + S + G + 2 * hm);
            // Room outward for magnified icons and labels. A vertical dock gets much more, because
            // DrawLabel lays labels out lengthwise away from the edge there.
            double overflow = Math.Max(S * (mag - 1), S * 0.5) + (vertical ? 290 : 46);
            winThick = Snap(gapEdge + thick + overflow);

            // Set only the first time, so the pill starts at its real length instead of animating
            // up from zero.
            if (curL0 <= 0) curL0 = L0;
            // Warms the icon cache at the resting pixel size before the first paint.
            foreach (DockItem it in Items) if (it.IsIcon) Icons.Prepared(it.IconPath, Spx);
            // Runs before the stretch below, so barRect is current when the work area is
            // corrected.
            SyncReserve(); // a size change thickens the strip even with the dock parked
            // the work area leaves out our own reservation: stretch it back over our strip
            if (barOn) {
                int l = work.Left, t = work.Top, r = work.Right, b = work.Bottom;
                if (anchor == "Left") l = barRect.Left;
                else if (anchor == "Top") t = barRect.Top;
                else if (anchor == "Right") r = barRect.Right;
                else b = barRect.Bottom;
                // barRect and work are both in device pixels, so only the edge under the dock is
                // replaced.
                work = Rectangle.FromLTRB(l, t, r, b);
            }
        }

        /// Update each item's length and target position, and the layout extent.
        void Retarget() {
            int n = Items.Count;
            double extent = 2 * padA;
            foreach (var it in Items) { it.Len = it.IsIcon ? S : SepLen; extent += it.Len; }
            if (n > 1) extent += G * (n - 1);
            // A pending drop widens the row by one slot, even on an empty dock.
            if (dropIndex >= 0) extent += n > 0 ? S + G : S;
            // An empty dock with no drop pending keeps a fixed 250-DIP pill for its hint text.
            // Vertically it is just one slot long.
            if (n == 0 && dropIndex < 0) extent = vertical ? S + 2 * padA : 250;
            L0 = extent;
            double a = -L0 / 2 + padA;
            for (int i = 0; i < n; i++) {
                if (i == dropIndex) a += S + G;
                var it = Items[i];
                it.Target = a + it.Len / 2;
                a += it.Len + G;
                // New items jump straight to their target instead of sliding in from zero. After
                // that, OnFrame eases Pos toward Target.
                if (!it.Placed) { it.Pos = it.Target; it.Placed = true; }
            }
        }

        // ----- placing the window on its screen --------------------------------------------
        void Place() {
            // Working area converted from device pixels to DIPs, because window Left, Top, Width
            // and Height are in DIPs.
            double wx = work.Left / k, wy = work.Top / k, ww = work.Width / k, wh = work.Height / k;
            double left, top;
            double W = vertical ? winThick : winLen, H = vertical ? winLen : winThick;
            if (Cfg.Edge == "Free") {
                // For a floating dock, Cfg.X and Cfg.Y are the top-left corner of the resting pill
                // in screen DIPs. The window is offset so the pill, laid out by R, lands exactly
                // there.
                if (vertical) { left = Cfg.X - gapEdge; top = Cfg.Y - (winLen / 2 - L0 / 2); }
                else { left = Cfg.X - (winLen / 2 - L0 / 2); top = Cfg.Y - (winThick - gapEdge - thick); }
            } else {
                double longStart = vertical ? wy : wx, longLen = vertical ? wh : ww;
                double center;
                // Start and End keep a 12-DIP margin from the working-area ends. Center ignores L0
                // entirely.
                if (Cfg.Align == "Start") center = longStart + 12 + L0 / 2;
                else if (Cfg.Align == "End") center = longStart + longLen - 12 - L0 / 2;
                else center = longStart + longLen / 2;
                double a = center - winLen / 2;
                if (anchor == "Top") { left = a; top = wy; }
                else if (anchor == "Left") { left = wx; top = a; }
                else if (anchor == "Right") { left = wx + ww - winThick; top = a; }
                else { left = a; top = wy + wh - winThick; }
            }
            Width = W; Height = H;
            // Snapped so the window origin sits on a device pixel, keeping the pixel-snapped
            // drawing inside it sharp.
            Left = Snap(left); Top = Snap(top);
            surface.InvalidateVisual();
        }

        /// <summary>
        /// Full geometry refresh, used after DPI, monitor or AppBar changes. Unlike Rebuild, it
        /// keeps Items as they are.
        /// </summary>
        public void Reposition() {
            Measure();
            Place();
            UpdateBackdrop();
        }

        // ----- animation -------------------------------------------------------------------

        /// Displacement at along-position u: icons pull together or push apart as they scale.
        double Shift(double u) {
            double sum = 0;
            foreach (var d in Items) {
                double extra = (d.Scale - 1) * d.Len;
                if (extra == 0) continue;
                double rr = (u - d.Pos) / d.Len;
                if (rr < -0.5) rr = -0.5; else if (rr > 0.5) rr = 0.5;
                sum += extra * rr;
            }
            return sum;
        }

        void Compute() {
            // Magnification falls off as cos² of the distance over 2.5 slots. For example, S 48
            // and G 6 give a radius of 135; an icon 67.5 away has dist 0.5, cos² = 0.5, and with
            // mag 2 at full magAmt it scales to 1.5.
            double radius = 2.5 * (S + G);
            foreach (var d in Items) {
                double s = 1;
                // Separators never scale, so they add nothing in Shift.
                if (d.IsIcon && magAmt > .001) {
                    double dist = Math.Abs(cursorA - d.Pos) / radius;
                    if (dist < 1) {
                        double co = Math.Cos(dist * Math.PI / 2);
                        s = 1 + (mag - 1) * magAmt * co * co;
                    }
                }
                d.Scale = s;
            }
            double f = Shift(cursorA);
            // Subtracting Shift(cursorA) keeps the point under the pointer fixed while neighbours
            // spread from it.
            foreach (var d in Items) d.Disp = d.Pos + Shift(d.Pos) - f;
            // Uses curL0 rather than L0, so the pill ends follow the eased length while items
            // spread around the pointer.
            pillA0 = -curL0 / 2 + Shift(-curL0 / 2) - f;
            pillA1 = curL0 / 2 + Shift(curL0 / 2) - f;
        }

        /// <summary>
        /// A half-sine hop lasting 0.56 s and reaching 0.44 of the icon size. For example, S 48 at
        /// BounceT 0.28 lifts 21.12 DIPs; a negative BounceT means the item is not bouncing.
        /// </summary>
        static double Bounce(DockItem it, double size) {
            if (it.BounceT < 0) return 0;
            return size * 0.44 * Math.Abs(Math.Sin(Math.PI * it.BounceT / 0.56));
        }

        /// <summary>
        /// Uses Disp from the last Compute, so callers run Compute first. Each span reaches G/2
        /// into the gaps so neighbours split them, and it reaches outward further as an icon grows.
        /// The first match in Items order wins.
        /// </summary>
        DockItem HitItem(double a, double b) {
            // b below -1 lies past the screen-side edge of the drawn dock.
            if (b < -1) return null;
            foreach (var d in Items) {
                double half = d.Len * d.Scale / 2 + G / 2;
                if (Math.Abs(a - d.Disp) <= half && b <= gapEdge + thick + S * (d.Scale - 1) + 4)
                    return d;
            }
            return null;
        }

        // ----- drawing ---------------------------------------------------------------------

        void Paint(DrawingContext dc) {
            if (winLen <= 0) return;
            // Runs before the hidden check, so Disp and the pill ends stay current for hit tests
            // and the backdrop even while the dock is tucked away.
            Compute();
            if (hideT >= .999) return;
            bool dark = Dark;
            Color tint = dark ? Color.FromRgb(30, 30, 34) : Color.FromRgb(246, 246, 248);
            // tint wash over the blur; stronger when there is no glass behind it
            double wash = Cfg.Glass ? 0.10 + 0.82 * Cfg.Opacity : 0.74 + 0.26 * Cfg.Opacity;
            if (!dark && Cfg.Glass) wash = Math.Min(1, wash + 0.14);
            Color strokeC = dark ? Colors.White : Colors.Black;

            Rect pill = R(pillA0, gapEdge, pillA1 - pillA0, thick);
            // Every pill edge is snapped to device pixels, so the hairlines drawn around it stay
            // crisp.
            pill = new Rect(Snap(pill.X), Snap(pill.Y), Snap(pill.Width), Snap(pill.Height));
            double hair = 1 / k;

            // shadow, clipped to the band outside the pill (geometry drawing is antialiased)
            var band = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)),
                new RectangleGeometry(pill, rad, rad));
            dc.PushClip(band);
            // Each ring is one DIP larger than the previous and shifted 3 DIPs down in window
            // coordinates whatever the edge, so the shadow falls below the pill.
            for (int i = 0; i < ShadowPens.Length; i++) {
                double grow = i + .5;
                var sr = new Rect(pill.X - grow, pill.Y - grow + 3, pill.Width + 2 * grow, pill.Height + 2 * grow);
                dc.DrawRoundedRectangle(null, ShadowPens[i], sr, rad + grow, rad + grow);
            }
            dc.Pop();

            // the pill itself: a wash over the acrylic, not a glass of its own
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb((byte)(255 * wash), tint.R, tint.G, tint.B)),
                null, pill, rad, rad);
            // glass edge
            if (Cfg.Glass && inset > 1) {
                // For example, wash 0.51 gives 0.42 + 0.255 = 0.675, so alpha 172. The cap is 0.9.
                byte glassEdge = (byte)(255 * Math.Min(.9, .42 + wash * .5));
                // The stroke is centred half an inset inside the pill, so its full width stays
                // within the pill.
                var rc = new Rect(pill.X + inset / 2, pill.Y + inset / 2, Math.Max(0, pill.Width - inset), Math.Max(0, pill.Height - inset));
                double rr = Math.Max(0, rad - inset / 2);
                dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(glassEdge, tint.R, tint.G, tint.B)), inset), rc, rr, rr);
            }
            // hairline + specular lip
            var lineR = new Rect(pill.X - hair / 2, pill.Y - hair / 2, pill.Width + hair, pill.Height + hair);
            dc.DrawRoundedRectangle(null, new Pen(Frozen(Color.FromArgb(dark ? (byte)80 : (byte)34, 0, 0, 0)), hair),
                lineR, rad + hair / 2, rad + hair / 2);
            var glint = new LinearGradientBrush(
                Color.FromArgb(dark ? (byte)72 : (byte)192, 255, 255, 255), Color.FromArgb(dark ? (byte)18 : (byte)80, 255, 255, 255), 90);
            var glintR = new Rect(pill.X + hair / 2, pill.Y + hair / 2, Math.Max(0, pill.Width - hair), Math.Max(0, pill.Height - hair));
            dc.DrawRoundedRectangle(null, new Pen(glint, hair), glintR, Math.Max(0, rad - hair / 2), Math.Max(0, rad - hair / 2));

            // near-transparent hit area over the pill and the magnified row
            double hw = gapEdge + thick + (magAmt > .01 ? S * (mag - 1) * magAmt + 6 : 0);
            dc.DrawRectangle(HitBrush, null, R(pillA0, 0, pillA1 - pillA0, hw));

            // empty state
            if (Items.Count == 0 && dropIndex < 0) {
                // Vertical docks are too narrow for the sentence, so they show a single "+"
                // instead.
                var ft = new FormattedText(vertical ? "+" : "Drop apps here  •  right-click to add", CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, LabelFace, vertical ? 22 : 13,
                    Frozen(Color.FromArgb(176, strokeC.R, strokeC.G, strokeC.B)));
                dc.DrawText(ft, new Point(pill.X + (pill.Width - ft.Width) / 2, pill.Y + (pill.Height - ft.Height) / 2));
            }

            // True only when fully shown and the pill length has stopped easing. Together with the
            // per-item checks below, it allows pixel-exact cached bitmaps.
            bool calm = hideT == 0 && Math.Abs(curL0 - L0) < .01;
            // items, in order along the pill
            foreach (var it in Items) {
                if (!it.IsIcon) {
                    // Separators are a thin line covering the middle 60% of the pill's thickness.
                    var sr = R(it.Disp - hair / 2, gapEdge + thick * .2, hair, thick * .6);
                    dc.DrawRectangle(Frozen(Color.FromArgb(72, strokeC.R, strokeC.G, strokeC.B)), null, sr);
                    continue;
                }
                // Appear scales newly added icons up from smaller sizes as OnFrame eases it to 1.
                double isz = S * it.Scale * it.Appear;
                double yOff = Bounce(it, S);
                Rect icr = R(it.Disp - isz / 2, gapEdge + padB + yOff, isz, isz);
                // A resting icon is drawn from the Spx bitmap snapped to whole pixels. Anything
                // moving, scaled or bouncing uses the larger Lpx bitmap, scaled down.
                bool useCache = calm && it.Scale < 1.0005 && yOff == 0 && it.Appear > 0.999 && Math.Abs(it.Pos - it.Target) < .01;
                int tier = useCache ? Spx : Lpx;
                var src = Icons.Prepared(it.IconPath, tier);
                bool dim = it == pressItem || (trashHover && it.Cfg.Kind == "trash");
                if (dim) dc.PushOpacity(.62);
                if (src != null) {
                    double curPad;
                    if (useCache) {
                        icr = new Rect(Snap(icr.X), Snap(icr.Y), S, S);
                        curPad = Icons.Pad(Spx) / k;
                    } else curPad = icr.Width * Icons.Pad(tier) / tier;
                    dc.DrawImage(src, new Rect(icr.X - curPad, icr.Y - curPad, icr.Width + 2 * curPad, icr.Height + 2 * curPad));
                } else {
                    // When no icon bitmap is available, a grey rounded tile with the upper-cased
                    // first letter of the name is drawn, or "?" when the name is empty.
                    dc.DrawRoundedRectangle(Frozen(Color.FromArgb(112, 128, 128, 138)), null, icr, icr.Width * .22, icr.Width * .22);
                    var g = new FormattedText((it.Cfg.Name ?? "").Length == 0 ? "?" : (it.Cfg.Name).Substring(0, 1).ToUpperInvariant(),
                        CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, LabelFace, Math.Max(8, icr.Width * .45),
                        Frozen(strokeC));
                    dc.DrawText(g, new Point(icr.X + (icr.Width - g.Width) / 2, icr.Y + (icr.Height - g.Height) / 2));
                }
                if (dim) dc.Pop();
                // running dot
                if (Cfg.Indicators && it.Wins.Count > 0) {
                    double sd = S >= 40 ? 2 : 1.5;
                    var dr = R(it.Disp - sd, gapEdge + Math.Max(1.5, padB * .58 - sd), sd * 2, sd * 2);
                    dc.DrawEllipse(Frozen(Color.FromArgb(dark ? (byte)230 : (byte)176, strokeC.R, strokeC.G, strokeC.B)), null,
                        new Point(dr.X + sd, dr.Y + sd), sd, sd);
                }
            }

            // hover label (own pill, offset anchored at the cursor)
            if (hover != null && hover.IsIcon && Cfg.Labels && !menuOpen && !PopupOpen && Program.DragItem == null
                && hideT < .05 && !ReferenceEquals(PreviewPopup.CurrentItem, hover))
                DrawLabel(dc, hover, dark);

            closeRect = Rect.Empty;
            // close handle (floating dock only): a dot at the pill's corner while the pointer is over the dock
            if (Cfg.Edge == "Free" && (mouseInside || closeDown) && !moving && !menuOpen && Program.DragItem == null) {
                const double dr = 9;
                // Sits on the top-right corner of the pill in window coordinates, whichever edge
                // the dock uses.
                var cc = new Point(Snap(pill.Right - 4), Snap(pill.Y + 4));
                closeRect = new Rect(cc.X - dr, cc.Y - dr, dr * 2, dr * 2);
                dc.DrawEllipse(Frozen(closeHot ? Color.FromRgb(229, 72, 77) : dark ? Color.FromRgb(74, 74, 80) : Color.FromRgb(138, 138, 146)),
                    new Pen(Frozen(Color.FromArgb(80, 255, 255, 255)), hair), cc, dr, dr);
                var hi = new Pen(Brushes.White, 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                double hw2 = 3.2;
                dc.DrawLine(hi, new Point(cc.X - hw2, cc.Y - hw2), new Point(cc.X + hw2, cc.Y + hw2));
                dc.DrawLine(hi, new Point(cc.X - hw2, cc.Y + hw2), new Point(cc.X + hw2, cc.Y - hw2));
            }
        }

        /// <summary>
        /// Widgets.Label supplies a name for widget kinds; other items use their configured name.
        /// The text is one line, at most 250 wide with an ellipsis, placed 10 DIPs beyond the
        /// icon's current scaled and bounced top.
        /// </summary>
        void DrawLabel(DrawingContext dc, DockItem it, bool dark) {
            string text = Widgets.Label(it.Cfg.Kind) ?? it.Cfg.Name;
            if (string.IsNullOrEmpty(text)) return;
            var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, LabelFace, 12.5,
                dark ? Brushes.White : Frozen(Color.FromRgb(28, 28, 30)));
            ft.MaxTextWidth = 250;
            ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
            double w = Math.Ceiling(ft.Width) + 20, h = Math.Ceiling(ft.Height) + 9;
            double outward = gapEdge + padB + S * it.Scale + Bounce(it, S) + 10;
            // On a vertical dock, width and height are swapped in the R call, so the label runs
            // outward from the edge.
            Rect lr = vertical ? R(it.Disp - h / 2, outward, h, w) : R(it.Disp - w / 2, outward, w, h);
            // Only the X position is clamped into the window, with a 2-DIP margin.
            double labelX = Math.Max(2, Math.Min(ActualWidth - lr.Width - 2, lr.X));
            lr = new Rect(Snap(labelX), Snap(lr.Y), lr.Width, lr.Height);
            dc.DrawRoundedRectangle(Frozen(dark ? Color.FromArgb(238, 38, 38, 42) : Color.FromArgb(244, 250, 250, 252)),
                new Pen(Frozen(dark ? Color.FromArgb(64, 255, 255, 255) : Color.FromArgb(40, 0, 0, 0)), 1 / k), lr, 7, 7);
            dc.DrawText(ft, new Point(lr.X + 10, lr.Y + 4));
        }

        // ----- blur ------------------------------------------------------------------------

        void UpdateBackdrop() {
            if (hwnd == IntPtr.Zero) return;
            if (!Cfg.Glass || !IsVisible || hideT >= .97) { backdrop.Park(); return; }
            Rect pill = R(pillA0, gapEdge, pillA1 - pillA0, thick);
            Rect reg = new Rect(pill.X + inset, pill.Y + inset, Math.Max(0, pill.Width - 2 * inset), Math.Max(0, pill.Height - 2 * inset));
            // Clipped to the window, because a sliding pill can extend past it while hiding.
            reg.Intersect(new Rect(0, 0, Width, Height));
            if (reg.IsEmpty || reg.Width < 6 || reg.Height < 6) { backdrop.Park(); return; }
            // Both edges are rounded separately and the size is taken from their difference, so
            // the blur covers the same pixels as the snapped pill.
            int px = (int)Math.Round((Left + reg.X) * k);
            int py = (int)Math.Round((Top + reg.Y) * k);
            int pr = (int)Math.Round((Left + reg.Right) * k);
            int pb = (int)Math.Round((Top + reg.Bottom) * k);
            backdrop.Place(px, py, pr - px, pb - py);
        }

        // ----- frame loop ------------------------------------------------------------------

        public void Kick() {
            surface.InvalidateVisual();
            if (animating) return;
            animating = true;
            clock.Start();
            lastTick = clock.ElapsedMilliseconds;
            CompositionTarget.Rendering += OnFrame;
        }

        void StopAnim() {
            if (!animating) return;
            animating = false;
            CompositionTarget.Rendering -= OnFrame;
        }

        /// <summary>
        /// Exponential approach that does not depend on frame rate: at rate 18 and dt 0.016, about
        /// 25% of the remaining distance is covered. Within eps it snaps to the target. It returns
        /// false only when the value already equals the target, which is how OnFrame knows to stop.
        /// </summary>
        static bool Ease(ref double v, double target, double rate, double dt, double eps) {
            if (v == target) return false;
            v += (target - v) * (1 - Math.Exp(-dt * rate));
            if (Math.Abs(target - v) < eps) v = target;
            return true;
        }

        void OnFrame(object sender, EventArgs e) {
            long now = clock.ElapsedMilliseconds;
            // A 50 ms cap keeps a stalled frame from making everything jump. A zero step is
            // skipped without updating lastTick.
            double dt = Math.Min(.05, (now - lastTick) / 1000.0);
            if (dt <= 0) return;
            lastTick = now;
            bool busy = false;
            busy |= Ease(ref magAmt, magTarget, 16, dt, .003);
            busy |= Ease(ref hideT, hideTarget, 11, dt, .003);
            busy |= Ease(ref curL0, L0, 18, dt, .05);
            foreach (var it in Items) {
                busy |= Ease(ref it.Pos, it.Target, 18, dt, .05);
                busy |= Ease(ref it.Appear, 1, 14, dt, .004);
                // Keeps the loop alive while hopping. After each 0.56 s hop it starts another only
                // while hops remain and the app still has no window; otherwise -1 stops it.
                if (it.BounceT >= 0) {
                    busy = true;
                    it.BounceT += dt;
                    if (it.BounceT >= 0.56) {
                        it.BounceLeft--;
                        it.BounceT = it.BounceLeft > 0 && it.Wins.Count == 0 ? 0 : -1;
                    }
                }
            }
            surface.InvalidateVisual();
            Compute();
            UpdateBackdrop();
            // Once nothing moved this frame, the loop detaches until the next Kick.
            if (!busy) StopAnim();
        }

        // ----- visibility / auto-hide ------------------------------------------------------

        public void ApplyVisibility() {
            bool want = !Cfg.Closed && !Program.DocksHidden && !suppressed;
            if (want && !IsVisible) { Show(); Reposition(); }
            else if (!want && IsVisible) {
                Hide();
                backdrop.Park();
                if (PreviewPopup.IsOpenFor(this)) PreviewPopup.CloseCurrent();
            }
            SyncReserve();
        }

        /// <summary>
        /// Does nothing when the value is unchanged, so repeated calls cost nothing.
        /// </summary>
        public void SetSuppressed(bool value) {
            if (suppressed == value) return;
            suppressed = value;
            ApplyVisibility();
        }

        /// Bounds of the monitor this dock is on, in device pixels.
        public Rectangle MonitorBounds { get { return Screen.Bounds; } }

        /// Reveal/hide from the cursor when needed.
        public void FastTick(POINT cur) {
            if (!IsVisible) return;
            if (!Cfg.AutoHide || Cfg.Edge == "Free") { if (hideTarget != 0) { hideTarget = 0; Kick(); } return; }
            double a, b;
            double wx = cur.X / k - Left, wy = cur.Y / k - Top;
            double saved = hideT; // ToAB includes the hide offset — undo it
            hideT = 0;
            ToAB(new Point(wx, wy), out a, out b);
            hideT = saved;
            // Accepts pointers up to 30 DIPs beyond either pill end.
            bool near = a >= pillA0 - 30 && a <= pillA1 + 30;
            bool reveal;
            if (hideTarget >= 1) {
                // tucked away: wake up when you nudge the strip at the very edge
                var scr = Screen.Bounds;
                bool atScreenEdge = anchor == "Bottom" && work.Bottom == scr.Bottom || anchor == "Top" && work.Top == scr.Top
                    || anchor == "Left" && work.Left == scr.Left || anchor == "Right" && work.Right == scr.Right;
                // At k = 1, the wake strip is 3.5 DIPs deep from the screen side. When the work
                // area reaches the screen edge, any b below that counts, because the cursor cannot
                // pass the screen edge; otherwise it must stay within 3 DIPs outside.
                reveal = near && b <= 2.5 / k + 1 && (atScreenEdge || b >= -3);
            } else {
                reveal = near && b >= -4 && b <= gapEdge + thick + S * (mag - 1) + 14;
            }
            if (reveal || menuOpen || PopupOpen || PreviewPopup.IsOpenFor(this) || moving || Program.DragItem != null || dropIndex >= 0 || mouseInside) {
                lastInside = DateTime.Now;
                if (hideTarget != 0) { hideTarget = 0; Kick(); }
            } else if (hideTarget == 0 && (DateTime.Now - lastInside).TotalMilliseconds > 650) {
                hideTarget = 1;
                // Hiding also drops magnification and hover, so the dock reappears at rest.
                magTarget = 0;
                hover = null;
                Kick();
            }
        }

        // ----- running apps ----------------------------------------------------------------

        static bool Match(DockItem it, WinInfo w) {
            // Compared with ==, so case must agree with the lower-cased values NewItem stores.
            if (it.MatchAumid != null && w.Aumid == it.MatchAumid) return true;
            if (it.MatchExe != null && w.Exe == it.MatchExe) return true;
            return false;
        }
        /// <summary>
        /// Compares only count and handles, in order. A title change alone does not count as a
        /// change.
        /// </summary>
        static bool SameWindows(List<WinInfo> a, List<WinInfo> b) {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i].Hwnd != b[i].Hwnd) return false;
            return true;
        }

        /// <summary>
        /// Each pinned item takes every window that matches it, and a window may match several
        /// pinned items. Unclaimed windows are grouped by AUMID, else by exe; windows with neither
        /// are ignored. Structural changes rebuild the layout, unless a drag is running, while
        /// window-list changes only repaint.
        /// </summary>
        public void UpdateRunning(List<WinInfo> wins, IntPtr foreground) {
            // Not updated while the pointer is over the dock, so the window active before the dock
            // was used stays recorded for Click.
            if (foreground != IntPtr.Zero && !mouseInside) lastForeground = foreground;
            bool changed = false, lostRunning = false;
            var claimed = new bool[wins.Count];

            // pinned items
            foreach (var it in Items) {
                if (it.Transient || !it.IsIcon) continue;
                List<WinInfo> mine = new List<WinInfo>();
                if (it.MatchExe != null || it.MatchAumid != null) {
                    for (int i = 0; i < wins.Count; i++)
                        if (Match(it, wins[i])) { mine.Add(wins[i]); claimed[i] = true; }
                }
                if (!SameWindows(mine, it.Wins)) changed = true;
                it.Wins = mine;
            }

            // running but not pinned, and not a window claimed above: grouped by AUMID, else by exe
            if (Cfg.ShowRunning) {
                var order = new List<string>();
                var groups = new Dictionary<string, List<WinInfo>>();
                for (int i = 0; i < wins.Count; i++) {
                    if (claimed[i]) continue;
                    string key = wins[i].Aumid ?? wins[i].Exe;
                    if (key == null) continue;
                    if (!groups.ContainsKey(key)) { groups[key] = new List<WinInfo>(); order.Add(key); }
                    groups[key].Add(wins[i]);
                }
                // Walked backwards so RemoveAt does not skip the next entry. A transient whose
                // group vanished is dropped; the rest take their windows, and their keys are
                // removed from groups.
                for (int j = transients.Count - 1; j >= 0; j--) {
                    var it = transients[j];
                    if (!groups.ContainsKey(it.Key)) { transients.RemoveAt(j); lostRunning = true; continue; }
                    if (!SameWindows(groups[it.Key], it.Wins)) changed = true;
                    it.Wins = groups[it.Key];
                    groups.Remove(it.Key);
                }
                // New transients are appended in ordinal key order after the existing ones, so
                // open apps keep their places.
                order.Sort(StringComparer.Ordinal);
                foreach (var key in order) {
                    if (!groups.ContainsKey(key)) continue;
                    var wlist = groups[key];
                    var w = wlist[0];
                    var cfg = new ItemConfig {
                        Kind = "",
                        Target = w.Exe ?? "",
                        Path = w.Aumid != null ? "shell:AppsFolder\\" + w.Aumid : w.Exe,
                        Name = w.Aumid != null ? w.Title : Shell.NiceName(w.Exe, w.Title),
                    };
                    var it = NewItem(cfg); // matches its own windows by exe/aumid
                    it.Transient = true;
                    it.Key = key;
                    it.Wins = wlist;
                    transients.Add(it);
                    lostRunning = true;
                }
            } else if (transients.Count > 0) {
                transients.Clear();
                lostRunning = true;
            }
            bool trash = Shell.TrashFull();
            if (trash != trashFull) {
                trashFull = trash;
                // drop the cached recycle bin icon so the full/empty look shows up
                Icons.Forget(Icons.TrashPath);
                changed = true;
            }
            // A rebuild during a drag would rerun SyncItems under the drag, so it waits; the
            // drag's own Apply rebuilds afterwards.
            if (lostRunning && Program.DragItem == null) { Rebuild(); return; }
            if (changed) surface.InvalidateVisual();
        }

        // ----- interaction -----------------------------------------------------------------

        void Track(Point p) {
            double a, b;
            ToAB(p, out a, out b);
            cursorA = a;
            Compute();
            DockItem it = HitItem(a, b);
            bool busy = menuOpen || PopupOpen || moving || Program.DragItem != null;
            closeHot = closeRect.Contains(p);
            hover = busy || closeHot ? null : it;
            magTarget = Cfg.Magnify && !busy && !closeHot ? 1 : 0;
            WatchPreview();
            Kick();
        }

        /// <summary>
        /// Null once the pointer has left, even though hover can stay set during a press or move.
        /// </summary>
        public DockItem HoverItem { get { return mouseInside ? hover : null; } }

        DockItem previewWatch, previewBlock;
        DispatcherTimer previewTimer;

        /// <summary>
        /// Schedules the window-preview popup for the hovered item after 420 ms, or swaps it at
        /// once when a preview is already open. The tick checks every condition again, because the
        /// pointer or state may have changed during the wait.
        /// </summary>
        void WatchPreview() {
            // a blocked item stays blocked until the pointer moves on to something else
            if (!ReferenceEquals(hover, previewBlock)) previewBlock = null;
            // Previews need Cfg.Previews and License.Pro, an icon with open windows, no press in
            // progress, and an item that is not blocked.
            DockItem want = Cfg.Previews && License.Pro && hover != null && hover.IsIcon && hover.Wins.Count > 0 && pressItem == null
                && !ReferenceEquals(hover, previewBlock) ? hover : null;
            if (ReferenceEquals(want, previewWatch)) return;
            previewWatch = want;
            if (previewTimer != null) previewTimer.Stop();
            if (want == null) return;
            // once one thumbnail is up, moving to the next should swap them, not wait again
            if (PreviewPopup.IsOpen) { PreviewPopup.Show(this, want); return; }
            if (previewTimer == null) {
                previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
                previewTimer.Tick += delegate {
                    previewTimer.Stop();
                    if (previewWatch != null && ReferenceEquals(hover, previewWatch) && mouseInside && !menuOpen && !PopupOpen
                        && Program.DragItem == null && pressItem == null && previewWatch.Wins.Count > 0)
                        PreviewPopup.Show(this, previewWatch);
                };
            }
            previewTimer.Start();
        }

        /// <summary>
        /// Stops and closes any preview for an item that was just pressed or right-clicked.
        /// WatchPreview keeps it blocked until hover moves to another item.
        /// </summary>
        void BlockPreview(DockItem it) {
            previewBlock = it;
            previewWatch = null;
            if (previewTimer != null) previewTimer.Stop();
            PreviewPopup.CloseCurrent();
        }

        protected override void OnMouseEnter(MouseEventArgs e) {
            base.OnMouseEnter(e);
            mouseInside = true;
            // remember the window that was active before the pointer came onto the dock
            IntPtr fg = Native.GetForegroundWindow();
            // Skips windows that Shell.IsOurs reports, so the dock's own popups are not recorded
            // as the app to restore.
            if (fg != IntPtr.Zero && !Shell.IsOurs(fg)) lastForeground = fg;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // A floating move uses the screen cursor rather than e, because the window itself
            // moves under the pointer and window-relative positions would drift.
            if (moving) {
                POINT p; Native.GetCursorPos(out p);
                Left = Snap(moveLeft + (p.X - moveStart.X) / k);
                Top = Snap(moveTop + (p.Y - moveStart.Y) / k);
                UpdateBackdrop();
                return;
            }
            Point pt = e.GetPosition(this);
            // A press turns into an item drag after more than 6 DIPs of movement on either axis.
            if (pressItem != null && e.LeftButton == MouseButtonState.Pressed
                && (Math.Abs(pt.X - pressPoint.X) > 6 || Math.Abs(pt.Y - pressPoint.Y) > 6)) {
                BeginItemDrag(pressItem);
                return;
            }
            Track(pt);
        }

        protected override void OnMouseLeave(MouseEventArgs e) {
            base.OnMouseLeave(e);
            mouseInside = false;
            previewWatch = null; previewBlock = null;
            if (previewTimer != null) previewTimer.Stop();
            // During a move or press the pointer can briefly leave the window, so hover and
            // magnification are kept.
            if (moving || pressItem != null) return;
            hover = null;
            magTarget = 0;
            lastInside = DateTime.Now;
            Kick();
        }

        /// <summary>
        /// A press on the close handle or an icon captures the mouse until release. On a floating
        /// dock, a press elsewhere starts moving the window; on a docked one it does nothing, but
        /// is still marked handled.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
            Point p = e.GetPosition(this);
            if (closeRect.Contains(p)) { closeDown = true; CaptureMouse(); e.Handled = true; return; }
            double a, b;
            ToAB(p, out a, out b);
            Compute();
            DockItem it = HitItem(a, b);
            if (it != null && it.IsIcon) {
                pressItem = it;
                pressPoint = p;
                BlockPreview(it);
                CaptureMouse();
                surface.InvalidateVisual();
            } else if (Cfg.Edge == "Free") {
                moving = true;
                magTarget = 0; hover = null;
                Native.GetCursorPos(out moveStart);
                moveLeft = Left; moveTop = Top;
                CaptureMouse();
                Kick();
            }
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
            if (closeDown) {
                closeDown = false;
                // The dock closes only if the button is released still over the handle, so
                // dragging off cancels.
                bool gone = closeRect.Contains(e.GetPosition(this));
                closeHot = false;
                if (gone) { Cfg.Closed = true; Apply(); Program.NoteClosed(); }
                else Kick();
                return;
            }
            if (moving) {
                moving = false;
                // The move is saved as a change in Cfg.X and Cfg.Y, which keeps them the pill's
                // top-left corner that Place expects, with no rebuild.
                Cfg.X += Left - moveLeft;
                Cfg.Y += Top - moveTop;
                Store.Save();
                return;
            }
            DockItem it = pressItem;
            pressItem = null;
            surface.InvalidateVisual();
            if (it == null) return;
            double a, b;
            ToAB(e.GetPosition(this), out a, out b);
            Compute();
            // A click happens only if release lands on the pressed item. Shift asks for a new
            // instance.
            if (ReferenceEquals(HitItem(a, b), it))
                Click(it, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        }

        /// <summary>
        /// A middle click on an icon forces a new instance.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e) {
            base.OnMouseDown(e);
            if (e.ChangedButton != MouseButton.Middle) return;
            double a, b;
            ToAB(e.GetPosition(this), out a, out b);
            Compute();
            DockItem it = HitItem(a, b);
            if (it == null || !it.IsIcon) return;
            // Middle click opens a new instance, except on the music widget, where it sends
            // Media.Send(Media.Toggle).
            if (it.Cfg.Kind == "w-music") { Media.Send(Media.Toggle); return; }
            Click(it, true);
        }

        // ----- opening things --------------------------------------------------------------

        public void Calm() {
            hover = null;
            magTarget = 0;
            Kick();
        }

        public Point ItemAnchor(DockItem it, out string side) { return ItemAnchor(it, false, out side); }

        /// <summary>
        /// Returns a screen point in DIPs just outside the pill at the item's centre, along with
        /// the edge it faces. For example, S 48, mag 2, gapEdge 8, padB 9 and thick 66 give pop =
        /// max(84, 125) = 125 when magnified.
        /// </summary>
        public Point ItemAnchor(DockItem it, bool magnified, out string side) {
            Compute();
            // anchor just outside the pill; when magnified, also clear the enlarged icon
            double pop = gapEdge + thick + 10;
            if (magnified) pop = Math.Max(pop, gapEdge + padB + S * mag + 12);
            Rect r = R(it.Disp - S / 2, pop, S, 1);
            side = anchor;
            if (anchor == "Bottom") return new Point(Left + r.X + r.Width / 2, Top + r.Y);
            if (anchor == "Top") return new Point(Left + r.X + r.Width / 2, Top + r.Bottom);
            if (anchor == "Left") return new Point(Left + r.Right, Top + r.Y + r.Height / 2);
            return new Point(Left + r.X, Top + r.Y + r.Height / 2);
        }

        void StartBounce(DockItem it) {
            if (!Cfg.Bounce) return;
            it.BounceT = 0;
            // Up to 7 hops of 0.56 s each.
            it.BounceLeft = 7; // hops again until a window appears
            Kick();
        }

        /// <summary>
        /// Special kinds go to their handlers, folders open as a stack, and apps with windows cycle
        /// through them. For example, with three windows where the second was foreground, the third
        /// is activated; from the third it wraps to the first; with none recognised, the first.
        /// </summary>
        void Click(DockItem it, bool forceNew) {
            try {
                string kind = it.Cfg.Kind ?? "";
                if (kind == "start") { Shell.PressWin(); return; }
                if (kind == "desktop") { Shell.ToggleDesktop(); return; }
                if (kind == "launchpad") { Launcher.Open(null); return; }
                if (kind == "settings") { SettingsWindow.Open(this); return; }
                if (kind == "trash") { Shell.Open("shell:RecycleBinFolder"); return; }
                if (Widgets.Is(kind)) { Widgets.Click(this, it); return; }
                if (it.IsFolder && !forceNew) { StackPopup.Open(this, it); return; }
                if (it.Wins.Count > 0 && !forceNew) {
                    // cycle through the app's windows; a single active window gets minimised
                    int cur = -1;
                    for (int i = 0; i < it.Wins.Count; i++) if (it.Wins[i].Hwnd == lastForeground) cur = i;
                    // Minimises only when the app has exactly one window, that window was the
                    // recorded foreground, and it is not already minimised.
                    if (cur >= 0 && it.Wins.Count == 1 && !Native.IsIconic(lastForeground)) {
                        Shell.Minimize(lastForeground);
                        lastForeground = IntPtr.Zero; // next click restores it
                        return;
                    }
                    var w = it.Wins[cur >= 0 ? (cur + 1) % it.Wins.Count : 0];
                    Shell.Activate(w.Hwnd);
                    lastForeground = w.Hwnd;
                    return;
                }
                Shell.Open(it.Cfg.Path);
                StartBounce(it); // stops once a window appears
            }
            catch (Exception ex) {
                // Any failure from the shell or handlers shows a warning instead of ending the
                // click handler with an exception.
                MessageBox.Show("Could not open \"" + it.Cfg.Name + "\".\n\n" + ex.Message, "MultiDock",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Only inserts into Cfg.Items; callers must call Apply. The name is the folder name or the
        /// file name without extension, falling back to the whole path. An index outside 0..Count
        /// appends.
        /// </summary>
        public void AddPath(string path, int index) {
            if (string.IsNullOrEmpty(path)) return;
            var cfg = new ItemConfig { Path = path, Kind = "" };
            string name;
            try { name = Directory.Exists(path) ? new DirectoryInfo(path).Name : Path.GetFileNameWithoutExtension(path); }
            catch { name = path; }
            if (string.IsNullOrEmpty(name)) name = path;
            cfg.Name = name;
            if (index < 0 || index > Cfg.Items.Count) index = Cfg.Items.Count;
            Cfg.Items.Insert(index, cfg);
        }

        public void AddApp(AppEntry app) {
            Cfg.Items.Add(new ItemConfig { Name = app.Name, Path = app.Path, Target = app.Target ?? "", Kind = "" });
            Apply();
        }

        void AddSpecial(string kind, string name) {
            Cfg.Items.Add(new ItemConfig { Kind = kind, Name = name, Path = "" });
            Apply();
        }

        /// <summary>
        /// Rebuilds first, so layout reflects the change before Store.Save writes it.
        /// </summary>
        public void Apply() {
            Rebuild();
            Store.Save();
        }

        // ----- rearrange / drop gap --------------------------------------------------------

        int IndexFor(double a) {
            int pinned = PinnedCount;
            double extent = 2 * padA;
            for (int i = 0; i < pinned; i++) extent += Items[i].Len;
            if (pinned > 1) extent += G * (pinned - 1);
            double off = extent;
            foreach (var it in Items) if (it.Transient) off += it.Len + G;
            double a0 = -off / 2 + padA;
            for (int i = 0; i < pinned; i++) {
                if (a < a0 + Items[i].Len / 2) return i;
                a0 += Items[i].Len + G;
            }
            return pinned;
        }

        /// <summary>
        /// Hides the item and opens a gap at its old slot (none for transients). DoDragDrop blocks
        /// until the drag ends. Afterwards, a pinned item dragged onto no dock is removed, unless
        /// Esc was pressed.
        /// </summary>
        void BeginItemDrag(DockItem it) {
            pressItem = null;
            ReleaseMouseCapture();
            magTarget = 0; magAmt = 0;
            hover = null;
            int idx = Items.IndexOf(it);
            Program.DragItem = it;
            Program.DragSource = this;
            dragHidden = it.Cfg;
            SyncItems();
            // The gap can never open among transients, because IndexFor only targets pinned
            // positions.
            dropIndex = it.Transient ? -1 : Math.Min(idx, PinnedCount);
            Retarget();
            Kick();

            escaped = false;
            Ghost.Show(Icons.Prepared(it.IconPath, Lpx), S * 1.25);
            try {
                DragDrop.DoDragDrop(this, new DataObject(DragFormat, "1"), DragDropEffects.Move);
            } catch { }
            Ghost.Hide();

            // OnDrop in any dock clears Program.DragItem, which is how this call learns the item
            // landed.
            bool dropped = Program.DragItem == null; // handled by a drop into a dock
            Program.DragItem = null;
            Program.DragSource = null;
            dragHidden = null;
            dropIndex = -1;
            // removal happens where a real drop went somewhere; cancels and drags off the
            // edge onto empty screen leave the dock exactly as it was
            if (!dropped && !escaped && !it.Transient && !Program.PointerOverAnyDock())
                Cfg.Items.Remove(it.Cfg);
            // Clears the gap, brings back the hidden item or its moved config, and saves.
            Apply();
        }

        protected override void OnGiveFeedback(GiveFeedbackEventArgs e) {
            // Default drag cursors are replaced by the ghost icon that follows the pointer, plus a
            // plain arrow.
            Ghost.Follow();
            e.UseDefaultCursors = false;
            Mouse.SetCursor(Cursors.Arrow);
            e.Handled = true;
        }

        protected override void OnQueryContinueDrag(QueryContinueDragEventArgs e) {
            if (e.EscapePressed) escaped = true;
            base.OnQueryContinueDrag(e);
        }

        /// <summary>
        /// Accepts dock items and file drops only. Files over the trash get Move and no gap;
        /// everything else gets a gap at IndexFor, with Link shown for files.
        /// </summary>
        protected override void OnDragOver(DragEventArgs e) {
            e.Handled = true;
            bool isItem = e.Data.GetDataPresent(DragFormat) && Program.DragItem != null;
            bool isFiles = e.Data.GetDataPresent(DataFormats.FileDrop);
            if (!isItem && !isFiles) { e.Effects = DragDropEffects.None; return; }
            double a, b;
            ToAB(e.GetPosition(this), out a, out b);
            bool overTrash = false;
            if (isFiles && !isItem) {
                Compute();
                DockItem hit = HitItem(a, b);
                overTrash = hit != null && hit.Cfg.Kind == "trash";
            }
            int d = overTrash ? -1 : IndexFor(a);
            // Layout is recomputed only when the gap or trash highlight actually changes, not on
            // every drag-over event.
            if (d != dropIndex || overTrash != trashHover) {
                dropIndex = d;
                trashHover = overTrash;
                Retarget();
                Kick();
            }
            e.Effects = isItem || overTrash ? DragDropEffects.Move : DragDropEffects.Link;
        }

        protected override void OnDragLeave(DragEventArgs e) {
            base.OnDragLeave(e);
            // Closes any gap and clears the trash highlight when the drag leaves this dock.
            if (dropIndex >= 0 || trashHover) { dropIndex = -1; trashHover = false; Retarget(); Kick(); }
        }

        protected override void OnDrop(DragEventArgs e) {
            e.Handled = true;
            // The gap index is captured before the state is reset, because it decides where the
            // drop goes.
            int d = dropIndex;
            bool overTrash = trashHover;
            dropIndex = -1;
            trashHover = false;
            if (e.Data.GetDataPresent(DragFormat) && Program.DragItem != null && Program.DragSource != null) {
                DockItem it = Program.DragItem;
                DockWindow src = Program.DragSource;
                var cfg = it.Cfg;
                // Removing first makes the list match Items as laid out during the drag, where the
                // dragged config was already left out, so d lines up. A transient gets a fresh
                // pinned config instead.
                if (!it.Transient) src.Cfg.Items.Remove(cfg);
                else cfg = new ItemConfig { Name = it.Cfg.Name, Path = it.Cfg.Path, Target = it.Cfg.Target, Kind = "" };
                if (d < 0 || d > Cfg.Items.Count) d = Cfg.Items.Count;
                Cfg.Items.Insert(d, cfg);
                Program.DragItem = null; // it's been handled; the source's DoDragDrop will return and clean up
                // Another dock's drop rebuilds here; the source dock's Apply, after DoDragDrop
                // returns, saves and rebuilds the source.
                if (!ReferenceEquals(src, this)) Rebuild();
                // same-dock reorder gets its Apply() from the source once DoDragDrop returns
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Without a file list there is nothing to add, but the gap was cleared, so the
                // layout still needs a rebuild.
                if (files == null) { Rebuild(); return; }
                if (overTrash) {
                    Shell.Recycle(files);
                } else {
                    if (d < 0) d = Cfg.Items.Count;
                    // Files are inserted one after another starting at the gap, keeping their
                    // dropped order.
                    foreach (var f in files) { AddPath(f, d); d++; }
                }
                Apply();
            }
        }

        // ----- menus -----------------------------------------------------------------------

        static MenuItem Mi(string header, Action action, bool isChecked) {
            var m = new MenuItem { Header = header, IsChecked = isChecked };
            if (action != null) m.Click += delegate { action(); };
            return m;
        }
        static MenuItem Mi(string header, Action action) { return Mi(header, action, false); }

        /// <summary>
        /// Builds the context menu fresh on each right-click: item-specific entries first, then the
        /// add, position, option and dock entries. While it is open, hover and magnification stay
        /// off.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) {
            base.OnMouseRightButtonUp(e);
            double a, b;
            ToAB(e.GetPosition(this), out a, out b);
            Compute();
            DockItem it = HitItem(a, b);
            // keep the preview away from what was right-clicked
            BlockPreview(it);
            var menu = new ContextMenu();

            if (it != null && it.IsIcon) {
                string kind = it.Cfg.Kind ?? "";
                if (kind == "trash") {
                    menu.Items.Add(Mi("Open Recycle Bin", () => Click(it, false)));
                    var empty = Mi("Empty Recycle Bin", () => Shell.EmptyTrash());
                    empty.IsEnabled = trashFull;
                    menu.Items.Add(empty);
                } else if (kind == "w-music") {
                    menu.Items.Add(Mi("Play / Pause", () => Media.Send(Media.Toggle)));
                    menu.Items.Add(Mi("Next", () => Media.Send(Media.Next)));
                    menu.Items.Add(Mi("Previous", () => Media.Send(Media.Prev)));
                    menu.Items.Add(Mi("Show player", () => Click(it, false)));
                } else if (kind != "") {
                    menu.Items.Add(Mi("Open", () => Click(it, false)));
                } else {
                    foreach (var win in it.Wins) {
                        // Titles longer than 48 characters are cut to 46 plus an ellipsis.
                        string t = win.Title.Length > 48 ? win.Title.Substring(0, 46) + "…" : win.Title;
                        menu.Items.Add(Mi(t, () => Shell.Activate(win.Hwnd)));
                    }
                    if (it.Wins.Count > 0) menu.Items.Add(new Separator());
                    if (it.IsFolder) {
                        menu.Items.Add(Mi("Show contents", () => StackPopup.Open(this, it)));
                        menu.Items.Add(Mi("Open in File Explorer", () => Click(it, true)));
                    } else {
                        menu.Items.Add(Mi(it.Wins.Count > 0 ? "New window" : "Open", () => {
                            try { Shell.Open(it.Cfg.Path); if (it.Wins.Count == 0) StartBounce(it); }
                            catch (Exception ex) {
                                MessageBox.Show("Could not open \"" + it.Cfg.Name + "\".\n\n" + ex.Message, "MultiDock",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }));
                    }
                    if (it.Transient) {
                        menu.Items.Add(Mi("Keep in dock", () => {
                            // The new config is copied from the transient and its Kind is reset to
                            // "" before it is added to the pinned configs.
                            Cfg.Items.Add(new ItemConfig { Name = it.Cfg.Name, Path = it.Cfg.Path, Target = it.Cfg.Target, Kind = "" });
                            transients.Remove(it);
                            Apply();
                        }));
                    }
                    // Prefers the matched exe, then a plain path. Paths starting with "shell:"
                    // have no file location to show.
                    string loc = it.MatchExe ?? (it.Cfg.Path.StartsWith("shell:") ? null : it.Cfg.Path);
                    if (loc != null) menu.Items.Add(Mi("Show in File Explorer", () => Shell.Reveal(loc)));
                    if (it.Wins.Count > 0)
                        menu.Items.Add(Mi(it.Wins.Count > 1 ? "Close all windows" : "Close window", () => {
                            foreach (var w in it.Wins) Shell.Close(w.Hwnd);
                        }));
                }
                if (!it.Transient) {
                    menu.Items.Add(Mi("Rename…", () => {
                        string nv = InputBox.Ask("Rename", it.Cfg.Name);
                        if (!string.IsNullOrEmpty(nv)) { it.Cfg.Name = nv; Apply(); }
                    }));
                    menu.Items.Add(Mi("Remove from dock", () => { Cfg.Items.Remove(it.Cfg); Apply(); }));
                }
                menu.Items.Add(new Separator());
            } else if (it != null && !it.Transient) {
                menu.Items.Add(Mi("Remove separator", () => { Cfg.Items.Remove(it.Cfg); Apply(); }));
                menu.Items.Add(new Separator());
            }

            var add = Mi("Add", null);
            add.Items.Add(Mi("App…", () => Launcher.Open(this)));
            add.Items.Add(Mi("File…", AddFiles));
            add.Items.Add(Mi("Folder…", AddFolder));
            add.Items.Add(new Separator());
            add.Items.Add(Mi("Separator", () => { Cfg.Items.Add(new ItemConfig { Separator = true, Name = "", Kind = "" }); Apply(); }));
            add.Items.Add(Mi("Launchpad (all apps)", () => AddSpecial("launchpad", "Launchpad")));
            add.Items.Add(Mi("Start button", () => AddSpecial("start", "Start")));
            add.Items.Add(Mi("Recycle Bin", () => AddSpecial("trash", "Recycle Bin")));
            add.Items.Add(Mi("Show desktop", () => AddSpecial("desktop", "Show Desktop")));
            add.Items.Add(Mi("Dock settings button", () => AddSpecial("settings", "Dock Settings")));
            menu.Items.Add(add);
            var widgetAdd = Mi("Add widget", null);
            for (int i = 0; i < Widgets.Kinds.Length; i++) {
                string wk = Widgets.Kinds[i], wn = Widgets.Names[i];
                widgetAdd.Items.Add(Mi(wn, () => AddSpecial(wk, wn)));
            }
            menu.Items.Add(widgetAdd);

            var pos = Mi("Position", null);
            foreach (string ed in new[] { "Bottom", "Top", "Left", "Right" }) {
                pos.Items.Add(Mi(ed, () => { Cfg.Edge = ed; Apply(); }, Cfg.Edge == ed));
            }
            pos.Items.Add(new Separator());
            pos.Items.Add(Mi("Floating (drag anywhere)", () => { MakeFloating(); Apply(); }, Cfg.Edge == "Free"));
            menu.Items.Add(pos);
            menu.Items.Add(Mi("Magnification", () => { Cfg.Magnify = !Cfg.Magnify; Apply(); }, Cfg.Magnify));
            if (Cfg.Edge != "Free")
                menu.Items.Add(Mi("Hide automatically", () => { Cfg.AutoHide = !Cfg.AutoHide; Apply(); Program.SyncTimers(); }, Cfg.AutoHide));
            menu.Items.Add(Mi("Show open apps", () => { Cfg.ShowRunning = !Cfg.ShowRunning; Apply(); Program.PollNow(); }, Cfg.ShowRunning));
            menu.Items.Add(Mi("Dock settings…", () => SettingsWindow.Open(this)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi("New dock", () => Program.NewDock(Cfg.Monitor)));
            menu.Items.Add(Mi("Close this dock", () => { Cfg.Closed = true; Apply(); Program.NoteClosed(); }));
            menu.Items.Add(Mi("Hide Windows taskbar", () => Program.SetHideTaskbar(!Store.Cfg.HideTaskbar), Store.Cfg.HideTaskbar));
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi("Quit MultiDock", () => Program.Quit()));

            menu.PlacementTarget = this;
            menu.Placement = PlacementMode.MousePoint;
            // When the menu closes, lastInside is refreshed, so auto-hide waits its full delay
            // after the menu goes away.
            menu.Closed += delegate { menuOpen = false; lastInside = DateTime.Now; };
            menuOpen = true;
            hover = null;
            magTarget = 0;
            Kick();
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Converts the current pill's top-left corner to screen DIPs, the form Place reads for a
        /// floating dock, then moves it 60 DIPs away from the old edge. It turns auto-hide off and
        /// does not apply the change itself.
        /// </summary>
        public void MakeFloating() {
            if (Cfg.Edge == "Free") return;
            Compute();
            // pill bounds in current-edge coords, then into screen coords
            Rect pill = R(-L0 / 2, gapEdge, L0, thick);
            double x = Left + pill.X, y = Top + pill.Y;
            // move it off the edge it was docked to
            if (anchor == "Bottom") y -= 60;
            else if (anchor == "Top") y += 60;
            else if (anchor == "Left") x += 60;
            else x -= 60;
            // Keeps the dock's current orientation when it becomes floating.
            Cfg.Vertical = vertical;
            Cfg.X = x;
            Cfg.Y = y;
            Cfg.Edge = "Free";
            Cfg.AutoHide = false;
        }

        void AddFiles() {
            // DereferenceLinks is false, so picked shortcuts stay .lnk paths and NewItem resolves
            // their targets itself.
            var dlg = new Microsoft.Win32.OpenFileDialog {
                Title = "Add to dock",
                Multiselect = true,
                DereferenceLinks = false,
                Filter = "All files|*.*|Apps and shortcuts|*.exe;*.lnk;*.url;*.bat;*.cmd",
            };
            if (dlg.ShowDialog() != true) return;
            foreach (string f in dlg.FileNames) AddPath(f, -1);
            Apply();
        }

        void AddFolder() {
            using (var dlg = new Forms.FolderBrowserDialog { Description = "Choose a folder to add to the dock" }) {
                if (dlg.ShowDialog() != Forms.DialogResult.OK) return;
                // The folder is appended, and NewItem later opens it as a stack.
                AddPath(dlg.SelectedPath, -1);
                Apply();
            }
        }

        // ----- hook ------------------------------------------------------------------------

        IntPtr Hook(IntPtr h, int msg, IntPtr wp, IntPtr lp, ref bool handled) {
            // Only ABN_POSCHANGED on the registered callback is handled. The work is deferred out
            // of the message hook, and the message is never marked handled.
            if (barOn && msg == barMsg && wp.ToInt32() == Native.ABN_POSCHANGED) {
                // the reservation moved; claim our space again, deferred out of the callback and forced
                Dispatcher.BeginInvoke(new Action(delegate { barForce = true; Reposition(); }), System.Windows.Threading.DispatcherPriority.Background);
            }
            return IntPtr.Zero;
        }

        // ----- rendering surface -----------------------------------------------------------

        class Surface : FrameworkElement {
            public DockWindow Dock;
            protected override void OnRender(DrawingContext dc) { Dock.Paint(dc); }
        }

    }
}
