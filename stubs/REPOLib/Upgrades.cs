// Stand-in for the REPOLib mod: mods register upgrades through it (Upgrades.RegisterUpgrade); each
// upgrade's levels are the StatsManager dictionary of "playerUpgrade" + its id; a level set here
// goes to the other players as an upgrade event (HandleUpgradeEvent applies one that arrives); a
// REPOLibItemUpgrade on an upgrade item raises its buyer's level by one. Written from what the
// plug-in and the other stand-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "4.3.0")]
    public class REPOLibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("REPOLib").Patch(AccessTools.DeclaredMethod(typeof(StatsManager), "Awake"),
                postfix: new HarmonyMethod(typeof(Modules.Upgrades), nameof(Modules.Upgrades.AddDictionaries)));
            PhotonNetwork.NetworkingClient.EventReceived += data => { if (data.Code == Modules.Upgrades.EventCode) Modules.Upgrades.HandleUpgradeEvent(data); };
        }
    }
}

namespace REPOLib.Modules
{
    public static class Upgrades
    {
        public const byte EventCode = 110;
        private static readonly Dictionary<string, PlayerUpgrade> _playerUpgrades = new();
        public static IReadOnlyList<PlayerUpgrade> PlayerUpgrades => _playerUpgrades.Values.ToList();

        /// <summary>
        /// Registers an upgrade. startAction runs when a player's level is first applied in a run,
        /// upgradeAction on every level change.
        /// </summary>
        public static PlayerUpgrade RegisterUpgrade(string upgradeId, Item item, Action<PlayerAvatar, int> startAction, Action<PlayerAvatar, int> upgradeAction)
        {
            var upgrade = new PlayerUpgrade(upgradeId, item, startAction, upgradeAction);
            _playerUpgrades[upgradeId] = upgrade;
            if (StatsManager.instance) StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + upgradeId] = upgrade.PlayerDictionary;
            return upgrade;
        }

        public static bool TryGetUpgrade(string upgradeId, out PlayerUpgrade upgrade) => _playerUpgrades.TryGetValue(upgradeId, out upgrade);

        // Each new run's stats hold every registered upgrade, starting empty.
        internal static void AddDictionaries(StatsManager __instance)
        {
            foreach (var upgrade in _playerUpgrades.Values)
            {
                upgrade.PlayerDictionary.Clear();
                __instance.dictionaryOfDictionaries["playerUpgrade" + upgrade.UpgradeId] = upgrade.PlayerDictionary;
            }
        }

        /// <summary>Applies a level that another player sent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleUpgradeEvent(EventData eventData)
        {
            if (eventData.CustomData is not Hashtable data || data["UpgradeId"] is not string id || data["SteamId"] is not string steamId
                || data["Level"] is not int level || !_playerUpgrades.TryGetValue(id, out var upgrade)) return;
            upgrade.ApplyUpgrade(steamId, level);
        }

        internal static void Send(PlayerUpgrade upgrade, string steamId, int level)
        {
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.RaiseEvent(EventCode, new Hashtable { ["UpgradeId"] = upgrade.UpgradeId, ["SteamId"] = steamId, ["Level"] = level },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
    }

    public class PlayerUpgrade
    {
        public readonly string UpgradeId;
        public readonly Item Item;
        public readonly Dictionary<string, int> PlayerDictionary = new();
        public readonly Action<PlayerAvatar, int> StartAction;
        private readonly Action<PlayerAvatar, int> _upgradeAction;

        internal PlayerUpgrade(string upgradeId, Item item, Action<PlayerAvatar, int> startAction, Action<PlayerAvatar, int> upgradeAction)
        {
            UpgradeId = upgradeId; Item = item; StartAction = startAction; _upgradeAction = upgradeAction;
        }

        public int GetLevel(PlayerAvatar player) => player && PlayerDictionary.TryGetValue(SemiFunc.PlayerGetSteamID(player), out var level) ? level : 0;

        /// <summary>Raises a player's level here and tells the other players.</summary>
        public int AddLevel(string steamId, int amount = 1)
        {
            PlayerDictionary.TryGetValue(steamId, out var level);
            Upgrades.Send(this, steamId, level + amount);
            ApplyUpgrade(steamId, level + amount);
            return level + amount;
        }

        /// <summary>Sets a player's level here and tells the other players.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLevel(string steamId, int level)
        {
            Upgrades.Send(this, steamId, level);
            Write(steamId, level);
        }

        /// <summary>Applies a level on this machine and runs the upgrade's action.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyUpgrade(string steamId, int level) => Write(steamId, level);

        private void Write(string steamId, int level)
        {
            PlayerDictionary[steamId] = level;
            _upgradeAction?.Invoke(SemiFunc.PlayerAvatarGetFromSteamID(steamId), level);
        }
    }

    /// <summary>The component on a REPOLib upgrade item: using the item raises its buyer's level by one.</summary>
    public class REPOLibItemUpgrade : MonoBehaviour
    {
        public string UpgradeId { get; set; }

        private void Awake() { if (GetComponent<ItemUpgrade>() is { } item) item.upgradeEvent += Upgrade; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Upgrade()
        {
            var buyer = SemiFunc.PlayerAvatarGetFromPhotonID(GetComponent<ItemToggle>().playerTogglePhotonID);
            if (buyer && Upgrades.TryGetUpgrade(UpgradeId, out var upgrade)) upgrade.AddLevel(SemiFunc.PlayerGetSteamID(buyer));
        }
    }
}
