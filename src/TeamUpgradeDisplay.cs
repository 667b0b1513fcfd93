/*
 * Replaces the upgrade dictionary that the stats screen reads with a copy in which pooled upgrades
 * show one team total. Apply patches StatsUI.Fetch so that its FetchPlayerUpgrades call goes to
 * FetchForDisplay instead. FetchForDisplay lays the cached _display totals over the local levels
 * and passes the result through ChargeLedger. The host or a single player rebuilds totals from
 * StatsManager in Update once a second, and at once in FlushPurchase, and sends them to the room.
 * Clients accept totals from the current master client only, in ReceiveHostTotals, and keep using
 * them for twelve seconds. All state is static and is cleared when the room or host changes, or
 * when InvalidatePolicy runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;

namespace SharedUpgradesFix
{
    internal sealed class TeamUpgradeDisplay : MonoBehaviour
    {
        /// <summary>
        /// Bound to the game's own FetchPlayerUpgrades, so the per-player dictionary can still be
        /// read after the stats screen's call has been redirected.
        /// </summary>
        private static Func<StatsManager, string, Dictionary<string, int>> _fetch;
        /// <summary>
        /// Cached per upgrade key; a null reader is also stored, so a target without a total method
        /// is probed once and the fallback sum is used from then on.
        /// </summary>
        private static readonly Dictionary<string, Func<int>> TotalReaders = new Dictionary<string, Func<int>>();
        /// <summary>
        /// _display holds the totals currently shown, _remote the last accepted host totals, and
        /// _lastSent the last broadcast, which is compared against to skip repeat sends.
        /// </summary>
        private static Dictionary<string, int> _display = new Dictionary<string, int>();
        private static Dictionary<string, int> _remote = new Dictionary<string, int>();
        private static Dictionary<string, int> _lastSent = new Dictionary<string, int>();
        /// <summary>
        /// Identifies the room object (compared by reference) and the master client actor number
        /// that the cached totals belong to.
        /// </summary>
        private static object _session;
        private static int _host;
        private static bool _remoteValid;
        private static bool _sessionReady;
        private static bool _warned;
        /// <summary>
        /// All three are in Time.unscaledTime: the next Update pass (1 s spacing), the next forced
        /// resend (5 s), and the arrival of the last host totals (12 s freshness).
        /// </summary>
        private static float _nextCheck;
        private static float _nextHeartbeat;
        private static float _remoteAt;
        /// <summary>
        /// Read by reflection; if it is not a SortedDictionary of per-upgrade level dictionaries,
        /// BuildLocalTotals returns empty totals.
        /// </summary>
        private static readonly FieldInfo StatsDictionaries = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        internal static void Apply(Harmony harmony)
        {
            try
            {
                var fetch = AccessTools.DeclaredMethod(typeof(StatsManager), "FetchPlayerUpgrades", new[] { typeof(string) });
                var stats = AccessTools.DeclaredMethod(typeof(StatsUI), "Fetch", Type.EmptyTypes);
                var name = AccessTools.DeclaredMethod(typeof(StatsUI), "GetUpgradeDisplayName", new[] { typeof(string) });
                // All three methods must resolve before anything is patched; a missing one lands
                // in the catch below, and the stats screen keeps its default behaviour.
                if (fetch == null || stats == null || name == null) throw new MissingMethodException("Upgrade stats display API");
                _fetch = AccessTools.MethodDelegate<Func<StatsManager, string, Dictionary<string, int>>>(fetch);
                harmony.Patch(stats, transpiler: new HarmonyMethod(typeof(TeamUpgradeDisplay), nameof(FetchTranspiler)));
                Plugin.Log.LogInfo("Team-pooled upgrade display ready: stats show one read-only team total, including Investor, without copying benefits.");
            }
            catch (Exception error) { Plugin.Log.LogWarning("Team upgrade stats display unavailable; sharing unchanged: " + error.GetBaseException().Message); }
        }
        /// <summary>
        /// Requires exactly one FetchPlayerUpgrades call in StatsUI.Fetch, otherwise it throws and
        /// the patch fails inside Apply's try. The instance receiver and string argument already on
        /// the stack match FetchForDisplay's two parameters, so swapping in a static Call is the
        /// only change.
        /// </summary>
        private static IEnumerable<CodeInstruction> FetchTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var original = AccessTools.DeclaredMethod(typeof(StatsManager), "FetchPlayerUpgrades", new[] { typeof(string) });
            var calls = code.Where(i => i.Calls(original)).ToList();
            if (calls.Count != 1) throw new InvalidOperationException("StatsUI.Fetch must have one isolated FetchPlayerUpgrades call");
            calls[0].opcode = OpCodes.Call;
            calls[0].operand = AccessTools.DeclaredMethod(typeof(TeamUpgradeDisplay), nameof(FetchForDisplay));
            return code;
        }
        internal static Dictionary<string, int> FetchForDisplay(StatsManager stats, string steamId)
        {
            // On the host the totals are recomputed on every fetch, so the screen is not up to a
            // second stale; clients use whatever Update or ReceiveHostTotals last stored.
            var local = _fetch(stats, steamId);
            if (HostRules.Ready && SemiFunc.IsMasterClientOrSingleplayer() && HostRules.Bool("ShowTeamPooledLevels", Plugin.ShowTeamPooledLevels.Value)) _display = BuildLocalTotals();
            // If the switch is off or no totals exist yet, the local levels pass through
            // unchanged.
            var display = HostRules.Ready && HostRules.Bool("ShowTeamPooledLevels", Plugin.ShowTeamPooledLevels.Value) && _display.Count > 0
                ? PooledDisplayPolicy.DisplayCopy(local, _display) : local;
            return ChargeLedger.Display(steamId, display);
        }
        /// <summary>
        /// Runs the host branch of Update immediately and pushes the 5 s heartbeat out from now.
        /// Failures are only debug-logged, and the next Update pass retries.
        /// </summary>
        internal static void FlushPurchase()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || StatsManager.instance == null) return;
            try
            {
                var totals = BuildLocalTotals();
                if (!PooledDisplayPolicy.Equal(_display, totals)) UpgradePanelRefresh.Request();
                _display = totals;
                if (PhotonNetwork.InRoom && !PooledDisplayPolicy.Equal(_lastSent, totals))
                {
                    Net.SendPooledTotals(totals);
                    _lastSent = new Dictionary<string, int>(totals);
                    _nextHeartbeat = Time.unscaledTime + 5f;
                }
            }
            catch (Exception e) { Plugin.Debug("Immediate map-upgrade display refresh deferred: " + e.GetBaseException().Message); }
        }
        /// <summary>
        /// Zeroing _nextCheck makes the next Update run at once. Unlike ResetSession, it keeps the
        /// stored room and host identity.
        /// </summary>
        internal static void InvalidatePolicy() { _remoteValid = false; _display.Clear(); _remote.Clear(); _lastSent.Clear(); _nextCheck = _nextHeartbeat = 0f; }
        private static void ResetSession()
        {
            object room = PhotonNetwork.CurrentRoom; int host = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
            // Clears the cache only when the room or master actor changes. For example, a host
            // move from actor 1 to actor 3 drops actor 1's totals. Offline, room null and host 0
            // match after the first call.
            if (_sessionReady && _session == room && _host == host) return; _session = room; _host = host; _sessionReady = true;
            _remoteValid = false; _display.Clear(); _remote.Clear(); _lastSent.Clear(); _nextHeartbeat = 0f;
        }
        private void Update()
        {
            // Unscaled time keeps the once-per-second check running when timeScale is 0.
            if (Time.unscaledTime < _nextCheck) return; _nextCheck = Time.unscaledTime + 1f;
            try
            {
                ResetSession(); if (!HostRules.Ready) { _display.Clear(); _remote.Clear(); _remoteValid = false; return; }
                if (StatsManager.instance == null || SemiFunc.PlayerAvatarLocal() == null) { _display.Clear(); return; }
                Catalog.RefreshForDisplay();
                // A client shows host totals while they are at most 12 s old. With totals received
                // at 100 s, it uses them at 111 s and rebuilds from its own stats at 113 s.
                if (!SemiFunc.IsMasterClientOrSingleplayer() && _remoteValid && Time.unscaledTime - _remoteAt <= 12f) { _display = new Dictionary<string, int>(_remote); return; }
                var totals = BuildLocalTotals();
                if (!PooledDisplayPolicy.Equal(_display, totals)) UpgradePanelRefresh.Request();
                _display = totals;
                // A send happens on any change, and otherwise every 5 s, which keeps clients
                // inside their 12 s window.
                if (SemiFunc.IsMasterClientOrSingleplayer() && PhotonNetwork.InRoom && (!PooledDisplayPolicy.Equal(totals, _lastSent) || Time.unscaledTime >= _nextHeartbeat))
                {
                    Net.SendPooledTotals(totals);
                    _lastSent = new Dictionary<string, int>(totals); _nextHeartbeat = Time.unscaledTime + 5f;
                }
            }
            catch (Exception error)
            {
                // Only the first failure is logged, so a persistent error does not warn every
                // second.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Team level display update failed; sharing unchanged: " + error.GetBaseException().Message); }
            }
        }
        /// <summary>
        /// Non-pooled upgrades and keys absent from the stats are omitted. A target's own
        /// int-returning parameterless instance method is preferred; otherwise levels are summed
        /// over ConnectedTeam ids.
        /// </summary>
        internal static Dictionary<string, int> BuildLocalTotals()
        {
            var result = new Dictionary<string, int>();
            var all = StatsManager.instance == null ? null : StatsDictionaries.GetValue(StatsManager.instance) as SortedDictionary<string, Dictionary<string, int>>;
            if (all == null) return result;
            foreach (var upgrade in Catalog.All)
            {
                Dictionary<string, int> levels;
                if (!upgrade.Pooled || !all.TryGetValue(upgrade.Key, out levels)) continue;
                Func<int> total;
                if (!TotalReaders.TryGetValue(upgrade.Key, out total))
                {
                    total = null;
                    if (upgrade.Target != null)
                    {
                        var type = upgrade.Target.GetType();
                        var method = type.GetMethod("GetTotalConnectedPlayerLevels", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                            ?? type.GetMethod("GetTotalActivePlayerLevels", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        // With throwOnBindFailure false, a failed bind yields null, which is
                        // cached as "no reader".
                        if (method != null && !method.IsStatic && method.ReturnType == typeof(int)) total = Delegate.CreateDelegate(typeof(Func<int>), upgrade.Target, method, false) as Func<int>;
                    }
                    TotalReaders[upgrade.Key] = total;
                }
                // A negative result from the target's method is clamped to 0.
                result[upgrade.Key] = total != null ? Math.Max(0, total()) : PooledDisplayPolicy.Total(levels, ConnectedTeam.UpgradeIds(levels));
            }
            return result;
        }
        internal static void ReceiveHostTotals(int sender, Dictionary<string, int> totals)
        {
            // Only the current master client's totals are accepted; the host itself and anyone
            // outside a room ignore them.
            if (!HostRules.Ready || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || PhotonNetwork.MasterClient == null || sender != PhotonNetwork.MasterClient.ActorNumber) return;
            // Resetting first means that, on a host change, the clear happens before the new
            // totals are stored rather than wiping them afterwards.
            ResetSession(); Catalog.RefreshForDisplay();
            var clean = new Dictionary<string, int>();
            // Negative values, unknown keys and upgrades that are not pooled are dropped.
            foreach (var item in totals) if (item.Value >= 0 && Catalog.TryGet(item.Key, out var upgrade) && upgrade.Pooled) clean[item.Key] = item.Value;
            if (!PooledDisplayPolicy.Equal(_remote, clean)) UpgradePanelRefresh.Request();
            _remote = clean; _remoteValid = true; _remoteAt = Time.unscaledTime; _display = new Dictionary<string, int>(clean);
        }
    }
}
