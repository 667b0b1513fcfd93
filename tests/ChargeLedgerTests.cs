/*
 * Tests the charge ledger that governs the Extra Life consumable. The host grants each proven
 * pickup once to every player, records each spend, gives late joiners their share, and stores the
 * ledger inside the run save. A client relays its pickups and spends to the master and takes the
 * master's balances. Model tests drive ChargeLedgerModel directly: seeding, joining, purchasing,
 * spending, and the save-row and packet formats, including rejection of malformed input. The room
 * tests run inside Restoring, so later tests find the levels and ledger as they were.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SharedUpgradesPlus.Services;
using UnityEngine;
using Xunit;

namespace SharedUpgradesFix.Tests;

[Collection("plugin")]
public class ChargeLedgerTests
{
    /// <summary>
    /// The stat key as MoreUpgrades names it, space included. Ledger rows and relayed packets use
    /// it exactly like this.
    /// </summary>
    private const string Key = "playerUpgradeExtra Life";
    private static Dictionary<string, int> Levels => Run.ExtraLife().PlayerDictionary;
    /// <summary>
    /// The ledger's rows in the run stats, which also hold bookkeeping rows such as $epoch and
    /// $schema.
    /// </summary>
    private static Dictionary<string, int> Stored => StatsManager.instance.dictionaryOfDictionaries[ChargeLedger.SaveKey];

    // Levels and the ledger come back from a save taken before the test.
    private static void Restoring(Action body)
    {
        // The process ID keeps the save name apart from other test processes.
        var file = "charge-ledger-" + Environment.ProcessId;
        // The save is taken first and loaded back in finally, so even a failed assertion leaves
        // the stats as they were.
        StatsManager.instance.SaveGame(file);
        try { body(); }
        finally { StatsManager.instance.LoadGame(file); }
    }

    [Fact]
    public void HostGrantsEachPickupOnceKeepsEachSpendAndSavesTheLedgerWithTheRun()
    {
        var room = PhotonNetwork.CurrentRoom;
        // Two extra accounts on actors 3 and 4. Elsewhere actor 1 is the host and actor 2 the
        // teammate.
        Player late = new(3, "76561190000000503", "Late"), fresh = new(4, "76561190000000504", "Fresh");
        var made = new List<GameObject>();
        // Both settings are changed below and put back in finally.
        var history = Plugin.GrantConsumablesToLateJoiners.Value;
        var team = (BepInEx.Configuration.ConfigEntry<bool>)MoreUpgrades.MoreUpgradesPlugin.instance.GetItem("Extra Life").configEntries["Allow Team Upgrades"];
        var teamWas = team.Value;
        // Join adds the player to the room, builds their avatar with the given view ID, and runs
        // half a second so the plug-in sees the newcomer. Every object created is kept in made for
        // cleanup.
        PlayerAvatar Join(Player player, int view) { room.AddPlayer(player); var avatar = Run.Avatar(player, view); made.Add(avatar.gameObject); Engine.Run(0.5f); return avatar; }
        ItemUpgrade Item(PlayerAvatar buyer) { var item = Run.UpgradeItem(buyer, "Extra Life", repoLib: true); made.Add(item.gameObject); return item; }
        Restoring(() =>
        {
            try
            {
                // Starting from zero levels and an empty ledger means every count asserted below
                // comes from this test.
                StatsManager.instance.ResetAllStats();
                team.Value = true; // MoreUpgrades' own adapter would give the team the level: the ledger decides
                var item = Item(Run.Host);
                // PlayerUpgrade is called twice on one item, but a pickup is granted only once, so
                // each player ends at 1, not 2.
                item.PlayerUpgrade(); item.PlayerUpgrade();
                // An unproven pickup (no network view ID) is granted neither by the ledger nor by MoreUpgrades' adapter.
                var unproven = Item(Run.Host); unproven.GetComponent<PhotonView>().ViewID = 0; unproven.PlayerUpgrade();
                // Host 1 and teammate 1 show that the repeated call and the item without a view ID
                // added nothing.
                Assert.Equal((1, 1), (Levels[Run.HostId], Levels[Run.TeammateId]));
                // The host's level is cleared outside the ledger, so the next grant shows as 0 to
                // 1 for the host beside 1 to 2 for the teammate.
                Run.ExtraLife().SetLevel(Run.HostId, 0);
                // The teammate's pickup, relayed: the host checks the item and grants everyone.
                var view = Item(Run.Teammate).GetComponent<PhotonView>().ViewID;
                // The relay payload is the item's view ID, the stat key and the buyer's Steam ID,
                // sent from actor 2. It has the same shape a client sends in the next test.
                PhotonNetwork.Deliver(170, new object[] { "SUPFIX2", "chargebuy", new object[] { view, Key, Run.TeammateId } }, 2);
                Assert.Equal((1, 2), (Levels[Run.HostId], Levels[Run.TeammateId]));
                var away = Join(late, 3001);
                // The late joiner receives both grants made so far, because granting to late
                // joiners is on.
                Assert.Equal(2, Levels[late.UserId]);
                // The last value is the player's total charges used, not a delta. The epoch ties
                // the spend to this ledger, and 1 used out of 2 issued leaves 1.
                PhotonNetwork.Deliver(170, new object[] { "SUPFIX2", "chargespent", new object[] { Stored["$epoch"], Key, late.UserId, 1 } }, 3);
                // One frame lets the spend reach the level.
                Engine.Step();
                Assert.Equal(1, Levels[late.UserId]);
                // The player leaves and their avatar is destroyed, but their ledger row stays.
                room.RemovePlayer(late); UnityEngine.Object.Destroy(away.gameObject);
                // A third pickup happens while the late player is away.
                Item(Run.Host).PlayerUpgrade();
                Join(late, 3001);
                Assert.Equal(2, Levels[late.UserId]); // 3 granted, 1 spent
                Plugin.GrantConsumablesToLateJoiners.Value = false;
                // With late-joiner granting off, a new account gets none of the earlier grants.
                Join(fresh, 4001);
                Assert.Equal(0, Levels[fresh.UserId]);
                // A late sync claiming 5 levels does not change the balance either, because the
                // ledger owns this key.
                NetworkCallbackService.LateSyncPlayer(fresh, fresh.UserId, new Dictionary<string, int> { [Key] = 5 }, 0);
                Assert.Equal(0, Levels[fresh.UserId]);
                // A level of 4 for the teammate sent under code 110 changes nothing. The teammate
                // stays at 3, from the three grants.
                PhotonNetwork.Deliver(110, new Hashtable { ["UpgradeId"] = "Extra Life", ["SteamId"] = Run.TeammateId, ["Level"] = 4 }, 2);
                Assert.Equal(3, Levels[Run.TeammateId]);

                var file = "charge-ledger-saved-" + Environment.ProcessId;
                StatsManager.instance.SaveGame(file);
                // The rows are copied before the reset, because Stored is the live dictionary that
                // ResetAllStats empties.
                var saved = new Dictionary<string, int>(Stored);
                StatsManager.instance.ResetAllStats();
                Assert.Empty(Stored);
                StatsManager.instance.LoadGame(file);
                // After the load, one frame lets the ledger read its rows back and own the key
                // again.
                Engine.Step();
                Assert.True(ChargeLedger.Owns(Key));
                Assert.Equal(saved, Stored);
                StatsManager.instance.LoadGame(file);
                // The same save is loaded again with $schema set to 2. The ledger refuses it and
                // gives up the key, and the rows stay as loaded in value and count.
                Stored["$schema"] = 2;
                Engine.Step();
                Assert.False(ChargeLedger.Owns(Key));
                Assert.Equal((2, saved.Count), (Stored["$schema"], Stored.Count));
            }
            finally
            {
                // Settings, room members and created objects are restored even when an assertion
                // fails.
                Plugin.GrantConsumablesToLateJoiners.Value = history; team.Value = teamWas;
                room.RemovePlayer(late); room.RemovePlayer(fresh);
                made.ForEach(UnityEngine.Object.Destroy);
            }
        });
    }

    [Fact]
    public void ClientRelaysItsPickupReportsSpendsAndTakesTheMastersBalances()
    {
        var room = PhotonNetwork.CurrentRoom;
        var config = HostRules.Capture();
        // The item is built while this machine is still master, and the master changes inside
        // Restoring.
        var item = Run.UpgradeItem(Run.Host, "Extra Life", repoLib: true);
        // The outbox position before the test. Sent looks only at later events and returns the
        // payload of the newest one of the given kind.
        int sent = PhotonNetwork.Outbox.Count;
        object Sent(string kind) => PhotonNetwork.Outbox.Skip(sent).Select(e => e.Content).OfType<object[]>().Last(c => c[1] as string == kind)[2];
        void FromMaster(string kind, object payload) => PhotonNetwork.Deliver(170, new object[] { "SUPFIX2", kind, payload }, 2);
        Restoring(() =>
        {
            // Actor 2 becomes master, so this machine acts as a client.
            room.SetMasterClient(room.Players[2]);
            try
            {
                // The client first adopts rules captured from this machine's own settings, so it
                // knows how Extra Life is handled.
                FromMaster("config", config);
                var level = Levels[Run.HostId];
                item.PlayerUpgrade();
                // A client does not raise its own level on a pickup. It only relays it.
                Assert.Equal(level, Levels[Run.HostId]);
                Assert.Equal(new object[] { item.GetComponent<PhotonView>().ViewID, Key, Run.HostId }, Sent("chargebuy"));
                // Both snapshots use epoch 7. Older has only a seed with 5 issued, while state has
                // a seed with 3 issued and a spend of 1, so it has more changes behind it. Older
                // arrives second and is ignored, and the balance stays at 3 minus 1, which is 2.
                var older = new ChargeLedgerModel(7);
                older.Seed(Key, new Dictionary<string, int> { [Run.HostId] = 5 }, null);
                var state = new ChargeLedgerModel(7);
                state.Seed(Key, new Dictionary<string, int> { [Run.HostId] = 3 }, null);
                state.Spend(Key, Run.HostId, 1);
                FromMaster("charges", state.Packet());
                FromMaster("charges", older.Packet());
                Assert.Equal(2, Levels[Run.HostId]);
                // Lowering the level from 2 to 1 is a local spend. The client reports the new
                // total of 2 used, under the master's epoch.
                Run.ExtraLife().SetLevel(Run.HostId, 1);
                Assert.Equal(new object[] { 7, Key, Run.HostId, 2 }, Sent("chargespent"));
            }
            finally { room.SetMasterClient(room.Players[1]); UnityEngine.Object.Destroy(item.gameObject); }
        });
    }

    [Fact]
    public void ModelSeedsAndJoinsWithinHistoryCapsAndCapacity()
    {
        // The constructor value is the epoch, which the save and packet checks expect to survive.
        var m = new ChargeLedgerModel(1);
        // Seeding turns current levels into issued charges, with b's -1 clamped to 0, and adds the
        // extra IDs at zero while skipping the blank one. Seeding an already seeded key returns
        // false and adds nothing, not even d.
        Assert.True(m.Seed(Key, new Dictionary<string, int> { ["a"] = 2, ["b"] = -1 }, ["c", " "]));
        Assert.False(m.Seed(Key, null, ["d"]));
        // Grants equals the highest seeded level, 2, which is the history a newcomer can claim.
        Assert.Equal((2, 0, 0, 2), (m.Get(Key, "a").Issued, m.Get(Key, "b").Issued, m.Get(Key, "c").Issued, m.Upgrades[Key].Grants));
        Assert.Null(m.Get(Key, " "));
        Assert.Null(m.Get(Key, "d"));
        // With 2 grants behind it a newcomer gets them up to a cap, or its higher level; none without history.
        Assert.Equal(1, m.Join(Key, "e", 0, 1).Issued);
        // The arguments after the ID are the current level and a cap, where 0 means no cap. So e
        // is held to 1, f gets both grants, g without history gets none, and h keeps its own 3.
        Assert.Equal(2, m.Join(Key, "f", 0, 0).Issued);
        Assert.Equal(0, m.Join(Key, "g", 0, 0, historical: false).Issued);
        Assert.Equal(3, m.Join(Key, "h", 3, 1).Issued);
        var full = new ChargeLedgerModel(1);
        // The key is filled with exactly MaxOwners players. One more join throws and leaves the
        // revision and the player count unchanged.
        full.Seed(Key, null, Enumerable.Range(0, ChargeLedgerModel.MaxOwners).Select(i => "p" + i));
        Assert.Throws<InvalidOperationException>(() => full.Join(Key, "one too many", 0, 0));
        Assert.Equal((1, ChargeLedgerModel.MaxOwners), (full.Revision, full.Upgrades[Key].Players.Count));
    }

    [Fact]
    public void ModelPurchasesGrantConnectedPlayersAndSpendsOnlyMoveForwardWithinIssued()
    {
        var m = new ChargeLedgerModel(1);
        m.Seed(Key, new Dictionary<string, int> { ["a"] = 1, ["b"] = 1, ["c"] = 1 }, null);
        // The duplicate a and the blank ID are skipped, so a and b each gain one. C is not listed
        // and stays at 1, though the purchase still counts toward history.
        m.Purchase(Key, ["a", "b", "a", ""], _ => 0, 0);
        m.Purchase(Key, ["a"], _ => 0, 0);
        m.Purchase(Key, ["a"], _ => 0, 0);
        Assert.Equal((4, 2, 1), (m.Get(Key, "a").Issued, m.Get(Key, "b").Issued, m.Get(Key, "c").Issued));
        // Returning, c gets only the cap's headroom and b nothing without history; the rest is dropped.
        Assert.Equal(2, m.Join(Key, "c", 0, 2).Issued);
        Assert.Equal(2, m.Join(Key, "b", 0, 0, historical: false).Issued);
        // Joining again adds nothing, because the missed grants were settled on the first return.
        Assert.Equal((2, 2), (m.Join(Key, "c", 0, 0).Issued, m.Join(Key, "b", 0, 0).Issued));
        // An unseeded key throws instead of creating a row.
        Assert.Throws<KeyNotFoundException>(() => m.Purchase("playerUpgradeNone", ["a"], _ => 0, 0));
        // Spend takes the running total used. It must move forward, from 2 to 4, and stay within
        // the 4 issued. A repeat, a step back, a total above issued, or an unknown player each
        // return false.
        Assert.True(m.Spend(Key, "a", 2));
        Assert.False(m.Spend(Key, "a", 2));
        Assert.False(m.Spend(Key, "a", 1));
        Assert.False(m.Spend(Key, "a", 5));
        Assert.False(m.Spend(Key, "z", 1));
        Assert.True(m.Spend(Key, "a", 4));
        Assert.Equal(4, m.Get(Key, "a").Used);
    }

    /// <summary>
    /// The fixture is epoch 9, with a at 3 issued and 1 used and b at 1 issued. Both format tests
    /// use it.
    /// </summary>
    private static ChargeLedgerModel Sample()
    {
        var m = new ChargeLedgerModel(9);
        m.Seed(Key, new Dictionary<string, int> { ["a"] = 3, ["b"] = 1 }, null);
        m.Spend(Key, "a", 1);
        return m;
    }

    [Fact]
    public void ModelSaveLoadRoundTripsAndRefusesBrokenRows()
    {
        var rows = Sample().Save();
        Assert.True(ChargeLedgerModel.Load(rows, out var back));
        // Rows loaded back save to exactly the same rows.
        Assert.Equal(rows, back.Save());
        // Issued rows start with i| followed by an encoded suffix, and the breakers build u| and
        // s| rows from the same suffix.
        var issued = rows.Keys.First(k => k.StartsWith("i|"));
        // Each breaker makes one invalid change: a schema of 2, a zero epoch, a negative revision,
        // used above issued, an s| row of 4, a missing issued row, a g| row that is not valid
        // base64, or a g| row that decodes to a bare name.
        foreach (var breakIt in new Action<Dictionary<string, int>>[]
                 {
                     d => d["$schema"] = 2, d => d["$epoch"] = 0, d => d["$revision"] = -1, d => d["u|" + issued[2..]] = d[issued] + 1,
                     d => d["s|" + issued[2..]] = 4, d => d.Remove(issued), d => d["g|!"] = 0, d => d["g|" + Convert.ToBase64String("Health"u8.ToArray())] = 0
                 })
        {
            var copy = new Dictionary<string, int>(rows);
            breakIt(copy);
            Assert.False(ChargeLedgerModel.Load(copy, out _));
        }
    }

    [Fact]
    public void ModelPacketDecodeRoundTripsAndRefusesBrokenPackets()
    {
        var packet = Sample().Packet();
        Assert.True(ChargeLedgerModel.Decode(packet, out var back));
        Assert.Equal(Sample().Save(), back.Save());
        // A packet cut to ten entries is refused. A full packet has at least eleven, as the last
        // breaker shows.
        Assert.False(ChargeLedgerModel.Decode(packet[..10], out _));
        // Each breaker corrupts a single slot, except the last, which doubles the per-row arrays
        // together. Every result must be refused.
        foreach (var breakIt in new Action<object[]>[]
                 {
                     p => p[0] = 2, p => p[1] = 0, p => p[2] = -1, p => p[3] = new[] { "Health" }, p => p[4] = new[] { -1 },
                     p => p[5] = new[] { "a", "a" }, p => p[7] = new[] { 0, 5 }, p => p[9] = ((int[])p[8]).Select(i => i + 1).ToArray(),
                     p => p[10] = new[] { 4, 4 }, p => { for (int k = 6; k < 11; k++) p[k] = ((int[])p[k]).Concat((int[])p[k]).ToArray(); }
                 })
        {
            // The clone is shallow, but every breaker replaces array slots instead of editing the
            // shared arrays, so the original packet stays intact for the next case.
            var copy = (object[])packet.Clone();
            breakIt(copy);
            Assert.False(ChargeLedgerModel.Decode(copy, out _));
        }
    }
}
