extern alias rpg;
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Rpg = rpg::SemibotRPG;

namespace SharedUpgradesFix.Tests;

[Collection("plugin")]
public class SemibotRpgPopupTests
{
    /// <summary>A share pop-up from the host arrives; true when the built-in stack draws it.</summary>
    private static bool Drawn(string text)
    {
        PhotonNetwork.Deliver(169, new object[] { "SUPFIX1", text }, PhotonNetwork.MasterClient.ActorNumber);
        Engine.Step();
        return GUI.Drawn.Any(d => d.Text == text);
    }

    /// <summary>
    /// The booted plug-in runs without Semibot RPG. Popups looks for it once per process, so this
    /// loads a plug-in under its GUID, makes Popups look again, and then takes both back.
    /// </summary>
    private static void With(Type semibotRpg, Action test)
    {
        var plugin = Chainloader.Load(semibotRpg);
        Forget();
        try { test(); }
        finally { UnityEngine.Object.Destroy(plugin.gameObject); Chainloader.PluginInfos.Remove("briletro.semibotrpg"); Forget(); }
    }

    private static void Forget()
    {
        foreach (var field in new[] { "_rpgResolved", "_rpgInstance", "_rpgNotify", "_rpgKind" })
            typeof(Popups).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    [Fact]
    public void SharePopupsUseSemibotRpgsStackWhenItCanTakeThem()
    {
        With(typeof(Rpg.SemibotRpgPlugin), () =>
        {
            Assert.False(Drawn("Host shared Rpg Speed (+1)"));
            Assert.Equal((Rpg.NotifyKind.Other, "Host shared Rpg Speed (+1)", new Color(0.45f, 0.85f, 1f), "sharedupgradesfix:Host shared Rpg Speed (+1)"),
                Rpg.RpgRuntime.Instance.Notifications.Single());
            // While its runtime is gone, the built-in stack shows them.
            UnityEngine.Object.Destroy(Rpg.RpgRuntime.Instance);
            Assert.True(Drawn("Host shared Rpg Range (+1)"));
        });
        Assert.True(Drawn("Host shared Rpg Strength (+1)"));
        // A Notify of another shape: one warning, then the built-in stack.
        With(typeof(SemibotRPG.OtherShapeRpgPlugin), () =>
        {
            Assert.True(Drawn("Host shared Rpg Health (+1)"));
            Assert.True(Drawn("Host shared Rpg Stamina (+1)"));
            Assert.Single(PluginFixture.Log, line => line.Contains("Semibot RPG is installed but its RpgRuntime.Notify wasn't found"));
        });
    }

    [Fact]
    public void AwakeWarnsWhenSharedUpgradesSlrPatchIsAlsoInstalled() =>
        Assert.True(PluginFixture.Logged("SharedUpgrades_SLRPatch is also installed. This compatibility mod replaces it"));
}

/// <summary>Loaded before the plug-in by PluginFixture.</summary>
[BepInPlugin("briletro.SharedUpgrades_SLRPatch", "SharedUpgrades_SLRPatch", "1.0.0")]
public class SlrPatchPlugin : BaseUnityPlugin { }
