/*
 * Loads, upgrades, validates and saves the app config as JSON in a per-user folder. Load reads
 * into the shared Cfg, or falls back to a fresh AppConfig when the file is missing or unreadable.
 * It then runs the version steps in order on files it did read, stamps CurrentVersion, and runs
 * Normalize. Save writes Cfg back through a temp file.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace MultiDock {

public static class Store {
    public const int CurrentVersion = 9;
    /// <summary>
    /// Null until Load runs; Load always leaves it non-null.
    /// </summary>
    public static AppConfig Cfg;

    // an environment variable can point the config somewhere other than the profile
    public static string Dir {
        get {
            // Read on every access, so a non-empty variable overrides the profile folder.
            string env = Environment.GetEnvironmentVariable("MULTIDOCK_CONFIG_DIR");
            if (!String.IsNullOrEmpty(env)) return env;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MultiDock");
        }
    }
    public static string FilePath { get { return Path.Combine(Dir, "config.json"); } }

    /// <summary>
    /// Out-of-range values are replaced by the default, not pulled to the nearest bound. With range
    /// 1.05 to 2.5, 3.0 becomes 1.6, and NaN or either infinity also becomes the default.
    /// </summary>
    private static double Clamp(double v, double lo, double hi, double def) {
        if (Double.IsNaN(v) || v < lo || v > hi) return def;
        return v;
    }

    // untrusted file: never let bad numbers reach the UI or a conversion
    public static void Normalize(AppConfig c) {
        // Deserialized objects skip their constructors, so lists and strings can arrive null.
        // These checks replace them before any loop touches them.
        if (c.Docks == null) c.Docks = new System.Collections.Generic.List<DockConfig>();
        foreach (DockConfig d in c.Docks) {
            if (d.Items == null) d.Items = new System.Collections.Generic.List<ItemConfig>();
            // Integer ranges follow the same replace-with-default rule: IconSize 200 becomes 48,
            // and Spacing -1 becomes 6.
            if (d.IconSize < 20 || d.IconSize > 128) d.IconSize = 48;
            if (d.Spacing < 0 || d.Spacing > 24) d.Spacing = 6;
            if (d.EdgeGap < 0 || d.EdgeGap > 40) d.EdgeGap = 8;
            d.MagnifyScale = Clamp(d.MagnifyScale, 1.05, 2.5, 1.6);
            d.Opacity = Clamp(d.Opacity, 0, 1, 0.45);
            d.Radius = Clamp(d.Radius, 0, 1, 0.5);
            if (String.IsNullOrEmpty(d.Edge)) d.Edge = "Bottom";
            if (String.IsNullOrEmpty(d.Align)) d.Align = "Center";
            if (String.IsNullOrEmpty(d.Theme)) d.Theme = "Auto";
            foreach (ItemConfig it in d.Items) {
                if (it.Kind == null) it.Kind = "";
                if (it.Name == null) it.Name = "";
            }
        }
    }

    public static AppConfig Read(string file) {
        using (FileStream fs = File.OpenRead(file)) {
            return new DataContractJsonSerializer(typeof(AppConfig)).ReadObject(fs) as AppConfig;
        }
    }

    // returns true when an existing config was loaded (and migrated if older)
    public static bool Load() {
        // existed is true only when the file exists and parses to a non-null object. A parse error
        // falls back to defaults and skips every migration step.
        bool existed = false;
        try {
            if (File.Exists(FilePath)) {
                Cfg = Read(FilePath);
                existed = Cfg != null;
            }
        } catch { Cfg = null; }
        if (Cfg == null) Cfg = new AppConfig();

        // Each step runs when the stored version is below its number, so a version 1 file passes
        // through all of them in order. A file with no Version field reads as 0.
        if (existed && Cfg.Version < 2) {
            foreach (DockConfig d in Cfg.Docks ?? new System.Collections.Generic.List<DockConfig>()) {
                d.Theme = d.Theme == "Light" ? "Light" : "Auto"; // v1 knew no dark mode
                if (d.IconSize == 44) d.IconSize = 48;
            }
        }
        if (existed && Cfg.Version < 3) {
            // new behaviour ships on by default rather than sitting off
            foreach (DockConfig d in Cfg.Docks ?? new System.Collections.Generic.List<DockConfig>()) {
                d.Reserve = true; d.Previews = true;
            }
        }
        if (existed && Cfg.Version < 4) {
            // the first attached dock with items gets a divider followed by the
            // clock, calendar and music cells, placed at its last divider or the end
            foreach (DockConfig d in Cfg.Docks ?? new System.Collections.Generic.List<DockConfig>()) {
                if (d.Edge == "Free" || d.Items == null || d.Items.Count == 0) continue;
                // For example, items [A, separator, B] give from = 1 and become [A, divider,
                // clock, calendar, music, separator, B]. With no separator, the block is appended
                // at the end.
                int from = d.Items.Count;
                for (int i = d.Items.Count - 1; i >= 0; i--)
                    if (d.Items[i].Separator) { from = i; break; }
                System.Collections.Generic.List<ItemConfig> inserted = new System.Collections.Generic.List<ItemConfig>();
                ItemConfig div = new ItemConfig(); div.Separator = true; div.Name = ""; div.Kind = ""; div.Path = "";
                inserted.Add(div);
                string[] kinds = { "w-clock", "w-calendar", "w-music" };
                string[] names = { "Clock", "Calendar", "Music" };
                for (int k = 0; k < kinds.Length; k++) {
                    ItemConfig w = new ItemConfig(); w.Kind = kinds[k]; w.Name = names[k]; w.Path = "";
                    inserted.Add(w);
                }
                d.Items.InsertRange(from, inserted);
                // Only the first dock that passes the filter is changed.
                break;
            }
        }
        if (existed && Cfg.Version < 5) {
            Cfg.Island = true;               // new toggles ship on, like Previews did
            // weather joins the clock cluster: insert after calendar/clock when one is present
            foreach (DockConfig d in Cfg.Docks ?? new System.Collections.Generic.List<DockConfig>()) {
                if (d.Items == null) continue;
                // Trace: [clock, calendar] sets after to 1 and then 2, so weather lands after the
                // calendar. [calendar, clock] keeps 1, because a clock only counts while after is
                // negative. A dock that already holds weather is left alone.
                int after = -1;
                for (int i = 0; i < d.Items.Count; i++) {
                    string k = d.Items[i].Kind;
                    if (k == "w-weather") { after = -1; break; }
                    if (k == "w-calendar" || (k == "w-clock" && after < 0)) after = i + 1;
                }
                if (after >= 0) {
                    ItemConfig w = new ItemConfig(); w.Kind = "w-weather"; w.Name = "Weather"; w.Path = "";
                    d.Items.Insert(after, w);
                    // Once weather is inserted, no later dock is checked.
                    break;
                }
            }
        }
        if (existed && Cfg.Version < 6) Cfg.IslandNotes = true;
        if (existed && Cfg.Version < 7) Cfg.Spotlight = true;
        if (existed && Cfg.Version < 8) { Cfg.MissionControl = true; Cfg.HotCorners = true; }
        if (existed && Cfg.Version < 9) Cfg.ClipboardHistory = true;
        if (Cfg.WeatherCity == null) Cfg.WeatherCity = "";
        if (Cfg.WeatherUnit == null) Cfg.WeatherUnit = "";
        // The upgraded config lives only in memory until Save writes it.
        Cfg.Version = CurrentVersion;
        Normalize(Cfg);
        return existed;
    }

    // write then swap, so a crash mid-write never leaves a truncated config
    public static void Write(string file) {
        string tmp = file + ".tmp";
        using (FileStream fs = File.Create(tmp)) {
            new DataContractJsonSerializer(typeof(AppConfig)).WriteObject(fs, Cfg);
        }
        // File.Move throws if the target exists, hence the delete first.
        if (File.Exists(file)) File.Delete(file);
        File.Move(tmp, file);
    }

    public static void Save() {
        try {
            // The folder may not exist on first run. Any failure in creating it or in writing is
            // swallowed, and the config stays unsaved.
            Directory.CreateDirectory(Dir);
            Write(FilePath);
        } catch { }
    }
}
}
