using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MultiDock
{
    /// <summary>
    /// A running list of what has been copied during this session, so it can be searched and re-pasted.
    ///
    /// This is a convenience, not a security feature: the clipboard holds passwords and card
    /// numbers too, and anything kept here stays in memory until the dock closes. It is never
    /// written to disk.
    /// </summary>
    public static class ClipHistory
    {
        const int Max = 40;

        /// <summary>
        /// One history entry, either text or image. IsImage says which of Text and Image is used.
        /// </summary>
        public class Clip
        {
            public string Text;                 // plain text, if this is the kind of clip it is
            public BitmapSource Image;          // an image, if that is what was copied
            public bool IsImage;
            public string Preview;              // what the row shows
            public DateTime At;
        }

        static readonly List<Clip> items = new List<Clip>();
        static bool ignoreNext;                 // pasting ourselves should not add it again

        public static List<Clip> Items { get { return items; } }

        public static void Clear() { items.Clear(); }

        /// <summary>Called from the watcher when the clipboard changes. Never throws.</summary>
        public static void Capture()
        {
            try
            {
                // The flag swallows exactly one change notification: the one caused by our own
                // Apply.
                if (ignoreNext) { ignoreNext = false; return; }

                if (Clipboard.ContainsText())
                {
                    string t = Clipboard.GetText();
                    if (string.IsNullOrEmpty(t) || t.Trim().Length == 0) return;
                    // If the text is the same as the newest entry, nothing happens, and that entry
                    // keeps its original time.
                    if (items.Count > 0 && !items[0].IsImage && items[0].Text == t) return;

                    // Any older copy of the same text is dropped, so each text appears once, at
                    // the top, with the new time. Images are never deduplicated.
                    items.RemoveAll(delegate(Clip c) { return !c.IsImage && c.Text == t; });
                    items.Insert(0, new Clip { Text = t, Preview = Line(t), At = DateTime.Now });
                }
                else if (Clipboard.ContainsImage())
                {
                    BitmapSource img = Clipboard.GetImage();
                    if (img == null) return;

                    // Keep memory sane: a fullscreen capture can be tens of megabytes
                    // and there can be forty of them. Scale it down to a usable size.
                    img = Shrink(img);
                    items.Insert(0, new Clip { Image = img, IsImage = true, At = DateTime.Now,
                                               Preview = "Image  ·  " + img.PixelWidth + " × " + img.PixelHeight });
                }
                else return;

                while (items.Count > Max) items.RemoveAt(items.Count - 1);
            }
            catch { }
        }

        /// <summary>
        /// Put an item back on the clipboard. The dock does the pasting. False when the write
        /// failed, so the caller does not paste what was there before.
        /// </summary>
        public static bool Apply(Clip c)
        {
            bool ok = true;
            try
            {
                // The flag is set before writing, so the change this write causes is ignored. If
                // the write fails, it is reset so the next real copy is not lost.
                ignoreNext = true;
                if (c.IsImage && c.Image != null) Clipboard.SetImage(c.Image);
                else Clipboard.SetText(c.Text ?? "");
            }
            catch { ignoreNext = false; ok = false; }

            // Chosen once, it goes to the top so it is what ctrl+V gives next time too.
            items.Remove(c);
            // This happens even when the clipboard write failed. If c had already been trimmed
            // from the list, Remove does nothing and c is added back.
            items.Insert(0, c);
            return ok;
        }

        /// <summary>
        /// Builds a one-line preview. "a\r\n\tb" becomes "a   b", then "a b". Anything over 120
        /// characters is cut and gets an ellipsis.
        /// </summary>
        static string Line(string t)
        {
            string s = t.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s.Length > 120 ? s.Substring(0, 120) + "…" : s;
        }

        /// <summary>
        /// Caps the longer side at 1600 px and keeps the aspect ratio. 3840 × 2160 gives k =
        /// min(0.417, 0.741), so 1600 × 900. The result is frozen, or the original is returned
        /// unfrozen on failure.
        /// </summary>
        static BitmapSource Shrink(BitmapSource img)
        {
            try
            {
                const double limit = 1600;
                if (img.PixelWidth <= limit && img.PixelHeight <= limit)
                {
                    if (img.CanFreeze) img.Freeze();
                    return img;
                }
                double k = Math.Min(limit / img.PixelWidth, limit / img.PixelHeight);
                var small = new TransformedBitmap(img, new System.Windows.Media.ScaleTransform(k, k));
                if (small.CanFreeze) small.Freeze();
                return small;
            }
            catch { return img; }
        }
    }
}
