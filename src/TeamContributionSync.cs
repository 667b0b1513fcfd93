/*
 * Keeps each player's pooled upgrade levels consistent across a room using a two-way exchange.
 * Clients periodically send their own levels to the host, and the host merges them into Pending.
 * On its tick, the host applies any raise through the reflected ApplyUpgrade, then broadcasts a
 * snapshot of every connected owner's levels. Clients accept those snapshots only from the current
 * master and merge them upward, so levels only ever rise. The Update timer drives all of this, and
 * a change of room or host wipes the collected reports.
 */
namespace SharedUpgradesFix;

using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

internal sealed class TeamContributionSync : MonoBehaviour
{
    /// <summary>
    /// Reflected REPOLib members that Initialize resolves; if any of them is null, Ready is false
    /// and every entry point returns without acting.
    /// </summary>
    private static FieldInfo _registry;
    private static FieldInfo _levels;
    private static MethodInfo _apply;
    /// <summary>
    /// Owner id mapped to upgrade key mapped to the highest level that owner has reported since the
    /// last Reconcile.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, int>> Pending = [];
    /// <summary>
    /// Keys that have already logged a warning. It is never cleared, so each key (and "tick") warns
    /// at most once per process.
    /// </summary>
    private static readonly HashSet<string> Warned = [];
    /// <summary>
    /// Room and master actor number last seen by Session; a mismatch with the current values means
    /// earlier evidence is stale.
    /// </summary>
    private static object _room;
    private static int _host;
    private static float _nextTick;
    private static float _nextHeartbeat;
    /// <summary>
    /// True only while Merge is invoking ApplyUpgrade, which lets other code tell a repair apart
    /// from a real purchase.
    /// </summary>
    internal static bool Applying { get; private set; }

    private static bool Ready => HostRules.Ready && HostRules.Bool("SyncTeamContributions", Plugin.SyncTeamContributions.Value)
        && _registry != null && _levels != null && _apply != null;

    /// <summary>
    /// Math.Min only pulls the next tick earlier and never delays it; for example, a tick due in
    /// 1.5 s now runs in 0.25 s. Zeroing the heartbeat makes that tick send data.
    /// </summary>
    internal static void Request()
    {
        _nextTick = Math.Min(_nextTick, Time.unscaledTime + .25f);
        _nextHeartbeat = 0;
    }

