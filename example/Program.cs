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
        Run.OpenStatsPanel();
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
        Chainloader.Load(typeof(TextUpgradesUIScale.TextUpgradesUIScalePlugin));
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
        Hud();
    }

    /// <summary>
    /// The HUD, 640 x 360, centred in a wider screen canvas (800 x 360), with the stamina panel and
    /// the upgrade list on it. Their Start runs on the next frame.
    /// </summary>
    public static void Hud()
    {
        var canvas = (RectTransform)new GameObject("Canvas", typeof(RectTransform)).transform;
        canvas.rect = new Rect(-400, -180, 800, 360);
        var hud = (RectTransform)new GameObject("HUD", typeof(RectTransform)).transform;
        hud.rect = new Rect(-320, -180, 640, 360);
        hud.parent = canvas;
        EnergyUI.Create(hud);
        StatsUI.Create(hud);
    }

    /// <summary>Opens the stats panel and prints what it shows.</summary>
    public static void OpenStatsPanel()
    {
        var panel = StatsUI.instance;
        panel.Fetch();
        Console.WriteLine($"Stats panel, font {panel.Text.fontSize:0.#}:\n{panel.Text.text}{panel.textNumbers.text}");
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
