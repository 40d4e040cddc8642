using System;
using System.IO;
using Microsoft.Win32;
using MultiDock;

namespace MultiDock.Tests
{
    // Store.Cfg, the config folder variable and the registry clock are process-wide, so every
    // class that touches them joins this collection and runs one test at a time.
    [Xunit.CollectionDefinition("Global state")]
    public class GlobalState
    {
    }

    // Each test gets an empty config folder, no registry clock and no loaded config: a first start.
    public abstract class Sandbox : IDisposable
    {
        const string RegPath = @"Software\MultiDock";
        protected readonly string Dir;

        protected Sandbox()
        {
            Dir = Path.Combine(Path.GetTempPath(), "multidock-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("MULTIDOCK_CONFIG_DIR", Dir);
            Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
            Store.Cfg = null;
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
            Environment.SetEnvironmentVariable("MULTIDOCK_CONFIG_DIR", null);
            Directory.Delete(Dir, true);
        }

        // writes config.json as an older program would have left it, then starts as Program does
        protected static bool LoadFile(string json)
        {
            File.WriteAllText(Store.FilePath, json);
            return Store.Load();
        }
    }
}
