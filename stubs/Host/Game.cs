// Stand-in for the game R.E.P.O.'s own types (its Assembly-CSharp): the run's stats and save file
// (StatsManager), upgrade purchases (PunManager, ItemUpgrade), players (PlayerAvatar, SemiFunc),
// items and the shop (Item, ShopManager, UpgradeStand) and the HUD panels (StatsUI, EnergyUI).
// Only the members that the plug-in and the other stand-ins use. Methods that the plug-in patches
// are kept from inlining so that a patch always takes effect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Photon.Pun;
using TMPro;
using UnityEngine;

public static class SemiFunc
{
    public enum itemType { item, upgrade }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static List<PlayerAvatar> PlayerGetAll() => PlayerAvatar.All.Where(p => p).ToList();
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID) => PlayerGetAll().FirstOrDefault(p => p.steamID == steamID);
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) => PlayerGetAll().FirstOrDefault(p => p.photonView && p.photonView.ViewID == photonID);
    public static int StatGetItemsPurchased(string itemName) =>
        StatsManager.instance.itemsPurchased.TryGetValue(itemName, out var count) ? count : 0;
}

/// <summary>A player's character. The local player's is PlayerAvatar.instance.</summary>
public class PlayerAvatar : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> All = new();
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string steamID;
    public string playerName;

    private void Awake() { All.Add(this); photonView = GetComponent<PhotonView>(); }
    private void OnDestroy() => All.Remove(this);
}

/// <summary>The run's stats: one dictionary of levels per stat key, each keyed by Steam ID.</summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    /// <summary>The vanilla upgrades; each has the stat key "playerUpgrade" + name.</summary>
    public static readonly string[] VanillaUpgrades =
        { "Health", "Stamina", "ExtraJump", "Launch", "MapPlayerCount", "Speed", "Strength", "Range", "Throw", "CrouchRest", "TumbleWings", "TumbleClimb", "DeathHeadBattery" };
    public static string saveFolder = Path.Combine(Path.GetTempPath(), "repo-saves");

    public SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new();
    public Dictionary<string, string> playerNames = new();
    public Dictionary<string, int> itemsPurchased = new();
    public Dictionary<string, Item> itemDictionary = new();
    public bool saveFileReady;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var name in VanillaUpgrades) dictionaryOfDictionaries["playerUpgrade" + name] = new Dictionary<string, int>();
        saveFileReady = true;
    }

    /// <summary>A player joins the run: named, and at level 0 of every upgrade.</summary>
    public void PlayerAdd(string steamID, string playerName)
    {
        playerNames[steamID] = playerName;
        foreach (var stat in dictionaryOfDictionaries.Where(d => d.Key.StartsWith("playerUpgrade"))) stat.Value.TryAdd(steamID, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Dictionary<string, int> FetchPlayerUpgrades(string steamID)
    {
        var result = new Dictionary<string, int>();
        foreach (var stat in dictionaryOfDictionaries)
            if (stat.Key.StartsWith("playerUpgrade")) result[stat.Key] = stat.Value.TryGetValue(steamID, out var level) ? level : 0;
        return result;
    }

    public void DictionaryUpdateValue(string dictionaryName, string key, int value) => dictionaryOfDictionaries[dictionaryName][key] = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        Directory.CreateDirectory(saveFolder);
        var save = new Save { Stats = dictionaryOfDictionaries, Names = playerNames, Purchased = itemsPurchased };
        File.WriteAllText(Path.Combine(saveFolder, fileName + ".json"), JsonSerializer.Serialize(save));
    }

    /// <summary>Levels are read back into the live dictionaries, which stay the same objects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        var save = JsonSerializer.Deserialize<Save>(File.ReadAllText(Path.Combine(saveFolder, fileName + ".json")));
        foreach (var stat in save.Stats)
        {
            if (!dictionaryOfDictionaries.TryGetValue(stat.Key, out var live)) dictionaryOfDictionaries[stat.Key] = live = new Dictionary<string, int>();
            live.Clear();
            foreach (var level in stat.Value) live[level.Key] = level.Value;
        }
        playerNames = save.Names; itemsPurchased = save.Purchased;
        saveFileReady = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats()
    {
        foreach (var stat in dictionaryOfDictionaries.Values) stat.Clear();
        itemsPurchased.Clear();
    }

    private sealed class Save
    {
        public SortedDictionary<string, Dictionary<string, int>> Stats { get; set; }
        public Dictionary<string, string> Names { get; set; }
        public Dictionary<string, int> Purchased { get; set; }
    }
}

