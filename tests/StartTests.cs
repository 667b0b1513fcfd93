/*
 * Checks start-up. Awake writes every setting key to the plug-in's config file, adds its
 * components and listens for events 169/170. Without SharedUpgradesPlus only client support
 * starts; that case runs in its own process, because the plug-in boots once per process. Settings
 * from an old file the plug-in wrote are carried over and that file is removed, while another
 * plug-in's file is left alone. Voodoo doll damage is reversed while ReverseDamage is on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using WesleysEnemies;
using Xunit;

namespace SharedUpgradesFix.Tests;

[Collection("plugin")]
public class StartTests
{
    /// <summary>
    /// The file is read again on every use, so each check sees what was last saved.
    /// </summary>
    private static string Settings => File.ReadAllText(Path.Combine(PluginFixture.ConfigPath, Plugin.Guid + ".cfg"));

    [Fact]
    public void AwakeBindsSettingsAddsComponentsAndListens()
    {
        // Each key must start a line and be followed by " = ", so a key that appears only inside
        // another line's text does not count.
        foreach (var key in new[] { "HostChargeLedger", "GrantHistoryOnJoin", "FitUpgradePanel", "SynchronizeContributions", "SLRUpgradePack",
                     "MoreUpgradesItemValue", "MoreUpgradesItemResist", "ShowTeamPooledLevels", "OnlyShareRealPurchases", "ShareEachPurchaseOnce",
                     "SkipTeamPooledUpgrades", "CapAtModMaxLevel", "ShareMoreUpgradesSyncHostUpgrades", "SendSharePopups", "ShowSharePopups",
                     "PopupSeconds", "HideFinishedUpgrades", "ExtraOneAndDoneUpgrades", "ShopStopsAtLevel", "DebugLogging",
                     "MatchHighestPermanentLevel", "CheckSeconds", "ReverseDamage" })
            Assert.Contains("\n" + key + " = ", Settings);
        var plugin = Chainloader.PluginInfos[Plugin.Guid].Instance;
        Assert.NotNull(plugin.GetComponent<Popups>());
        Assert.NotNull(plugin.GetComponent<HostRules>());
        Assert.NotNull(plugin.GetComponent<HighestSync>());
        Assert.NotNull(plugin.GetComponent<TeamContributionSync>());
        Assert.NotNull(plugin.GetComponent<TeamUpgradeDisplay>());
        Assert.NotNull(plugin.GetComponent<ChargeLedger>());
        Assert.NotNull(plugin.GetComponent<UpgradePanelRefresh>());
        Assert.True(PluginFixture.Logged("Ready. Sharing uses events 169/170"));
        // Net's handler is on the room: a pop-up from the master client shows.
        PhotonNetwork.Deliver(169, new object[] { "SUPFIX1", "listening" }, PhotonNetwork.MasterClient.ActorNumber);
        Engine.Step();
        Assert.Contains(GUI.Drawn, d => d.Text == "listening");
    }

    [Fact]
    public void WithoutSharedUpgradesPlusOnlyClientSupportStarts()
    {
        // The plug-in boots once per process, so this start runs the example in a process of its own.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "example.dll"), "--without-sup"]) { RedirectStandardOutput = true };
        using var example = Process.Start(start);
        // The output is read to the end before WaitForExit, so the child process cannot block on a
        // full output pipe while the test waits for it.
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        Assert.Contains("Client support ready. SharedUpgradesPlus is required on the host", output);
        Assert.DoesNotContain("Ready. Sharing uses events", output);
    }

    [Fact]
    public void SettingsWrittenForThisPluginAreCarriedOver()
    {
        Assert.True(PluginFixture.Logged("Carried over existing settings from old-compatibility.cfg."));
        Assert.False(File.Exists(Path.Combine(PluginFixture.ConfigPath, "old-compatibility.cfg")));
        // 6 came from the old file; the new file has it saved under the same key.
        Assert.Equal(6f, Plugin.PopupSeconds.Value);
        Assert.Contains("PopupSeconds = 6", Settings);
        // A file that another plug-in wrote is left alone.
        Assert.StartsWith("## Settings file was created by plugin SomeOtherPlugin", File.ReadAllText(Path.Combine(PluginFixture.ConfigPath, "other.cfg")));
    }

    [Fact]
    public void VoodooDollDamageIsReversedWhileTheSettingIsOn()
    {
        var doll = new GameObject("Voodoo doll").AddComponent<VoodooDoll>();
        // With ReverseDamage on, the single recorded hit goes to the first player passed, with the
        // full 5.
        doll.DamagePlayer(Run.Host, Run.Teammate, 5);
        Assert.Equal((Run.Host, 5), doll.Hits.Single());
        // Binding the existing section and key returns the live entry; the finally block turns it
        // back on for later tests.
        var reverse = Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Bind("Voodoo doll", "ReverseDamage", true);
        reverse.Value = false;
        try
        {
            doll.DamagePlayer(Run.Host, Run.Teammate, 5);
            Assert.Equal((Run.Teammate, 5), doll.Hits.Last());
        }
        finally { reverse.Value = true; }
    }
}
