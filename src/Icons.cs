/*
 * Produces the bitmaps shown for dock tiles, either by asking the Windows shell for an item's
 * image through IShellItemImageFactory or by drawing a built-in tile with WPF. Master loads one
 * 256 px image per lowercased path and caches it, and Prepared scales that image into a padded
 * square with a baked drop shadow, cached per path and size. Master hands "tile:" paths to Tile
 * and all other paths to Load, which may reshape the result through RoundTile. Both dictionaries
 * are guarded by one lock, but loading runs outside it, so two threads may load the same path and
 * the last store wins. Failed loads are cached as null until Forget clears the path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace MultiDock {
    public static class Icons {
        /// <summary>
        /// Sequential layout keeps the fields in declaration order, so the marshaller matches the
        /// native Win32 structure; SIZE is passed by value to GetImage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE { public int cx; public int cy; }
        /// <summary>
        /// Filled by GetObject; only the width and height are read from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAP { public int bmType; public int bmWidth; public int bmHeight; public int bmWidthBytes; public ushort bmPlanes; public ushort bmBitsPixel; public IntPtr bmBits; }
        /// <summary>
        /// Describes the pixel format GetDIBits should write into the managed buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER { public uint biSize; public int biWidth; public int biHeight; public ushort biPlanes; public ushort biBitCount; public uint biCompression; public uint biSizeImage; public int biXPelsPerMeter; public int biYPelsPerMeter; public uint biClrUsed; public uint biClrImportant; }
        /// <summary>
        /// Only GetImage is declared. PreserveSig returns the HRESULT instead of throwing, and Load
        /// tests that value against zero.
        /// </summary>
        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory {
            [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);
        [DllImport("gdi32.dll")] private static extern int GetObject(IntPtr h, int cb, out BITMAP bm);
        [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint lines, [Out] byte[] bits, ref BITMAPINFOHEADER bmi, uint usage);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        /// <summary>
        /// Values may be null, which records a failed load so it is not retried.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> masters = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Keys are the lowercased path, a "|" and the nominal size, such as "c:\app.exe|48".
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> prepared = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Guards both dictionaries. Loading and rendering happen outside it.
        /// </summary>
        private static readonly object gate = new object();

        /// <summary>
        /// A shell parsing name rather than a file path. It goes through Load like any other path.
        /// </summary>
        public const string TrashPath = "::{645FF040-5081-101B-9F08-00AA002F954E}";

        // Padding on each edge of a tile: 12.5% of its visible side.
        public static int Pad(int px) {
            // Math.Round rounds halves to even. For example, px 48 gives 6, px 44 gives 5.5, which
            // rounds to 6, and px 20 gives 2.5, which rounds to 2.
            return (int)Math.Round(px * 0.125);
        }

        /// <summary>
        /// Drops the master and every cached size of one path, so the next request reloads it.
        /// </summary>
        public static void Forget(string path) {
            if (path == null) return;
            string key = path.ToLowerInvariant();
            lock (gate) {
                masters.Remove(key);
                List<string> stale = new List<string>();
                foreach (string k in prepared.Keys) {
                    // The "|" stops "c:\a" from matching entries of "c:\ab". Keys are collected
                    // first because a dictionary cannot change while it is enumerated.
                    if (k.StartsWith(key + "|")) stale.Add(k);
                }
                foreach (string k in stale) prepared.Remove(k);
            }
        }

        // The shell image or built-in tile at 256 px, cached per path; null when it cannot be loaded.
        public static BitmapSource Master(string path) {
            if (string.IsNullOrEmpty(path)) return null;
            string key = path.ToLowerInvariant();
            lock (gate) {
                BitmapSource cached;
                // A cached null is returned too, so a path that failed once stays null.
                if (masters.TryGetValue(key, out cached)) return cached;
            }
            BitmapSource loaded = null;
            try {
                // "tile:" is five characters, so "tile:start" passes "start" to Tile. The original
                // casing is passed on, not the lowercased key.
                loaded = path.StartsWith("tile:") ? Tile(path.Substring(5)) : Load(path, 256);
            } catch { loaded = null; }
            lock (gate) {
                masters[key] = loaded;
            }
            return loaded;
        }

        // The tile's padded visible frame at one nominal size, with its bitmap-baked shadow.
        public static BitmapSource Prepared(string path, int px) {
            // Sizes below 4 are refused and not cached.
            if (string.IsNullOrEmpty(path) || px < 4) return null;
            string key = path.ToLowerInvariant() + "|" + px;
            lock (gate) {
                BitmapSource cached;
                if (prepared.TryGetValue(key, out cached)) return cached;
            }
            BitmapSource master = Master(path);
            BitmapSource built = null;
            if (master != null) {
                try {
                    int pad = Pad(px);
                    // For px 48, pad is 6 and outer is 60, so the image is drawn at (6, 6, 48, 48)
                    // and leaves a margin for the shadow.
                    int outer = px + 2 * pad;
                    DrawingVisual visual = new DrawingVisual();
                    // The 256 px master is usually scaled down here, and this mode asks for
                    // smoother resampling.
                    RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
                    using (DrawingContext context = visual.RenderOpen()) {
                        context.DrawImage(master, new System.Windows.Rect(pad, pad, px, px));
                    }
                    DropShadowEffect shadow = new DropShadowEffect();
                    // For px 48, blur is 4.8 and depth 1.44. For px 20, the floors give blur 3 and
                    // depth 1.
                    shadow.BlurRadius = Math.Max(3, px * 0.1);
                    shadow.ShadowDepth = Math.Max(1, px * 0.03);
                    // A direction of 270 casts the shadow straight down.
                    shadow.Direction = 270;
                    shadow.Opacity = 0.3;
                    shadow.Color = Colors.Black;
                    visual.Effect = shadow;
                    // Rendering the container, with the shadowed visual as its child, draws that
                    // child's effect into the bitmap along with the image.
                    ContainerVisual holder = new ContainerVisual();
                    holder.Children.Add(visual);
                    // At 96 DPI, one device-independent unit is one pixel, so the bitmap is
                    // exactly outer by outer pixels.
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(outer, outer, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(holder);
                    // Freezing makes the shared cached bitmap immutable and usable from other
                    // threads.
                    bitmap.Freeze();
                    built = bitmap;
                } catch { built = null; }
            }
            lock (gate) {
                // A null result is cached too, so a failed size is not rebuilt until Forget.
                prepared[key] = built;
            }
            return built;
        }

        // The shell image of a path: alpha repaired, tiles with opaque corners refit to the rounded
        // tile shape, small content in a large frame cropped to a square around it.
        private static BitmapSource Load(string path, int px) {
            // The interface ID comes from the Guid attribute on the declared interface.
            Guid guid = typeof(IShellItemImageFactory).GUID;
            IShellItemImageFactory factory;
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref guid, out factory) != 0 || factory == null) return null;
            IntPtr hbm = IntPtr.Zero;
            try {
                SIZE size;
                size.cx = px;
                size.cy = px;
                // Flags 0 requests the default image. The caller owns the returned HBITMAP, which
                // the finally block deletes on every path out of the try.
                if (factory.GetImage(size, 0, out hbm) != 0 || hbm == IntPtr.Zero) return null;
                BITMAP bm;
                if (GetObject(hbm, Marshal.SizeOf(typeof(BITMAP)), out bm) == 0) return null;
                int w = bm.bmWidth;
                // Bitmap heights may be negative for top-down layouts, so only the magnitude is
                // used.
                int h = Math.Abs(bm.bmHeight);
                if (w <= 0 || h <= 0) return null;
                BITMAPINFOHEADER bi = new BITMAPINFOHEADER();
                bi.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                bi.biWidth = w;
                // A negative height asks GetDIBits for top-down rows, so row 0 is the top row,
                // which is the order BitmapSource.Create expects.
                bi.biHeight = -h; // top-down
                bi.biPlanes = 1;
                bi.biBitCount = 32;
                bi.biCompression = 0; // BI_RGB
                // 32-bit rows are already 4-byte aligned, so the stride is exactly w * 4 with no
                // row padding.
                byte[] buf = new byte[w * h * 4];
                IntPtr screen = GetDC(IntPtr.Zero);
                // GetDIBits needs a device context, so the screen DC is borrowed and released at
                // once.
                int lines = GetDIBits(screen, hbm, 0, (uint)h, buf, ref bi, 0);
                ReleaseDC(IntPtr.Zero, screen);
                if (lines == 0) return null;
                // Any nonzero alpha byte means the image carries real transparency.
                bool anyAlpha = false;
                for (int at = 3; at < buf.Length; at += 4) {
                    if (buf[at] != 0) { anyAlpha = true; break; }
                }
                if (!anyAlpha) {
                    // flat legacy icon without alpha: treat it as opaque
                    for (int at = 3; at < buf.Length; at += 4) buf[at] = 255;
                } else {
                    // Premultiplied pixels never have a colour channel above their alpha, so one
                    // pixel that breaks this marks the buffer as straight alpha.
                    bool straight = false;
                    for (int at = 0; at < buf.Length; at += 4) {
                        byte a = buf[at + 3];
                        if (buf[at] > a || buf[at + 1] > a || buf[at + 2] > a) { straight = true; break; }
                    }
                    if (straight) {
                        for (int at = 0; at < buf.Length; at += 4) {
                            int a = buf[at + 3];
                            // This converts to premultiplied form. For example, a channel of 200
                            // with alpha 128 becomes 200 * 128 / 255 = 100.
                            buf[at] = (byte)(buf[at] * a / 255);
                            buf[at + 1] = (byte)(buf[at + 1] * a / 255);
                            buf[at + 2] = (byte)(buf[at + 2] * a / 255);
                        }
                    }
                }
                // The buffer is now valid Pbgra32, whichever branch ran.
                BitmapSource src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, buf, w * 4);
                // Finds the bounding box of pixels with alpha above 10, ignoring faint fringes. If
                // no pixel qualifies, maxX stays -1.
                int minX = w, minY = h, maxX = -1, maxY = -1;
                for (int y = 0; y < h; y++) {
                    int row = y * w * 4;
                    for (int x = 0; x < w; x++) {
                        if (buf[row + x * 4 + 3] > 10) {
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }
                }
                if (maxX >= 0) {
                    int cw = maxX - minX + 1;
                    int ch = maxY - minY + 1;
                    // This is the inset for the corner probes. A 256-wide box gives 8, and a
                    // 40-wide box gives max(2, 1) = 2.
                    int edge = Math.Max(2, Math.Min(cw, ch) / 32);
                    // The content counts as a square tile when it is at least 24 px on each side
                    // and all four probes, inset from the box corners, are nearly opaque.
                    bool rounded = cw >= 24 && ch >= 24
                        && buf[((minY + edge) * w + minX + edge) * 4 + 3] >= 250
                        && buf[((minY + edge) * w + maxX - edge) * 4 + 3] >= 250
                        && buf[((maxY - edge) * w + minX + edge) * 4 + 3] >= 250
                        && buf[((maxY - edge) * w + maxX - edge) * 4 + 3] >= 250;
                    int side = Math.Max(cw, ch);
                    if (rounded) {
                        // content with opaque corners is cropped to its ink and given the rounded tile shape
                        if (cw < w || ch < h) src = new CroppedBitmap(src, new System.Windows.Int32Rect(minX, minY, cw, ch));
                        src = RoundTile(src);
                    } else if (side < Math.Min(w, h) * 0.66 && side >= 8) {
                        // small content in a large frame is cropped to a square centred on it
                        int cx = (minX + maxX + 1) / 2;
                        int cy = (minY + maxY + 1) / 2;
                        // The square is centred on the content and clamped inside the image. For a
                        // 256 frame with a box spanning x 100..131, cx is 116 and left is 100.
                        int left = Math.Max(0, Math.Min(w - side, cx - side / 2));
                        int top = Math.Max(0, Math.Min(h - side, cy - side / 2));
                        src = new CroppedBitmap(src, new System.Windows.Int32Rect(left, top, side, side));
                    }
                }
                // src may be the created bitmap, a CroppedBitmap or RoundTile's render, and each
                // is frozen before it is cached.
                src.Freeze();
                return src;
            } finally {
                if (hbm != IntPtr.Zero) DeleteObject(hbm);
                // The COM factory is released even when the image could not be read.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(factory);
            }
        }

        // Fits the image into 82% of a 256 px canvas, clipped to a rounded rectangle.
        private static BitmapSource RoundTile(BitmapSource src) {
            // 209.92 is 82% of 256. A 200x100 image gets scale min(1.0496, 2.0992) = 1.0496, so it
            // fills 209.92x104.96 at (23.04, 75.52).
            double scale = Math.Min(209.92 / src.PixelWidth, 209.92 / src.PixelHeight);
            double w = src.PixelWidth * scale;
            double h = src.PixelHeight * scale;
            System.Windows.Rect rect = new System.Windows.Rect((256 - w) / 2, (256 - h) / 2, w, h);
            // The corner radius follows the shorter side, so 104.96 gives about 23.6.
            double radius = Math.Min(w, h) * 0.225;
            DrawingVisual visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (DrawingContext context = visual.RenderOpen()) {
                context.PushClip(new System.Windows.Media.RectangleGeometry(rect, radius, radius));
                context.DrawImage(src, rect);
                context.Pop();
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // The result is returned unfrozen. Load freezes it.
            return bitmap;
        }

        private static BitmapSource Tile(string kind) {
            // Widget kinds are drawn by Widgets, and all other kinds fall through to the drawn
            // tiles below.
            if (Widgets.Is(kind)) return Widgets.Render(kind);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen()) {
                Color c0;
                Color c1;
                if (kind == "start") {
                    c0 = Color.FromRgb(0x2F, 0x9B, 0xFF);
                    c1 = Color.FromRgb(0x0B, 0x5C, 0xD6);
                } else if (kind == "launchpad") {
                    c0 = Color.FromRgb(0x5A, 0x5F, 0x6E);
                    c1 = Color.FromRgb(0x2B, 0x2E, 0x38);
                } else if (kind == "desktop") {
                    c0 = Color.FromRgb(0x3D, 0xD6, 0xC4);
                    c1 = Color.FromRgb(0x12, 0x8F, 0xA8);
                } else {
                    c0 = Color.FromRgb(0xA4, 0xA8, 0xB2);
                    c1 = Color.FromRgb(0x62, 0x66, 0x72);
                }
                // An angle of 90 runs the gradient from top to bottom.
                LinearGradientBrush brush = new LinearGradientBrush(c0, c1, 90);
                // The square leaves a 22 px margin on each side, since 22 + 212 + 22 = 256, and is
                // centred on the canvas.
                System.Windows.Rect square = new System.Windows.Rect(22, 22, 212, 212);
                context.DrawRoundedRectangle(brush, null, square, 48, 48);
                LinearGradientBrush ring = new LinearGradientBrush(
                    Color.FromArgb(80, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90
                );
                context.DrawRoundedRectangle(null, new System.Windows.Media.Pen(ring, 3),
                    new System.Windows.Rect(23.5, 23.5, 209, 209), 46.5, 46.5);
                if (kind == "start") {
                    Brush glyph = Brushes.White;
                    double size = 50;
                    double gap = 8;
                    // origin is 128 - 50 - 4 = 74. The squares start at 74 and 132, and the grid
                    // spans 74 to 182, which centres it on 128.
                    double origin = 128 - size - gap / 2;
                    context.DrawRoundedRectangle(glyph, null, new System.Windows.Rect(origin, origin, size, size), 5, 5);
                    context.DrawRoundedRectangle(glyph, null, new System.Windows.Rect(origin + size + gap, origin, size, size), 5, 5);
                    context.DrawRoundedRectangle(glyph, null, new System.Windows.Rect(origin, origin + size + gap, size, size), 5, 5);
                    context.DrawRoundedRectangle(glyph, null, new System.Windows.Rect(origin + size + gap, origin + size + gap, size, size), 5, 5);
                } else if (kind == "launchpad") {
                    Color[] cells = {
                        Color.FromRgb(0xFF, 0x5F, 0x57),
                        Color.FromRgb(0xFE, 0xBC, 0x2E),
                        Color.FromRgb(0x28, 0xC8, 0x40),
                        Color.FromRgb(0x0A, 0x84, 0xFF),
                        Color.FromRgb(0xBF, 0x5A, 0xF2),
                        Color.FromRgb(0xFF, 0x9F, 0x0A),
                        Color.FromRgb(0x64, 0xD2, 0xFF),
                        Color.FromRgb(0xFF, 0x37, 0x5F),
                        Color.FromRgb(0x30, 0xD1, 0x58)
                    };
                    for (int i = 0; i < 9; i++) {
                        // The column and row starts are 62, 111 and 160. With 34 px cells, the
                        // grid spans 62 to 194, which is centred on 128.
                        double col = 62 + (i % 3) * 49;
                        double row = 62 + (i / 3) * 49;
                        context.DrawRoundedRectangle(new SolidColorBrush(cells[i]), null,
                            new System.Windows.Rect(col, row, 34, 34), 9, 9);
                    }
                } else {
                    string glyph = kind == "desktop" ? "\uE7F4" : "\uE713";
                    FormattedText text = new FormattedText(glyph, System.Globalization.CultureInfo.InvariantCulture,
                        System.Windows.FlowDirection.LeftToRight,
                        new Typeface("Segoe Fluent Icons, Segoe MDL2 Assets"), 118, Brushes.White);
                    // The glyph is centred using its measured width and height.
                    context.DrawText(text, new System.Windows.Point(128 - text.Width / 2, 128 - text.Height / 2));
                }
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Frozen so the cached master can be shared and drawn from Prepared.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
