// Stand-in for the SLRUpgradePack mod: it registers its upgrades through REPOLib with callbacks on
// its own upgrade objects, which work out each effect from the levels. Three are team effects that
// add up every player's level themselves: Valuable Density over the connected players' Photon user
// IDs (GetTotalConnectedPlayerLevels), Object Value and Object Durability over the active players.
// Inventory Slot stops at its "Maximum Level"; Safe Trigger is a chance of UpgradeAmount per level.
// Written from what the plug-in looks up, patches and reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using REPOLib.Modules;
using SLRUpgradePack.UpgradeManagers;
using UnityEngine;

namespace SLRUpgradePack
{
    [BepInPlugin("SolarAaron.SLRUpgradePack", "SLRUpgradePack", "1.0.0")]
    public class SLRUpgradePackPlugin : BaseUnityPlugin
    {
        public static SLRUpgradePackPlugin Instance;
        public ValuableDensityUpgrade ValuableDensity;
        public ObjectValueUpgrade ObjectValue;
        public ObjectDurabilityUpgrade ObjectDurability;
        public InventorySlotUpgrade InventorySlot;
        public SafeTriggerUpgrade SafeTrigger;

        private void Awake()
        {
            Instance = this;
            ValuableDensity = new ValuableDensityUpgrade(Config);
            ObjectValue = new ObjectValueUpgrade(Config);
            ObjectDurability = new ObjectDurabilityUpgrade(Config);
            InventorySlot = new InventorySlotUpgrade(Config);
            SafeTrigger = new SafeTriggerUpgrade(Config);
        }
    }
}

namespace SLRUpgradePack.UpgradeManagers
{
    public abstract class UpgradeBase
    {
        public ConfigEntry<float> UpgradeAmount { get; }
        public PlayerUpgrade UpgradeRegister { get; }
        /// <summary>Each player's effect as of their last level change, by Steam ID.</summary>
        public readonly Dictionary<string, float> Effects = new();

        protected UpgradeBase(ConfigFile config, string id, float amount)
        {
            UpgradeAmount = config.Bind(id, "Upgrade Amount", amount, "Effect of each level.");
            UpgradeRegister = Upgrades.RegisterUpgrade(id, new Item { name = "Item Upgrade " + id, itemType = SemiFunc.itemType.upgrade }, LevelChanged, LevelChanged);
        }

        private void LevelChanged(PlayerAvatar player, int level)
        {
            if (player) Effects[SemiFunc.PlayerGetSteamID(player)] = Calculate(1f, player, level);
        }

        /// <summary>The effect on a base value for this player at this level.</summary>
        public abstract float Calculate(float value, PlayerAvatar player, int level);

        protected int GetTotalActivePlayerLevels()
        {
            int total = 0;
            foreach (var player in SemiFunc.PlayerGetAll()) total += UpgradeRegister.GetLevel(player);
            return total;
        }
    }

    public class ValuableDensityUpgrade : UpgradeBase
    {
        public ValuableDensityUpgrade(ConfigFile config) : base(config, "ValuableDensity", 0.1f) { }

        /// <summary>Every connected player's level, looked up by their Photon user ID.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetTotalConnectedPlayerLevels()
        {
            var levels = UpgradeRegister.PlayerDictionary;
            int total = 0;
            foreach (var player in PhotonNetwork.PlayerList)
                if (player.UserId != null && levels.TryGetValue(player.UserId, out var level)) total += level;
            return total;
        }

        public override float Calculate(float value, PlayerAvatar player, int level) => value * (1f + UpgradeAmount.Value * GetTotalConnectedPlayerLevels());
    }

    public class ObjectValueUpgrade : UpgradeBase
    {
        public ObjectValueUpgrade(ConfigFile config) : base(config, "ObjectValue", 0.1f) { }
        public override float Calculate(float value, PlayerAvatar player, int level) => value * (1f + UpgradeAmount.Value * GetTotalActivePlayerLevels());
    }

    public class ObjectDurabilityUpgrade : UpgradeBase
    {
        public ObjectDurabilityUpgrade(ConfigFile config) : base(config, "ObjectDurability", 0.1f) { }
        public override float Calculate(float value, PlayerAvatar player, int level) => value / (1f + UpgradeAmount.Value * GetTotalActivePlayerLevels());
    }

    public class InventorySlotUpgrade : UpgradeBase
    {
        public ConfigEntry<int> MaxLevel { get; }
        public InventorySlotUpgrade(ConfigFile config) : base(config, "InventorySlot", 1f) =>
            MaxLevel = config.Bind("InventorySlot", "Maximum Level", 3, "Inventory slots stop at this level.");
        public override float Calculate(float value, PlayerAvatar player, int level) => value + UpgradeAmount.Value * Math.Min(level, MaxLevel.Value);
    }

    public class SafeTriggerUpgrade : UpgradeBase
    {
        public SafeTriggerUpgrade(ConfigFile config) : base(config, "SafeTrigger", 0.25f) { }
        /// <summary>The chance that a trap is made safe.</summary>
        public override float Calculate(float value, PlayerAvatar player, int level) => Mathf.Clamp01(UpgradeAmount.Value * level);
    }
}
