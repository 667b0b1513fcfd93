/*
 * Tests the host's shop filter. When the shop stock is filled from StatsManager, or an upgrade
 * stand rerolls, the filter drops any upgrade no connected player could use another copy of. That
 * covers one-and-done upgrades everyone owns, and upgrades at Max Purchase Amount, at a mod's
 * MaxLevel, at the level where a chance reaches 1, or at a level named in ShopStopsAtLevel. Copies
 * are cut to the room left above the team's lowest level. Item limits come back unchanged even
 * when the fill throws, and clients, or the host with HideFinishedUpgrades off, get the game's own
 * stock. The other tests pin the arithmetic and name matching of ShopUpgradePolicy and show that
 * EffectCeiling accepts only a Calculate that clamps amount times level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SharedUpgradesFix.Tests;

[Collection("plugin")]
public class ShopFilterTests
{
    [Fact]
    public void HostStockLeavesOutCopiesNobodyConnectedCanUse()
    {
        var items = StatsManager.instance.itemDictionary;
        var stats = StatsManager.instance.dictionaryOfDictionaries;
        var purchased = StatsManager.instance.itemsPurchased;
        Item map = items["Item Upgrade Map Player Count"], crouch = items["Item Upgrade Crouch Rest"],
            wings = items["Item Upgrade Tumble Wings"], climb = items["Item Upgrade Tumble Climb"],
            slots = items["Item Upgrade InventorySlot"], safe = items["Item Upgrade SafeTrigger"];
        Item[] used = [map, crouch, wings, climb, slots, safe];
        // Each item's three limits are saved as a tuple, so the finally block can put them back
        // one by one.
        var limits = used.Select(i => (i.maxPurchase, i.maxPurchaseAmount, i.maxAmountInShop)).ToArray();
        string[] keys = ["playerUpgradeMapPlayerCount", "playerUpgradeCrouchRest", "playerUpgradeTumbleWings", "playerUpgradeTumbleClimb", "playerUpgradeInventorySlot", "playerUpgradeSafeTrigger"];
        // Copies of every level dictionary, used in the finally block to restore both players'
        // levels.
        var levels = keys.Select(k => new Dictionary<string, int>(stats[k])).ToArray();
        var shop = ShopManager.instance;
        var stand = new GameObject("Upgrade stand").AddComponent<UpgradeStand>();
        var room = PhotonNetwork.CurrentRoom;
        var settings = (Plugin.HideFinishedUpgrades.Value, Plugin.DebugLogging.Value, Plugin.ExtraOneAndDone.Value, Plugin.ShopStopsAtLevel.Value);
        // Log lines before the mark belong to earlier tests, so Logged looks only past it.
        int mark = PluginFixture.Log.Count;
        bool Logged(string text) => PluginFixture.Log.Skip(mark).Any(line => line.Contains(text));
        // Stock runs the game's fill again on every call and counts the copies of one item, so
        // each count reflects the current settings and master.
        int Stock(Item item) { shop.GetAllItemsFromStatsManager(); return shop.potentialItemUpgrades.Count(i => i == item); }
        try
        {
            // Both players have Map Player Count and Tumble Wings (named one-and-done), both reached Crouch
            // Rest's Max Purchase Amount, SLR Inventory Slot's MaxLevel 3 and Safe Trigger's full chance
            // (0.25 a level: 4); Tumble Climb stops at 3, its lowest level is 1, 1 copy sold.
            foreach (var key in keys) { stats[key][Run.HostId] = 2; stats[key][Run.TeammateId] = 1; }
            // The teammate reaches 2 in Crouch Rest, the Max Purchase Amount set below, so both
            // players are at its cap.
            stats[keys[1]][Run.TeammateId] = 2;
            foreach (var id in new[] { Run.HostId, Run.TeammateId }) (stats[keys[4]][id], stats[keys[5]][id]) = (3, 4);
            map.maxAmountInShop = 9; crouch.maxPurchase = true; crouch.maxPurchaseAmount = 2; crouch.maxAmountInShop = 3;
            // One Tumble Climb sold. The game alone would stock 5 less 1, which is 4.
            climb.maxAmountInShop = 5; purchased[climb.name] = 1;
            Plugin.ExtraOneAndDone.Value = "Tumble Wings";
            Plugin.ShopStopsAtLevel.Value = "Tumble Climb=3";

            // Tumble Climb stops at 3 and the lowest level is 1, so there is room for 2. That is
            // below the game's 4, so 2 copies remain.
            Assert.Equal(2, Stock(climb));
            Assert.All(new[] { map, crouch, wings, slots, safe }, i => Assert.DoesNotContain(i, shop.potentialItemUpgrades));
            Assert.True(Logged("Shop stock left out Map Player Count, Crouch Rest, Tumble Wings, Inventory Slot, Safe Trigger: nobody connected can use another copy."));
            // The fill must leave Map Player Count's limits as they were before the call.
            Assert.Equal((false, 0, 9), (map.maxPurchase, map.maxPurchaseAmount, map.maxAmountInShop));
            Assert.Equal(5, climb.maxAmountInShop);

            // A stand reroll follows the same rule; it logs only under DebugLogging.
            Assert.Same(climb, stand.GetWeightedUpgradeExcluding([]));
            Assert.False(Logged("Upgrade stand reroll"));
            // The reroll filters the same way either way; DebugLogging only adds the "[debug]" log
            // line.
            Plugin.DebugLogging.Value = true;
            Assert.Same(climb, stand.GetWeightedUpgradeExcluding([]));
            Assert.True(Logged("[debug] Upgrade stand reroll left out Map Player Count, Crouch Rest, Tumble Wings, Inventory Slot, Safe Trigger"));

            // A throwing call still gets the limits back.
            items["broken"] = null;
            Assert.Throws<NullReferenceException>(shop.GetAllItemsFromStatsManager);
            items.Remove("broken");
            Assert.Equal((false, 0, 9), (map.maxPurchase, map.maxPurchaseAmount, map.maxAmountInShop));

            // A client, or the setting off: the game's own stock.
            room.SetMasterClient(room.Players[2]);
            // As a client the counts are the game's own: Map's 9, Crouch Rest's 2, Tumble Climb's
            // 4, and 1 each for the others.
            Assert.Equal((9, 2, 4, 1, 1), (Stock(map), Stock(crouch), Stock(climb), Stock(slots), Stock(safe)));
            room.SetMasterClient(room.Players[1]);
            Plugin.HideFinishedUpgrades.Value = false;
            // The host with HideFinishedUpgrades off gets the same unfiltered counts.
            Assert.Equal((9, 2, 4, 1, 1), (Stock(map), Stock(crouch), Stock(climb), Stock(slots), Stock(safe)));
            Assert.Same(map, stand.GetWeightedUpgradeExcluding([]));
        }
        finally
        {
            // Players[1] is made master again even if an assertion failed while actor 2 was
            // master.
            room.SetMasterClient(room.Players[1]);
            (Plugin.HideFinishedUpgrades.Value, Plugin.DebugLogging.Value, Plugin.ExtraOneAndDone.Value, Plugin.ShopStopsAtLevel.Value) = settings;
            items.Remove("broken");
            purchased.Remove(climb.name);
            // Limits are restored from the saved tuples, paired with the items by index.
            for (int i = 0; i < used.Length; i++) (used[i].maxPurchase, used[i].maxPurchaseAmount, used[i].maxAmountInShop) = limits[i];
            // Each live level dictionary is cleared and refilled instead of replaced, and the
            // added stand is destroyed.
            for (int i = 0; i < keys.Length; i++) { stats[keys[i]].Clear(); foreach (var l in levels[i]) stats[keys[i]][l.Key] = l.Value; }
            UnityEngine.Object.Destroy(stand.gameObject);
        }
    }

    [Fact]
    public void PolicyTakesTheLowestLimitAndTheTeamsLowestLevel()
    {
        // With the first argument true the answer is 1 whatever the limits. Otherwise the lowest
        // positive limit counts, so -1 is skipped and 3 wins; with no positive limit the answer is
        // 0.
        Assert.Equal(1, ShopUpgradePolicy.Enough(true, 5, 3));
        Assert.Equal(3, ShopUpgradePolicy.Enough(false, 0, 5, -1, 3, 4));
        Assert.Equal(0, ShopUpgradePolicy.Enough(false, 0, -2));
        // Room takes the lowest level from the limit: 5 less 3 is 2. A negative level counts as 0,
        // so 5 less 0 is 5. No levels leaves 5. Results below 0 become 0, as in 2 less 3.
        Assert.Equal(2, ShopUpgradePolicy.Room(5, [3, 7]));
        Assert.Equal(5, ShopUpgradePolicy.Room(5, [-4, 9]));
        Assert.Equal(5, ShopUpgradePolicy.Room(5, []));
        Assert.Equal(0, ShopUpgradePolicy.Room(2, [4, 3]));
        Assert.True(ShopUpgradePolicy.IsOneAndDone("Map Player Count"));
        Assert.False(ShopUpgradePolicy.IsOneAndDone("Map Zoom"));
    }

    [Fact]
    public void PolicyReadsFullChanceLevelsAndNamedLevels()
    {
        // 0.3 a level reaches 1 at the fourth level, since 3 levels give only 0.9. A chance of 1
        // is full at level 1.
        Assert.Equal(4, ShopUpgradePolicy.FullChanceAt(0.3f));
        Assert.Equal(1, ShopUpgradePolicy.FullChanceAt(1f));
        // Zero, negative and non-finite steps give 0, and so does a step so small it would take
        // 10000 levels.
        Assert.All(new[] { 0f, -1f, float.NaN, float.PositiveInfinity, 0.0001f }, p => Assert.Equal(0, ShopUpgradePolicy.FullChanceAt(p)));
        // Matching trims spaces, ignores case and a "Mod:" prefix, and accepts the stat key
        // without its space. An empty name after the prefix, or part of a name, does not match.
        Assert.True(ShopUpgradePolicy.NameMatches(" Some Mod:map zoom ", "Map Zoom", "playerUpgradeMap Zoom"));
        Assert.True(ShopUpgradePolicy.NameMatches("playerUpgradeMapZoom", "Map Zoom", "playerUpgradeMap Zoom"));
        Assert.False(ShopUpgradePolicy.NameMatches("Mod:", "Map Zoom", "playerUpgradeMap Zoom"));
        Assert.False(ShopUpgradePolicy.NameMatches("Map", "Map Zoom", "playerUpgradeMap Zoom"));
        Func<string, bool> panic = name => name == "Panic Response";
        // Entries split on ';' and ','. The unnamed one, the 0 and the x are skipped and spaces
        // around '=' are trimmed, giving 10 here.
        Assert.Equal(10, ShopUpgradePolicy.ListedLevel("=5; Panic Response=0, Panic Response=x, Panic Response = 10, Panic Response=4", panic));
        Assert.Equal(0, ShopUpgradePolicy.ListedLevel("Other=3", panic));
        Assert.Equal(0, ShopUpgradePolicy.ListedLevel(" ", panic));
    }

    [Fact]
    public void EffectCeilingAcceptsOnlyAClampedAmountTimesLevel()
    {
        // A throwaway config file with SaveOnConfigSet false, so changing values never writes to
        // disk.
        var file = new ConfigFile(System.IO.Path.Combine(PluginFixture.ConfigPath, "unused.cfg"), false) { SaveOnConfigSet = false };
        var amount = file.Bind("Safe trigger", "UpgradeAmount", 0.3f);
        int For(object target) => EffectCeiling.For(new UpgradeInfo { Target = target });
        // Clamp01(0.3 × level) first reaches 1 at level 4. With 0.5 it does so at level 2, and
        // with 0 it never does, giving 0.
        Assert.Equal(4, For(new Chance { UpgradeAmount = amount }));
        amount.Value = 0.5f;
        Assert.Equal(2, For(new Chance { UpgradeAmount = amount }));
        amount.Value = 0f;
        Assert.Equal(0, For(new Chance { UpgradeAmount = amount }));
        amount.Value = 0.5f;
        Assert.Equal(0, For(null));
        // Every other shape gives 0: no target, a Calculate only inherited, a throwing amount, a
        // scaled or unclamped product, a product with the wrong argument, or a whole-number
        // amount.
        Assert.Equal(0, For(new InheritedChance { UpgradeAmount = amount }));
        Assert.Equal(0, For(new Throwing()));
        Assert.Equal(0, For(new Scaled { UpgradeAmount = amount }));
        Assert.Equal(0, For(new Unclamped { UpgradeAmount = amount }));
        Assert.Equal(0, For(new OtherArgument { UpgradeAmount = amount }));
        Assert.Equal(0, For(new WholeAmount { UpgradeAmount = file.Bind("Safe trigger", "Whole", 1) }));
    }

    private class Chance
    {
        public ConfigEntry<float> UpgradeAmount { get; set; }
        public float Calculate(float chance, PlayerAvatar player, int level) => Mathf.Clamp01(UpgradeAmount.Value * level);
    }

    private class InheritedChance : Chance { }

    private class Throwing
    {
        public ConfigEntry<float> UpgradeAmount => throw new InvalidOperationException();
        public float Calculate(float chance, PlayerAvatar player, int level) => Mathf.Clamp01(UpgradeAmount.Value * level);
    }

    private class Scaled
    {
        public ConfigEntry<float> UpgradeAmount { get; set; }
        public float Calculate(float chance, PlayerAvatar player, int level) => Mathf.Clamp01(UpgradeAmount.Value * level * 2f);
    }

    private class Unclamped
    {
        public ConfigEntry<float> UpgradeAmount { get; set; }
        public float Calculate(float chance, PlayerAvatar player, int level) => UpgradeAmount.Value * level;
    }

    private class OtherArgument
    {
        public ConfigEntry<float> UpgradeAmount { get; set; }
        public float Calculate(float chance, PlayerAvatar player, int level) => Mathf.Clamp01(UpgradeAmount.Value * chance);
    }

    private class WholeAmount
    {
        public ConfigEntry<int> UpgradeAmount { get; set; }
        public float Calculate(float chance, PlayerAvatar player, int level) => Mathf.Clamp01(UpgradeAmount.Value * level);
    }
}
