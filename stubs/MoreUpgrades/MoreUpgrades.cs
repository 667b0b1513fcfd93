// Stand-in for the MoreUpgrades mod: it registers its own upgrades through REPOLib (each with a
// backing item of the same name and no callback), keeps three settings per upgrade in its own
// .cfg ("Sync Host Upgrades", "Allow Team Upgrades", "Scaling Factor"), copies the host's level to
// everyone for upgrades with Sync Host Upgrades on (MoreUpgradesManager.FixedUpdate), applies REPOLib
// purchases of its upgrades itself and gives the whole team the level when Allow Team Upgrades is on
// (REPOLibItemUpgradePatch), raises a valuable's value by the local player's Item Value level and
// lowers the value a valuable loses by the Item Resist level. Written from what the plug-in looks up,
// patches and reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MoreUpgrades.Classes;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace MoreUpgrades
{
    [BepInPlugin("bulletbot.moreupgrades", "MoreUpgrades", "1.0.0")]
    public class MoreUpgradesPlugin : BaseUnityPlugin
    {
        public static MoreUpgradesPlugin instance;
        public List<UpgradeItem> upgradeItems = new();

        private void Awake()
        {
            instance = this;
            foreach (var name in new[] { "Item Value", "Item Resist", "Extra Life", "Map Zoom" })
            {
                var item = new UpgradeItem { upgradeBase = new UpgradeItemBase { name = name } };
                item.configEntries["Sync Host Upgrades"] = Config.Bind(name, "Sync Host Upgrades", false, "Copy the host's level of this upgrade to everyone.");
                item.configEntries["Allow Team Upgrades"] = Config.Bind(name, "Allow Team Upgrades", false, "A purchase gives the whole team the level.");
                item.configEntries["Scaling Factor"] = Config.Bind(name, "Scaling Factor", 0.1f, "Effect of each level.");
                item.playerUpgrade = Upgrades.RegisterUpgrade(name, new Item { name = name, itemType = SemiFunc.itemType.upgrade }, null, null);
                upgradeItems.Add(item);
            }
            gameObject.AddComponent<MoreUpgradesManager>();
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(REPOLibItemUpgrade), "Upgrade"),
                prefix: new HarmonyMethod(typeof(REPOLibPatches.REPOLibItemUpgradePatch), nameof(REPOLibPatches.REPOLibItemUpgradePatch.Prefix)));
        }

        public UpgradeItem GetItem(string name)
        {
            foreach (var item in upgradeItems) if (item.upgradeBase.name == name) return item;
            return null;
        }
    }
}

namespace MoreUpgrades.Classes
{
    /// <summary>What an upgrade is made from; its name is the registered upgrade id.</summary>
    public class UpgradeItemBase
    {
        public string name;
    }

    public class UpgradeItem
    {
        public UpgradeItemBase upgradeBase;
        public PlayerUpgrade playerUpgrade;
        public Dictionary<string, ConfigEntryBase> configEntries = new();

        public T GetConfig<T>(string key) => ((ConfigEntry<T>)configEntries[key]).Value;
    }

    public class MoreUpgradesManager : MonoBehaviour
    {
        /// <summary>On every machine, each player's level of a Sync Host upgrade becomes the host's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            PlayerAvatar host = null;
            foreach (var player in SemiFunc.PlayerGetAll())
                if (PhotonNetwork.MasterClient != null && player.photonView && player.photonView.OwnerActorNr == PhotonNetwork.MasterClient.ActorNumber) host = player;
            if (!host) return;
            foreach (var item in MoreUpgradesPlugin.instance.upgradeItems)
            {
                if (!item.GetConfig<bool>("Sync Host Upgrades")) continue;
                int level = item.playerUpgrade.GetLevel(host);
                foreach (var player in SemiFunc.PlayerGetAll())
                    if (player != host && item.playerUpgrade.GetLevel(player) != level) item.playerUpgrade.ApplyUpgrade(SemiFunc.PlayerGetSteamID(player), level);
            }
        }
    }
}

namespace MoreUpgrades.REPOLibPatches
{
    public static class REPOLibItemUpgradePatch
    {
        /// <summary>A purchase of one of MoreUpgrades' upgrades goes to its own adapter instead of REPOLib's.</summary>
        internal static bool Prefix(REPOLibItemUpgrade __instance)
        {
            int viewId = __instance.GetComponent<ItemToggle>().playerTogglePhotonID;
            var buyer = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
            if (!buyer || MoreUpgradesPlugin.instance.GetItem(__instance.UpgradeId) == null || !Upgrades.TryGetUpgrade(__instance.UpgradeId, out var upgrade)) return true;
            Upgrade(upgrade, buyer, viewId);
            return false;
        }

        /// <summary>The buyer gains a level; with Allow Team Upgrades on, so does everyone else.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Upgrade(PlayerUpgrade upgrade, PlayerAvatar buyer, int viewId)
        {
            upgrade.AddLevel(SemiFunc.PlayerGetSteamID(buyer));
            if (!MoreUpgradesPlugin.instance.GetItem(upgrade.UpgradeId).GetConfig<bool>("Allow Team Upgrades")) return;
            foreach (var player in SemiFunc.PlayerGetAll())
                if (player.photonView.ViewID != viewId) upgrade.AddLevel(SemiFunc.PlayerGetSteamID(player));
        }
    }
}

namespace MoreUpgrades.Patches
{
    public static class ValuableObjectPatch
    {
        /// <summary>A valuable's value, raised by the local player's Item Value level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float DollarValueSetLogic(float value)
        {
            UpgradeItem item = MoreUpgradesPlugin.instance.GetItem("Item Value");
            int level = item.playerUpgrade.GetLevel(SemiFunc.PlayerAvatarLocal());
            return value * (1f + level * item.GetConfig<float>("Scaling Factor"));
        }
    }

    public static class PhysGrabObjectImpactDetectorPatch
    {
        /// <summary>The value a valuable loses in a hit, lowered by the given Item Resist level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ReduceValueLost(UpgradeItem item, float valueLost, int level) =>
            valueLost * Mathf.Pow(1f - item.GetConfig<float>("Scaling Factor"), level);
    }
}
