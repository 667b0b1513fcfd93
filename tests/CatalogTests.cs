/*
 * Checks the upgrade catalog in two ways. After SharedUpgradesPlus registers its upgrades again,
 * the catalog listing must appear only once, with vanilla, REPOLib and stat-key-only upgrades
 * grouped by owner and each entry carrying the right kind, owner assembly and item name. A second
 * test fixes how names are prettified and how loosely configured names are matched.
 */
using System.Linq;
using SharedUpgradesPlus.Services;
using Xunit;

namespace SharedUpgradesFix.Tests;

[Collection("plugin")]
public class CatalogTests
{
    [Fact]
    public void TheCatalogHoldsVanillaREPOLibAndStatKeyUpgradesAndIsLoggedOnce()
    {
        // SUP reads its upgrade list again: the catalog is not logged a second time.
        RegistryService.Instance.RegisterAll();
        // Only the header prefix is matched, so the counts after the parenthesis do not matter.
        // Finding exactly one such line in the whole fixture log means the listing from plug-in
        // start was not repeated.
        Assert.Single(PluginFixture.Log, l => l.Contains("Upgrades SharedUpgradesPlus can share ("));
        Assert.True(PluginFixture.Logged("  [R.E.P.O. (vanilla)] Crouch Rest, Death Head Battery, Extra Jump, Health,"));
        Assert.True(PluginFixture.Logged("  [Knee Pads 1.0.0] Knee Pads (max 3)"));
        Assert.True(PluginFixture.Logged("  [unknown mod (stat key only)] Pocket Light, Second Chance (consumable: no highest-level refill),"));
        Assert.True(Catalog.TryGet("playerUpgradeKneePads", out var pads));
        // The owner is the assembly that holds ExampleMod, and the item name keeps its Item
        // Upgrade prefix.
        Assert.Equal((UpgradeKind.RepoLib, typeof(ExampleMod).Assembly, "Item Upgrade Knee Pads"), (pads.Kind, pads.Owner, pads.ItemName));
        Assert.True(Catalog.TryGet("playerUpgradeTeamRadar", out var radar));
        Assert.Equal(UpgradeKind.StatKey, radar.Kind);
    }

    [Fact]
    public void NamesArePrettiedAndMatchedByNameIdOrKey()
    {
        // Camel case is split into words, but a run of capitals such as HPBoost stays whole, and a
        // name that already has a space is returned as it is.
        Assert.Equal("Map Player Count", Catalog.Pretty("MapPlayerCount"));
        Assert.Equal("HPBoost", Catalog.Pretty("HPBoost"));
        Assert.Equal("Item ValueUp", Catalog.Pretty("Item ValueUp"));
        Assert.Null(Catalog.Pretty(null));
        var radar = new UpgradeInfo { Key = "playerUpgradeTeamRadar", Id = "TeamRadar" };
        // Matching ignores case, spaces and underscores, accepts the full stat key, and drops a
        // leading mod prefix up to the colon. Each name is passed as the assertion message, so a
        // failure names its case.
        foreach (var name in new[] { "team radar", "TEAM_RADAR", "playerupgradeteamradar", "Some Mod:Team Radar" })
            Assert.True(Catalog.MatchesName(name, radar), name);
        // A partial name does not match, and neither does a prefix with nothing after it. A null
        // upgrade gives false instead of throwing.
        Assert.False(Catalog.MatchesName("Radar", radar));
        Assert.False(Catalog.MatchesName("Mod:", radar));
        Assert.False(Catalog.MatchesName("TeamRadar", null));
        // MatchesAny splits on semicolons and commas and trims each piece. A list of only
        // separators and blanks, or null, matches nothing.
        Assert.True(Catalog.MatchesAny("Health;  Team Radar ,Speed", radar));
        Assert.False(Catalog.MatchesAny(" ,; ", radar));
        Assert.False(Catalog.MatchesAny(null, radar));
    }
}
