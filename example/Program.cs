// The start. It does the host's part and no more: BepInEx's (a config folder of this run's own,
// the stand-in mods loaded first and this plug-in last) and the game's (one run, the local player
// hosting with one teammate, a few seconds of frames). Everything printed is the plug-ins' log.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
        Run.Purchases();
        Run.OpenStatsPanel();
        Run.ExtraLifeCharge();
        Run.ListShop();
        Run.TeamEffects();
        Console.WriteLine("Settings file: " + Path.Combine(config, SharedUpgradesFix.Plugin.Guid + ".cfg"));
    }
}

/// <summary>The host's part, shared with the tests.</summary>
public static class Run
{
    public const string HostId = "76561190000000001", TeammateId = "76561190000000002";
    public static PlayerAvatar Host, Teammate;
    /// <summary>Upgrades that some mod keeps as plain "playerUpgrade" stats, without REPOLib.</summary>
    public static readonly string[] StatKeyUpgrades = { "SecondChance", "TeamRadar", "PocketLight", "SpareBattery" };

    public static void LoadPlugins(string configPath, bool withSharedUpgradesPlus = true)
    {
        Paths.ConfigPath = configPath;
        Chainloader.Load(typeof(REPOLib.REPOLibPlugin));
        Chainloader.Load(typeof(ExampleMod));
        if (withSharedUpgradesPlus) Chainloader.Load(typeof(SharedUpgradesPlus.SharedUpgradesPlusPlugin));
        Chainloader.Load(typeof(WesleysEnemies.WesleysEnemiesPlugin));
        Chainloader.Load(typeof(TextUpgradesUIScale.TextUpgradesUIScalePlugin));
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
        foreach (var id in StatKeyUpgrades) StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + id] = new();
        var pun = new GameObject("PunManager");
        pun.AddComponent<PhotonView>().ViewID = 1;
        pun.AddComponent<PunManager>();
        PlayerAvatar.instance = Host = Avatar(hostPlayer, 1001);
        Teammate = Avatar(teammatePlayer, 2001);
        OpenShop();
        Hud();
    }

    /// <summary>The shop, selling an upgrade item for each vanilla upgrade and each REPOLib upgrade that has one.</summary>
    public static void OpenShop()
    {
        new GameObject("ShopManager").AddComponent<ShopManager>();
        var vanilla = StatsManager.VanillaUpgrades.Select(id =>
            new Item { name = "Item Upgrade " + Regex.Replace(id, "(?<=[a-z])(?=[A-Z])", " "), itemType = SemiFunc.itemType.upgrade });
        foreach (var item in vanilla.Concat(REPOLib.Modules.Upgrades.PlayerUpgrades.Select(u => u.Item).Where(i => i)))
            StatsManager.instance.itemDictionary[item.name] = item;
    }

    /// <summary>The host draws the shop's stock and prints it.</summary>
    public static void ListShop()
    {
        ShopManager.instance.GetAllItemsFromStatsManager();
        Console.WriteLine("Shop stock: " + string.Join(", ", ShopManager.instance.potentialItemUpgrades.Select(i => i.name)));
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

    /// <summary>
    /// SharedUpgradesPlus has read the upgrade list (its first frame in the run); the local player
    /// buys one vanilla and one REPOLib upgrade, and it shares each with the teammate once.
    /// </summary>
    public static void Purchases()
    {
        // At 100 % sharing the plug-in's highest-level reconciliation would share instead of
        // SharedUpgradesPlus; this step shows SharedUpgradesPlus' own sharing.
        var highest = Chainloader.PluginInfos[SharedUpgradesFix.Plugin.Guid].Instance.Config.Bind("Reconciliation", "MatchHighestPermanentLevel", true);
        highest.Value = false;
        try
        {
            int sent = PhotonNetwork.Outbox.Count, health = Level("playerUpgradeHealth", Teammate), pads = Level("playerUpgrade" + KneePadsUpgrade.Id, Teammate);
            Buy(Host, "PlayerHealth");
            Buy(Host, KneePadsUpgrade.Id, repoLib: true);
            Console.WriteLine($"Host bought Health and Knee Pads; Teammate got Health +{Level("playerUpgradeHealth", Teammate) - health}, Knee Pads +{Level("playerUpgrade" + KneePadsUpgrade.Id, Teammate) - pads}.");
            foreach (var e in PhotonNetwork.Outbox.Skip(sent).Where(e => e.Code == 169))
                Console.WriteLine($"Pop-up sent as event 169 to actor {string.Join(",", e.Options.TargetActors)}: {((object[])e.Content)[1]}");
        }
        finally { highest.Value = true; }
    }

    /// <summary>
    /// An upgrade item that the buyer has used, not yet applied: a vanilla one raises the level
    /// through PunManager's "Upgrade" + effect, a REPOLib one the REPOLib upgrade of that id.
    /// </summary>
    public static ItemUpgrade UpgradeItem(PlayerAvatar buyer, string effect, bool repoLib = false)
    {
        var item = new GameObject("Item Upgrade " + effect);
        var upgrade = item.AddComponent<ItemUpgrade>();
        var toggle = item.AddComponent<ItemToggle>();
        toggle.toggleState = true; toggle.playerTogglePhotonID = buyer.photonView.ViewID;
        item.AddComponent<PhotonView>().ViewID = 5000 + ++_items;
        if (repoLib) item.AddComponent<REPOLib.Modules.REPOLibItemUpgrade>().UpgradeId = effect;
        else item.AddComponent<ItemUpgradePlayer>().upgrade = effect;
        return upgrade;
    }

    private static int _items;

    /// <summary>The buyer uses an upgrade item (the purchase), which is then gone.</summary>
    public static void Buy(PlayerAvatar buyer, string effect, bool repoLib = false)
    {
        var item = UpgradeItem(buyer, effect, repoLib);
        try { item.PlayerUpgrade(); }
        finally { UnityEngine.Object.Destroy(item.gameObject); }
    }

    public static int Level(string key, PlayerAvatar player) =>
        StatsManager.instance.dictionaryOfDictionaries[key].TryGetValue(player.steamID, out var level) ? level : 0;

    /// <summary>MoreUpgrades' consumable "Extra Life", a REPOLib upgrade.</summary>
    public static REPOLib.Modules.PlayerUpgrade ExtraLife()
    {
        REPOLib.Modules.Upgrades.TryGetUpgrade("Extra Life", out var upgrade);
        return upgrade;
    }

    /// <summary>The local player picks up an Extra Life and spends one charge.</summary>
    public static void ExtraLifeCharge()
    {
        var levels = ExtraLife().PlayerDictionary;
        string Charges() => $"Host {levels[HostId]}, Teammate {levels[TeammateId]}";
        UpgradeItem(Host, "Extra Life", repoLib: true).PlayerUpgrade();
        Console.WriteLine("Extra Life picked up by Host; charges: " + Charges());
        ExtraLife().SetLevel(HostId, levels[HostId] - 1);
        Engine.Run(1f);
        Console.WriteLine("Host spends one; a second later, charges: " + Charges());
    }
}
