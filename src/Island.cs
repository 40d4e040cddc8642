using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;

namespace MultiDock;

// It is a quiet pill at the top of the screen that swells into something much
// more useful the instant you reach for it -- Music and Weather, what the
// machine is doing, today's Focus session with a real stop button.
//
// What we are aiming at is the feeling of Dynamic Island rather than the shape
// of it: the thing is always there, always a little alive, but it is never
// loud.
public class Island : Window
{
    // A few states, one window sized for the biggest.
    //
    // Compact is a hairline with a number or a song in it. Peek is the same
    // hairline widened for a line of news. Expanded is the full widget. And a
    // Note is something arriving -- the point, the whole reason islands
    // exist -- which makes the pill grow to wrap it, holds for a few seconds
    // while it reads and then settles back. Tapping the note opens the app.
    // Not tapping lets it go, and the next one along takes its place.
    // The tallest panel (music, Focus and three recent notes) is 538 high; growing from 32 it
    // overshoots by up to about 6%, to near 570, and sits TopGap down.
    const double WinW = 500, WinH = 580;
    const double NoteW = 404, NoteH = 84, RecentH = 42;
    const double TopGap = 6;
    const double FullW = 424;
    const double MusicH = 150;
    const double CardH = 94;
    const double Pad = 16;
    const double ControlsH = 46;

    // Windows' own shortcuts for quick settings and the notification centre.
    const byte VK_A = 0x41, VK_N = 0x4E;

    // The rest of the app reaches in here to push a note, check whether the
    // island is on, or make it get out of the way.
    public static Island? Current;
    static readonly List<Note> Recent = new();
    public static bool Active => Current != null;
    public static bool IsExpanded => Current != null && Current.state == 2;

    public static void Push(Note n)
    {
        if (!Store.Cfg.IslandNotes) return;

        // Newest first, capped at three, and static, so the recent list survives the island being
        // closed and reopened. With island notes turned off nothing is recorded.
        Recent.Insert(0, n);
        while (Recent.Count > 3) Recent.RemoveAt(Recent.Count - 1);

        // Notes still enter Recent when no island exists; they just are not shown as they arrive.
        Current?.Arrived(n);
    }

    public static void SetSuppressed(bool value)
    {
        // Only a real change triggers a Sync.
        if (suppressed == value) return;
        suppressed = value;
        Sync();
    }

    public static void Sync()
    {
        // All four must hold; losing any one closes an open island on the next Sync.
        bool want = Store.Cfg.Island && License.Pro && !Program.DocksHidden && !suppressed;

        if (want && Current == null) { Current = new Island(); Current.Show(); }
        else if (!want && Current != null) { var gone = Current; Current = null; gone.Shut(); }
        else if (Current != null) Current.Place();
    }

    static bool suppressed;

    static readonly FontFamily Display = new("Segoe UI Variable Display, Segoe UI");
    static readonly Brush Grey = Rgb(154, 154, 164);
    static readonly Brush Dim = Rgb(110, 110, 120);
    static readonly Brush CardBg = Rgb(28, 28, 31);
    static readonly Brush TrackBg = Rgb(58, 58, 64);

    static SolidColorBrush Rgb(byte r, byte g, byte b) =>
        new(Color.FromRgb(r, g, b));

    // Apps that do not ship an icon fall back on a letter, and the tint is
    // hashed from the name -- so the same app is always the same colour and a
    // notification list does not look like confetti.
    static readonly Color[] Tints =
    {
        Color.FromRgb(10, 132, 255), Color.FromRgb(48, 176, 88), Color.FromRgb(255, 159, 10),
        Color.FromRgb(255, 69, 58), Color.FromRgb(191, 90, 242), Color.FromRgb(94, 92, 230),
        Color.FromRgb(0, 168, 168),
    };

