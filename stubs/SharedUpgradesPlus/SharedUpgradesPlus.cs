// Stand-in for the SharedUpgradesPlus mod ("SUP"), which this plug-in patches: on the host it
// shares each upgrade purchase with the other players, obeying its own settings (sharing on, a
// chance in percent, modded upgrades on, a toggle per modded upgrade, a share limit). It sees a
// purchase two ways, as SUP does: its postfix on REPOLib's PlayerUpgrade.ApplyUpgrade (modded
// level-ups) and the buyer's stat difference around ItemUpgrade.PlayerUpgrade (every upgrade, so
// a modded purchase is seen twice). Written from what the plug-in calls and patches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib.Modules;
using SharedUpgradesPlus.Models;
using SharedUpgradesPlus.Services;
using UnityEngine;

namespace SharedUpgradesPlus
{
    [BepInPlugin("Vippy.SharedUpgradesPlus", "SharedUpgradesPlus", "1.6.2")]
    public class SharedUpgradesPlusPlugin : BaseUnityPlugin
    {
        private StatsManager _run;
        private readonly HashSet<string> _seen = new();

        private void Awake()
        {
            ConfigService.Initialize(Config);
            var harmony = new Harmony("Vippy.SharedUpgradesPlus");
            harmony.Patch(AccessTools.Method(typeof(PlayerUpgrade), "ApplyUpgrade"),
                prefix: new HarmonyMethod(typeof(Patches.PlayerUpgradePatches), nameof(Patches.PlayerUpgradePatches.ApplyUpgradePrefix)),
                postfix: new HarmonyMethod(typeof(Patches.PlayerUpgradePatches), nameof(Patches.PlayerUpgradePatches.ApplyUpgradePostfix)));
            harmony.Patch(AccessTools.Method(typeof(ItemUpgrade), "PlayerUpgrade"),
                prefix: new HarmonyMethod(typeof(Patches.ItemUpgradePatches), nameof(Patches.ItemUpgradePatches.Prefix)),
                postfix: new HarmonyMethod(typeof(Patches.ItemUpgradePatches), nameof(Patches.ItemUpgradePatches.Postfix)));
        }

        // A new run reads the upgrade list; a player who joins the host's run later catches up.
        private void Update()
        {
            if (!StatsManager.instance) return;
            if (_run != StatsManager.instance) { _run = StatsManager.instance; _seen.Clear(); RegistryService.Instance.RegisterAll(); }
            var host = SemiFunc.PlayerAvatarLocal();
            foreach (var player in SemiFunc.PlayerGetAll())
            {
                var id = SemiFunc.PlayerGetSteamID(player);
                if (id == null || !_seen.Add(id) || _seen.Count == 1 || !host || player == host || !SemiFunc.IsMasterClientOrSingleplayer()) continue;
                NetworkCallbackService.LateSyncPlayer(player.photonView?.Owner, id, StatsManager.instance.FetchPlayerUpgrades(SemiFunc.PlayerGetSteamID(host)), 0);
            }
        }
    }
}

namespace SharedUpgradesPlus.Models
{
    public class UpgradeContext
    {
        public string PlayerName { get; set; }
        public string SteamID { get; set; }
    }
}

namespace SharedUpgradesPlus.Services
{
    public static class ConfigService
    {
        private static ConfigFile _config;
        private static ConfigEntry<bool> _enabled, _modded;
        private static ConfigEntry<int> _chance, _limit;
        public static Dictionary<string, ConfigEntry<bool>> upgradeToggles = new();

        internal static void Initialize(ConfigFile config)
        {
            _config = config;
            _enabled = config.Bind("General", "EnableSharedUpgrades", true, "Share upgrade purchases with the team.");
            _chance = config.Bind("General", "SharedUpgradesChance", 100, "Chance in percent that each teammate receives a shared purchase.");
            _modded = config.Bind("General", "EnableModdedUpgrades", true, "Share modded (REPOLib) upgrades too.");
            _limit = config.Bind("General", "ShareLimit", 0, "No teammate is raised past this level by sharing; 0 means no limit.");
        }

        public static bool IsSharedUpgradesEnabled() => _enabled.Value;
        public static int SharedUpgradesChancePercentage() => _chance.Value;
        public static bool IsModdedUpgradesEnabled() => _modded.Value;

