/*
 * Holds one dock column, either an icon or a separator. It carries the saved configuration, the
 * keys used to match running windows, the windows matched to it, and live layout and animation
 * values. IsIcon reads Cfg, so Cfg must be set.
 */
using System.Collections.Generic;

namespace MultiDock
{
    /// <summary>One column in the dock (or one separator).</summary>
    public class DockItem
    {
        public ItemConfig Cfg;
        public bool Transient;
        public string Key;
        public string IconPath;
        public string MatchExe;
        public string MatchAumid;
        public bool IsFolder;

        // Live animation state.
        public double Pos, Target, Len, Disp;
        public bool Placed;
        public int BounceLeft;

        public bool IsIcon { get { return !Cfg.Separator; } }

        public List<WinInfo> Wins = new List<WinInfo>();

        // animation state
        public double Scale = 1.0, Appear = 0.4;
        public double BounceT = -1;
    }
}
