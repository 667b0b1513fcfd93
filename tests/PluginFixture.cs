using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharedUpgradesFix.Tests;

/// <summary>
/// Boots the plug-in once per test process, as the example does: a config folder of its own with
/// an older settings file in it, the stand-in mods, this plug-in, then one run. Every log line is kept.
/// </summary>
public sealed class PluginFixture
{
    public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "sharedupgradesfix-tests-" + Environment.ProcessId);
    public static readonly List<string> Log = new();

    public PluginFixture()
    {
        Console.SetOut(new LogWriter(Console.Out));
        if (Directory.Exists(ConfigPath)) Directory.Delete(ConfigPath, true);
        Directory.CreateDirectory(ConfigPath);
        // Written by this plug-in under another file name, with old lists that seed options.
        File.WriteAllText(Path.Combine(ConfigPath, "old-compatibility.cfg"),
            "## Settings file was created by plugin SharedUpgradesPlus-compatibilitytweaks v1.5.2\n\n[Popups]\nPopupSeconds = 6\n");
        // Old lists of the upgrade options, naming stat-key upgrades that only the option tests look at.
        File.AppendAllText(Path.Combine(ConfigPath, "old-compatibility.cfg"),
            "\n[Overrides]\nTreatAsTeamPooled = Team Radar; PocketLight, playerUpgradeSpareBattery\nNeverTreatAsTeamPooled = pocket light, Mod:Spare Battery\n\n[Reconciliation]\nExcludedUpgrades = sparebattery, OldLantern\n");
        File.WriteAllText(Path.Combine(ConfigPath, "other.cfg"),
            "## Settings file was created by plugin SomeOtherPlugin v1.0.0\n\n[Popups]\nPopupSeconds = 9\n");
        BepInEx.Paths.ConfigPath = ConfigPath;
        BepInEx.Bootstrap.Chainloader.Load(typeof(SlrPatchPlugin)); // installed alongside, so Awake warns
        Run.LoadPlugins(ConfigPath);
        Run.Start();
        UnityEngine.Engine.Run(1f);
    }

    public static bool Logged(string text) => Log.Any(line => line.Contains(text));

    private sealed class LogWriter(TextWriter inner) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void WriteLine(string value) { lock (Log) Log.Add(value); inner.WriteLine(value); }
    }
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
