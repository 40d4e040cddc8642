using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media.Imaging;
using Windows.Foundation;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace MultiDock
{
    /// <summary>
    /// What a now-playing widget needs: the title and artist, whether the
    /// session is still playing (for the play/pause glyph), the cover art,
    /// which player it is, and where it is in the track.
    /// </summary>
    public class MediaState
    {
        /// <summary>
        /// False when there is no session or it gave no properties; every other field then keeps
        /// its default.
        /// </summary>
        public bool Has;
        public bool Playing;
        public string Title = "";
        public string Artist = "";
        public string App = "";
        public BitmapSource Art;
        // Seconds.
        public double Position;
        public double Duration;
        /// <summary>
        /// Stamped when the object is built, at the start of a read, so Position is as of this
        /// moment.
        /// </summary>
        public DateTime ReadAt = DateTime.UtcNow;
        // Bumps when the shown details change; the position alone does not bump it.
        public int Version;
    }

    /// <summary>
    /// What is playing, and remote control of it, through the Windows media
    /// session that every player on the machine shares.
    ///
    /// Nothing is read until the widget asks for it: the worker only polls
    /// while <see cref="Wanted"/> is set.
    /// </summary>
    public static class Media
    {
        /// <summary>
        /// Command codes. Zero means "nothing pending", so these must stay non-zero.
        /// </summary>
        public const int Toggle = 1;
        public const int Next = 2;
        public const int Prev = 3;

        // Set while the widget is shown. The worker reads only when this is set.
        public static volatile bool Wanted;

        public static void Start()
        {
            // Only one worker ever runs; later calls return here.
            if (worker != null) return;
            worker = new Thread(Loop);
            worker.IsBackground = true;
            // MTA: the WinRT calls never stall waiting on an STA message
            // pump, which this thread has none of.
            worker.SetApartmentState(ApartmentState.MTA);
            worker.Start();
        }

        /// <summary>
        /// Asks for a control action. Handed to the reader thread rather
        /// than racing it: the reader holds the session manager.
        /// </summary>
        public static void Send(int command)
        {
            Start();
            // Only the latest request is kept: two presses before the worker wakes collapse into
            // the second.
            Interlocked.Exchange(ref pending, command);
            wake.Set();
        }

        static void Loop()
        {
            for (;;) {
                // Taken and cleared in one step, so each request runs once.
                int cmd = Interlocked.Exchange(ref pending, 0);
                if (cmd != 0) {
                    bool done = false;
                    if (!broken) {
                        try { done = Command(cmd); } catch { }
                    }
                    // Media keys are used when the session is unusable, the call threw, or it
                    // reported false or timed out.
                    if (!done) KeyFallback(cmd);
                    // Gives the player a moment to act before the read below picks up the new
                    // state.
                    Thread.Sleep(250);
                }
                if (Wanted && !broken) {
                    try { Read(); }
                    // A missing runtime assembly or platform support will
                    // not fix itself between polls, so reading stops for good.
                    catch (Exception e) {
                        // Any other failure leaves reading enabled, so the next poll tries again.
                        if (e is TypeLoadException
                         || e is FileNotFoundException
                         || e is PlatformNotSupportedException) broken = true;
                    }
                }
                // Asked-for actions come back fast, so the panel follows
                // the button instead of lagging a whole interval behind it.
                wake.WaitOne(cmd != 0 ? 350 : 1000);
            }
        }

        /// <summary>
        /// The same three actions through the keyboard's media keys, for
        /// when the media session cannot be used.
        /// </summary>
        static void KeyFallback(int cmd)
        {
            // Next and Prev have their own keys; any other command, Toggle included, maps to the
            // third.
            byte key =
                (byte)(cmd == Next ? 0xB0 : cmd == Prev ? 0xB1 : 0xB3);
            // A key-down event followed by a key-up event.
            Native.keybd_event(key, 0, 0, UIntPtr.Zero);
            Native.keybd_event(key, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        // Blocks for up to three seconds; gives the default value when the
        // operation has not completed by then or did not succeed.
        internal static R Wait<R>(IAsyncOperation<R> op)
        {
            // Subscribe before waiting, then check again, so a completion
            // that lands between the two is not missed.
            if (op.Status == AsyncStatus.Started) {
                var ev = new ManualResetEvent(false);
                op.Completed = delegate { ev.Set(); };
                if (op.Status == AsyncStatus.Started) ev.WaitOne(3000);
            }
            // On timeout or failure this is false for the bool calls and null for objects; callers
            // treat both as "no result".
            return op.Status == AsyncStatus.Completed ? op.GetResults() : default(R);
        }

        static GlobalSystemMediaTransportControlsSessionManager manager;

        /// <summary>
        /// NoInlining keeps the WinRT types out of Loop's own body, so a missing runtime fails
        /// inside the call, within Loop's try, rather than when Loop is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static GlobalSystemMediaTransportControlsSession Session()
        {
            // Cached — opening one of these per poll is needless traffic on
            // the session service.
            if (manager == null)
                manager = Wait(GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
            // Null while no manager could be obtained; it is asked for again on the next call.
            return manager == null ? null : manager.GetCurrentSession();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool Command(int cmd)
        {
            var s = Session();
            if (s == null) return false;
            if (cmd == Next) return Wait(s.TrySkipNextAsync());
            if (cmd == Prev) return Wait(s.TrySkipPreviousAsync());
            return Wait(s.TryTogglePlayPauseAsync());
        }

        // Turns the session's app id into a display name. Known ids are
        // mapped; anything else falls back to capitalising the name.
        static string AppName(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            string fam = id;
            int bang = fam.IndexOf('!');
            // Only a '!' after the first character cuts the id.
            if (bang > 0) fam = fam.Substring(0, bang);
            if (fam.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                fam = fam.Substring(0, fam.Length - 4);
            int und = fam.IndexOf('_');
            if (und > 0) fam = fam.Substring(0, und);
            // Store apps report the package family, where the part before
            // the last dot is the publisher's namespace, not the app.
            int dot = fam.LastIndexOf('.');
            // A trailing dot leaves the name whole. Example: "Vendor.App_abc123!App" becomes
            // "Vendor.App_abc123", then "Vendor.App", then "App".
            if (dot >= 0 && dot < fam.Length - 1) fam = fam.Substring(dot + 1);
            switch (fam.ToLowerInvariant()) {
                case "zunemusic": return "Media Player";
                case "zunevideo": return "Films & TV";
                case "spotifymusic":
                case "spotify": return "Spotify";
                case "msedge": return "Microsoft Edge";
                case "chrome": return "Google Chrome";
                case "applemusicwin11":
                case "applemusic": return "Apple Music";
            }
            // Unknown names are only capitalised: "vlc" gives "Vlc".
            return fam.Length > 0 ? char.ToUpperInvariant(fam[0]) + fam.Substring(1) : fam;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Read()
        {
            MediaState old = Current;
            MediaState state = new MediaState();
            var s = Session();
            if (s != null) {
                var props = Wait(s.TryGetMediaPropertiesAsync());
                if (props != null) {
                    state.Has = true;
                    state.Title = props.Title ?? "";
                    state.Artist = props.Artist ?? "";
                    state.App = AppName(s.SourceAppUserModelId);
                    var info = s.GetPlaybackInfo();
                    state.Playing = info != null
                        && info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                    try {
                        var tl = s.GetTimelineProperties();
                        // A player without a timeline can give zero here; the clock is then not
                        // carried on.
                        state.Duration = (tl.EndTime - tl.StartTime).TotalSeconds;
                        state.Position = (tl.Position - tl.StartTime).TotalSeconds;
                        // Playing: carry the clock on from the snapshot
                        // rather than leaving the bar where the player last
                        // reported it.
                        if (state.Playing && state.Duration > 0)
                            state.Position = Math.Min(state.Duration,
                                state.Position + (DateTimeOffset.UtcNow - tl.LastUpdatedTime).TotalSeconds);
                        if (state.Position < 0) state.Position = 0;
                    } catch { }
                    // Decoding the cover is the expensive part and the
                    // image rarely changes, so it is only done when the
                    // track actually has.
                    string key = state.Title + "\n" + state.Artist + "\n" + state.App;
                    // While art is null, a decode is tried again on every poll.
                    if (key != artFor || art == null) {
                        BitmapSource decoded = null;
                        try { if (props.Thumbnail != null) decoded = LoadArt(props.Thumbnail); }
                        catch { }
                        // A failed decode on the same track keeps the cover
                        // already shown; a new track drops the old one.
                        if (decoded != null || key != artFor) art = decoded;
                        artFor = key;
                    }
                    state.Art = art;
                }
            }
            // Dropping the cache means a session that comes back decodes its cover again.
            if (!state.Has) { art = null; artFor = null; }
            bool same = state.Has == old.Has && state.Playing == old.Playing
                     && state.Title == old.Title && state.Artist == old.Artist
                     && state.App == old.App && ReferenceEquals(state.Art, old.Art);
            state.Version = same ? old.Version : old.Version + 1;
            // A new object is published each time and never changed after, so readers of the
            // volatile field see one consistent snapshot.
            Current = state;
        }

        // The WinRT stream is copied into a .NET array for BitmapImage.
        // Covers of 12 MB or more are skipped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static BitmapSource LoadArt(IRandomAccessStreamReference reference)
        {
            var stream = Wait(reference.OpenReadAsync());
            if (stream == null) return null;
            byte[] bytes;
            // The stream and the reader hold native handles, so both are closed here, not left to
            // the finalizer. Closing the reader closes the input stream it reads.
            using (stream)
            {
                // The cut to uint happens before the limit check.
                uint size = (uint)stream.Size;
                // The limit is 12,000,000 bytes.
                if (size == 0 || size > 12000000) return null;
                using (var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0)))
                {
                    Wait(reader.LoadAsync(size));
                    bytes = new byte[size];
                    reader.ReadBytes(bytes);
                }
            }
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads all bytes during EndInit, so the image does not depend on the stream
            // afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // Decoded only 256 px wide, with the height scaled to keep the aspect ratio.
            img.DecodePixelWidth = 256;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            // Frozen so the UI thread can use an image built on the worker thread.
            img.Freeze();
            return img;
        }

        // Written by the reader thread.
        public static volatile MediaState Current = new MediaState();

        // Set when the media session cannot be loaded on this machine.
        static bool broken;
        static Thread worker;
        static int pending;
        static readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// artFor and art are touched only by the worker thread, in Read.
        /// </summary>
        static string artFor;
        static BitmapSource art;
    }
}
