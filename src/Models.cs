/*
 * Holds the config as plain property bags serialized to JSON. AppConfig keeps the global toggles,
 * trial and weather state, plus a list of DockConfig that each describe one dock's placement, look
 * and items. The constructors set defaults only for fresh objects. DataContractJsonSerializer does
 * not run constructors when reading, so loaded objects rely on Store.Load and Store.Normalize to
 * fill nulls and replace bad numbers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace MultiDock {
public class DockConfig {
    public string Edge { get; set; }
    public int Monitor { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public bool Vertical { get; set; }
    public string Align { get; set; }
    public int IconSize { get; set; }
    public int Spacing { get; set; }
    public int EdgeGap { get; set; }
    public bool Magnify { get; set; }
    public double MagnifyScale { get; set; }
    public string Theme { get; set; }
    public bool Glass { get; set; }
    public double Opacity { get; set; }
    public double Radius { get; set; }
    public bool AutoHide { get; set; }
    public bool Labels { get; set; }
    public bool Indicators { get; set; }
    public bool ShowRunning { get; set; }
    public bool Bounce { get; set; }
    public bool Reserve { get; set; }
    public bool Previews { get; set; }
    public bool Closed { get; set; }
    public List<ItemConfig> Items { get; set; }

    /// <summary>
    /// Properties not set here keep their C# defaults. A new dock therefore starts with Vertical,
    /// AutoHide, ShowRunning and Closed false, Monitor 0, and X and Y at 0.
    /// </summary>
    public DockConfig() {
        Edge = "Bottom"; Align = "Center";
        IconSize = 48; Spacing = 6; EdgeGap = 8;
        Magnify = true; MagnifyScale = 1.6;
        Theme = "Auto"; Glass = true; Opacity = 0.45; Radius = 0.5;
        Labels = true; Indicators = true; Bounce = true;
        Reserve = true; Previews = true;
        Items = new List<ItemConfig>();
    }
}

public class AppConfig {
    public int Version { get; set; }
    public List<DockConfig> Docks { get; set; }
    public bool HideTaskbar { get; set; }
    public bool TaskbarTouched { get; set; }
    public bool TaskbarWasAutoHide { get; set; }
    public bool Hotkey { get; set; }
    public bool DocksHidden { get; set; }
    public bool Island { get; set; }
    public bool IslandNotes { get; set; }
    public bool Spotlight { get; set; }
    public bool MissionControl { get; set; }
    public bool HotCorners { get; set; }
    public bool ClipboardHistory { get; set; }
    // trial + key
    public long FirstRunUtc { get; set; }
    public string LicenseKey { get; set; }
    public long LastNagUtc { get; set; }
    // saved forecast place
    public string WeatherCity { get; set; }
    public string WeatherUnit { get; set; }
    public double WeatherLat { get; set; }
    public double WeatherLon { get; set; }
    public string WeatherPlace { get; set; }
    public string WeatherCountry { get; set; }
    public string WeatherFor { get; set; }
    public long WeatherFoundAt { get; set; }

    /// <summary>
    /// Version stays 0 here; Store.Load overwrites it with Store.CurrentVersion. Load also
    /// reapplies these empty weather strings when a read file leaves them null.
    /// </summary>
    public AppConfig() {
        Docks = new List<DockConfig>();
        Hotkey = true;
        Island = true; IslandNotes = true; Spotlight = true;
        MissionControl = true; HotCorners = true;
        ClipboardHistory = true;
        WeatherCity = ""; WeatherUnit = "";
    }
}
}
