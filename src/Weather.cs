/*
 * Keeps one published weather reading current by running a background loop that fetches a forecast
 * and swaps in a new WeatherState. Start launches the loop thread. The loop wakes every 15
 * seconds, or at once on Refresh, and fetches only when Wanted or a forced refresh is set and its
 * retry throttle allows. Fetch first calls Locate, which geocodes a typed city or else uses an IP
 * lookup and caches the place in the config; it then reads current, hourly and daily data from
 * Open-Meteo. The remaining static methods turn a weather code into words, a kind number, sky
 * gradient colours and a vector icon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MultiDock
{
    public static class Weather
    {
        /// <summary>
        /// Gate for automatic fetching: while false and no Refresh is pending, the loop only
        /// sleeps.
        /// </summary>
        public static volatile bool Wanted;
        /// <summary>
        /// Replaced whole by the worker thread and never edited in place; volatile so other threads
        /// see the new reference, which they should read once and keep.
        /// </summary>
        public static volatile WeatherState Current = new WeatherState();
        /// <summary>
        /// Auto-reset, so one Set ends exactly one 15-second wait early.
        /// </summary>
        private static readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Null until the first Start; once set it is never cleared, so later Start calls return
        /// early.
        /// </summary>
        private static Thread worker;
        /// <summary>
        /// Set by Refresh and cleared by the loop just before fetching; it bypasses both Wanted and
        /// the retry throttle.
        /// </summary>
        private static volatile bool force;
        /// <summary>
        /// UTC time of the last attempt, whether it succeeded or failed; MinValue makes the first
        /// check due at once.
        /// </summary>
        private static DateTime lastTry = DateTime.MinValue;

        public static void Start()
        {
            if (worker != null) return;
            worker = new Thread(Loop);
            // A background thread does not keep the process alive when the windows close.
            worker.IsBackground = true;
            worker.Start();
        }

        public static void Refresh()
        {
            // Set before the event so the woken loop already sees the flag.
            force = true;
            Start();
            wake.Set();
        }

        private static void Loop()
        {
            // OR-ing adds TLS 1.2 without dropping protocols already enabled; a platform that
            // rejects the value is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
            while (true)
            {
                if (Wanted || force)
                {
                    WeatherState have = Current;
                    double since = (DateTime.UtcNow - lastTry).TotalMinutes;
                    // Throttle: a reading younger than 60 minutes waits 20 minutes between tries,
                    // otherwise retries come every 2 minutes. Example: reading 30 minutes old,
                    // last try 10 minutes ago gives 20 > 10, so skip; no reading and last try 3
                    // minutes ago gives 2 > 3 false, so fetch.
                    if (force || !((have.Has && (DateTime.Now - have.At).TotalMinutes < 60 ? 20 : 2) > since))
                    {
                        // Cleared before the fetch, so a Refresh arriving during the fetch sets it
                        // again and triggers one more pass.
                        force = false;
                        lastTry = DateTime.UtcNow;
                        WeatherState next = null;
                        // Any exception from Locate or the forecast request is logged and then
                        // handled like a null result.
                        try { next = Fetch(); } catch (Exception e) { Program.Log("weather: " + e.Message); }
                        if (next == null)
                        {
                            // a failed refresh keeps the last good reading for up to three hours
                            if (have.Has && (DateTime.Now - have.At).TotalHours < 3) next = null;
                            else { next = new WeatherState(); next.Tried = true; }
                        }
                        // Version counts published states. When the old reading is kept, Current
                        // and its Version stay untouched.
                        if (next != null) { next.Version = have.Version + 1; Current = next; }
                    }
                }
                // Sleeps up to 15 seconds; Refresh or another Set returns early.
                wake.WaitOne(15000);
            }
        }

        // ---------- network ----------

        private static string Get(string url)
        {
            // Synchronous GET with 12-second connect and read timeouts. A non-success status
            // throws WebException from GetResponse, and the body is always decoded as UTF-8.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 12000; req.ReadWriteTimeout = 12000; req.UserAgent = "MultiDock";
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        private static Dictionary<string, object> Json(string s)
        {
            // Objects come back as Dictionary<string, object>; List accepts arrays as either
            // ArrayList or object[]. Text that is not a JSON object throws.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
        }

        private static double Num(object o)
        {
            // Null becomes 0. Strings parse with the invariant culture, so "12.5" becomes 12.5 and
            // unparseable text becomes 0. Other boxed numbers are converted directly.
            if (o == null) return 0;
            string s = o as string;
            if (s != null) { double v; double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v; }
            return Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }

        private static object At(Dictionary<string, object> d, string key)
        {
            object o;
            // A null dictionary or a missing key gives null, so chained lookups need no checks
            // between steps.
            return d != null && d.TryGetValue(key, out o) ? o : null;
        }

        /// <summary>
        /// Always returns a list, empty for a missing or non-array value, so callers' loops just
        /// run zero times.
        /// </summary>
        private static ArrayList List(Dictionary<string, object> d, string key)
        {
            object v = At(d, key);
            var a = v as ArrayList;
            if (a != null) return a;
            a = new ArrayList();
            object[] arr = v as object[];
            if (arr != null) a.AddRange(arr);
            return a;
        }

        // ---------- the actual forecast ----------

        public static bool UseCelsius
        {
            get {
                // An explicit "C" or "F" setting wins over the country rule.
                string pref = Store.Cfg.WeatherUnit ?? "";
                if (pref == "C") return true;
                if (pref == "F") return false;
                // otherwise by the country of the place
                string c = (Store.Cfg.WeatherCountry ?? "").ToUpperInvariant();
                // Only the seven listed country codes default to Fahrenheit. An empty,
                // not-yet-known country gives Celsius.
                return c != "US" && c != "BS" && c != "KY" && c != "LR" && c != "PW" && c != "FM" && c != "MH";
            }
        }

        // Works out which latitude/longitude to forecast. The manual city wins and is looked up; with
        // nothing typed, the place is found from the network location. Either way the answer is kept,
        // town and country both.
        private static bool Locate(out double lat, out double lon, out string place)
        {
            // Read on the worker thread. Coordinates are written back only on the UI thread, apart
            // from WeatherCountry.
            AppConfig cfg = Store.Cfg;
            string city = (cfg.WeatherCity ?? "").Trim();
            lat = cfg.WeatherLat; lon = cfg.WeatherLon; place = cfg.WeatherPlace ?? "";
            string country = cfg.WeatherCountry ?? "";

            // the saved place is reused until the city is changed or, when found from the network, it is a day old
            bool had = (cfg.WeatherFor ?? "\n") == city && (lat != 0 || lon != 0);
            // Example: with no city typed and a place found 5 hours ago it is reused; at 25 hours
            // it is looked up again. A typed city stays reused until its text changes.
            if (had && (city.Length > 0 || DateTime.UtcNow.Ticks - cfg.WeatherFoundAt < TimeSpan.TicksPerDay)) return true;

            if (city.Length > 0)
            {
                // count=1 asks for the single best match. The UI language localises the returned
                // name, and the city text is URL-escaped.
                var found = Json(Get("https://geocoding-api.open-meteo.com/v1/search?count=1&format=json&language=" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + "&name=" + Uri.EscapeDataString(city)));
                var hits = List(found, "results");
                // With no match, old coordinates are kept if present; otherwise false makes Fetch
                // return null.
                if (hits.Count == 0) return had;
                var first = hits[0] as Dictionary<string, object>;
                lat = Num(At(first, "latitude")); lon = Num(At(first, "longitude"));
                place = (At(first, "name") as string) ?? city;
                country = (At(first, "country_code") as string) ?? "";
            }
            else
            {
                try
                {
                    Dictionary<string, object> here = Json(Get("https://get.geojs.io/v1/ip/geo.json"));
                    lat = Num(At(here, "latitude")); lon = Num(At(here, "longitude"));
                    // The label falls back from city to region to country to empty.
                    place = (At(here, "city") as string) ?? (At(here, "region") as string) ?? (At(here, "country") as string) ?? "";
                    country = (At(here, "country_code") as string) ?? "";
                }
                catch { if (had) return true; throw; }
                // 0,0 is treated as no answer.
                if (lat == 0 && lon == 0) return had;
            }

            // the found place is saved on the UI thread
            double la = lat, lo = lon; string pl = place;
            // Set at once on this thread so UseCelsius in Fetch sees the new country before the
            // UI-thread save runs.
            cfg.WeatherCountry = country;
            try
            {
                // BeginInvoke returns immediately. If there is no Application, the exception is
                // swallowed, nothing is saved, and the next Locate looks the place up again.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                    cfg.WeatherLat = la; cfg.WeatherLon = lo; cfg.WeatherPlace = pl;
                    cfg.WeatherFor = city; cfg.WeatherFoundAt = DateTime.UtcNow.Ticks;
                    Program.SaveSoon();
                }));
            } catch { }
            return true;
        }

        private static WeatherState Fetch()
        {
            double lat, lon; string place;
            if (!Locate(out lat, out lon, out place)) return null;
            // Read after Locate so a newly found country already decides the unit.
            bool celsius = UseCelsius;
            // Coordinates are sent with at most four decimals in invariant format, so
            // comma-decimal cultures cannot break the URL. Fahrenheit also switches wind to mph;
            // otherwise the API's default units apply.
            string url = "https://api.open-meteo.com/v1/forecast?latitude=" + lat.ToString("0.####", CultureInfo.InvariantCulture) +
                "&longitude=" + lon.ToString("0.####", CultureInfo.InvariantCulture) +
                "&current=temperature_2m,apparent_temperature,relative_humidity_2m,weather_code,wind_speed_10m,is_day" +
                "&hourly=temperature_2m,weather_code,is_day&daily=weather_code,temperature_2m_max,temperature_2m_min" +
                "&timezone=auto&forecast_days=6&forecast_hours=7" + (celsius ? "" : "&temperature_unit=fahrenheit&wind_speed_unit=mph");

            var data = Json(Get(url));
            var cur = At(data, "current") as Dictionary<string, object>;
            // A response without a "current" object counts as a failed fetch.
            if (cur == null) return null;
            var w = new WeatherState();
            // At uses local time because Loop compares it with DateTime.Now.
            w.Has = true; w.Tried = true; w.Celsius = celsius; w.Place = place; w.At = DateTime.Now;
            w.Temp = Num(At(cur, "temperature_2m"));
            w.Feels = Num(At(cur, "apparent_temperature"));
            w.Humidity = (int)Math.Round(Num(At(cur, "relative_humidity_2m")));
            w.Code = (int)Num(At(cur, "weather_code"));
            w.Wind = Num(At(cur, "wind_speed_10m"));
            w.Day = Num(At(cur, "is_day")) != 0;

            var hourly = At(data, "hourly") as Dictionary<string, object>;
            var times = List(hourly, "time"); var temps = List(hourly, "temperature_2m");
            var codes = List(hourly, "weather_code"); var days = List(hourly, "is_day");
            // Stops at the shortest of the three arrays, dropping unmatched tail entries. A
            // missing is_day value counts as day.
            for (int i = 0; i < times.Count && i < temps.Count && i < codes.Count; i++)
            {
                var h = new WeatherHour();
                // With timezone=auto the times are the place's local clock without an offset. A
                // parse failure leaves Time at its default.
                DateTime.TryParse(times[i] as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out h.Time);
                h.Temp = Num(temps[i]); h.Code = (int)Num(codes[i]); h.Day = i >= days.Count || Num(days[i]) != 0;
                w.Hours.Add(h);
            }
            var daily = At(data, "daily") as Dictionary<string, object>;
            var dt = List(daily, "time"); var dc = List(daily, "weather_code"); var hi = List(daily, "temperature_2m_max"); var lo = List(daily, "temperature_2m_min");
            // A day is added only while all four arrays still have an entry.
            for (int i = 0; i < dt.Count && i < dc.Count && i < hi.Count && i < lo.Count; i++)
            {
                var d = new WeatherDay();
                DateTime.TryParse(dt[i] as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out d.Date);
                d.Code = (int)Num(dc[i]); d.Hi = Num(hi[i]); d.Lo = Num(lo[i]);
                w.Days.Add(d);
            }
            return w;
        }

        // ---------- words ----------

        public static string Deg(double t)
        {
            // Math.Round rounds halves to even: 21.5 gives "22°" and 22.5 also gives "22°".
            return Math.Round(t).ToString("0") + "°";
        }

        public static string Describe(int code)
        {
            // The values are the WMO weather codes Open-Meteo returns; any unlisted code reads
            // "Weather".
            switch (code)
            {
                case 0: return "Clear";
                case 1: return "Mostly clear";
                case 2: return "Partly cloudy";
                case 3: return "Cloudy";
                case 45: case 48: return "Fog";
                case 51: case 53: case 55: return "Drizzle";
                case 56: case 57: return "Freezing drizzle";
                case 61: return "Light rain";
                case 63: return "Rain";
                case 65: return "Heavy rain";
                case 66: case 67: return "Freezing rain";
                case 71: return "Light snow";
                case 73: case 77: return "Snow";
                case 75: return "Heavy snow";
                case 80: case 81: return "Showers";
                case 82: return "Heavy showers";
                case 85: case 86: return "Snow showers";
                case 95: return "Thunderstorm";
                case 96: case 99: return "Thunderstorm, hail";
                default: return "Weather";
            }
        }

        // 0 clear, 1 partly cloudy, 2 cloudy, 3 fog, 4 rain, 5 heavy, 6 snow, 7 storm
        public static int Kind(int code)
        {
            // Negative codes also fall into clear.
            if (code <= 1) return 0;
            if (code == 2) return 1;
            if (code == 3) return 2;
            if (code == 45 || code == 48) return 3;
            if (code >= 51 && code <= 57) return 4;
            // Rain and showers of every strength map to 5; drizzle, freezing drizzle included,
            // maps to 4.
            if ((code >= 61 && code <= 67) || (code >= 80 && code <= 82)) return 5;
            if ((code >= 71 && code <= 77) || code == 85 || code == 86) return 6;
            // Every code of 95 and above is a storm; gaps such as 10 or 90 fall through to cloudy.
            if (code >= 95) return 7;
            return 2;
        }

        public static void Sky(int code, bool day, out Color top, out Color bottom)
        {
            // Kinds 0 and 1 get a blue day sky or a navy night sky; every other kind gets grey.
            switch (Kind(code))
            {
                case 0: case 1:
                    if (day) { top = Color.FromRgb(31, 122, 232); bottom = Color.FromRgb(98, 180, 247); }
                    else { top = Color.FromRgb(10, 15, 38); bottom = Color.FromRgb(42, 56, 102); }
                    break;
                default:
                    if (day) { top = Color.FromRgb(74, 92, 114); bottom = Color.FromRgb(126, 144, 164); }
                    else { top = Color.FromRgb(21, 27, 40); bottom = Color.FromRgb(54, 65, 85); }
                    break;
            }
        }

        // ---------- drawing ----------

        private static Brush Solid(byte r, byte g, byte b)
        {
            // Frozen brushes and pens can be shared across threads and let the frozen icon image
            // freeze too.
            var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); return br;
        }
        private static Pen Round(Brush b, double w)
        {
            var p = new Pen(b, w);
            p.StartLineCap = PenLineCap.Round; p.EndLineCap = PenLineCap.Round;
            p.Freeze(); return p;
        }

        /// <summary>
        /// All sizes scale with s, the icon box width. Eight rays at 45° steps run from 0.34s to
        /// 0.45s from the centre. Since y grows downward, sin and −cos put the first ray straight
        /// up.
        /// </summary>
        private static void Sun(DrawingContext dc, double cx, double cy, double s)
        {
            Brush fill = new LinearGradientBrush(Color.FromRgb(255, 224, 90), Color.FromRgb(255, 176, 32), 90);
            Pen rays = Round(Solid(255, 204, 51), s * 0.07);
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4, dx = Math.Sin(a), dy = -Math.Cos(a);
                dc.DrawLine(rays, new System.Windows.Point(cx + dx * s * 0.34, cy + dy * s * 0.34), new System.Windows.Point(cx + dx * s * 0.45, cy + dy * s * 0.45));
            }
            dc.DrawEllipse(fill, null, new System.Windows.Point(cx, cy), s * 0.23, s * 0.23);
        }

        private static void Moon(DrawingContext dc, double cx, double cy, double s)
        {
            // Subtracting a circle shifted up and right from the disc leaves a crescent.
            var body = new CombinedGeometry(GeometryCombineMode.Exclude,
                new EllipseGeometry(new System.Windows.Point(cx, cy), s * 0.30, s * 0.30),
                new EllipseGeometry(new System.Windows.Point(cx + s * 0.15, cy - s * 0.10), s * 0.26, s * 0.26));
            dc.DrawGeometry(new LinearGradientBrush(Color.FromRgb(255, 246, 216), Color.FromRgb(232, 217, 160), 90), null, body);
        }

        private static void Cloud(DrawingContext dc, double cx, double cy, double s, bool dark)
        {
            // A rounded base plus two overlapping circles; Nonzero fill keeps the overlaps solid.
            var cloud = new GeometryGroup(); cloud.FillRule = FillRule.Nonzero;
            cloud.Children.Add(new RectangleGeometry(new Rect(cx - s * 0.40, cy - s * 0.02, s * 0.80, s * 0.26), s * 0.13, s * 0.13));
            cloud.Children.Add(new EllipseGeometry(new System.Windows.Point(cx - s * 0.14, cy - s * 0.04), s * 0.17, s * 0.17));
            cloud.Children.Add(new EllipseGeometry(new System.Windows.Point(cx + s * 0.10, cy - s * 0.08), s * 0.23, s * 0.23));
            Brush fill = dark
                ? new LinearGradientBrush(Color.FromRgb(194, 202, 214), Color.FromRgb(142, 153, 170), 90)
                : new LinearGradientBrush(Color.FromRgb(255, 255, 255), Color.FromRgb(214, 226, 240), 90);
            dc.DrawGeometry(fill, null, cloud);
        }

        // draws the symbol for a weather code
        public static void Art(DrawingContext dc, int code, bool day, double cx, double cy, double s)
        {
            switch (Kind(code))
            {
                case 0:
                    if (day) Sun(dc, cx, cy, s); else Moon(dc, cx, cy, s * 0.9);
                    break;
                case 1:
                    // The sun or moon is shrunk and moved up-left, and the cloud is drawn after it
                    // so it covers part of it.
                    if (day) Sun(dc, cx - s * 0.15, cy - s * 0.15, s * 0.72); else Moon(dc, cx - s * 0.14, cy - s * 0.16, s * 0.66);
                    Cloud(dc, cx + s * 0.06, cy + s * 0.10, s * 0.82, false);
                    break;
                case 2:
                    Cloud(dc, cx, cy, s, false);
                    break;
                default:
                    // Precipitation icons raise the cloud; bottom is where marks under it begin.
                    double top = cy - s * 0.12, bottom = cy + s * 0.20;
                    // Heavy rain and storms get the dark grey cloud.
                    Cloud(dc, cx, top, s * 0.92, Kind(code) == 7 || Kind(code) == 5);
                    // For codes that reach this branch the selector equals Kind(code).
                    switch (code <= 1 ? 0 : code == 2 ? 1 : code == 3 ? 2 : ((code == 45 || code == 48) ? 3 : Kind(code)))
                    {
                        case 3:
                            Pen fog = Round(Solid(208, 216, 226), s * 0.06);
                            dc.DrawLine(fog, new System.Windows.Point(cx - s * 0.30, bottom + s * 0.02), new System.Windows.Point(cx + s * 0.30, bottom + s * 0.02));
                            dc.DrawLine(fog, new System.Windows.Point(cx - s * 0.20, bottom + s * 0.16), new System.Windows.Point(cx + s * 0.20, bottom + s * 0.16));
                            break;
                        case 4: case 5:
                            Pen rain = Round(Solid(90, 200, 250), s * 0.06);
                            // Drizzle draws two short slanted streaks, rain three longer ones.
                            // With n = 3 the offsets are −0.22s, 0 and 0.22s; with n = 2 they are
                            // ±0.11s.
                            int n = Kind(code) == 4 ? 2 : 3;
                            for (int i = 0; i < n; i++)
                            {
                                double x = cx + (i - (n - 1) / 2.0) * s * 0.22;
                                dc.DrawLine(rain, new System.Windows.Point(x + s * 0.04, bottom), new System.Windows.Point(x - s * 0.04, bottom + s * (Kind(code) == 4 ? 0.10 : 0.18)));
                            }
                            break;
                        case 6:
                            for (int i = 0; i < 3; i++)
                            {
                                // Three flakes, the middle one lower.
                                double x = cx + (i - 1) * s * 0.22, y = bottom + s * (i == 1 ? 0.14 : 0.05);
                                dc.DrawEllipse(Brushes.White, null, new System.Windows.Point(x, y), s * 0.05, s * 0.05);
                            }
                            break;
                        case 7:
                            // A closed six-point polygon forms the lightning bolt, filled yellow.
                            StreamGeometry bolt = new StreamGeometry();
                            using (StreamGeometryContext ctx = bolt.Open())
                            {
                                ctx.BeginFigure(new System.Windows.Point(cx + s * 0.06, bottom - s * 0.10), true, true);
                                ctx.LineTo(new System.Windows.Point(cx - s * 0.12, bottom + s * 0.10), true, true);
                                ctx.LineTo(new System.Windows.Point(cx - s * 0.01, bottom + s * 0.10), true, true);
                                ctx.LineTo(new System.Windows.Point(cx - s * 0.07, bottom + s * 0.28), true, true);
                                ctx.LineTo(new System.Windows.Point(cx + s * 0.13, bottom + s * 0.04), true, true);
                                ctx.LineTo(new System.Windows.Point(cx + s * 0.02, bottom + s * 0.04), true, true);
                            }
                            bolt.Freeze();
                            dc.DrawGeometry(Solid(255, 214, 10), null, bolt);
                            break;
                    }
                    break;
            }
        }

        public static ImageSource Picture(int code, bool day)
        {
            var group = new DrawingGroup();
            using (DrawingContext dc = group.Open())
            {
                // The transparent 100×100 square fixes the drawing's bounds, so every icon shares
                // the same box and centre whatever its shapes cover.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 100, 100));
                Art(dc, code, day, 50, 50, 100);
            }
            // Frozen so the image can be used from any thread.
            var im = new DrawingImage(group); im.Freeze();
            return im;
        }

        public static Image Icon(int code, bool day, double size)
        {
            // The Image scales the 100-unit drawing to size.
            return new Image { Width = size, Height = size, Source = Picture(code, day) };
        }
    }

    /// <summary>
    /// One reading, replaced whole and never changed once published. A new one is safe to read
    /// before any fetch: Has and Tried are false and the lists are empty.
    /// </summary>
    public class WeatherState
    {
        public bool Has, Tried, Celsius, Day;
        public string Place = "";
        /// <summary>
        /// Local time of the fetch.
        /// </summary>
        public DateTime At;
        public double Temp, Feels, Wind;
        /// <summary>
        /// Incremented on each published state.
        /// </summary>
        public int Humidity, Code, Version;
        public List<WeatherHour> Hours = new List<WeatherHour>();
        public List<WeatherDay> Days = new List<WeatherDay>();
    }

    /// <summary>
    /// One hourly slot; Day is true when the response gave no is_day value.
    /// </summary>
    public class WeatherHour
    {
        public DateTime Time;
        public double Temp;
        public int Code;
        public bool Day;
    }

    /// <summary>
    /// One forecast day, with high and low in the unit the reading was fetched in.
    /// </summary>
    public class WeatherDay
    {
        public DateTime Date;
        public double Hi, Lo;
        public int Code;
    }
}