/// <summary>The game's networked upgrade calls: each raises one player's level and returns it.</summary>
public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private void Awake() => instance = this;

    private static int Raise(string name, string steamID, int value)
    {
        var levels = StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + name];
        levels.TryGetValue(steamID, out var level);
        return levels[steamID] = level + value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerHealth(string _steamID, int value = 1) => Raise("Health", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerEnergy(string _steamID, int value = 1) => Raise("Stamina", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerExtraJump(string _steamID, int value = 1) => Raise("ExtraJump", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerTumbleLaunch(string _steamID, int value = 1) => Raise("Launch", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradeMapPlayerCount(string _steamID, int value = 1) => Raise("MapPlayerCount", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerSprintSpeed(string _steamID, int value = 1) => Raise("Speed", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerGrabStrength(string _steamID, int value = 1) => Raise("Strength", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerGrabRange(string _steamID, int value = 1) => Raise("Range", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerThrowStrength(string _steamID, int value = 1) => Raise("Throw", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerCrouchRest(string _steamID, int value = 1) => Raise("CrouchRest", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerTumbleWings(string _steamID, int value = 1) => Raise("TumbleWings", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerTumbleClimb(string _steamID, int value = 1) => Raise("TumbleClimb", _steamID, value);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradeDeathHeadBattery(string _steamID, int value = 1) => Raise("DeathHeadBattery", _steamID, value);
}

/// <summary>An item kind as the shop knows it.</summary>
public class Item : UnityEngine.Object
{
    public SemiFunc.itemType itemType;
    public bool maxPurchase;
    public int maxPurchaseAmount;
    public int maxAmountInShop = 1;
}

/// <summary>Who used an item: the Photon view ID of their avatar.</summary>
public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID;
}

/// <summary>An upgrade item. Using it is the purchase: it fires the effect wired to upgradeEvent.</summary>
public class ItemUpgrade : MonoBehaviour
{
    public bool isPlayerUpgrade = true;
    public Action upgradeEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerUpgrade() => upgradeEvent?.Invoke();
}

/// <summary>A vanilla upgrade item's effect: its buyer's level goes up through PunManager's Upgrade{upgrade}.</summary>
public class ItemUpgradePlayer : MonoBehaviour
{
    public string upgrade;
    private void Awake() { if (GetComponent<ItemUpgrade>() is { } item) item.upgradeEvent += Upgrade; }

    private void Upgrade()
    {
        var buyer = SemiFunc.PlayerAvatarGetFromPhotonID(GetComponent<ItemToggle>().playerTogglePhotonID);
        typeof(PunManager).GetMethod("Upgrade" + upgrade).Invoke(PunManager.instance, new object[] { SemiFunc.PlayerGetSteamID(buyer), 1 });
    }
}

/// <summary>The shop: its stock is drawn from StatsManager's items.</summary>
public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItemUpgrades = new();
    private void Awake() => instance = this;

    /// <summary>Copies still on sale: sold out once maxPurchase allows no more, at most maxAmountInShop in all.</summary>
    internal static int Copies(Item item)
    {
        int purchased = SemiFunc.StatGetItemsPurchased(item.name);
        int copies = item.maxAmountInShop - purchased;
        if (item.maxPurchase) copies = Math.Min(copies, item.maxPurchaseAmount - purchased);
        return Math.Max(0, copies);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItemUpgrades.Clear();
        foreach (var item in StatsManager.instance.itemDictionary.Values.Where(i => i.itemType == SemiFunc.itemType.upgrade))
            for (int i = Copies(item); i > 0; i--) potentialItemUpgrades.Add(item);
    }
}

/// <summary>An upgrade stand in the level: rerolls pick one upgrade that is still on sale.</summary>
public class UpgradeStand : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item GetWeightedUpgradeExcluding(List<Item> excluded)
    {
        // The weight is the number of copies still on sale; ties go to the first name.
        return StatsManager.instance.itemDictionary.Values
            .Where(i => i.itemType == SemiFunc.itemType.upgrade && (excluded == null || !excluded.Contains(i)) && ShopManager.Copies(i) > 0)
            .OrderByDescending(ShopManager.Copies).ThenBy(i => i.name, StringComparer.Ordinal).FirstOrDefault();
    }
}

/// <summary>A HUD panel that slides between its shown and hidden positions.</summary>
public class SemiUI : MonoBehaviour
{
    public Vector2 showPosition, hidePosition, hidePositionCurrent;
}

/// <summary>The upgrade list on the HUD: names in Text, levels in textNumbers.</summary>
public class StatsUI : SemiUI
{
    public static StatsUI instance;
    public TextMeshProUGUI Text, textNumbers, upgradesHeader;
    public GameObject scanlineObject;

    private void Awake() => instance = this;

    /// <summary>
    /// The panel as the game lays it out on the HUD, in plain numbers (HUD units, font 20): the
    /// names text is the panel's own object, 240 x 200 below its top-left pivot; the level numbers
    /// sit left of it, the header above it (reaching 8 left of the names) and the scanlines behind.
    /// It opens at (-300, 40) and parks at (-560, 40), where it starts.
    /// </summary>
    public static StatsUI Create(RectTransform hud)
    {
        var panel = new GameObject("Upgrades", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(StatsUI)).GetComponent<StatsUI>();
        panel.transform.parent = hud;
        panel.Text = panel.GetComponent<TextMeshProUGUI>();
        panel.Text.rectTransform.rect = new Rect(0, -200, 240, 200);
        panel.textNumbers = Child(panel, "Numbers", new Rect(0, -200, 24, 200), new Vector2(-30, 0));
        panel.textNumbers.color = new Color(1f, 0.8f, 0.2f);
        panel.upgradesHeader = Child(panel, "Header", new Rect(-8, -12, 160, 24), new Vector2(0, 24));
        panel.scanlineObject = new GameObject("Scanlines", typeof(RectTransform));
        panel.scanlineObject.transform.parent = panel.transform;
        panel.showPosition = new Vector2(-300, 40);
        panel.hidePosition = panel.hidePositionCurrent = new Vector2(-560, 40);
        panel.Text.rectTransform.anchoredPosition = panel.hidePositionCurrent;
        return panel;
    }

    private static TextMeshProUGUI Child(StatsUI panel, string name, Rect rect, Vector2 position)
    {
        var text = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        text.transform.parent = panel.transform;
        text.rectTransform.rect = rect;
        text.rectTransform.anchoredPosition = position;
        return text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fetch()
    {
        var levels = StatsManager.instance.FetchPlayerUpgrades(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal()));
        var names = new StringBuilder();
        var numbers = new StringBuilder();
        foreach (var level in levels.Where(l => l.Value > 0))
        {
            names.Append(GetUpgradeDisplayName(level.Key)).Append('\n');
            numbers.Append(level.Value).Append('\n');
        }
        Text.text = names.ToString().TrimEnd('\n');
        textNumbers.text = numbers.ToString().TrimEnd('\n');
    }

    /// <summary>"playerUpgradeMapPlayerCount" shows as "MAP PLAYER COUNT".</summary>
    public static string GetUpgradeDisplayName(string key)
    {
        var id = key.StartsWith("playerUpgrade") ? key.Substring("playerUpgrade".Length) : key;
        var text = new StringBuilder();
        for (int i = 0; i < id.Length; i++)
        {
            if (i > 0 && char.IsUpper(id[i]) && char.IsLower(id[i - 1])) text.Append(' ');
            text.Append(id[i]);
        }
        return text.ToString().ToUpperInvariant();
    }
}

/// <summary>The stamina panel, above the upgrade list.</summary>
public class EnergyUI : SemiUI
{
    public static EnergyUI instance;
    private void Awake() => instance = this;

    /// <summary>The stamina panel on the HUD: 140 x 30 around its pivot, open at (-300, 150), so its bottom is at 135.</summary>
    public static EnergyUI Create(RectTransform hud)
    {
        var panel = new GameObject("Energy", typeof(RectTransform), typeof(EnergyUI)).GetComponent<EnergyUI>();
        var rect = (RectTransform)panel.transform;
        rect.parent = hud;
        rect.rect = new Rect(0, -15, 140, 30);
        panel.showPosition = panel.hidePositionCurrent = rect.anchoredPosition = new Vector2(-300, 150);
        panel.hidePosition = new Vector2(-560, 150);
        return panel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}
