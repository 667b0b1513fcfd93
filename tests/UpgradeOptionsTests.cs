/*
 * Checks the per-upgrade options. Every catalogued upgrade, whether vanilla, from a named mod or
 * from another mod, gets a config section with Handling and Allow sharing, seeded from the old
 * lists, and a consumable's handling is fixed. Also tests how UpgradeOptions.Effective resolves
 * Automatic and the old lists, and SyncPolicy's list matching, consumable detection and level
 * arithmetic.
 */
using System.IO;
using Xunit;

namespace SharedUpgradesFix.Tests;

[Collection("plugin")]
public class UpgradeOptionsTests
{
    [Fact]
    public void EachCataloguedUpgradeHasOptionsSeededFromTheOldListsAndConsumablesAreFixed()
    {
        var settings = File.ReadAllText(Path.Combine(PluginFixture.ConfigPath, Plugin.Guid + ".cfg"));
        foreach (var line in new[] { "[Upgrade - Vanilla - Health]", "Health - Handling = Automatic", "Health - Allow sharing = true",
                     "[Upgrade - example - Knee Pads]", "KneePads - Handling = Automatic", "KneePads - Allow sharing = true",
                     "[Upgrade - Other modded upgrades - Team Radar]", "TeamRadar - Handling = TeamPooled",
                     "# Setting type: ConsumableHandling\n# Default value: Consumable\n# Acceptable values: Consumable\nSecondChance - Handling = Consumable" })
            Assert.Contains(line, settings);
    }

    [Fact]
    public void OldListsTakePrecedenceIndividualOverPooledAndExcludedOverBoth()
    {
        // A key the catalog lacks yields -1 cast to UpgradeHandling, which matches no real
        // handling.
        UpgradeHandling Effective(string key) => Catalog.TryGet(key, out var u) ? UpgradeOptions.Effective(u) : (UpgradeHandling)(-1);
        Assert.Equal(UpgradeHandling.SharedPermanent, Effective("playerUpgradePocketLight"));
        Assert.Equal(UpgradeHandling.Consumable, Effective("playerUpgradeSpareBattery"));
        // Automatic is SharedPermanent for an upgrade nobody found team-pooled.
        Assert.Equal(UpgradeHandling.SharedPermanent, Effective("playerUpgradeKneePads"));
        // A key the catalog doesn't know is looked up in the old excluded list alone.
        Assert.True(UpgradeOptions.Excluded("playerUpgradeOldLantern"));
        Assert.False(UpgradeOptions.Excluded("playerUpgradeNewLantern"));
    }

    [Fact]
    public void SyncPolicyExcludesListedAndConsumableUpgradesAndTargetsTheHighestLevel()
    {
        // The list is split on ';', each name is trimmed and compared without case, with or
        // without the "playerUpgrade" prefix. A null list excludes nothing.
        Assert.True(SyncPolicy.Excluded("playerUpgradeSpeed", " speed ;Range"));
        Assert.True(SyncPolicy.Excluded("playerUpgradeRange", "PLAYERUPGRADERANGE"));
        Assert.False(SyncPolicy.Excluded("playerUpgradeMapZoom", "Map Zoom"));
        Assert.False(SyncPolicy.Excluded("playerUpgradeSpeed", null));
        // An empty list still excludes a consumable such as Extra Life.
        Assert.True(SyncPolicy.Excluded("playerUpgradeExtra Life", ""));
        Assert.True(SyncPolicy.Consumable("extra_life"));
        Assert.True(SyncPolicy.Consumable("playerUpgradeSecondChance"));
        // A longer name that only contains a consumable's name is not consumable, and null is not.
        Assert.False(SyncPolicy.Consumable("playerUpgradeExtraLifeCap"));
        Assert.False(SyncPolicy.Consumable(null));
        // Target is the highest level, capped by a positive second argument; 0 leaves it uncapped,
        // and a negative highest gives 0.
        Assert.Equal(5, SyncPolicy.Target([2, 5, 3], 0));
        Assert.Equal(4, SyncPolicy.Target([2, 5], 4));
        Assert.Equal(0, SyncPolicy.Target([-1], 3));
        // Delta never goes below 0. A negative current level counts as 0, so 3 less 0 is 3.
        Assert.Equal(0, SyncPolicy.Delta(5, 3));
        Assert.Equal(3, SyncPolicy.Delta(-2, 3));
    }
}
