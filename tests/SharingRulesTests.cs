/*
 * Tests how the plug-in narrows the sharing SharedUpgradesPlus (SUP) does. ShareOnce decides
 * whether a REPOLib purchase is counted once or twice. OnlyRealPurchases decides whether a level a
 * mod sets itself is shared. Per-upgrade toggles, team-pooled skipping and the mod's own maximum
 * level limit ConfigService's answers. A REPOLib upgrade missing from SUP's config gets a warning.
 * Each case runs inside a SupSharing scope, so it starts from the same levels and settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using SharedUpgradesPlus.Services;
using Xunit;

namespace SharedUpgradesFix.Tests;

/// <summary>
/// SharedUpgradesPlus shares by itself (the plug-in's highest-level reconciliation, which takes
/// over at 100 %, is off) until disposed; then every level and sharing setting is as it was.
/// </summary>
internal sealed class SupSharing : IDisposable
{
    /// <summary>
    /// Dispose pairs this array with _settings by index, so the order must not change between the
    /// two reads.
    /// </summary>
    private static ConfigEntry<bool>[] Settings => [Plugin.ReconcileHighest, Plugin.OnlyRealPurchases, Plugin.ShareOnce, Plugin.SkipTeamPooled, Plugin.CapAtModMaxLevel, Plugin.ShowPopups];
    /// <summary>
    /// Field initialisers run before the constructor body, so this keeps ReconcileHighest's value
    /// from before the constructor turns it off.
    /// </summary>
    private readonly bool[] _settings = Settings.Select(s => s.Value).ToArray();
    /// <summary>
    /// Each inner dictionary is copied, so purchases made during the scope cannot change the
    /// snapshot.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, int>> _levels = StatsManager.instance.dictionaryOfDictionaries.ToDictionary(d => d.Key, d => new Dictionary<string, int>(d.Value));
    private readonly Dictionary<string, float> _fallDamage = new(ExampleMod.Upgrade.FallDamage);

    public SupSharing() => Plugin.ReconcileHighest.Value = false;

    /// <summary>
    /// SUP's own config file, found through the Chainloader under Plugin.SupGuid.
    /// </summary>
    public static ConfigFile SupConfig => Chainloader.PluginInfos[Plugin.SupGuid].Instance.Config;

    public void Dispose()
    {
        // The live inner dictionaries are cleared and refilled instead of replaced, so code
        // holding them keeps valid references. A key added during the scope is not removed.
        foreach (var (key, levels) in _levels)
        {
            var live = StatsManager.instance.dictionaryOfDictionaries[key];
            live.Clear();
            foreach (var level in levels) live.Add(level.Key, level.Value);
        }
        ExampleMod.Upgrade.FallDamage.Clear();
        foreach (var f in _fallDamage) ExampleMod.Upgrade.FallDamage.Add(f.Key, f.Value);
        // Settings are written back last, after levels and fall damage are restored.
        for (int i = 0; i < _settings.Length; i++) Settings[i].Value = _settings[i];
    }
}

[Collection("plugin")]
public class SharingRulesTests
{
    /// <summary>
    /// The stat key is "playerUpgrade" followed by the upgrade id, the form every level dictionary
    /// here uses.
    /// </summary>
    private const string Pads = "playerUpgrade" + KneePadsUpgrade.Id;

    [Fact]
    public void AModdedPurchaseIsSharedOnceAndALevelAModSetsItselfIsNot()
    {
        // Each value runs in a fresh scope, so the teammate's level from the first run does not
        // carry into the second.
        foreach (var once in new[] { true, false })
            using (new SupSharing())
            {
                Plugin.ShareOnce.Value = once;
                Run.Buy(Run.Host, KneePadsUpgrade.Id, repoLib: true);
                // SUP's REPOLib hook shares it, and its stat-difference fallback sees it again.
                Assert.Equal(once ? 1 : 2, Run.Level(Pads, Run.Teammate));
            }
        foreach (var onlyReal in new[] { true, false })
            using (new SupSharing())
            {
                Plugin.OnlyRealPurchases.Value = onlyReal;
                // A direct ApplyUpgrade call sets a level without any purchase. Only with
                // OnlyRealPurchases off does the teammate receive it.
                ExampleMod.Upgrade.Registered.ApplyUpgrade(Run.HostId, 1);
                Assert.Equal(onlyReal ? 0 : 1, Run.Level(Pads, Run.Teammate));
            }
        using (new SupSharing())
        {
            // A level another player's REPOLib event brings is that player's purchase.
            PhotonNetwork.Deliver(REPOLib.Modules.Upgrades.EventCode, new Hashtable { ["UpgradeId"] = KneePadsUpgrade.Id, ["SteamId"] = Run.TeammateId, ["Level"] = 1 }, 2);
            // The event came from actor 2 and carries the teammate's SteamId, so the level is
            // shared to the host.
            Assert.Equal(1, Run.Level(Pads, Run.Host));
        }
    }

    [Fact]
    public void SupsAnswersAreNarrowedOnlyWhileTheSettingsAreOn()
    {
        // Binding the same section and key returns the plug-in's existing entry, so changing it
        // changes the live toggle.
        var allow = Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Bind("Upgrade - Other modded upgrades - Pocket Light", "PocketLight - Allow sharing", true);
        // SUP's ShareLimit. At 0, Knee Pads' own maximum of 3 is the whole limit, as the first
        // check shows.
        var limit = SupSharing.SupConfig.Bind("General", "ShareLimit", 0);
        using var kept = new SupSharing();
        try
        {
            allow.Value = false;
            Assert.False(ConfigService.IsUpgradeEnabled("playerUpgradePocketLight"));
            allow.Value = true;
            Assert.True(ConfigService.IsUpgradeEnabled("playerUpgradePocketLight"));
            // Team Radar is team-pooled (seeded from the old TreatAsTeamPooled list).
            Assert.False(ConfigService.IsUpgradeEnabled("playerUpgradeTeamRadar"));
            // Turning SkipTeamPooled off lets a team-pooled upgrade be shared again.
            Plugin.SkipTeamPooled.Value = false;
            Assert.True(ConfigService.IsUpgradeEnabled("playerUpgradeTeamRadar"));
            // Knee Pads' own Maximum Level is 3: it is the limit, or the lower of SUP's and it.
            Assert.Equal(3, ConfigService.UpgradeShareLimit(Pads));
            limit.Value = 2;
            // SUP's 2 is below Knee Pads' 3, so the lower value, 2, wins.
            Assert.Equal(2, ConfigService.UpgradeShareLimit(Pads));
            limit.Value = 0;
            Plugin.CapAtModMaxLevel.Value = false;
            // With SUP's limit at 0 and the mod's maximum ignored, no source gives a limit, and
            // the answer is 0.
            Assert.Equal(0, ConfigService.UpgradeShareLimit(Pads));
        }
        finally { allow.Value = true; limit.Value = 0; }
    }

    [Fact]
    public void AREPOLibUpgradeWithoutAToggleInSupIsWarnedOf()
    {
        const string warning = "Knee Pads (Knee Pads 1.0.0) has no entry in SharedUpgradesPlus' config, so it won't be shared.";
        // While SUP has modded upgrades enabled, loading the config never logged the warning.
        Assert.False(PluginFixture.Logged(warning));
        var modded = SupSharing.SupConfig.Bind("General", "EnableModdedUpgrades", true);
        modded.Value = false;
        try
        {
            // Reloading with modded upgrades off leaves Knee Pads without an entry in SUP's
            // config, which triggers the warning.
            ConfigService.LoadModsIntoConfig();
            Assert.True(PluginFixture.Logged(warning));
        }
        finally
        {
            modded.Value = true;
            // Reloading again after the setting is back restores the entries for later tests.
            ConfigService.LoadModsIntoConfig();
        }
    }
}