        /// <summary>Vanilla upgrades are always on; a modded one follows its toggle, and one without a toggle is off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsUpgradeEnabled(string upgradeKey) =>
            RegistryService.Instance.vanillaUpgrades.ContainsKey(upgradeKey)
            || upgradeToggles.TryGetValue(upgradeKey, out var toggle) && toggle.Value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int UpgradeShareLimit(string upgradeKey) => _limit.Value;

        /// <summary>Binds a toggle for each modded upgrade the registry found; with modded upgrades off there are none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadModsIntoConfig()
        {
            upgradeToggles.Clear();
            if (!_modded.Value) return;
            foreach (var key in RegistryService.Instance.moddedUpgrades.Keys)
                upgradeToggles[key] = _config.Bind("Modded Upgrades", key.Substring("playerUpgrade".Length), true, "Share this modded upgrade.");
        }
    }

    public class RegistryService
    {
        public static readonly RegistryService Instance = new();
        public Dictionary<string, string> vanillaUpgrades = new();
        public Dictionary<string, string> moddedUpgrades = new();

        /// <summary>Every "playerUpgrade" stat of the run: the game's own, and the rest as modded.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterAll()
        {
            vanillaUpgrades.Clear(); moddedUpgrades.Clear();
            foreach (var key in StatsManager.instance.dictionaryOfDictionaries.Keys.Where(k => k.StartsWith("playerUpgrade")))
            {
                var id = key.Substring("playerUpgrade".Length);
                (StatsManager.VanillaUpgrades.Contains(id) ? vanillaUpgrades : moddedUpgrades)[key] = id;
            }
            ConfigService.LoadModsIntoConfig();
        }
    }

    public static class CompatibilityService
    {
        /// <summary>MoreUpgrades shares an upgrade itself when its "Sync Host Upgrades" or "Allow Team Upgrades" is on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSharedByMoreUpgrades(string upgradeKey)
        {
            if (!Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out var info) || info.Instance == null) return false;
            var id = upgradeKey.StartsWith("playerUpgrade") ? upgradeKey.Substring("playerUpgrade".Length) : upgradeKey;
            var config = info.Instance.Config;
            return config.Keys.Any(d => (d.Key == "Sync Host Upgrades" || d.Key == "Allow Team Upgrades")
                && (d.Section == id || d.Section.StartsWith(id + " (")) && config.TryGetEntry<bool>(d, out var entry) && entry.Value);
        }
    }

    public static class DistributionService
    {
        private static readonly System.Random Roll = new();
        private static readonly Dictionary<string, string> VanillaMethods = new()
        {
            ["Health"] = "UpgradePlayerHealth", ["Stamina"] = "UpgradePlayerEnergy", ["ExtraJump"] = "UpgradePlayerExtraJump",
            ["Launch"] = "UpgradePlayerTumbleLaunch", ["MapPlayerCount"] = "UpgradeMapPlayerCount", ["Speed"] = "UpgradePlayerSprintSpeed",
            ["Strength"] = "UpgradePlayerGrabStrength", ["Range"] = "UpgradePlayerGrabRange", ["Throw"] = "UpgradePlayerThrowStrength",
            ["CrouchRest"] = "UpgradePlayerCrouchRest", ["TumbleWings"] = "UpgradePlayerTumbleWings", ["TumbleClimb"] = "UpgradePlayerTumbleClimb",
            ["DeathHeadBattery"] = "UpgradeDeathHeadBattery"
        };
        internal static bool Distributing { get; private set; }

        /// <summary>Gives every other player the buyer's new levels of one upgrade, within the settings.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DistributeUpgrade(UpgradeContext context, string upgradeKey, int amount)
        {
            if (!ConfigService.IsSharedUpgradesEnabled() || !ConfigService.IsUpgradeEnabled(upgradeKey)) return;
            bool vanilla = VanillaMethods.ContainsKey(upgradeKey.Substring("playerUpgrade".Length));
            if (!vanilla && !ConfigService.IsModdedUpgradesEnabled() || CompatibilityService.IsSharedByMoreUpgrades(upgradeKey)) return;
            var levels = StatsManager.instance.dictionaryOfDictionaries[upgradeKey];
            int limit = ConfigService.UpgradeShareLimit(upgradeKey);
            try
            {
                Distributing = true;
                foreach (var player in SemiFunc.PlayerGetAll())
                {
                    var steamId = SemiFunc.PlayerGetSteamID(player);
                    if (steamId == context.SteamID || Roll.Next(100) >= ConfigService.SharedUpgradesChancePercentage()) continue;
                    levels.TryGetValue(steamId, out var current);
                    int target = limit > 0 ? Math.Min(current + amount, limit) : current + amount;
                    if (target <= current) continue;
                    Raise(upgradeKey, steamId, current, target);
                }
            }
            finally { Distributing = false; }
        }

        /// <summary>Vanilla upgrades go up through PunManager, modded ones through REPOLib.</summary>
        internal static void Raise(string upgradeKey, string steamId, int current, int target)
        {
            if (VanillaMethods.TryGetValue(upgradeKey.Substring("playerUpgrade".Length), out var method))
                typeof(PunManager).GetMethod(method).Invoke(PunManager.instance, new object[] { steamId, target - current });
            else RepoLibInterop.TrySetLevel(upgradeKey, steamId, target);
        }
    }

    public static class RepoLibInterop
    {
        public static bool TrySetLevel(string upgradeKey, string steamId, int level)
        {
            if (!Upgrades.TryGetUpgrade(upgradeKey.Substring("playerUpgrade".Length), out var upgrade)) return false;
            upgrade.SetLevel(steamId, level);
            return true;
        }
    }

    public static class NetworkCallbackService
    {
        /// <summary>A player who joined late is raised to the host's level of every upgrade that sharing covers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LateSyncPlayer(Photon.Realtime.Player player, string steamId, Dictionary<string, int> hostLevels, int attempt)
        {
            if (!ConfigService.IsSharedUpgradesEnabled()) return;
            foreach (var host in hostLevels)
            {
                var key = host.Key.StartsWith("playerUpgrade") ? host.Key : "playerUpgrade" + host.Key;
                if (!ConfigService.IsUpgradeEnabled(key) || !StatsManager.instance.dictionaryOfDictionaries.TryGetValue(key, out var levels)) continue;
                levels.TryGetValue(steamId, out var current);
                if (host.Value > current) DistributionService.Raise(key, steamId, current, host.Value);
            }
        }
    }
}