    static TextBlock T(double size, Brush brush, bool bold)
    {
        var t = new TextBlock { FontSize = size, FontFamily = Ui.Font, Foreground = brush };
        if (bold) t.FontWeight = FontWeights.SemiBold;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    static TextBlock Glyph(int code, double size) => new()
    {
        Text = ((char)code).ToString(), FontFamily = (FontFamily)Ui.Res("IconFont"),
        FontSize = size, Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    readonly Border pill = new();

    readonly Grid compact = new() { Height = 30, VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(6, 0, 9, 0) };
    readonly TextBlock cNote, cTime, cText, cRight, cPause;
    readonly Canvas cBars = new() { Width = 18, Height = 16 };
    readonly Rectangle[] smallBars = new Rectangle[4];
    readonly Border cCover = new();
    readonly Image cWxIcon = new();
    readonly StackPanel cWx = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };

    readonly StackPanel full = new() { Width = FullW, HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Hidden };
    readonly Grid musicBlock = new() { Height = MusicH, Margin = new Thickness(18, Pad, 18, 0) };
    readonly Border fCover = new();
    readonly TextBlock fNote, fTitle, fArtist, fApp, fPos, fDur, fPlay;
    readonly Border fFill = new();
    readonly Grid fTrack = new();
    readonly Canvas fBars = new() { Width = 28, Height = 26, VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Right };
    readonly Rectangle[] bigBars = new Rectangle[5];
    readonly TextBlock dWeek, dDay, dMonth, wTemp, wText, wRange;
    readonly Image wIcon = new();
    readonly StackPanel controls = new() { Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
    TextBlock timerClock = null!;
    readonly Border timerRow = new();
    bool timerShownState;   // was the Focus strip drawn last time we measured

    readonly TextBlock cpuVal, ramVal, batVal;
    readonly Grid batRow;
    readonly Border cpuFill = new(), ramFill = new(), batFill = new();

    /// <summary>
    /// One pixel less each side than the note size, to sit inside the pill's 1 px border, as
    /// compact's 30 height does in a 32 high pill.
    /// </summary>
    readonly Grid noteView = new() { Width = NoteW - 2, Height = NoteH - 2,
        VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Hidden };
    readonly Border nIcon = new();
    readonly TextBlock nLetter, nApp, nTitle, nBody;
    readonly StackPanel recentBox = new() { Margin = new Thickness(Pad, 10, Pad, 0) };
    readonly List<Note> pending = new();
    DateTime noteUntil;
    Note? showing;

    // Animation values are written straight onto the frame so there is nothing
    // underneath to go stale.
    double curW = 160, curH = 32, curR = 16, toW = 160, toH = 32, toR = 16;
    double curN, fromN, toN;

    int state;                      // 0 compact, 1 peek, 2 expanded, 3 note
    bool hoverIn, menuOpen, closing;

    double curT, fromW, fromH, fromR, fromT, toT;
    bool overshoot;
    DateTime animStart;
    readonly DispatcherTimer anim = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
    readonly DispatcherTimer poll = new();
    readonly DispatcherTimer barTimer = new();
    readonly DispatcherTimer hoverTimer = new();
    DateTime sysRead = DateTime.MinValue;
    DateTime peekUntil;
    DateTime lastPlaying = DateTime.MinValue;
    SolidColorBrush accent = new(Color.FromRgb(235, 235, 240));

    string? trackKey;
    bool first = true, hadBattery, wasCharging;
    int mediaShown = -1, weatherShown = -2;
    double beat;
    double compactWidth = 160;      // measured on every poll
    bool showFullMusic;             // whether the music block is part of the expanded panel

    private Island()
    {
        // WPF allows a transparent window only with no window style. The fixed 500×580 window is
        // mostly transparent, with the pill drawn inside it.
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; ShowInTaskbar = false;
        ShowActivated = false; Topmost = true; Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = Ui.Font;
        Width = WinW; Height = WinH;
        Place();

        pill.Background = Brushes.Black;
        pill.BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
        pill.BorderThickness = new Thickness(1);
        pill.HorizontalAlignment = HorizontalAlignment.Center;
        pill.VerticalAlignment = VerticalAlignment.Top;
        pill.Margin = new Thickness(0, TopGap, 0, 0);
        pill.ClipToBounds = true;
        pill.Cursor = Cursors.Arrow;

        // Compact -- just what fits in the pill.
        compact.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        compact.ColumnDefinitions.Add(new ColumnDefinition());
        compact.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        cCover.Width = 20; cCover.Height = 20; cCover.CornerRadius = new CornerRadius(6);
        cCover.VerticalAlignment = VerticalAlignment.Center;
        cNote = Glyph(0xE8D6, 10); cCover.Child = cNote;
        compact.Children.Add(cCover);

        cTime = T(12.5, Brushes.White, true);
        cTime.VerticalAlignment = VerticalAlignment.Center;
        cTime.Margin = new Thickness(7, 0, 0, 1);
        compact.Children.Add(cTime);

        cText = T(12.5, Brushes.White, false);
        cText.VerticalAlignment = VerticalAlignment.Center;
        cText.Margin = new Thickness(9, 0, 9, 1);
        Grid.SetColumn(cText, 1); compact.Children.Add(cText);

        var right = new Grid { VerticalAlignment = VerticalAlignment.Center };
        cBars.Width = 18; cBars.Height = 16;
        // Bars 3 wide every 5 px span exactly the 18 px canvas. The big set, 4 wide every 6 px,
        // spans 28.
        for (int i = 0; i < smallBars.Length; i++)
        {
            var b = new Rectangle { Width = 3, RadiusX = 1.5, RadiusY = 1.5, Height = 4 };
            Canvas.SetLeft(b, i * 5);
            smallBars[i] = b;
            cBars.Children.Add(b);
        }
        right.Children.Add(cBars);
        cPause = Glyph(0xE769, 12); cPause.Foreground = Grey;
        right.Children.Add(cPause);

        cWx.Margin = new Thickness(12, 0, 0, 0);
        cWxIcon.Width = 17; cWxIcon.Height = 17;
        cWxIcon.Margin = new Thickness(0, 0, 3, 0);
        cWx.Children.Add(cWxIcon);

        cRight = T(12.5, Brushes.White, true);
        cRight.VerticalAlignment = VerticalAlignment.Center;
        cRight.Margin = new Thickness(0, 0, 0, 1);
        cWx.Children.Add(cRight);

        right.Children.Add(cWx);
        Grid.SetColumn(right, 2);
        compact.Children.Add(right);

        // Expanded.
        full.Width = FullW - 2;
        full.HorizontalAlignment = HorizontalAlignment.Center;
        full.VerticalAlignment = VerticalAlignment.Top;
        full.Visibility = Visibility.Hidden;

        // Music, and what the player looks like -- a real cover behind the glyph,
        // album art, an equaliser that bounces while something is playing, and a
        // progress bar with the two timestamps on either side.
        musicBlock.Height = MusicH;
        musicBlock.Margin = new Thickness(18, Pad, 18, 0);
        // The three rows add up to MusicH, 150.
        foreach (int r in new[] { 64, 34, 52 }) musicBlock.RowDefinitions.Add(new RowDefinition { Height = new GridLength(r) });

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });

        fCover.Width = 64; fCover.Height = 64; fCover.CornerRadius = new CornerRadius(14);
        fNote = Glyph(0xE8D6, 28); fCover.Child = fNote;
        top.Children.Add(fCover);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0) };
        fTitle = T(15.5, Brushes.White, true);
        fArtist = T(13, Grey, false); fArtist.Margin = new Thickness(0, 2, 0, 0);
        fApp = T(11, Dim, false); fApp.Margin = new Thickness(0, 3, 0, 0);
        info.Children.Add(fTitle); info.Children.Add(fArtist); info.Children.Add(fApp);
        Grid.SetColumn(info, 1); top.Children.Add(info);

        fBars.Width = 28; fBars.Height = 26;
        fBars.VerticalAlignment = VerticalAlignment.Center;
        fBars.HorizontalAlignment = HorizontalAlignment.Right;
        for (int i = 0; i < bigBars.Length; i++)
        {
            var b = new Rectangle { Width = 4, RadiusX = 2, RadiusY = 2, Height = 5 };
            Canvas.SetLeft(b, i * 6);
            bigBars[i] = b;
            fBars.Children.Add(b);
        }

        Grid.SetColumn(fBars, 2); top.Children.Add(fBars);
        musicBlock.Children.Add(top);

        var prog = new Grid { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6) };
        prog.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        prog.ColumnDefinitions.Add(new ColumnDefinition());
        prog.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });

        fPos = T(11, Grey, false); fPos.VerticalAlignment = VerticalAlignment.Center;
        fDur = T(11, Grey, false); fDur.VerticalAlignment = VerticalAlignment.Center; fDur.HorizontalAlignment = HorizontalAlignment.Right;
        prog.Children.Add(fPos); Grid.SetColumn(fDur, 2); prog.Children.Add(fDur);

        fTrack.Height = 5; fTrack.VerticalAlignment = VerticalAlignment.Center;
        fTrack.Children.Add(new Border { CornerRadius = new CornerRadius(2.5), Background = TrackBg });
        fFill.CornerRadius = new CornerRadius(2.5);
        fFill.HorizontalAlignment = HorizontalAlignment.Left;
        fFill.Width = 0; fFill.Background = Brushes.White;
        fTrack.Children.Add(fFill);
        Grid.SetColumn(fTrack, 1); prog.Children.Add(fTrack);
        Grid.SetRow(prog, 1); musicBlock.Children.Add(prog);

        var keys = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        keys.Children.Add(Key(0xE892, 17, () => { Media.Send(Media.Prev); }, out _));
        keys.Children.Add(Key(0xE768, 26, () => { Media.Send(Media.Toggle); }, out fPlay));
        keys.Children.Add(Key(0xE893, 17, () => { Media.Send(Media.Next); }, out _));
        Grid.SetRow(keys, 2); musicBlock.Children.Add(keys);
        full.Children.Add(musicBlock);

        // The date, the weather, and the machine. Three cards, because that is
        // how Apple decided it should look and there is no better idea to have
        // here.
        var cards = new Grid { Height = CardH, Margin = new Thickness(12, 12, 12, 0) };
        for (int i = 0; i < 3; i++) cards.ColumnDefinitions.Add(new ColumnDefinition());

        var calCard = new StackPanel();
        dWeek = T(10.5, Rgb(255, 69, 58), true);
        dDay = T(34, Brushes.White, false); dDay.FontFamily = Display; dDay.FontWeight = FontWeights.Light;
        dDay.Margin = new Thickness(-1, -7, 0, -5);
        dMonth = T(11.5, Grey, false);
        calCard.Children.Add(dWeek); calCard.Children.Add(dDay); calCard.Children.Add(dMonth);
        cards.Children.Add(Card(calCard, 0));

        var wxCard = new StackPanel();
        var wRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-2, -3, 0, 0) };
        wIcon.Width = 34; wIcon.Height = 34; wIcon.Margin = new Thickness(0, 0, 6, 0);
        wRow.Children.Add(wIcon);
        wTemp = T(26, Brushes.White, false); wTemp.FontFamily = Display; wTemp.FontWeight = FontWeights.Light;
        wTemp.VerticalAlignment = VerticalAlignment.Center;
        wRow.Children.Add(wTemp);
        wxCard.Children.Add(wRow);
        wText = T(11.5, Brushes.White, true); wText.Margin = new Thickness(0, 3, 0, 0);
        wRange = T(11, Grey, false); wRange.Margin = new Thickness(0, 2, 0, 0);
        wxCard.Children.Add(wText); wxCard.Children.Add(wRange);
        cards.Children.Add(Card(wxCard, 1));

        var sys = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        sys.Children.Add(Stat("CPU", cpuFill, out cpuVal));
        sys.Children.Add(Stat("RAM", ramFill, out ramVal));
        batRow = Stat("BAT", batFill, out batVal);
        sys.Children.Add(batRow);
        cards.Children.Add(Card(sys, 2));
        full.Children.Add(cards);

        // Focus lives here now, with its own stop button.
        timerRow.Height = 50;
        timerRow.Margin = new Thickness(Pad, 12, Pad, 0);
        timerRow.CornerRadius = new CornerRadius(14);
        timerRow.Background = CardBg;
        timerRow.Padding = new Thickness(14, 0, 8, 0);
        timerRow.Visibility = Visibility.Hidden;
        var trGrid = new Grid();
        trGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        trGrid.ColumnDefinitions.Add(new ColumnDefinition());
        trGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tIcon = Glyph(0xE916, 18);
        tIcon.HorizontalAlignment = HorizontalAlignment.Left;
        tIcon.Margin = new Thickness(0, 0, 10, 0);
        trGrid.Children.Add(tIcon);

        timerClock = T(19, Brushes.White, true);
        timerClock.VerticalAlignment = VerticalAlignment.Center;
        timerClock.FontFamily = Display;
        timerClock.FontWeight = FontWeights.Normal;
        Grid.SetColumn(timerClock, 1);
        trGrid.Children.Add(timerClock);

        var stopBtn = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(Pad, 7, Pad, 8),
            VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromRgb(255, 69, 58)),
        };
        var stopText = T(13, Brushes.White, true); stopText.Text = "Stop";
        stopBtn.Child = stopText;
        Brush stopHot = new SolidColorBrush(Color.FromRgb(224, 56, 46));
        stopBtn.MouseEnter += (_, _) => stopBtn.Background = stopHot;
        stopBtn.MouseLeave += (_, _) => stopBtn.Background = new SolidColorBrush(Color.FromRgb(255, 69, 58));
        stopBtn.MouseLeftButtonUp += (_, e) => { FocusTimer.Stop(); e.Handled = true; };
        Grid.SetColumn(stopBtn, 2);
        trGrid.Children.Add(stopBtn);
        timerRow.Child = trGrid;
        full.Children.Add(timerRow);

        // System controls. Windows gives its quick settings and notification
        // centre no way in except their keyboard shortcuts, so each button
        // sends the shortcut.
        controls.Children.Add(Ctl(0xE701, "Wi-Fi", OpenQuick));
        controls.Children.Add(Ctl(0xE702, "Bluetooth", OpenQuick));
        controls.Children.Add(Ctl(0xE767, "Volume", OpenQuick));
        controls.Children.Add(Ctl(0xE713, "Quick settings", OpenQuick));
        controls.Children.Add(Ctl(0xE787, "Notifications & calendar", OpenNotes));
        full.Children.Add(controls);

        recentBox.Margin = new Thickness(Pad, 10, Pad, 0);
        full.Children.Add(recentBox);

        nIcon.Width = 44; nIcon.Height = 44; nIcon.CornerRadius = new CornerRadius(12);
        nIcon.HorizontalAlignment = HorizontalAlignment.Center; nIcon.VerticalAlignment = VerticalAlignment.Center;
        nIcon.Margin = new Thickness(6, 0, 0, 0);
        nLetter = T(21, Brushes.White, true);
        nLetter.HorizontalAlignment = HorizontalAlignment.Center; nLetter.VerticalAlignment = VerticalAlignment.Center;
        nIcon.Child = nLetter;
        noteView.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        noteView.ColumnDefinitions.Add(new ColumnDefinition());
        noteView.Children.Add(nIcon);

        var nText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 1) };
        nApp = T(10.5, Grey, true);
        nTitle = T(14, Brushes.White, true); nTitle.Margin = new Thickness(0, 1, 0, 0);
        nBody = T(12.5, Rgb(196, 196, 204), false); nBody.Margin = new Thickness(0, 1, 0, 0);
        nText.Children.Add(nApp); nText.Children.Add(nTitle); nText.Children.Add(nBody);
        Grid.SetColumn(nText, 1); noteView.Children.Add(nText);

        var layers = new Grid();
        layers.Children.Add(noteView);
        layers.Children.Add(full);
        // Compact is added last, so it sits on top of the other layers.
        layers.Children.Add(compact);
        pill.Child = layers;

        var outer = new Grid();
        outer.Children.Add(pill);
        Content = outer;

        // Motion controls.
        pill.MouseEnter += (_, _) => { hoverIn = true; Arm(state == 2 ? 1 : 140); };
        pill.MouseLeave += (_, _) => {
            hoverIn = false;

            // Leaving the note gives it a moment more instead of cutting it
            // off -- somebody glancing at the island should not lose it the
            // instant they look away.
            if (state == 3 && noteUntil < DateTime.UtcNow.AddSeconds(1.2))
                noteUntil = DateTime.UtcNow.AddSeconds(1.2);

            Arm(420);
        };
        // A click anywhere on it is a click on the island, not on whichever
        // pixels happen to lie under the cursor.
        // A note is the whole point of the thing, so clicking it goes to the
        // app that sent it. Clicking anywhere else still opens the widget.
        pill.MouseLeftButtonDown += (_, _) => {
            // Clearing the queue stops notes that arrived earlier from popping up after the app
            // has been brought forward.
            if (state == 3 && showing != null) { OpenApp(showing); noteUntil = DateTime.UtcNow; pending.Clear(); Go(0); }
            else if (state != 2) { hoverIn = true; Go(2); }
        };
        pill.MouseRightButtonUp += (_, e) => { Menu(); e.Handled = true; };
        hoverTimer.Tick += (_, _) => {
            hoverTimer.Stop();
            if (hoverIn) { if (state != 2 && state != 3) Go(2); }       // never reopen over a note
            else if (!menuOpen && state == 2) Go(DateTime.UtcNow < peekUntil ? 1 : 0);
        };

        anim.Tick += (_, _) => Step();
        barTimer.Interval = TimeSpan.FromMilliseconds(85);
        barTimer.Tick += (_, _) => Bars();
        poll.Interval = TimeSpan.FromMilliseconds(500); poll.Tick += (_, _) => Refresh(); poll.Start();

        Widgets.ReadSystem();
        Media.Start(); Media.Wanted = true;
        Weather.Start(); Weather.Wanted = true;
        Refresh();
        // The constructor's Refresh set targets before the window was loaded, so no animation ran.
        // Snapping the current values to them makes the island appear at its real size instead of
        // growing out of the 160×32 defaults.
        curW = toW; curH = toH; curR = toR; curT = toT;
        Shape();
    }

    // Called when the timer ticks over, so the clock on the island is never
    // waiting on whatever the poll happens to be doing.
    public void PokeTimer() { if (!closing) Refresh(); }

    void Shut()
    {
        // Set first, so a Refresh or PokeTimer arriving during close does nothing. The timers are
        // then stopped so none ticks against a closed window.
        closing = true;
        anim.Stop(); poll.Stop(); barTimer.Stop(); hoverTimer.Stop();
        try { Close(); } catch { }
    }

    // It belongs at the top-middle of the primary screen, flush with the top of
    // the screen.
    void Place()
    {
        // Screen bounds are in device pixels. Dividing by Program.Dpi puts them in WPF units: a
        // 1920 wide screen at 1.5 is 1280 wide, so Left is (1280 - 500) / 2 = 390.
        var b = System.Windows.Forms.Screen.PrimaryScreen!.Bounds; double s = Program.Dpi;
        Left = b.Left / s + (b.Width / s - WinW) / 2;
        Top = b.Top / s;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // A non-activating window keeps focus on the app underneath, so the Win shortcuts sent by
        // the buttons are not swallowed by the island. The tool-window style keeps it out of
        // Alt+Tab.
        Native.AddExStyle(h, Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
    }

    // --- Small building blocks ---------------------------------------------

    static Border Card(UIElement body, int column)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(18), Background = CardBg,
            Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(14, 11, 12, 10),
            Child = body,
        };

        Grid.SetColumn(card, column);
        return card;
    }

    static Grid Stat(string label, Border fill, out TextBlock value)
    {
        var g = new Grid { Height = 22 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });

        var l = T(10, Grey, true); l.Text = label;
        l.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(l);

        var track = new Grid { Height = 5, VerticalAlignment = VerticalAlignment.Center };
        track.Children.Add(new Border { CornerRadius = new CornerRadius(2.5), Background = TrackBg });
        fill.CornerRadius = new CornerRadius(2.5);
        fill.HorizontalAlignment = HorizontalAlignment.Left;
        fill.Width = 0;
        track.Children.Add(fill);
        Grid.SetColumn(track, 1);
        g.Children.Add(track);

        value = T(11, Brushes.White, true);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(value, 2);
        g.Children.Add(value);
        return g;
    }

    // The fill is sized against its own track and not the whole card.
    static void SetBar(Border fill, double share, Brush colour)
    {
        double width = (fill.Parent as Grid)?.ActualWidth ?? 0;
        // Before the first layout the track's ActualWidth is 0, so a 40 wide track is assumed. A
        // share of 0.42 on a 120 wide track gives a fill of 50.4.
        if (width <= 0) width = 40;
        fill.Width = Math.Max(0, Math.Min(1, share)) * width;
        fill.Background = colour;
    }

    static Border Key(int code, double size, Action click, out TextBlock glyph)
    {
        glyph = Glyph(code, size);
        var b = new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(23),
            Margin = new Thickness(10, 0, 10, 0),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = glyph,
        };

        Brush hot = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
        Brush down = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
        b.MouseEnter += (_, _) => b.Background = hot;
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        // Handling the press stops it reaching the pill, whose own press handler would otherwise
        // act on a button click.
        b.MouseLeftButtonDown += (_, e) => { b.Background = down; e.Handled = true; };
        b.MouseLeftButtonUp += (_, e) => { b.Background = hot; click(); e.Handled = true; };
        return b;
    }

    static Border Ctl(int code, string tip, Action click)
    {
        var b = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
            Margin = new Thickness(6, 0, 6, 0),
            Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)),
            Cursor = Cursors.Hand, ToolTip = tip, Child = Glyph(code, 17),
        };
        Brush hot = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        Brush down = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255));
        Brush idle = b.Background;
        b.MouseEnter += (_, _) => b.Background = hot;
        b.MouseLeave += (_, _) => b.Background = idle;
        b.MouseLeftButtonDown += (_, e) => { b.Background = down; e.Handled = true; };
        b.MouseLeftButtonUp += (_, e) => { b.Background = hot; click(); e.Handled = true; };
        return b;
    }

    // Send Win+<key> to wherever focus is. The order matters -- Windows holds
    // the key-down and releases it to fire, so the keys have to go out in this
    // order.
    static void WinCombo(byte key)
    {
        try
        {
            Native.keybd_event(Native.VK_LWIN, 0, 0, UIntPtr.Zero);
            Native.keybd_event(key, 0, 0, UIntPtr.Zero);
            Native.keybd_event(key, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
            Native.keybd_event(Native.VK_LWIN, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
        catch (Exception ex) { Program.Log("island combo: " + ex.Message); }
    }

    // The quick settings flyout and the notification centre are not windows
    // anything can open; Windows gives them exactly one way in, which is the
    // keyboard, by shortcut.
    //
    // Win+A for the quick settings flyout.
    static void OpenQuick() => WinCombo(VK_A);

    // Win+N for the notification centre itself.
    static void OpenNotes() => WinCombo(VK_N);

    // --- Menu, animation, media --------------------------------------------

    void Menu()
    {
        var menu = new ContextMenu();
        if (FocusTimer.Running)
        {
            // The timer reading is taken when the menu opens and does not tick while it is open.
            var stop = new MenuItem { Header = "Stop timer  (" + FocusTimer.Clock() + ")" };
            stop.Click += (_, _) => FocusTimer.Stop();
            menu.Items.Add(stop);
            menu.Items.Add(new Separator());
        }

        var wx = new MenuItem { Header = "Refresh weather" };
        wx.Click += (_, _) => Weather.Refresh();
        var settings = new MenuItem { Header = "Settings…" };
        settings.Click += (_, _) => SettingsWindow.Open(null);
        var hide = new MenuItem { Header = "Hide the island" };
        hide.Click += (_, _) => { Store.Cfg.Island = false; Program.SaveSoon(); Sync(); SettingsWindow.RefreshIfOpen(); };
        menu.Items.Add(wx); menu.Items.Add(settings); menu.Items.Add(new Separator()); menu.Items.Add(hide);
        menu.PlacementTarget = this; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.Closed += (_, _) => { menuOpen = false; if (!closing) Arm(420); };
        // The flag is set before opening, so a hover tick during opening already sees the menu.
        menuOpen = true; menu.IsOpen = true;
    }

    /// <summary>
    /// Restarting the one timer means only the latest hover or menu event decides what happens.
    /// </summary>
    void Arm(int ms) { hoverTimer.Stop(); hoverTimer.Interval = TimeSpan.FromMilliseconds(ms); hoverTimer.Start(); }

    void Go(int newState)
    {
        state = newState;
        // The text row is only shown in peek.
        cText.Visibility = state == 1 ? Visibility.Visible : Visibility.Collapsed;

        double w, h, r, t, n = 0;
        if (state == 2)
        {
            // Recent rows are rebuilt before the height is computed, because the sum counts them.
            FillRecent();
            // Everything above the recent notifications, counted rather than
            // guessed: music, the three cards, Focus if it is on, and the rows
            // of buttons. Guessing this one number too low clipped the bottom
            // of the panel.
            w = FullW;
            // Height is summed from the same constants the layout uses. With music, no Focus and
            // two recent rows it is 150+16 + 12+94 + 12+46+16-2 + (10+2×42-4) = 434. Any margin or
            // height change above must be repeated here.
            h = (showFullMusic ? MusicH + Pad : 0) + 12 + CardH + (FocusTimer.Running ? 50 + 12 : 0) + 12 + ControlsH + Pad - 2
                + (recentBox.Children.Count > 0 ? 10 + recentBox.Children.Count * RecentH - 4 : 0);
            r = 34; t = 1;
        }
        else if (state == 3) { w = NoteW; h = NoteH; r = 28; t = 0; n = 1; }
        else if (state == 1) { w = 330; h = 32; r = 16; t = 0; }   // a song title can be long and this costs nothing
        else { w = compactWidth; h = 32; r = 16; t = 0; }

        // Radius is not compared. Two states that differ only in corner radius would not animate
        // between each other.
        if (w == toW && h == toH && t == toT && n == toN) return;

        // Starting from the current values rather than the old targets lets a state change halfway
        // through an animation carry on from where the pill actually is, without a jump.
        fromW = curW; fromH = curH; fromR = curR; fromT = curT; fromN = curN;
        toN = n;
        // Overshoot is chosen only when the new target area is larger than the previous target.
        // Growing gets the bounce and the longer 420 ms, while shrinking settles in 300 ms.
        overshoot = w * h > toW * toH;
        toW = w; toH = h; toR = r; toT = t;
        animStart = DateTime.UtcNow;

        // The panel's data is filled in before it fades in, so it is never shown blank or stale.
        if (state == 2) Refresh();   // lands ahead of the animation
        // Before the window is loaded the timer is not started. The caller is expected to snap the
        // values, as the constructor does.
        if (IsLoaded) anim.Start();
    }

    void Step()
    {
        double dur = overshoot ? 420 : 300;
        double p = (DateTime.UtcNow - animStart).TotalMilliseconds / dur;
        // p is clamped so the final frame lands exactly on the targets and the timer stops.
        if (p >= 1) { p = 1; anim.Stop(); }
        double q = p - 1;
        double eo = 1 + q * q * q;                                       // easeOutCubic
        // Both curves run from 0 at p = 0 to 1 at p = 1, but this one overshoots on the way. At p
        // = 0.8, q = -0.2 gives 1 - 0.0184 + 0.052 = 1.034, so a growing pill briefly passes its
        // target by about 3%. Radius, layer reveal and note reveal use eo so they never overshoot.
        double em = overshoot ? 1 + 2.3 * q * q * q + 1.3 * q * q : eo;  // easeOutBack

        curW = fromW + (toW - fromW) * em;
        curH = fromH + (toH - fromH) * em;
        curR = fromR + (toR - fromR) * eo;
        curT = fromT + (toT - fromT) * eo;
        curN = fromN + (toN - fromN) * eo;
        Shape();
    }

    void Shape()
    {
        // The floors keep the pill from being drawn smaller than 40×24.
        pill.Width = Math.Max(40, curW);
        pill.Height = Math.Max(24, curH);
        // The radius is capped at half the current height, so a pill at 32 high is drawn with
        // radius 16 even while easing towards 34.
        pill.CornerRadius = new CornerRadius(Math.Min(curR, pill.Height / 2));

        // Compact fades out by the time either other layer is 40% revealed. The incoming layer
        // only starts at 35%: at curT = 0.6 the panel is at 0.38 opacity and compact is already
        // gone.
        double reveal = Math.Max(curT, curN);   // either other layer is expanding
        compact.Opacity = Math.Max(0, 1 - reveal * 2.5);
        compact.Visibility = reveal < 0.4 ? Visibility.Visible : Visibility.Collapsed;
        noteView.Opacity = Math.Max(0, (curN - 0.35) / 0.65);
        noteView.Visibility = curN > 0.02 ? Visibility.Visible : Visibility.Collapsed;
        full.Opacity = Math.Max(0, (curT - 0.35) / 0.65);
        full.Visibility = curT > 0.02 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Peek(string text, double seconds)
    {
        // Text and deadline are stored even when expanded or showing a note. Collapsing from the
        // panel before the deadline lands on the peek, not on compact.
        cText.Text = text;
        peekUntil = DateTime.UtcNow.AddSeconds(seconds);
        if (state == 0) Go(1);
    }

    // --- Notes -------------------------------------------------------------

    static void Logo(Border box, TextBlock letter, Note n)
    {
        // A note that arrives without a logo gets one from its AppId,
        // resolved once and remembered.
        if (n.Logo == null && !string.IsNullOrEmpty(n.AppId)) {
            // The resolved icon is stored on the note itself, so later draws of the same note
            // reuse it, and a failed lookup falls through to the letter.
            try { n.Logo = Icons.Master(@"shell:AppsFolder\" + n.AppId); } catch { }
        }

        if (n.Logo != null)
        {
            var brush = new ImageBrush(n.Logo) { Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
            box.Background = brush;
            letter.Text = "";
            return;
        }

        // Notes without an app name are coloured and lettered by their title instead.
        string key = n.App.Length > 0 ? n.App : n.Title;
        // Masking to 16 bits keeps the hash non-negative, so the modulo always gives a valid tint
        // index. An empty name hashes to 0 and shows "!".
        int h = 0; foreach (char c in key) h = (h * 31 + c) & 0xFFFF;
        box.Background = new SolidColorBrush(Tints[h % Tints.Length]);
        letter.Text = key.Length > 0 ? char.ToUpper(key[0]).ToString() : "!";
    }

    // Notes queue rather than stampede. Eight notifications at once is not a
    // feature, it is noise, and the island's whole point is not doing that.
    // If the island is already open, the note goes into the recent list
    // rather than pulling the pill over what somebody was doing.
    void Arrived(Note n)
    {
        // Go(2) refills the recent list, which Push has already updated, and resizes the panel for
        // the extra row.
        if (state == 2) { Go(2); return; }   // expanded -- the recent list is refilled

        pending.Add(n);
        while (pending.Count > 4) pending.RemoveAt(0);
        // While a note is showing, new ones only queue. The poll advances the queue.
        if (state != 3) NextNote();
    }

    void NextNote()
    {
        if (pending.Count == 0) return;
        var n = pending[0];
        pending.RemoveAt(0);
        showing = n;
        noteView.Cursor = Cursors.Hand;

        Logo(nIcon, nLetter, n);
        nApp.Text = n.App.ToUpper();
        // The app line is hidden when it would only repeat the title.
        nApp.Visibility = n.App.Length > 0 && n.App != n.Title ? Visibility.Visible : Visibility.Collapsed;
        nTitle.Text = n.Title;
        nBody.Text = n.Body;
        nBody.Visibility = n.Body.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A note gets 3.5 s when others are waiting behind it, otherwise 5.5 s.
        noteUntil = DateTime.UtcNow.AddSeconds(pending.Count > 0 ? 3.5 : 5.5);

        // Go(3) would return early here, because its targets already equal the note size. So the
        // start values are set directly, 378×76 growing to 404×84, and the animation is restarted
        // by hand to give the next note its own bounce.
        if (state == 3)
        {
            // Follow the next one along in a smooth line rather than a jump cut.
            fromW = NoteW - 26; fromH = NoteH - 8; fromR = curR; fromT = 0; fromN = 1;
            overshoot = true;
            animStart = DateTime.UtcNow; anim.Start();
        }
        else Go(3);
    }

    static void OpenApp(Note n)
    {
        // It is almost always already running, so the thing to do is bring it
        // forward rather than launch a second copy of it.
        //
        // A window whose AppUserModelId matches the note's is taken at once.
        // Classic apps have no AppId in the shell, only an exe path, so there
        // the note's AppId or app name is matched against the exe's name.
        try
        {
            string aumid = (n.AppId ?? "").ToLowerInvariant();
            string appName = (n.App ?? "").ToLowerInvariant();
            nint target = IntPtr.Zero;

            // An exact AppUserModelId match always wins and ends the search, even over an earlier
            // name match. Otherwise the first window whose exe name matches is kept.
            foreach (var w in Shell.Windows())
            {
                if (aumid.Length > 0 && w.Aumid == aumid) { target = w.Hwnd; break; }
                if (target != IntPtr.Zero || w.Exe == null) continue;

                string exe = System.IO.Path.GetFileNameWithoutExtension(w.Exe);
                // Exe names under three characters are never matched, and the substring tests need
                // four or more, so short names do not match almost any app.
                if (exe.Length < 3) continue;

                bool same = aumid == exe || aumid.EndsWith("." + exe) || aumid.EndsWith(@"\" + exe + ".exe")
                    || (exe.Length >= 4 && aumid.Contains(exe))
                    || appName == exe || (exe.Length >= 4 && appName.Replace(" ", "").Contains(exe));
                if (same) target = w.Hwnd;
            }

            if (target != IntPtr.Zero) { Shell.Activate(target); return; }
            // With no matching window and no AppId, nothing is opened.
            if (!string.IsNullOrEmpty(n.AppId)) Shell.Open(@"shell:AppsFolder\" + n.AppId);
        }
        catch (Exception ex) { Program.Log("open app: " + ex.Message); }
    }

    static string Ago(DateTime at)
    {
        // Minutes and hours are truncated: 59.9 minutes is "59m" and 125 minutes is "2h".
        var d = (DateTime.Now - at).TotalMinutes;
        if (d < 1) return "now";
        if (d < 60) return (int)d + "m";
        return (int)(d / 60) + "h";
    }

    void FillRecent()
    {
        recentBox.Children.Clear();
        if (!Store.Cfg.IslandNotes) return;

        foreach (var n in Recent)
        {
            // Notes older than three hours stay in Recent but are left out of the panel.
            if ((DateTime.Now - n.At).TotalHours > 3) continue;   // a notification older than three hours is not news
            var row = new Grid { Height = RecentH };

            var note = n;
            Brush hot = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
            row.Background = Brushes.Transparent; row.Cursor = Cursors.Hand;
            row.MouseEnter += (_, _) => row.Background = hot;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            // hoverIn is cleared so the hover timer does not reopen the panel the pill just left.
            row.MouseLeftButtonUp += (_, e) => { OpenApp(note); hoverIn = false; Go(0); e.Handled = true; };

            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var logo = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            var letter = T(13, Brushes.White, true);
            letter.HorizontalAlignment = HorizontalAlignment.Center; letter.VerticalAlignment = VerticalAlignment.Center;
            logo.Child = letter;
            Logo(logo, letter, n);
            row.Children.Add(logo);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var line = T(12.5, Brushes.White, true);
            line.Text = n.App.Length > 0 && n.App != n.Title ? n.App + "  ·  " + n.Title : n.Title;
            text.Children.Add(line);
            if (n.Body.Length > 0)
            {
                var body = T(11.5, Grey, false); body.Text = n.Body;
                text.Children.Add(body);
            }
            Grid.SetColumn(text, 1); row.Children.Add(text);

            var time = T(11, Dim, false); time.Text = Ago(n.At);
            time.VerticalAlignment = VerticalAlignment.Center;
            time.Margin = new Thickness(8, 0, 2, 0);
            Grid.SetColumn(time, 2); row.Children.Add(time);

            recentBox.Children.Add(row);
        }
    }

    // --- Media, widgets and numbers ----------------------------------------

    static string Clock(double seconds)
    {
        // Negative or NaN input reads 0:00. 65 s is "1:05", 3725 s is "1:02:05".
        if (seconds < 0 || double.IsNaN(seconds)) seconds = 0;
        var t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1 ? ((int)t.TotalHours) + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00")
                                 : t.Minutes + ":" + t.Seconds.ToString("00");
    }

    // The player takes its colour from the cover rather than shouting in one
    // house colour over whatever is actually playing.
    static Color Accent(BitmapSource art)
    {
        try
        {
            // Bgra32 fixes the byte order as blue, green, red, alpha, which the loop below depends
            // on.
            var small = new FormatConvertedBitmap(art, PixelFormats.Bgra32, null, 0);
            int side = 16;
            // Averaging a 16×16 copy is 256 pixels whatever the cover's size.
            var scaled = new TransformedBitmap(small, new ScaleTransform((double)side / small.PixelWidth, (double)side / small.PixelHeight));
            int cols = scaled.PixelWidth, rows = scaled.PixelHeight;
            var px = new byte[cols * rows * 4];
            scaled.CopyPixels(px, cols * 4, 0);

            double r = 0, g = 0, b = 0, total = 0;
            for (int i = 0; i + 3 < px.Length; i += 4)
            {
                int max = Math.Max(px[i], Math.Max(px[i + 1], px[i + 2]));
                int min = Math.Min(px[i], Math.Min(px[i + 1], px[i + 2]));
                // A grey pixel weighs 1. A fully saturated one, where max - min is 255, weighs
                // 256, so small patches of colour outweigh large grey areas.
                double w = ((max - min) * (max - min)) / 255.0 + 1;   // favour colour over grey
                b += px[i] * w; g += px[i + 1] * w; r += px[i + 2] * w; total += w;
            }

            r /= total; g /= total; b /= total;
            double brightest = Math.Max(r, Math.Max(g, b));
            double darkest = Math.Min(r, Math.Min(g, b));

            // Checking near zero also guards the division by brightest below.
            if (brightest < 1 || brightest - darkest < 24)     // effectively mono -- keep the house accent
                return Color.FromRgb(235, 235, 240);

            // Scales the strongest channel to 240 while keeping hue. An average of (120, 60, 30)
            // becomes (240, 120, 60), and the floor below then makes it (240, 120, 70).
            double lift = 240 / brightest;                      // lift it onto the dark pill
            r *= lift; g *= lift; b *= lift;

            // Never black itself, or the equaliser and progress fill disappear.
            double floor = 70;
            return Color.FromRgb((byte)Math.Max(floor, r), (byte)Math.Max(floor, g), (byte)Math.Max(floor, b));
        }
        catch { return Color.FromRgb(235, 235, 240); }
    }

    static void Cover(Border box, TextBlock note, BitmapSource? art)
    {
        if (art != null)
        {
            var brush = new ImageBrush(art) { Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
            box.Background = brush;
            note.Visibility = Visibility.Hidden;
        }
        else
        {
            box.Background = new LinearGradientBrush(Color.FromRgb(251, 92, 116), Color.FromRgb(250, 35, 59), 90);
            note.Visibility = Visibility.Visible;
        }
    }

    void Refresh()
    {
        if (closing) return;

        var m = Media.Current;
        var wx = Weather.Current;
        var now = DateTime.Now;

        if (m.Has && m.Playing) lastPlaying = DateTime.UtcNow;

        // Music still counts for a minute after it last played.
        bool music = m.Has && (m.Playing || DateTime.UtcNow - lastPlaying < TimeSpan.FromSeconds(60));

        // Version starts at values a source is not expected to report first, so the first poll
        // draws cover, titles and weather. Afterwards they are redrawn only when the source's
        // version changes.
        if (m.Version != mediaShown)
        {
            mediaShown = m.Version;
            Cover(cCover, cNote, m.Art);
            Cover(fCover, fNote, m.Art);

            // With no cover art the accent falls back to the same pink as the placeholder cover.
            accent = new SolidColorBrush(m.Art != null ? Accent(m.Art) : Color.FromRgb(255, 92, 116));
            foreach (var b in smallBars) b.Fill = accent;
            foreach (var b in bigBars) b.Fill = accent;

            fTitle.Text = string.IsNullOrEmpty(m.Title) ? "Unknown title" : m.Title;
            fArtist.Text = m.Artist;
            fArtist.Visibility = m.Artist.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            fApp.Text = m.App;
            fPlay.Text = ((char)(m.Playing ? 0xE769 : 0xE768)).ToString();

            // A new song arriving is the one music event worth saying out loud.
            string key = m.Has ? m.Title + "\n" + m.Artist : null!;
            if (key != trackKey)
            {
                trackKey = key;
                // The first poll only records the current track and charging state, so opening the
                // island does not announce what was already playing.
                if (!first && m.Has && m.Playing && m.Title.Length > 0)
                    Peek(m.Artist.Length > 0 ? m.Title + "  —  " + m.Artist : m.Title, 3.6);
            }
        }

        bool hasBattery = Widgets.HasBattery(out int percent, out bool charging);
        // Peeks only when a battery was present on both polls and the charging state flipped.
        if (!first && hasBattery && hadBattery && charging != wasCharging)
            Peek(charging ? "Charging  ·  " + percent + "%" : "On battery  ·  " + percent + "%", 3.2);
        hadBattery = hasBattery; wasCharging = charging;

        cCover.Visibility = music ? Visibility.Visible : Visibility.Collapsed;
        cTime.Visibility = music ? Visibility.Collapsed : Visibility.Visible;
        // While Focus runs, the compact clock shows the timer rather than the time of day.
        cTime.Text = FocusTimer.Running ? FocusTimer.Clock() : now.ToString("t");
        cBars.Visibility = music && m.Playing ? Visibility.Visible : Visibility.Collapsed;
        cPause.Visibility = music && !m.Playing ? Visibility.Visible : Visibility.Collapsed;
        cWx.Visibility = music ? Visibility.Collapsed : Visibility.Visible;

        if (wx.Version != weatherShown)
        {
            weatherShown = wx.Version;
            var pic = wx.Has ? Weather.Picture(wx.Code, wx.Day) : null;
            cWxIcon.Source = pic;
            wIcon.Source = pic ?? Weather.Picture(3, true);
            cWxIcon.Visibility = wx.Has ? Visibility.Visible : Visibility.Collapsed;
            wTemp.Text = wx.Has ? Weather.Deg(wx.Temp) : "--";
            wText.Text = wx.Has ? Weather.Describe(wx.Code) : (wx.Tried ? "No weather" : "Loading…");
            wRange.Text = wx.Has ? (wx.Days.Count > 0 ? "H " + Weather.Deg(wx.Days[0].Hi) + "  L " + Weather.Deg(wx.Days[0].Lo) : wx.Place)
                          : (wx.Tried ? "Set a city in Settings" : "");
        }
        cRight.Text = wx.Has ? Weather.Deg(wx.Temp) : now.ToString("ddd d");

        // Focus timer readout, synced on every poll.
        bool timerShown = FocusTimer.Running;
        // The strip is collapsed rather than hidden, so it takes no space when Focus is off.
        timerRow.Visibility = timerShown ? Visibility.Visible : Visibility.Collapsed;
        if (timerShown) timerClock.Text = FocusTimer.Clock();

        // The strip comes and goes with Focus. The pill keeps the size it last
        // measured, so when the strip appears or goes while the panel is open,
        // measure the panel again rather than leaving it where it was.
        if (timerShown != timerShownState)
        {
            timerShownState = timerShown;
            if (state == 2) Go(2);
        }

        if (state == 1 && DateTime.UtcNow >= peekUntil) Go(0);
        // A note stays up past its time while the pointer is over it, and ends on the first poll
        // after the pointer leaves and the time has run out.
        if (state == 3 && DateTime.UtcNow >= noteUntil && !hoverIn)
        {
            // Switching straight to the next queued note keeps the pill in note size. NextNote
            // gives it a fresh bounce rather than a collapse and regrow.
            if (pending.Count > 0) NextNote();      // the next one does not wait for the pill to shrink
            else Go(0);
        }

        double newWidth = compactWidth;
        // While music shows, the compact width is fixed at 150 instead of being measured. A
        // collapsed row (panel or note showing) measures 0, so it keeps its width.
        if (music) newWidth = 150;                  // the music row is always that size
        else if (compact.Visibility == Visibility.Visible)
        {
            // Measuring with unlimited width gives the row's natural width. Adding 4 and flooring
            // at 96 keeps a short time or temperature from making a pill narrower than 96.
            compact.Measure(new Size(double.PositiveInfinity, compact.Height));
            newWidth = Math.Max(96, compact.DesiredSize.Width + 4);
        }

        // The compact pill treats music as present only within a minute of playback. The expanded
        // panel shows the music block whenever any media session exists at all.
        bool showMusic = m.Has;
        if (newWidth != compactWidth || showMusic != showFullMusic)
        {
            compactWidth = newWidth; showFullMusic = showMusic;
            musicBlock.Visibility = showMusic ? Visibility.Visible : Visibility.Collapsed;
            // Go re-targets the current state at its new size and does nothing when the targets
            // have not changed.
            Go(state);   // resize to what is showing now
        }

        // The twitchy ones -- only while somebody is actually looking at it.
        if (state == 2)
        {
            // System figures are read at most about every 900 ms, and only while the panel is
            // open.
            if ((DateTime.UtcNow - sysRead).TotalMilliseconds > 900) { sysRead = DateTime.UtcNow; Widgets.ReadSystem(); }

            double pos = m.Position;
            // Position is read only now and then, so while playing it is advanced by the time
            // since the read and capped at the duration. Read as 62 s three seconds ago, it shows
            // 65 s.
            if (m.Has && m.Playing && m.Duration > 0) pos = Math.Min(m.Duration, pos + (DateTime.UtcNow - m.ReadAt).TotalSeconds);
            bool seekable = m.Has && m.Duration > 0;

            fTrack.Opacity = seekable ? 1 : 0.4;
            // Until the track has been laid out its width is 0 and the fill stays empty; the next
            // poll sizes it.
            fFill.Width = seekable && fTrack.ActualWidth > 0 ? fTrack.ActualWidth * Math.Max(0, Math.Min(1, pos / m.Duration)) : 0;
            fPos.Text = seekable ? Clock(pos) : "";
            fDur.Text = seekable ? Clock(m.Duration) : "";

            dWeek.Text = now.ToString("dddd").ToUpper();
            dDay.Text = now.Day.ToString();
            dMonth.Text = now.ToString("MMM") + "  ·  " + now.ToString("t");

            var green = Rgb(48, 209, 88); var amber = Rgb(255, 159, 10); var red = Rgb(255, 69, 58); var blue = Rgb(10, 132, 255);
            // CPU is red from 85%, amber from 60%. Battery turns red at 20% or less only when not
            // charging.
            SetBar(cpuFill, Widgets.Cpu / 100.0, Widgets.Cpu >= 85 ? red : Widgets.Cpu >= 60 ? amber : green);
            cpuVal.Text = Widgets.Cpu + "%";
            SetBar(ramFill, Widgets.Ram / 100.0, blue);
            ramVal.Text = Widgets.Ram + "%";

            batRow.Visibility = hasBattery ? Visibility.Visible : Visibility.Collapsed;
            if (hasBattery)
            {
                SetBar(batFill, percent / 100.0, percent <= 20 && !charging ? red : green);
                batVal.Text = percent + "%";
            }
        }

        // The equaliser moves while something is playing and it is on screen.
        // Once playback stops the bars drop back to their floor.
        bool animating = m.Has && m.Playing && (state == 2 || music);
        if (animating && !barTimer.IsEnabled) barTimer.Start();
        else if (!animating && barTimer.IsEnabled) { barTimer.Stop(); beat = 0; Bars(); }
        first = false;
    }

    // Two waves at different speeds per bar, scaled into each bar's own range,
    // so the columns neither march in step nor repeat. While playback is paused
    // the timer is stopped entirely and the bars sit at their floor.
    void Bars()
    {
        bool play = barTimer.IsEnabled;
        // At the 85 ms tick this advances about one unit per second.
        beat += 0.085;

        // Only the set for the current state moves; the other keeps its last heights.
        var set = state == 2 ? bigBars : smallBars;
        double maxH = state == 2 ? 26 : 16, minH = state == 2 ? 5 : 3;

        for (int i = 0; i < set.Length; i++)
        {
            // Sine times cosine stays in -1..1, so k stays in 0..1. Each bar has its own
            // frequencies, which keeps the columns out of step.
            double k = play
                ? 0.5 + 0.5 * Math.Sin(beat * (5.3 + i * 1.7) + i * 1.9) * Math.Cos(beat * (2.1 + i * 0.6))
                : 0;
            // For the big bars k = 0.5 gives 5 + 21×0.5 = 15.5 high, and the top offset of 5.25
            // keeps it centred in the 26-high canvas.
            double h = minH + (maxH - minH) * Math.Max(0, Math.Min(1, k));
            set[i].Height = h;
            Canvas.SetTop(set[i], (maxH - h) / 2);
        }
    }
}