    /// <summary>
    /// When repo is null or lacks these types, all three members stay null and the class stays
    /// inert.
    /// </summary>
    internal static void Initialize(Assembly repo)
    {
        _registry = repo?.GetType("REPOLib.Modules.Upgrades")?.GetField("_playerUpgrades", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var type = repo?.GetType("REPOLib.Modules.PlayerUpgrade");
        _levels = type?.GetField("PlayerDictionary", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _apply = type?.GetMethod("ApplyUpgrade", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [typeof(string), typeof(int)], null);
        Pending.Clear();
        _room = null;
        _host = 0;
        _nextTick = _nextHeartbeat = 0;
    }

    /// <summary>
    /// Only pooled RepoLib upgrades that are not excluded and are allowed to be shared take part in
    /// sync.
    /// </summary>
    private static bool Eligible(string key) => !UpgradeOptions.Excluded(key) && Catalog.TryGet(key, out var info)
        && info.Kind == UpgradeKind.RepoLib && info.Pooled && UpgradeOptions.SharingAllowed(info);

    /// <summary>
    /// The registry is keyed by the stripped id, so both the lookup and the read use Catalog.Strip.
    /// The method returns null when the registry or the entry is missing.
    /// </summary>
    private static object Upgrade(string key)
    {
        if (_registry?.GetValue(null) is not System.Collections.IDictionary all || !all.Contains(Catalog.Strip(key))) return null;
        return all[Catalog.Strip(key)];
    }

    /// <summary>
    /// Per-owner level table of one upgrade, or null when the upgrade or the reflected field cannot
    /// be resolved.
    /// </summary>
    internal static Dictionary<string, int> Levels(string key) => Upgrade(key) is { } u ? _levels?.GetValue(u) as Dictionary<string, int> : null;

    // Host migration and room changes clear evidence. This cannot prove ownership
    // after migration; it simply refuses to reconstruct authority from inference.
    private static void Session()
    {
        // Actor number 0 stands for "no master", so losing the master also counts as a host
        // change.
        int host = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
        if (_room != PhotonNetwork.CurrentRoom || _host != host)
        {
            _room = PhotonNetwork.CurrentRoom;
            _host = host;
            Pending.Clear();
            _nextTick = _nextHeartbeat = 0;
        }
    }

    /// <summary>
    /// Every eligible key that has a level table gets an entry. An owner absent from the table
    /// reports 0, and negative levels are clamped to 0.
    /// </summary>
    internal static Dictionary<string, int> Snapshot(string owner)
    {
        var states = new Dictionary<string, int>();
        if (!Ready || string.IsNullOrEmpty(owner)) return states;
        foreach (var info in Catalog.All.ToArray())
        {
            if (!Eligible(info.Key)) continue;
            if (Levels(info.Key) is var levels && levels != null)
                states[info.Key] = levels.TryGetValue(owner, out var level) ? Math.Max(0, level) : 0;
        }
        return states;
    }

    /// <summary>
    /// Host-only path. The sender must still be in the room and own an avatar whose Steam ID equals
    /// the claimed owner, so a client cannot report for someone else. Repeated reports keep the
    /// maximum; a 3 followed by a 2 stays 3.
    /// </summary>
    internal static void ReceiveReport(int sender, string owner, Dictionary<string, int> report)
    {
        if (!Ready || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        Session();
        if (!SemiFunc.PlayerGetAll().Any(p => p != null && p.photonView != null && p.photonView.OwnerActorNr == sender && SemiFunc.PlayerGetSteamID(p) == owner)
            || !PhotonNetwork.PlayerList.Any(p => p.ActorNumber == sender)) return;
        if (!Pending.TryGetValue(owner, out var proposed)) Pending[owner] = proposed = [];
        foreach (var item in report)
            if (item.Value >= 0 && Eligible(item.Key))
                proposed[item.Key] = proposed.TryGetValue(item.Key, out var old) ? Math.Max(old, item.Value) : item.Value;
        _nextTick = Math.Min(_nextTick, Time.unscaledTime + .25f);
    }

    /// <summary>
    /// Client-only path. It accepts state only from the current master and only for owners that are
    /// connected members of that upgrade's team.
    /// </summary>
    internal static void ReceiveState(int sender, string owner, Dictionary<string, int> state)
    {
        if (!Ready || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient
            || PhotonNetwork.MasterClient?.ActorNumber != sender) return;
        Session();
        foreach (var item in state)
        {
            if (item.Value < 0 || !Eligible(item.Key) || Levels(item.Key) is not { } levels
                || !ConnectedTeam.UpgradeIds(levels).Contains(owner)) continue;
            Merge(item.Key, owner, item.Value);
        }
    }

    // Equal evidence can correct only a wrong visible total; independent owner
    // records remain idempotent and are never cumulatively added.
    private static bool Merge(string key, string owner, int proposed)
    {
        var levels = Levels(key);
        if (levels == null) return false;
        int old = levels.TryGetValue(owner, out var level) ? level : 0;
        int max = Catalog.TryGet(key, out var info) ? info.MaxLevel() : 0;
        int desired = max > 0 ? Math.Min(proposed, max) : proposed;
        if (desired <= old) return false;
        try
        {
            Applying = true;
            _apply.Invoke(Upgrade(key), [owner, desired]);
            UpgradePanelRefresh.Request();
            return true;
        }
        catch (Exception ex)
        {
            if (Warned.Add(key)) Plugin.Log.LogWarning($"Team contribution repair failed for {key}: {ex.GetBaseException().Message}");
            return false;
        }
        finally
        {
            Applying = false;
        }
    }

    // At execution time, a report must belong to a connected member of that
    // action. Owners in other lineages remain untouched.
    internal static bool Reconcile()
    {
        bool changed = false;
        var reports = Pending.ToArray();
        foreach (var report in reports)
            foreach (var item in report.Value)
                if (Eligible(item.Key) && Levels(item.Key) is { } levels
                    && ConnectedTeam.UpgradeIds(levels).Contains(report.Key))
                    changed |= Merge(item.Key, report.Key, item.Value);
        Pending.Clear();
        return changed;
    }

    private void Update()
    {
        // Normally runs every 2 s, unless Request or a report pulls the tick earlier.
        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 2;
        try
        {
            Session();
            if (!Ready || StatsManager.instance == null || SemiFunc.PlayerAvatarLocal() == null) return;
            Catalog.RefreshForDisplay();
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                bool repaired = Reconcile();
                // The host broadcasts right after a repair, and otherwise only once the 5 s
                // heartbeat is due.
                if (!PhotonNetwork.InRoom || (!repaired && Time.unscaledTime < _nextHeartbeat)) return;
                var states = new List<object>();
                // Owners are the union of connected upgrade ids across all eligible upgrades, with
                // duplicates removed, so each owner is sent once.
                foreach (var owner in Catalog.All.Where(i => Eligible(i.Key)).SelectMany(i => ConnectedTeam.UpgradeIds(Levels(i.Key))).Distinct().ToArray())
                {
                    var state = Snapshot(owner);
                    // Each entry is {owner, keys[], values[]}, with the two arrays in matching
                    // order.
                    if (state.Count > 0) states.Add(new object[] { owner, state.Keys.ToArray(), state.Values.ToArray() });
                }
                if (states.Count > 0) Net.SendPooledStates(states.ToArray());
                _nextHeartbeat = Time.unscaledTime + 5;
            }
            else if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null && Time.unscaledTime >= _nextHeartbeat)
            {
                var owner = SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal());
                // The client reports only its own levels, and only to the master.
                Net.SendLevels("poolreport", owner, Snapshot(owner), [PhotonNetwork.MasterClient.ActorNumber]);
                _nextHeartbeat = Time.unscaledTime + 5;
            }
        }
        catch (Exception ex)
        {
            // Failures are swallowed so that the next tick retries; only the first one is logged.
            if (Warned.Add("tick")) Plugin.Log.LogWarning($"Team contribution check failed; will retry: {ex.GetBaseException().Message}");
        }
    }
}
