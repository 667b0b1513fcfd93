// The start. It does the host's part and no more: BepInEx's (a config folder of this run's own,
// the stand-in mods loaded first and this plug-in last) and the game's (one run, the local player
// hosting with one teammate, a few seconds of frames). Everything printed is the plug-ins' log.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        var config = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        if (Directory.Exists(config)) Directory.Delete(config, true);
        Run.LoadPlugins(config, withSharedUpgradesPlus: !args.Contains("--without-sup"));
        Run.Start();
        Engine.Run(3f);
        Run.TeamEffects();
        Console.WriteLine("Settings file: " + Path.Combine(config, SharedUpgradesFix.Plugin.Guid + ".cfg"));
    }
}

/// <summary>The host's part, shared with the tests.</summary>
public static class Run
{
    public const string HostId = "76561190000000001", TeammateId = "76561190000000002";
    public static PlayerAvatar Host, Teammate;

    public static void LoadPlugins(string configPath, bool withSharedUpgradesPlus = true)
    {
        Paths.ConfigPath = configPath;
        Chainloader.Load(typeof(REPOLib.REPOLibPlugin));
        if (withSharedUpgradesPlus) Chainloader.Load(typeof(SharedUpgradesPlus.SharedUpgradesPlusPlugin));
        Chainloader.Load(typeof(WesleysEnemies.WesleysEnemiesPlugin));
        Chainloader.Load(typeof(MoreUpgrades.MoreUpgradesPlugin));
        Chainloader.Load(typeof(SLRUpgradePack.SLRUpgradePackPlugin));
        Chainloader.Load(typeof(SharedUpgradesFix.Plugin));
    }

    /// <summary>One run: the local player hosts a room with one teammate.</summary>
    public static void Start()
    {
        var room = new Room("run");
        var hostPlayer = new Player(1, HostId, "Host");
        var teammatePlayer = new Player(2, TeammateId, "Teammate");
        PhotonNetwork.JoinRoom(room, hostPlayer);
        room.AddPlayer(teammatePlayer);
        new GameObject("StatsManager").AddComponent<StatsManager>();
        var pun = new GameObject("PunManager");
        pun.AddComponent<PhotonView>().ViewID = 1;
        pun.AddComponent<PunManager>();
        PlayerAvatar.instance = Host = Avatar(hostPlayer, 1001);
        Teammate = Avatar(teammatePlayer, 2001);
    }

    /// <summary>MoreUpgrades' and SLRUpgradePack's team effects once each player has one level.</summary>
    public static void TeamEffects()
    {
        var density = SLRUpgradePack.SLRUpgradePackPlugin.Instance.ValuableDensity;
        var value = MoreUpgrades.MoreUpgradesPlugin.instance.GetItem("Item Value").playerUpgrade;
        foreach (var id in new[] { HostId, TeammateId }) { density.UpgradeRegister.SetLevel(id, 1); value.SetLevel(id, 1); }
        Console.WriteLine($"Team effects: SLR Valuable Density counts {density.GetTotalConnectedPlayerLevels()} levels; "
            + $"MoreUpgrades values a $100 valuable at ${MoreUpgrades.Patches.ValuableObjectPatch.DollarValueSetLogic(100f):0}.");
    }

    public static PlayerAvatar Avatar(Player owner, int viewId)
    {
        var body = new GameObject("Player " + owner.NickName);
        var view = body.AddComponent<PhotonView>();
        view.ViewID = viewId; view.Owner = owner;
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.steamID = owner.UserId; avatar.playerName = owner.NickName;
        StatsManager.instance.PlayerAdd(owner.UserId, owner.NickName);
        return avatar;
    }
}
