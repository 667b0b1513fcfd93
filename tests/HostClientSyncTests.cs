/*
 * Drives the sync of shared upgrade levels between host and client through the test room. It
 * covers rule broadcasts and config requests, raising everyone to the highest level, team-pooled
 * contributions and their shown totals, validation of incoming rules, and who counts as the
 * connected team. AsClient switches roles, and the Sent and Body helpers read what the plug-in
 * raised from the outbox by the kind string in slot 1. Engine.Run advances simulated time so the
 * plug-in's timers fire. Each test puts back the settings and levels it changed in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using SharedUpgradesPlus.Services;
using UnityEngine;
using Xunit;

namespace SharedUpgradesFix.Tests;

/// <summary>
/// Host and client sync over the room. One process plays both sides: as host it
/// reads what the plug-in put in the outbox; then the teammate becomes master, so this machine is
/// a client, and the room delivers the host's packets from the master's actor.
/// </summary>
[Collection("plugin")]
public class HostClientSyncTests
{
    /// <summary>
    /// Every payload starts with Magic. The keys are one vanilla upgrade and two upgrades
    /// registered only by these tests.
    /// </summary>
    private const string Magic = "SUPFIX2", Climb = "playerUpgradeTumbleClimb", Meter = "playerUpgradeSyncTestMeter", Pool = "playerUpgradeSyncTestPool";

    [Fact]
    public void HostSendsRulesAndAnswersRequestsAndAClientAdoptsThem()
    {
        (bool popups, float seconds) = (Plugin.SendPopups.Value, Plugin.ReconcileSeconds.Value);
        try
        {
            // Running past 2 s lets pending broadcasts go out, so after clearing, only what the
            // new settings cause is left.
            Engine.Run(2.1f); PhotonNetwork.Outbox.Clear();
            Plugin.SendPopups.Value = false; Plugin.ReconcileSeconds.Value = 7f;
            Engine.Run(1.2f);
            var config = Sent("config").Single();
            // Without target actors the rules go to the whole room.
            Assert.Null(config.Options.TargetActors);
            var payload = (object[])Body(config)[2];
            Assert.Equal(Plugin.Version, payload[1]);
            // Flag 5 of the bool array follows SendPopups, which was just turned off.
            Assert.False(((bool[])payload[2])[5]);
            // With a 7 s interval there is one config by 4.7 s after the change and a second by
            // 7.7 s.
            Engine.Run(3.5f);
            Assert.Single(Sent("config"));
            Engine.Run(3f);
            Assert.Equal(2, Sent("config").Count);

            // A request is answered with the rules and the ledger, at most once per 2 s per actor.
            PhotonNetwork.Outbox.Clear();
            // Two requests from actor 2 within 2 s get one answer, a config plus the charges
            // packet, and actor 9 gets none.
            Request(2); Request(2); Request(9);
            Assert.Single(Sent("config", 2)); Assert.Single(Sent("charges", 2));
            Assert.Equal(2, PhotonNetwork.Outbox.Count);
            // After 2.1 s the same actor may ask again and gets an answer.
            Engine.Run(2.1f); Request(2);
            Assert.Equal(2, Sent("config", 2).Count);

            AsClient(() =>
            {
                int warnings = Warnings();
                PhotonNetwork.Outbox.Clear();
                // As a client it asks actor 2 twice in 9.5 s. The waiting warning appears only
                // after 14 s with no rules, and until then Bool returns false even with true as
                // the fallback.
                Engine.Run(9.5f);
                Assert.Equal(2, Sent("configrequest", 2).Count);
                Assert.Equal(warnings, Warnings());
                Assert.False(HostRules.Ready);
                Assert.False(HostRules.Bool("SendPopups", true));
                Engine.Run(4.5f);
                Assert.Equal(warnings + 1, Warnings());

                // Only the master's config of the right shape is adopted.
                PhotonNetwork.Deliver(170, config.Content, 1);
                PhotonNetwork.Deliver(170, new object[] { Magic, "config", payload.Take(8).ToArray() }, 2);
                Assert.False(HostRules.Ready);
                PhotonNetwork.Deliver(170, config.Content, 2);
                // Remote and Ready mean rules from another machine are now in force.
                Assert.True(HostRules.Remote && HostRules.Ready);
                Assert.False(HostRules.Bool("SendPopups", true));
                Assert.True(HostRules.Bool("ShareOnce", false));
                // Interval returns the host's 7 s, not the 2 s fallback.
                Assert.Equal(7f, HostRules.Interval(2f));
                Assert.True(HostRules.TryRule("playerUpgradeHealth", out var rule) && rule.Allow);
                Assert.Equal(UpgradeHandling.SharedPermanent, rule.Handling);
                Assert.True(PluginFixture.Logged("Using current host's upgrade compatibility settings (" + Plugin.Version + ")"));
                PhotonNetwork.Outbox.Clear();
                // Once the rules are in force, the client stops requesting them.
                Engine.Run(6f);
                Assert.Empty(Sent("configrequest"));
            });
        }
        finally { Plugin.SendPopups.Value = popups; Plugin.ReconcileSeconds.Value = seconds; }
    }

    [Fact]
    public void HostRaisesEveryoneToTheHighestLevelAndClientsReportAndOnlyRaise()
    {
        // A REPOLib upgrade with no level action.
        var meter = Registered("SyncTestMeter", null);
        // A minimal item carrying the components a purchase passes through.
        var item = new GameObject("Tumble Climb upgrade", typeof(ItemToggle), typeof(ItemUpgrade), typeof(ItemUpgradePlayer));
        var rpcs = PunManager.instance.GetComponent<PhotonView>().Rpcs;
        (int host, int mate, int limit, int chance, bool on) = (Levels(Climb)[Run.HostId], Levels(Climb)[Run.TeammateId], Sup("ShareLimit", 0).Value, Sup("SharedUpgradesChance", 100).Value, Plugin.ReconcileHighest.Value);
        try
        {
            // The host's own records: the teammate is ahead; the host is raised, and the teammate's
            // game, which never reported, gets the tester RPC.
            Engine.Run(2.1f); PhotonNetwork.Outbox.Clear(); rpcs.Clear();
            // The teammate is put ahead on both upgrades in the host's stats, so the next sync
            // must raise the host.
            Levels(Climb)[Run.TeammateId] = 3; Levels(Meter)[Run.TeammateId] = 2;
            Engine.Run(2.1f);
            Assert.Equal(3, Levels(Climb)[Run.HostId]);
            var rpc = rpcs.Single();
            // The RPC goes only to actor 2. It names the host, the upgrade ID without its prefix,
            // and level 3, so the teammate's game raises the host there.
            Assert.Equal(("TesterUpgradeCommandRPC", 2), (rpc.Method, rpc.Target.ActorNumber));
            Assert.Equal(new object[] { Run.HostId, "TumbleClimb", 3 }, rpc.Args);
            Assert.Equal(2, Levels(Meter)[Run.HostId]);
            // The REPOLib upgrade is raised through REPOLib's own event, carrying its ID and
            // level.
            Assert.Contains(PhotonNetwork.Outbox, e => e.Code == Upgrades.EventCode && e.Content is ExitGames.Client.Photon.Hashtable h && (string)h["UpgradeId"] == "SyncTestMeter" && (int)h["Level"] == 2);
            Assert.Single(Sent("state"));

            // A purchase flushes at once, without a frame.
            item.GetComponent<ItemToggle>().playerTogglePhotonID = Run.Host.photonView.ViewID;
            item.GetComponent<ItemUpgradePlayer>().upgrade = "PlayerTumbleClimb";
            item.GetComponent<ItemUpgrade>().PlayerUpgrade();
            Assert.Equal(4, Levels(Climb)[Run.HostId]);
            Assert.Equal(4, Levels(Climb)[Run.TeammateId]);
            // Both players are at 4 and a second state packet is out, all without an Engine step.
            Assert.Equal(2, Sent("state").Count);

            // A client's report counts, capped by the share limit; it reported, so no tester RPC.
            rpcs.Clear();
            // A share limit of 5 caps the reported 9.
            Sup("ShareLimit", 0).Value = 5;
            // A report carries the reporter's ID and parallel arrays of keys and levels.
            PhotonNetwork.Deliver(170, new object[] { Magic, "report", Run.TeammateId, new[] { Climb }, new[] { 9 } }, 2);
            Engine.Run(2.1f);
            Assert.Equal(5, Levels(Climb)[Run.HostId]);
            Assert.Equal(5, Levels(Climb)[Run.TeammateId]);
            Assert.Empty(rpcs);
            var state = Sent("state").Last();

            // The host's answer is captured now, to be delivered as the master's rules once this
            // machine is a client.
            var config = HostConfig();
            AsClient(() =>
            {
                PhotonNetwork.Deliver(170, config, 2);
                PhotonNetwork.Outbox.Clear();
                // The client reports its own levels under its own ID, which here is the host's ID,
                // with Climb at 5.
                Engine.Run(1.2f);
                var report = Body(Sent("report", 2).Single());
                Assert.Equal(Run.HostId, report[2]);
                Assert.Equal(5, ((int[])report[4])[Array.IndexOf((string[])report[3], Climb)]);
                // The master's state raises a lower local level from 2 to 5, but it never lowers a
                // higher one, so 7 stays.
                Levels(Climb)[Run.HostId] = 2;
                PhotonNetwork.Deliver(170, state.Content, 2);
                Assert.Equal(5, Levels(Climb)[Run.HostId]);
                Levels(Climb)[Run.HostId] = 7;
                PhotonNetwork.Deliver(170, state.Content, 2);
                Assert.Equal(7, Levels(Climb)[Run.HostId]);
            });

            // Below 100 % or with the setting off, nothing is raised.
            Levels(Climb)[Run.HostId] = 5; Levels(Climb)[Run.TeammateId] = 8;
            Sup("SharedUpgradesChance", 100).Value = 50;
            Engine.Run(2.1f);
            Sup("SharedUpgradesChance", 100).Value = 100; Plugin.ReconcileHighest.Value = false;
            Engine.Run(2.1f);
            Assert.Equal(5, Levels(Climb)[Run.HostId]);
        }
        finally
        {
            UnityEngine.Object.Destroy(item);
            (Levels(Climb)[Run.HostId], Levels(Climb)[Run.TeammateId]) = (host, mate); meter.PlayerDictionary.Clear();
            (Sup("ShareLimit", 0).Value, Sup("SharedUpgradesChance", 100).Value, Plugin.ReconcileHighest.Value) = (limit, chance, on);
        }
    }

    [Fact]
    public void TeamPooledContributionsAreRaisedFromReportsAndStates()
    {
        Pooled(() =>
        {
            // The host takes a client's report of its own contribution: raises only, capped at 5.
            Engine.Run(2.1f); PhotonNetwork.Outbox.Clear();
            // Reports of 2, 1 and 9 leave the teammate at 2, 2 and 5. Lower values are ignored,
            // and the pool mod's Maximum Level of 5 caps the rest.
            foreach (int reported in new[] { 2, 1, 9 })
            {
                PhotonNetwork.Deliver(170, new object[] { Magic, "poolreport", Run.TeammateId, new[] { Pool }, new[] { reported } }, 2);
                Engine.Run(0.5f);
                Assert.Equal(Math.Min(5, Math.Max(2, reported)), Levels(Pool)[Run.TeammateId]);
            }
            // A poolstate packet holds rows of a player ID, keys and levels.
            var row = ((object[])Body(Sent("poolstate").Last())[2]).Cast<object[]>().Single(r => (string)r[0] == Run.TeammateId);
            Assert.Equal(5, ((int[])row[2])[Array.IndexOf((string[])row[1], Pool)]);
            var state = Sent("poolstate").Last();

            var config = HostConfig();
            AsClient(() =>
            {
                PhotonNetwork.Deliver(170, config, 2);
                PhotonNetwork.Outbox.Clear();
                Engine.Run(1f);
                // The client reports only its own contribution, under its own ID.
                Assert.Equal(Run.HostId, Body(Sent("poolreport", 2).Single())[2]);
                Levels(Pool)[Run.TeammateId] = 1;
                PhotonNetwork.Deliver(170, state.Content, 2);
                Assert.Equal(5, Levels(Pool)[Run.TeammateId]);
                // Only connected owners are raised.
                PhotonNetwork.Deliver(170, new object[] { Magic, "poolstate", new object[] { new object[] { "76561190000000099", new[] { Pool }, new[] { 3 } } } }, 2);
                // The ID belongs to nobody in the room, so no level row is created for it.
                Assert.False(Levels(Pool).ContainsKey("76561190000000099"));
            });
        });
    }

    [Fact]
    public void StatsShowOneTeamTotalForPooledUpgrades()
    {
        var previous = StatsUI.instance;
        // A new StatsUI gets its three text fields through reflection, and one step lets it start.
        // The previous instance comes back in finally.
        var ui = new GameObject("Stats", typeof(RectTransform)).AddComponent<StatsUI>();
        foreach (var field in new[] { "Text", "textNumbers", "upgradesHeader" })
            typeof(StatsUI).GetField(field).SetValue(ui, new GameObject(field, typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>());
        Engine.Step();
        try
        {
            Pooled(() =>
            {
                Levels(Pool)[Run.HostId] = 1; Levels(Pool)[Run.TeammateId] = 2;
                PhotonNetwork.Outbox.Clear();
                // The host's 1 plus the teammate's 2 shows as a team total of 3.
                Assert.Equal(3, Shown(ui));
                // The totals are broadcast once about a second later, and not again within 6.2 s
                // while nothing changes.
                Engine.Run(1.1f);
                var pooled = Body(Sent("pooled").Single());
                Assert.Equal(3, ((int[])pooled[3])[Array.IndexOf((string[])pooled[2], Pool)]);
                PhotonNetwork.Outbox.Clear();
                Engine.Run(6.2f);
                Assert.Single(Sent("pooled"));
                bool show = Plugin.ShowTeamPooledLevels.Value;
                Plugin.ShowTeamPooledLevels.Value = false;
                // With the display setting off, the panel shows the host's own 1.
                try { Assert.Equal(1, Shown(ui)); }
                finally { Plugin.ShowTeamPooledLevels.Value = show; }

                // A client shows the master's totals while they are fresh, then its own.
                var config = HostConfig();
                AsClient(() =>
                {
                    PhotonNetwork.Deliver(170, config, 2);
                    PhotonNetwork.Deliver(170, new object[] { Magic, "pooled", new[] { Pool }, new[] { 7 } }, 2);
                    // The master's 7 is still shown after 11 s, and by 13.5 s the client is back
                    // to its own sum, 3.
                    Engine.Run(11f);
                    Assert.Equal(7, Shown(ui));
                    Engine.Run(2.5f);
                    Assert.Equal(3, Shown(ui));
                });
            });
        }
        finally
        {
            foreach (var text in new[] { ui.Text, ui.textNumbers, ui.upgradesHeader }) UnityEngine.Object.Destroy(text.gameObject);
            UnityEngine.Object.Destroy(ui.gameObject); StatsUI.instance = previous;
        }
    }

    [Fact]
    public void ConfigOfTheWrongShapeIsRejectedAndPriorRulesKept()
    {
        string[] keys = ["playerUpgradeHealth", "playerUpgradeExtraLife", "playerUpgradeSpeed"];
        // Payload builds valid rules: format 2, a version string, 15 flags, an interval of 2 s and
        // the keys. Slots 5 and 7 hold per-key handling and cap (handling 3 on the third key, cap
        // 4), and slots 6 and 8 hold per-key bools.
        object[] Payload(string[] rows, bool[] flags = null) => [2, "9.9.9", flags ?? Enumerable.Repeat(true, 15).ToArray(), 2f, rows,
            rows.Select((_, i) => i == 2 ? 3 : 1).ToArray(), rows.Select(_ => true).ToArray(), rows.Select(_ => 4).ToArray(), rows.Select(_ => true).ToArray()];
        object[] With(int index, object value) { var p = Payload(keys); p[index] = value; return p; }
        // Each entry must be refused: a short payload, format 1, a 33-character version, 14 flags,
        // an interval of 0.5, 31, NaN or a double, per-key handling of the wrong length or with 0
        // or 4, a negative cap, keys without the prefix or with an empty suffix, a duplicate or
        // null key, or 257 keys.
        var wrong = new[]
        {
            Payload(keys).Take(8).ToArray(), With(0, 1), With(1, new string('v', 33)), With(2, new bool[14]), With(3, 0.5f), With(3, 31f), With(3, float.NaN), With(3, 2.0),
            With(5, new[] { 1, 1 }), With(5, new[] { 1, 0, 1 }), With(5, new[] { 1, 4, 1 }), With(7, new[] { 0, -1, 0 }),
            Payload(["Health", "playerUpgradeA"]), Payload(["playerUpgrade", "playerUpgradeA"]), Payload(["playerUpgradeA", "playerUpgradeA"]), Payload([null, "playerUpgradeA"]),
            Payload(Enumerable.Range(0, 257).Select(i => "playerUpgrade" + i).ToArray())
        };
        AsClient(() =>
        {
            Assert.All(wrong, p => Assert.False(HostRules.Receive(2, p)));
            // A valid payload from actor 1, who is not master, is refused, and no rules are in
            // force until the master's arrives.
            Assert.False(HostRules.Receive(1, Payload(keys)));
            Assert.False(HostRules.Ready);
            Assert.True(HostRules.Receive(2, Payload(keys)));
            // A consumable stays Consumable whatever the host sent; charges need handling 3 and flag 12.
            Assert.True(HostRules.TryRule(keys[1], out var life) && life.Handling == UpgradeHandling.Consumable && !life.Charges);
            Assert.True(HostRules.TryRule(keys[2], out var speed) && speed.Handling == UpgradeHandling.Consumable && speed.Charges && speed.Cap == 4);
            // Refused packets after a good one leave its rules in place.
            Assert.All(wrong, p => Assert.False(HostRules.Receive(2, p)));
            Assert.True(HostRules.TryRule(keys[0], out var health) && health.Handling == UpgradeHandling.SharedPermanent && !health.Charges);
            // Clearing only flag 12 turns charges off for Speed.
            var noCharges = Payload(keys, Enumerable.Range(0, 15).Select(i => i != 12).ToArray());
            Assert.True(HostRules.Receive(2, noCharges));
            Assert.True(HostRules.TryRule(keys[2], out speed) && !speed.Charges);
        });
    }

    [Fact]
    public void ConnectedTeamKeepsDeadPlayersAndForgetsActorsThatLeft()
    {
        var room = PhotonNetwork.CurrentRoom;
        // Both accounts use actor number 3, and the avatar belongs to the first.
        var first = new Player(3, "76561190000000003"); var second = new Player(3, "76561190000000004");
        var body = new GameObject("Player 3", typeof(PhotonView));
        body.GetComponent<PhotonView>().Owner = first;
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.steamID = first.UserId;
        try
        {
            room.AddPlayer(first);
            // A connected player with an avatar is listed beside the host and teammate.
            Assert.Equal(new[] { Run.HostId, Run.TeammateId, first.UserId }, ConnectedTeam.UpgradeIds(null).OrderBy(i => i));
            avatar.steamID = "";                 // dead: the body has no Steam ID for now
            Assert.Contains(first.UserId, ConnectedTeam.UpgradeIds(null));
            room.RemovePlayer(first); UnityEngine.Object.Destroy(body);
            Assert.DoesNotContain(first.UserId, ConnectedTeam.UpgradeIds(null));
            room.AddPlayer(second);              // the actor number is reused by another account
            // The departed account's stored level does not bring it back, and the reused actor
            // number is listed only under the new account, once the dictionary holds its ID.
            Assert.Equal(new[] { Run.HostId, Run.TeammateId }, ConnectedTeam.UpgradeIds(new() { [first.UserId] = 1 }).OrderBy(i => i));
            Assert.Contains(second.UserId, ConnectedTeam.UpgradeIds(new() { [second.UserId] = 0 }));
        }
        finally { room.RemovePlayer(second); UnityEngine.Object.Destroy(body); ConnectedTeam.UpgradeIds(null); }
    }

    [Fact]
    public void PooledDisplayPolicyCountsEachConnectedContributorOnce()
    {
        // Each listed ID is counted once, and duplicates, blanks, unknown IDs and negative levels
        // are skipped. So a's 2 plus c's -1, counted as 0, gives 2.
        Assert.Equal(2, PooledDisplayPolicy.Total(new() { ["a"] = 2, ["b"] = 3, ["c"] = -1 }, ["a", "a", "c", "d", null, ""]));
        Assert.Equal(0, PooledDisplayPolicy.Total(null, ["a"]));
        // The sum stops at int.MaxValue instead of overflowing.
        Assert.Equal(int.MaxValue, PooledDisplayPolicy.Total(new() { ["a"] = int.MaxValue, ["b"] = 1 }, ["a", "b"]));
        var personal = new Dictionary<string, int> { ["x"] = 1, ["y"] = 2 };
        // Pooled totals overlay a copy of the personal levels: -3 is clamped to 0, z is added, and
        // personal itself is left unchanged.
        var shown = PooledDisplayPolicy.DisplayCopy(personal, new() { ["y"] = -3, ["z"] = 5 });
        Assert.Equal(new Dictionary<string, int> { ["x"] = 1, ["y"] = 0, ["z"] = 5 }, shown);
        Assert.Equal(2, personal["y"]);
        // Equal compares contents regardless of key order.
        Assert.True(PooledDisplayPolicy.Equal(shown, new() { ["z"] = 5, ["y"] = 0, ["x"] = 1 }));
        Assert.False(PooledDisplayPolicy.Equal(shown, new() { ["z"] = 5, ["y"] = 1, ["x"] = 1 }));
        var stats = new Dictionary<string, Dictionary<string, int>> { ["playerUpgradeA"] = new() { ["p"] = 2 }, ["playerUpgradeB"] = new() { ["q"] = 1 }, ["other"] = new() { ["p"] = 9 } };
        // Only stat keys with the playerUpgrade prefix that have a row for the player are kept.
        Assert.Equal(new Dictionary<string, int> { ["playerUpgradeA"] = 2 }, PooledDisplayPolicy.PlayerLevels(stats, "p"));
    }

    // ----- helpers -----

    private static List<RaisedEvent> Sent(string kind, int? to = null) => PhotonNetwork.Outbox.Where(e => e.Code == 170 && Body(e)[1] as string == kind
        && (to is null || e.Options.TargetActors?.SequenceEqual(new[] { to.Value }) == true)).ToList();

    private static object[] Body(RaisedEvent e) => (object[])e.Content;

    private static void Request(int actor) => PhotonNetwork.Deliver(170, new object[] { Magic, "configrequest", 1 }, actor);

    private static Dictionary<string, int> Levels(string key) => StatsManager.instance.dictionaryOfDictionaries[key];

    private static int Warnings() => PluginFixture.Log.Count(line => line.Contains("Waiting for host compatibility settings"));

    /// <summary>
    /// Bind returns the already bound entry, so the value passed here is only a default.
    /// </summary>
    private static ConfigEntry<int> Sup(string key, int value) => Chainloader.PluginInfos[Plugin.SupGuid].Instance.Config.Bind("General", key, value);

    /// <summary>
    /// The teammate becomes master, so this machine is a client, until the body returns; then one
    /// frame lets the plug-in see that it hosts again.
    /// </summary>
    private static void AsClient(Action body)
    {
        var local = PhotonNetwork.LocalPlayer;
        // The teammate's avatar owner becomes master until the body returns.
        PhotonNetwork.CurrentRoom.SetMasterClient(Run.Teammate.photonView.Owner);
        try { body(); }
        finally { PhotonNetwork.CurrentRoom.SetMasterClient(local); Engine.Step(); }
    }

    /// <summary>The host's answer to a config request, for the client to adopt later.</summary>
    private static object HostConfig()
    {
        // Waiting past the 2 s per-actor limit makes sure this request is answered.
        Engine.Run(2.1f); PhotonNetwork.Outbox.Clear(); Request(2);
        return Sent("config", 2).Single().Content;
    }

    /// <summary>A REPOLib upgrade only these tests use, picked up as the plug-in does: SUP's RegisterAll.</summary>
    private static PlayerUpgrade Registered(string id, Action<PlayerAvatar, int> action)
    {
        // The upgrade is registered once per process, and RegisterAll lets SharedUpgradesPlus and
        // the catalog see it.
        if (!Upgrades.TryGetUpgrade(id, out var upgrade))
        {
            upgrade = Upgrades.RegisterUpgrade(id, null, null, action);
            RegistryService.Instance.RegisterAll();
        }
        return upgrade;
    }

    /// <summary>The pooled upgrade's mod: its own Maximum Level setting, which the catalog reads.</summary>
    private sealed class PoolMod
    {
        /// <summary>
        /// A Maximum Level of 5 in its own .cfg under the fixture path, which is the cap the pool
        /// tests reach.
        /// </summary>
        public ConfigEntry<int> MaxLevel { get; } = new ConfigFile(Path.Combine(PluginFixture.ConfigPath, "pool-mod.cfg"), false).Bind("Pool", "Maximum Level", 5);
        public void Upgrade(PlayerAvatar player, int level) { }
    }
    private static readonly PoolMod Mod = new();

    /// <summary>Runs the body with the pool upgrade set to TeamPooled in its .cfg section.</summary>
    private static void Pooled(Action body)
    {
        var pool = Registered("SyncTestPool", Mod.Upgrade);
        var config = Chainloader.PluginInfos[Plugin.Guid].Instance.Config;
        // The plug-in binds one Handling entry per upgrade, named after its ID, and the pool's
        // entry is switched to TeamPooled.
        config.TryGetEntry<UpgradeHandling>(config.Keys.Single(d => d.Key == "SyncTestPool - Handling"), out var handling);
        handling.Value = UpgradeHandling.TeamPooled;
        try { body(); }
        finally { handling.Value = UpgradeHandling.Automatic; pool.PlayerDictionary.Clear(); }
    }

    /// <summary>The level the upgrade panel shows for the pool upgrade, after StatsUI.Fetch.</summary>
    private static int Shown(StatsUI ui)
    {
        ui.Fetch();
        // Rich-text tags are removed, the row ending in the upper-case name is found, and its
        // number is read from the numbers column, or from the name line when that column is empty
        // there.
        var names = Regex.Replace(ui.Text.text, "<[^>]*>", "").Split('\n');
        var numbers = ui.textNumbers.text.Split('\n');
        int row = Array.FindIndex(names, n => n.EndsWith("SYNC TEST POOL"));
        return int.Parse(numbers.Length > row && numbers[row].Length > 0 ? numbers[row] : names[row].Replace("SYNC TEST POOL", ""));
    }
}
