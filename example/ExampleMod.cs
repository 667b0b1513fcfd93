// Stand-in for a mod that adds one upgrade through REPOLib, as modded upgrades come: "Knee Pads".
// Its level-up callback sits on an upgrade object of the mod's own, which also holds the mod's
// "Maximum Level" setting, so the plug-in's catalog can name the owning mod and read its max level.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using REPOLib.Modules;

[BepInPlugin("example.kneepads", "Knee Pads", "1.0.0")]
[BepInDependency("REPOLib")]
public class ExampleMod : BaseUnityPlugin
{
    public static KneePadsUpgrade Upgrade { get; private set; }

    private void Awake() => Upgrade = new KneePadsUpgrade(Config);
}

/// <summary>The mod's upgrade: each level softens a player's falls a little more.</summary>
public class KneePadsUpgrade
{
    public const string Id = "KneePads";
    public ConfigEntry<int> MaxLevel { get; }
    public PlayerUpgrade Registered { get; }
    /// <summary>The share of fall damage each player still takes, by Steam ID.</summary>
    public readonly Dictionary<string, float> FallDamage = new();

    public KneePadsUpgrade(ConfigFile config)
    {
        MaxLevel = config.Bind("Knee Pads", "Maximum Level", 3, "The highest level of Knee Pads a player can have.");
        var item = new Item { name = "Item Upgrade Knee Pads", itemType = SemiFunc.itemType.upgrade };
        Registered = Upgrades.RegisterUpgrade(Id, item, null, Apply);
    }

    private void Apply(PlayerAvatar player, int level)
    {
        if (player) FallDamage[player.steamID] = 1f / (1 + level);
    }
}
