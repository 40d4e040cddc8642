/*
 * Checks Store's loading of JSON config files: the version migrations, the repair of bad values,
 * the export and import round trip, and the fallback to fresh defaults. Files are planted through
 * LoadFile and read back through Store.Cfg. Each test states the "Version" the file starts at, and
 * that number decides which migration steps run. The shared collection keeps these tests from
 * running alongside others that touch the static Store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MultiDock;
using Xunit;

namespace MultiDock.Tests
{
    [Collection("Global state")]
    public class StoreTests : Sandbox
    {
        // "|" for a divider, the Kind otherwise: enough to see where cells went
        static string Kinds(DockConfig d)
        {
            // A divider prints "|" whatever its Kind, so "app | app" reads as app, divider, app.
            return string.Join(" ", d.Items.Select(i => i.Separator ? "|" : i.Kind));
        }

        [Fact]
        public void OldFileGetsEveryMigrationAndRepair()
        {
            // A version-1 file: no Version field, 44 px icons, a theme v1 did not have, a broken
            // opacity, and toggles written off so the migrations must be what turns them on.
            bool existed = LoadFile(@"{""Docks"":[{""Edge"":""Bottom"",""IconSize"":44,""Theme"":""Dark"",""Opacity"":1.7,
                ""Reserve"":false,""Previews"":false,""Items"":[
                {""Kind"":""app"",""Name"":""Mail"",""Path"":""mail.exe""},{""Separator"":true},
                {""Kind"":""app"",""Name"":""Edge"",""Path"":""edge.exe""},{""Separator"":true}]}],
                ""Island"":false,""IslandNotes"":false,""Spotlight"":false,""MissionControl"":false,
                ""HotCorners"":false,""ClipboardHistory"":false}");

            Assert.True(existed);
            AppConfig c = Store.Cfg;
            DockConfig d = c.Docks.Single();
            // Raising Version to the current one makes the next load skip every migration, which
            // CurrentFileIsNotMigratedAgain relies on.
            Assert.Equal(Store.CurrentVersion, c.Version);
            Assert.Equal("Auto", d.Theme);
            Assert.Equal(48, d.IconSize);
            // An opacity of 1.7 is out of range and is reset to 0.45.
            Assert.Equal(0.45, d.Opacity);
            Assert.True(d.Reserve && d.Previews);
            // the widget cluster goes in front of the last divider, weather right after calendar
            Assert.Equal("app | app | w-clock w-calendar w-weather w-music |", Kinds(d));
            // Items the file gave no Name, the dividers and the added widgets alike, come out with
            // a non-null Name.
            Assert.All(d.Items, i => Assert.NotNull(i.Name));
            Assert.True(c.Island && c.IslandNotes && c.Spotlight && c.MissionControl && c.HotCorners && c.ClipboardHistory);
            Assert.Equal("", c.WeatherCity);
        }

        [Fact]
        public void CurrentFileIsNotMigratedAgain()
        {
            // Choices the user made after upgrading must survive the next start.
            LoadFile(@"{""Version"":9,""Docks"":[{""Edge"":""Bottom"",""IconSize"":44,""Theme"":""Dark"",
                ""Reserve"":false,""Previews"":false,""Items"":[{""Kind"":""app"",""Name"":""A""},{""Separator"":true}]}],
                ""Island"":false,""ClipboardHistory"":false}");

            // No migration runs at version 9, so the Dark theme, 44 px icons, false toggles and
            // the lone app-plus-divider row stay exactly as written.
            DockConfig d = Store.Cfg.Docks.Single();
            Assert.Equal("Dark", d.Theme);
            Assert.Equal(44, d.IconSize);
            Assert.False(d.Reserve || d.Previews);
            Assert.Equal("app |", Kinds(d));
            Assert.False(Store.Cfg.Island || Store.Cfg.ClipboardHistory);
        }

        [Fact]
        public void LightThemeSurvivesVersion1Rule()
        {
            LoadFile(@"{""Docks"":[{""Theme"":""Light"",""Items"":[]}]}");

            // The version-1 rule rewrites only Dark to Auto; Light stays as written.
            Assert.Equal("Light", Store.Cfg.Docks.Single().Theme);
        }

        [Fact]
        public void ClockClusterGoesToFirstAttachedDockWithItemsOnly()
        {
            // Free and empty docks are passed over; without a divider the cluster is appended;
            // later docks are left alone.
            LoadFile(@"{""Version"":3,""Docks"":[
                {""Edge"":""Free"",""Items"":[{""Kind"":""app""}]},
                {""Edge"":""Bottom"",""Items"":[]},
                {""Edge"":""Left"",""Items"":[{""Kind"":""app""}]},
                {""Edge"":""Top"",""Items"":[{""Kind"":""app""}]}]}");

            List<DockConfig> docks = Store.Cfg.Docks;
            Assert.Equal("app", Kinds(docks[0]));
            Assert.Equal("", Kinds(docks[1]));
            // The Left dock is the first attached dock with items; it had no divider, so one is
            // added between its app and the cluster.
            Assert.Equal("app | w-clock w-calendar w-weather w-music", Kinds(docks[2]));
            Assert.Equal("app", Kinds(docks[3]));
        }

        /// <summary>
        /// At version 4 weather is put right after the first clock or calendar item found; a row
        /// that already has weather is left as it is.
        /// </summary>
        [Theory]
        [InlineData("w-clock app", "w-clock w-weather app")]
        [InlineData("w-calendar w-clock", "w-calendar w-weather w-clock")]
        [InlineData("w-clock w-weather", "w-clock w-weather")]
        public void WeatherJoinsTheClockClusterOnce(string before, string after)
        {
            // Turns the space-separated kinds into JSON items, e.g. "w-clock app" becomes
            // {"Kind":"w-clock"},{"Kind":"app"}.
            string items = string.Join(",", before.Split(' ').Select(k => @"{""Kind"":""" + k + @"""}"));
            LoadFile(@"{""Version"":4,""Docks"":[{""Items"":[" + items + "]}]}");

            Assert.Equal(after, Kinds(Store.Cfg.Docks.Single()));
        }

        [Fact]
        public void NormalizeRepairsImportedDocksToTheDockDefaults()
        {
            // Import runs Normalize on whatever the file held. Out-of-range values go to the same
            // defaults a new dock has; values on the bounds are kept.
            var bad = new DockConfig
            {
                IconSize = 19, Spacing = 25, EdgeGap = -1, MagnifyScale = double.NaN, Opacity = 1.7, Radius = -0.1,
                Edge = null, Align = "", Theme = null, Items = new List<ItemConfig> { new ItemConfig() }
            };
            // Values on the bounds are kept, so the allowed ranges include them: IconSize up to
            // 128, Spacing to 24, EdgeGap to 40, MagnifyScale to 2.5, Opacity from 0 and Radius to
            // 1.
            var edge = new DockConfig { IconSize = 128, Spacing = 24, EdgeGap = 40, MagnifyScale = 2.5, Opacity = 0, Radius = 1 };
            var noItems = new DockConfig { Items = null };
            var cfg = new AppConfig { Docks = new List<DockConfig> { bad, edge, noItems } };

            Store.Normalize(cfg);

            var def = new DockConfig();
            // Comparing the nine fields as one array makes a single failure show every field that
            // went wrong at once.
            Assert.Equal(new object[] { def.IconSize, def.Spacing, def.EdgeGap, def.MagnifyScale, def.Opacity, def.Radius, def.Edge, def.Align, def.Theme },
                         new object[] { bad.IconSize, bad.Spacing, bad.EdgeGap, bad.MagnifyScale, bad.Opacity, bad.Radius, bad.Edge, bad.Align, bad.Theme });
            Assert.Equal(new object[] { 128, 24, 40, 2.5, 0.0, 1.0 },
                         new object[] { edge.IconSize, edge.Spacing, edge.EdgeGap, edge.MagnifyScale, edge.Opacity, edge.Radius });
            // A null Kind or Name on an item becomes an empty string, not the dock's default.
            Assert.Equal("", bad.Items[0].Kind);
            Assert.Equal("", bad.Items[0].Name);
            Assert.Empty(noItems.Items);

            var noDocks = new AppConfig { Docks = null };
            Store.Normalize(noDocks);
            Assert.Empty(noDocks.Docks);
        }

        // every property of a dock, so a field that stops round-tripping shows up by name
        static string Dump(object o)
        {
            // Reflects over public properties, skipping the item list, which is compared on its
            // own below; each value is shown through its ToString.
            return string.Join("; ", o.GetType().GetProperties()
                .Where(p => p.PropertyType != typeof(List<ItemConfig>))
                .Select(p => p.Name + "=" + p.GetValue(o, null)));
        }

        [Fact]
        public void ExportThenImportGivesTheSameDocks()
        {
            var free = new DockConfig
            {
                Edge = "Free", X = 120.5, Y = 40, Vertical = true, IconSize = 64, Theme = "Dark", Opacity = 0.8,
                Magnify = false, AutoHide = true, Closed = true,
                Items = new List<ItemConfig>
                {
                    new ItemConfig { Kind = "app", Name = "Mail", Path = @"C:\mail.exe", Target = "x" },
                    new ItemConfig { Separator = true, Kind = "", Name = "", Path = "" },
                    new ItemConfig { Kind = "w-clock", Name = "Clock", Path = "" }
                }
            };
            // The second dock sets only Monitor, so the round trip also covers a dock left at its
            // defaults.
            Store.Cfg = new AppConfig { Docks = new List<DockConfig> { free, new DockConfig { Monitor = 1 } } };
            string file = Path.Combine(Dir, "MultiDock settings.json");

            // the second export replaces the first file in place
            Store.Write(file);
            Store.Write(file);
            AppConfig back = Store.Read(file);

            // Write must leave no ".tmp" file beside the target once it is done, even when it
            // replaces an earlier export.
            Assert.False(File.Exists(file + ".tmp"));
            Assert.Equal(Store.Cfg.Docks.Select(Dump), back.Docks.Select(Dump));
            Assert.Equal(free.Items.Select(Dump), back.Docks[0].Items.Select(Dump));
        }

        /// <summary>
        /// Three unusable cases: truncated JSON, a literal null, and no file at all, since null
        /// skips the write.
        /// </summary>
        [Theory]
        [InlineData("{\"Docks\":[{\"Edge\":")]
        [InlineData("null")]
        [InlineData(null)]
        public void UnusableFileGivesFreshDefaults(string content)
        {
            if (content != null) File.WriteAllText(Store.FilePath, content);

            // Load returns false, and the fresh config is at the current version with no docks,
            // which skips the migrations.
            Assert.False(Store.Load());
            Assert.Equal(Store.CurrentVersion, Store.Cfg.Version);
            Assert.Empty(Store.Cfg.Docks);
            Assert.True(Store.Cfg.Spotlight && Store.Cfg.ClipboardHistory);
        }
    }
}
