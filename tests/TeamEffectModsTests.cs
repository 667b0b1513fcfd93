using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using MoreUpgrades;
using MoreUpgrades.Classes;
using MoreUpgrades.Patches;
using MoreUpgrades.REPOLibPatches;
using Photon.Pun;
using REPOLib.Modules;
using SharedUpgradesPlus.Services;
using SLRUpgradePack;
using UnityEngine;
using Xunit;

namespace SharedUpgradesFix.Tests;

/// <summary>MoreUpgrades and SLRUpgradePack: team-pool detection, team-effect repairs, MoreUpgrades interop, their max level.</summary>
[Collection("plugin")]
public class TeamEffectModsTests
{
    /// <summary>
    /// This dictionary is the upgrade's PlayerDictionary itself, which REPOLib put into the run's
    /// stats, so a write here is what every GetLevel reads.
    /// </summary>
    private static Dictionary<string, int> Levels(string id) => StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + id];
    private static ConfigEntry<bool> More(string id, string name) => (ConfigEntry<bool>)MoreUpgradesPlugin.instance.GetItem(id).configEntries[name];
    /// <summary>
    /// Binding the same section and key again returns the plug-in's existing entry, so setting
    /// Value here changes the live Handling setting.
    /// </summary>
    private static ConfigEntry<UpgradeHandling> Handling(string owner, string id) =>
        Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Bind($"Upgrade - {owner} - {Catalog.Pretty(id)}", id + " - Handling", UpgradeHandling.Automatic);

    /// <summary>Sets the host's and the teammate's levels; the returned action puts the old ones back.</summary>
    private static Action SetLevels(int host, int teammate, params string[] ids)
    {
        // The copies are taken before any write, so restore can remove keys that these writes add.
        var saved = ids.ToDictionary(id => id, id => new Dictionary<string, int>(Levels(id)));
        foreach (var id in ids) { Levels(id)[Run.HostId] = host; Levels(id)[Run.TeammateId] = teammate; }
        // The dictionaries are cleared and refilled in place rather than replaced, because the
        // mods hold these same objects.
        return () => { foreach (var (id, levels) in saved) { Levels(id).Clear(); foreach (var level in levels) Levels(id)[level.Key] = level.Value; } };
    }

    [Fact]
    public void CatalogNamesTheModsAndFindsTheirTeamPools()
    {
        // The bool marks the three SLR upgrades whose effect adds up every player's level.
        foreach (var (id, team) in new[] { ("ValuableDensity", true), ("ObjectValue", true), ("ObjectDurability", true), ("InventorySlot", false), ("SafeTrigger", false) })
        {
            Assert.True(Catalog.TryGet("playerUpgrade" + id, out var info));
            // Source is the owning plug-in's name and version, as written in its BepInPlugin
            // attribute.
            Assert.Equal((typeof(SLRUpgradePackPlugin).Assembly, "SLRUpgradePack 1.0.0"), (info.Owner, info.Source));
            // Pooled for its known team effect; the IL scan marks neither personal upgrade.
            Assert.Equal((team, team), (info.Pooled, info.PooledReason != null && info.PooledReason == info.TeamEffect));
        }
        // MoreUpgrades' own upgrades have no callback: MoreUpgrades is found as their owner all the same.
        foreach (var id in new[] { "Item Value", "Item Resist", "Extra Life", "Map Zoom" })
        {
            Assert.True(Catalog.TryGet("playerUpgrade" + id, out var info));
            Assert.Equal((typeof(MoreUpgradesPlugin).Assembly, "MoreUpgrades 1.0.0"), (info.Owner, info.Source));
        }
        // Written while the plug-in boots in PluginFixture.
        Assert.True(PluginFixture.Logged("Valuable Density (Team: one contribution per purchase)"));
        // The 3 is InventorySlot's default Maximum Level.
        Assert.True(PluginFixture.Logged("Inventory Slot (max 3)"));
    }

    [Fact]
    public void TeamEffectRepairsCountTheConnectedTeam()
    {
        Assert.True(PluginFixture.Logged("SLR Valuable Density: team pool resolves connected avatar upgrade IDs"));
        Assert.True(PluginFixture.Logged("MoreUpgrades Item Value: one team contribution per purchase"));
        var teammate = PhotonNetwork.CurrentRoom.Players[2];
        var density = SLRUpgradePackPlugin.Instance.ValuableDensity;
        var resist = MoreUpgradesPlugin.instance.GetItem("Item Resist");
        var restore = SetLevels(1, 2, "ValuableDensity", "Item Value", "Item Resist");
        try
        {
            // Photon's user ID differs from the Steam ID: SLR alone would count the host only.
            teammate.UserId = "photon-2";
            // Host 1 plus teammate 2 gives 3. The teammate's Photon user ID no longer matches its
            // key in the dictionary, so SLR's own lookup finds only the host's 1, as asserted
            // further down.
            Assert.Equal(3, density.GetTotalConnectedPlayerLevels());
            // Dead: still connected, but the body has no Steam ID for now.
            Run.Teammate.steamID = null;
            Assert.Equal(3, density.GetTotalConnectedPlayerLevels());
            // Item Value scales by 0.1 per level: the team's 3 levels give 100 × 1.3 = 130, and
            // the host's own level 1 gives 110.
            Assert.Equal(130f, ValuableObjectPatch.DollarValueSetLogic(100f), 0.01f);
            // Item Resist is personal (0.9 per level) until its Handling is TeamPooled.
            Assert.Equal(90f, PhysGrabObjectImpactDetectorPatch.ReduceValueLost(resist, 100f, 1), 0.01f);
            Handling("MoreUpgrades", "Item Resist").Value = UpgradeHandling.TeamPooled;
            // The call still passes level 1, yet the result is 100 × 0.9³ = 72.9, so the team's 3
            // levels are used.
            Assert.Equal(72.9f, PhysGrabObjectImpactDetectorPatch.ReduceValueLost(resist, 100f, 1), 0.01f);
            // Each repair off gives the mod's own result.
            Plugin.RepairSlrTeamIdentity.Value = Plugin.RepairMoreItemValue.Value = Plugin.RepairMoreItemResist.Value = false;
            Assert.Equal(1, density.GetTotalConnectedPlayerLevels());
            Assert.Equal(110f, ValuableObjectPatch.DollarValueSetLogic(100f), 0.01f);
            Assert.Equal(90f, PhysGrabObjectImpactDetectorPatch.ReduceValueLost(resist, 100f, 1), 0.01f);
        }
        finally
        {
            // Turned back on so that later tests see the repaired results.
            Plugin.RepairSlrTeamIdentity.Value = Plugin.RepairMoreItemValue.Value = Plugin.RepairMoreItemResist.Value = true;
            Handling("MoreUpgrades", "Item Resist").Value = UpgradeHandling.Automatic;
            // The teammate's Photon user ID and Steam ID are both put back to the ID the fixture
            // uses.
            teammate.UserId = Run.TeammateId; Run.Teammate.steamID = Run.TeammateId;
            restore();
        }
    }

    [Fact]
    public void MoreUpgradesSharingSettingsAreNarrowed()
    {
        // The plug-in reshapes MoreUpgrades' host sync and team-purchase methods with transpilers
        // registered under its GUID.
        foreach (var method in new[] { AccessTools.Method(typeof(MoreUpgradesManager), "FixedUpdate"), AccessTools.Method(typeof(REPOLibItemUpgradePatch), "Upgrade") })
            Assert.Contains(Harmony.GetPatchInfo(method).Transpilers, patch => patch.owner == Plugin.Guid);
        // A result of false means the plug-in does the sharing itself; true leaves it to
        // MoreUpgrades.
        static bool Shared(string id) => CompatibilityService.IsSharedByMoreUpgrades("playerUpgrade" + id);
        var zoom = Levels("Map Zoom");
        var restore = SetLevels(0, 0, "Map Zoom");
        var item = new GameObject("Item Upgrade Map Zoom");
        try
        {
            // Sync Host Upgrades alone: SUP shares the upgrade.
            More("Map Zoom", "Sync Host Upgrades").Value = true;
            Assert.False(Shared("Map Zoom"));
            foreach (var id in new[] { "Map Zoom", "Extra Life", "Item Value" }) More(id, "Allow Team Upgrades").Value = true;
            Assert.False(Shared("Map Zoom")); // the highest-level sync owns it
            Plugin.ReconcileHighest.Value = false;
            // With ReconcileHighest off, Sync Host is no longer taken over, so MoreUpgrades keeps
            // Map Zoom.
            Assert.True(Shared("Map Zoom")); // left to MoreUpgrades
            Assert.False(Shared("Extra Life")); // the ledger's
            Assert.False(Shared("Item Value")); // team-pooled
            // Turning off both settings gives Extra Life and Item Value back to MoreUpgrades as
            // well.
            Plugin.SkipTeamPooled.Value = Plugin.TrackConsumableCharges.Value = false;
            Assert.True(Shared("Extra Life") && Shared("Item Value"));

            // A purchase: MoreUpgrades gives the whole team the level, and SUP adds none.
            var toggle = item.AddComponent<ItemToggle>();
            (toggle.toggleState, toggle.playerTogglePhotonID) = (true, Run.Host.photonView.ViewID);
            // The buyer is set on the ItemToggle before REPOLibItemUpgrade is added, because the
            // purchase reads playerTogglePhotonID to find the buyer.
            var upgrade = item.AddComponent<ItemUpgrade>();
            item.AddComponent<REPOLibItemUpgrade>().UpgradeId = "Map Zoom";
            upgrade.PlayerUpgrade();
            // Allow Team Upgrades raised the teammate to 1 along with the host; a second share
            // from the plug-in would have made it 2.
            Assert.Equal((1, 1), (zoom[Run.HostId], zoom[Run.TeammateId]));
            // Sync Host Upgrades copies the host's level to everyone...
            zoom[Run.TeammateId] = 3;
            // One step runs MoreUpgradesManager.FixedUpdate, which sets the teammate's 3 back to
            // the host's 1.
            Engine.Step();
            Assert.Equal(1, zoom[Run.TeammateId]);
            // ...but not for an excluded upgrade...
            Handling("MoreUpgrades", "Map Zoom").Value = UpgradeHandling.Consumable;
            zoom[Run.TeammateId] = 3;
            Engine.Step();
            // With Handling set to Consumable the sync leaves the teammate's 3 in place.
            Assert.Equal(3, zoom[Run.TeammateId]);
            // ...nor on a client that has no host rules yet.
            Handling("MoreUpgrades", "Map Zoom").Value = UpgradeHandling.Automatic;
            // The teammate becomes master, so this machine acts as a client.
            PhotonNetwork.CurrentRoom.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
            Engine.Step();
            // No sync runs while this machine is a client, so the host keeps 1 instead of taking
            // the teammate's 3.
            Assert.Equal(1, zoom[Run.HostId]);
        }
        finally
        {
            // The local player is made master again before the other settings are put back.
            PhotonNetwork.CurrentRoom.SetMasterClient(PhotonNetwork.LocalPlayer);
            UnityEngine.Object.Destroy(item);
            foreach (var id in new[] { "Map Zoom", "Extra Life", "Item Value" }) More(id, "Allow Team Upgrades").Value = false;
            More("Map Zoom", "Sync Host Upgrades").Value = false;
            Handling("MoreUpgrades", "Map Zoom").Value = UpgradeHandling.Automatic;
            Plugin.ReconcileHighest.Value = Plugin.SkipTeamPooled.Value = Plugin.TrackConsumableCharges.Value = true;
            restore();
        }
    }

    [Fact]
    public void ShareLimitStopsAtTheModsMaxLevel()
    {
        // The share limit equals InventorySlot's Maximum Level while CapAtModMaxLevel is on.
        Assert.Equal(3, ConfigService.UpgradeShareLimit("playerUpgradeInventorySlot"));
        Plugin.CapAtModMaxLevel.Value = false;
        // With the cap off the limit is 0; finally turns the cap back on for later tests.
        try { Assert.Equal(0, ConfigService.UpgradeShareLimit("playerUpgradeInventorySlot")); }
        finally { Plugin.CapAtModMaxLevel.Value = true; }
    }
}