namespace SharedUpgradesPlus.Patches
{
    public static class PlayerUpgradePatches
    {
        public static void ApplyUpgradePrefix(PlayerUpgrade __instance, string steamId, out int __state) =>
            __state = __instance.PlayerDictionary.TryGetValue(steamId, out var level) ? level : 0;

        /// <summary>SUP's REPOLib hook: a modded level-up on the host is shared.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyUpgradePostfix(PlayerUpgrade __instance, string steamId, int level, int __state)
        {
            if (DistributionService.Distributing || !SemiFunc.IsMasterClientOrSingleplayer() || level <= __state) return;
            var buyer = SemiFunc.PlayerAvatarGetFromSteamID(steamId);
            var context = new UpgradeContext { PlayerName = buyer ? SemiFunc.PlayerGetName(buyer) : null, SteamID = steamId };
            DistributionService.DistributeUpgrade(context, "playerUpgrade" + __instance.UpgradeId, level - __state);
        }
    }

    /// <summary>SUP's fallback: the buyer's stat difference around an upgrade item's use.</summary>
    public static class ItemUpgradePatches
    {
        public static void Prefix(ItemUpgrade __instance, out Dictionary<string, int> __state)
        {
            var buyer = SemiFunc.PlayerAvatarGetFromPhotonID(__instance.GetComponent<ItemToggle>()?.playerTogglePhotonID ?? 0);
            __state = buyer && StatsManager.instance ? StatsManager.instance.FetchPlayerUpgrades(SemiFunc.PlayerGetSteamID(buyer)) : null;
        }

        public static void Postfix(ItemUpgrade __instance, Dictionary<string, int> __state)
        {
            if (__state == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var buyer = SemiFunc.PlayerAvatarGetFromPhotonID(__instance.GetComponent<ItemToggle>().playerTogglePhotonID);
            var context = new UpgradeContext { PlayerName = SemiFunc.PlayerGetName(buyer), SteamID = SemiFunc.PlayerGetSteamID(buyer) };
            foreach (var now in StatsManager.instance.FetchPlayerUpgrades(context.SteamID))
                if (__state.TryGetValue(now.Key, out var before) && now.Value > before)
                    DistributionService.DistributeUpgrade(context, now.Key, now.Value - before);
        }
    }
}
