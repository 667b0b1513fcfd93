/*
 * Tests the upgrade panel. StatsUI's text is grouped into One-Time Use, External Map and Personal;
 * with FitUpgradePanel on it is fitted into two columns under the stamina panel, and turning the
 * setting off brings back the native text, positions and font sizes. Refresh requests made in one
 * frame cause a single Fetch. The remaining tests give worked values for GroupedDisplayPolicy's
 * building, column layout, x positions and duplicate-label report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using REPOLib.Modules;
using TextUpgradesUIScale;
using UnityEngine;
using Xunit;

namespace SharedUpgradesFix.Tests;

[Collection("plugin")]
public class UpgradePanelTests
{
    /// <summary>
    /// Counted by the Harmony postfix below, which must be a static method, so the counter is
    /// static too.
    /// </summary>
    private static int _fetches;
    private static void Counted() => _fetches++;

    [Fact]
    public void PanelIsGroupedAndFittedUnderStaminaAndRestoredWhenFittingIsOff()
    {
        var panel = StatsUI.instance;
        var stats = StatsManager.instance.dictionaryOfDictionaries;
        var rows = new[] { "ExtraLife", "PanelA", "PanelB", "PanelC", "PanelD", "PanelE", "PanelF", "PanelG", "PanelH" };
        // An upgrade left registered by an earlier run in the same process is reused instead of
        // registered again.
        var pool = Upgrades.TryGetUpgrade("PanelTestPool", out var known) ? known : Upgrades.RegisterUpgrade("PanelTestPool", null, null, null);
        var handling = Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Bind("Upgrade - Other modded upgrades - Panel Test Pool", "PanelTestPool - Handling", UpgradeHandling.Automatic);
        // Team-pooled handling puts Panel Test Pool under External Map with the team's total.
        handling.Value = UpgradeHandling.TeamPooled;
        try
        {
            Engine.Run(1.2f); // the plug-in's display update catalogues the new upgrade
            panel.Fetch();
            // With no upgrades owned, Fetch hides the header and the scanline.
            Assert.False(panel.upgradesHeader.enabled);
            Assert.False(panel.scanlineObject.activeSelf);

            // Host 1 plus teammate 2 gives the team total of 3 that the panel shows.
            pool.PlayerDictionary[Run.HostId] = 1; pool.PlayerDictionary[Run.TeammateId] = 2;
            foreach (var row in rows) stats["playerUpgrade" + row] = new Dictionary<string, int> { [Run.HostId] = 1 };
            panel.Fetch();
            Assert.True(panel.upgradesHeader.enabled && panel.scanlineObject.activeSelf);
            // Two columns at the game's font (they would allow 26): the pooled upgrade's team total, Personal side by side.
            Assert.Equal(["One-Time Use", "1EXTRA LIFE", "External Map", "3PANEL TEST POOL", "Personal", "1PANEL A1PANEL E", "1PANEL B1PANEL F", "1PANEL C1PANEL G", "1PANEL D1PANEL H", ""],
                Regex.Replace(panel.Text.text, "<[^>]*>", "").Split('\n'));
            // Each number sits at 0.4em in #FFCC33, and its name starts at 1.35em on the same
            // line.
            Assert.Contains("\n<pos=0.4em><color=#FFCC33><b>1</b></color><pos=1.35em>EXTRA LIFE\n", panel.Text.text);
            // The numbers are now written inline in the names' text, so the separate numbers field
            // is emptied.
            Assert.Equal((20f, ""), (panel.Text.fontSize, panel.textNumbers.text));
            // Lands 5.25 inside the screen's left edge, its header 6 below the stamina panel (bottom 135); parks past the edge.
            Assert.Equal((-394.75f, 93f, 8f), (panel.showPosition.x, panel.showPosition.y, panel.upgradesHeader.rectTransform.anchoredPosition.x));
            Assert.Equal(-718f, panel.hidePosition.x);
            Assert.Equal(panel.hidePosition, panel.hidePositionCurrent);
            Assert.True(PluginFixture.Logged("Two-column upgrade list: lands at -394.8 (native -300), screen left -400, width 294, font 20."));

            Plugin.FitUpgradePanel.Value = false;
            panel.Fetch();
            // Native text and positions; TextUpgradesUIScale's size stays while it is enabled.
            Assert.StartsWith("<b>One-Time Use</b>\n<space=0.7em>EXTRA LIFE\n", panel.Text.text);
            Assert.StartsWith("\n<b>1</b>\n\n<b>3</b>\n", panel.textNumbers.text);
            Assert.Equal((-300f, 40f, 0f), (panel.showPosition.x, panel.showPosition.y, panel.upgradesHeader.rectTransform.anchoredPosition.x));
            Assert.Equal((-560f, -560f), (panel.hidePosition.x, panel.hidePositionCurrent.x));
            // TextUpgradesUIScale is still enabled, so its font size of 14 stays on both fields.
            Assert.Equal((14f, 14f), (panel.Text.fontSize, panel.textNumbers.fontSize));
            Plugin.FitUpgradePanel.Value = true;
            panel.Fetch();
            (TextUpgradesUIScalePlugin.ModEnabled.Value, Plugin.FitUpgradePanel.Value) = (false, false);
            panel.Fetch();
            Assert.Equal((20f, 20f), (panel.Text.fontSize, panel.textNumbers.fontSize));
        }
        finally
        {
            foreach (var row in rows) stats.Remove("playerUpgrade" + row);
            pool.PlayerDictionary.Clear();
            handling.Value = UpgradeHandling.Automatic;
            (TextUpgradesUIScalePlugin.ModEnabled.Value, Plugin.FitUpgradePanel.Value) = (false, true);
            panel.Fetch();
            Plugin.FitUpgradePanel.Value = false;
            panel.Fetch(); // back to the native sizes and positions
            (TextUpgradesUIScalePlugin.ModEnabled.Value, Plugin.FitUpgradePanel.Value) = (true, true);
        }
    }

    [Fact]
    public void RefreshRequestsInOneFrameGiveOneFetch()
    {
        // A Harmony id of its own lets UnpatchAll remove only this postfix.
        var harmony = new Harmony("tests.upgradepanel");
        harmony.Patch(AccessTools.DeclaredMethod(typeof(StatsUI), "Fetch"), postfix: new HarmonyMethod(typeof(UpgradePanelTests), nameof(Counted)));
        try
        {
            _fetches = 0;
            UpgradePanelRefresh.Request(); UpgradePanelRefresh.Request(); UpgradePanelRefresh.Request();
            Engine.Step();
            // Three requests are merged into one Fetch on the next step, and a further step adds
            // none, so nothing stays queued.
            Assert.Equal(1, _fetches);
            Engine.Step();
            Assert.Equal(1, _fetches);
        }
        finally { harmony.UnpatchAll("tests.upgradepanel"); }
    }

    [Fact]
    public void BuildGroupsOneTimeThenExternalThenPersonalSortedByName()
    {
        var names = new Dictionary<string, string> { ["b"] = "beta", ["A"] = "Alpha", ["life"] = "Life", ["map"] = "Map", ["team"] = "Scan (Team)", ["zero"] = "Zero" };
        var levels = new Dictionary<string, int> { ["b"] = 1, ["A"] = 2, ["life"] = 1, ["team"] = 4, ["map"] = 3, ["zero"] = 0 };
        // Life passes both predicates but appears only under One-Time Use. " (Team)" is cut from
        // Scan's label, the zero level is dropped, and Personal is sorted by name without case,
        // Alpha before beta. Rows are 3 headers plus 5 entries, which is 8.
        var text = GroupedDisplayPolicy.Build(levels, key => names[key], key => key is "map" or "team" or "life", key => key == "life");
        Assert.Equal("<b>One-Time Use</b>\n<space=0.7em>Life\n<b>External Map</b>\n<space=0.7em>Map\n<space=0.7em>Scan\n<b>Personal</b>\n<space=0.7em>Alpha\n<space=0.7em>beta\n", text.Names);
        Assert.Equal("\n<b>1</b>\n\n<b>3</b>\n<b>4</b>\n\n<b>2</b>\n<b>1</b>\n", text.Numbers);
        Assert.Equal(8, text.Rows);
    }

    [Fact]
    public void ArrangeFillsColumnsInTurnAndMeasuresTheirWidths()
    {
        // One em per character. Five entries in two columns: three rows, then two.
        var two = GroupedDisplayPolicy.Arrange("T\naa\nb\nc\nd\neeee\n", "\n1\n2\n3\n4\n55\n", 2, "ABCDEF", s => s.Length);
        // The widest number, "55", is 2 wide, so names sit 2.45em after their number: 0.4 + 2.45 =
        // 2.85. The first column's widest name, "aa", ends at 4.85, and the next column starts 1.4
        // later, at 6.25. Its name starts at 6.25 + 2.45 = 8.7. Then "eeee" ends at 12.7, which is
        // the width.
        Assert.Equal(["T", "<pos=0.4em><color=#ABCDEF>1</color><pos=2.85em>aa<pos=6.25em><color=#ABCDEF>4</color><pos=8.7em>d",
            "<pos=0.4em><color=#ABCDEF>2</color><pos=2.85em>b<pos=6.25em><color=#ABCDEF>55</color><pos=8.7em>eeee",
            "<pos=0.4em><color=#ABCDEF>3</color><pos=2.85em>c", ""], two.Text.Split('\n'));
        // The title row plus the three rows of the longer column gives 4.
        Assert.Equal(4, two.Rows);
        Assert.Equal(12.7f, two.Width, 3);
        // Untitled entries are not indented; a title wider than the column widens it.
        var one = GroupedDisplayPolicy.Arrange("x\n", "1\n", 1, "ABCDEF", s => s.Length);
        // With no title the number starts at 0em. The name starts at 1 + 0.45 = 1.45em and ends at
        // 2.45.
        Assert.Equal(("<pos=0em><color=#ABCDEF>1</color><pos=1.45em>x\n", 1, 2.45f), (one.Text, one.Rows, one.Width));
        Assert.Equal(10f, GroupedDisplayPolicy.Arrange("Long title\nx\n", "\n1\n", 1, "ABCDEF", s => s.Length).Width, 3);
    }

    [Fact]
    public void ShownAndHiddenXStayLeftOfNativeAndKeepItOnNonFiniteInput()
    {
        // Each result is never to the right of the native x passed first, so -300 stays. Any
        // non-finite input returns the native x unchanged.
        Assert.Equal(-215f, GroupedDisplayPolicy.HiddenX(0f, 0f, 5f, 200f, 10f));
        Assert.Equal(-300f, GroupedDisplayPolicy.HiddenX(-300f, 0f, 5f, 20f, 10f));
        Assert.Equal(-7f, GroupedDisplayPolicy.HiddenX(-7f, float.NaN, 0f, 10f, 5f));
        Assert.Equal(-7f, GroupedDisplayPolicy.HiddenX(-7f, 0f, 0f, float.PositiveInfinity, 5f));
        Assert.Equal(-95f, GroupedDisplayPolicy.ShownX(0f, -100f, 0f, 5f));
        Assert.Equal(-300f, GroupedDisplayPolicy.ShownX(-300f, -100f, 0f, 5f));
        Assert.Equal(-7f, GroupedDisplayPolicy.ShownX(-7f, float.NegativeInfinity, 0f, 5f));
        Assert.Equal(-7f, GroupedDisplayPolicy.ShownX(-7f, 0f, float.NaN, 5f));
    }

    [Fact]
    public void SharedNamesReportsOwnedRowsWithTheSameLabel()
    {
        var names = new Dictionary<string, string> { ["b"] = "speed (Team)", ["a"] = "Speed", ["c"] = "Speed", ["d"] = "Other" };
        var levels = new Dictionary<string, int> { ["b"] = 2, ["a"] = 1, ["c"] = 0, ["d"] = 1 };
        // Only owned rows count, so "c" at level 0 is left out. "a" and "b" share a label once "
        // (Team)" is removed and case is ignored; "d" is unique and is not reported.
        Assert.Equal(["speed: \"a\"=1, \"b\"=2"], GroupedDisplayPolicy.SharedNames(levels, key => names[key]));
    }
}
