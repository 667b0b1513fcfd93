/*
 * Keeps shared permanent upgrade levels in step across players in a Photon room, driven by a
 * per-frame Update that runs a throttled check. On the host, Reconcile combines each player's
 * local stat levels with levels that clients reported, gets a target from SyncPolicy.Target, and
 * raises any player below it. It then broadcasts the resulting states. Clients send their own
 * levels to the host every five seconds and accept host states only when they are higher,
 * recording in HostOwned which keys the host manages. All of this state is static and is reset
 * whenever the room or the master client changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SharedUpgradesFix
{
    internal sealed class HighestSync : MonoBehaviour
    {
        /// <summary>
        /// Reflected entry points into the SharedUpgradesPlus config service; all of them are null
        /// until Initialize finds that service.
        /// </summary>
        private static MethodInfo _enabled, _chance, _modded, _upgradeEnabled, _limit, _trySetLevel;
        private static MethodInfo _repoApply;
        private static FieldInfo _repoDictionary;
        /// <summary>
        /// True only when the five config methods that Active and Owns invoke were all resolved;
        /// _trySetLevel is optional and is not counted.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Re-entrancy flag: it makes Reconcile and FlushPurchase no-ops while a reconcile is
        /// applying levels, because applying an upgrade can trigger another purchase flush.
        /// </summary>
        private static bool _applying;
        /// <summary>
        /// Unscaled time of the next Update check; Request can only pull it earlier.
        /// </summary>
        private static float _nextCheck;
        private static float _nextHeartbeat;
        /// <summary>
        /// The room reference and master-client actor number last seen by Update, used to detect a
        /// new session.
        /// </summary>
        private static object _session;
        private static int _sessionHost;
        /// <summary>
        /// The latest level report per actor number, held only until the next Reconcile, which
        /// clears it in its finally block.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, int>> Reports = new Dictionary<int, Dictionary<string, int>>();
        /// <summary>
        /// Actors whose reports passed validation; Patched treats them as running this sync, so
        /// they are not sent the vanilla RPC.
        /// </summary>
        private static readonly Dictionary<int, float> Peers = new Dictionary<int, float>();
        /// <summary>
        /// Maps a stat key such as "playerUpgradeHealth" to the PunManager method that applies that
        /// upgrade by a level delta.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Vanilla = new Dictionary<string, MethodInfo>();
        private static readonly FieldInfo StatsDictionaries = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        private static readonly HashSet<string> Warned = new HashSet<string>();
        /// <summary>
        /// On a client, the keys the host has sent states for; HostOwns uses this set in place of
        /// the local config check.
        /// </summary>
        private static readonly HashSet<string> HostOwned = new HashSet<string>();

        private static SortedDictionary<string, Dictionary<string, int>> Dictionaries =>
            StatsDictionaries.GetValue(StatsManager.instance) as SortedDictionary<string, Dictionary<string, int>>;

        public static void Initialize(Assembly sup, Assembly repo)
        {
            var config = sup?.GetType("SharedUpgradesPlus.Services.ConfigService");
            // Cleared first so that a second Initialize without the SharedUpgradesPlus assembly
            // leaves no stale methods behind.
            _trySetLevel = null; _limit = null; _upgradeEnabled = null;
            _modded = null; _chance = null; _enabled = null;
            if (config != null)
            {
                _enabled = AccessTools.Method(config, "IsSharedUpgradesEnabled");
                _chance = AccessTools.Method(config, "SharedUpgradesChancePercentage");
                _modded = AccessTools.Method(config, "IsModdedUpgradesEnabled");
                _upgradeEnabled = AccessTools.Method(config, "IsUpgradeEnabled", new[] { typeof(string) });
                _limit = AccessTools.Method(config, "UpgradeShareLimit", new[] { typeof(string) });
                _trySetLevel = AccessTools.Method(sup.GetType("SharedUpgradesPlus.Services.RepoLibInterop"), "TrySetLevel");
            }
            var playerUpgrade = repo?.GetType("REPOLib.Modules.PlayerUpgrade");
            _repoApply = playerUpgrade == null ? null : AccessTools.Method(playerUpgrade, "ApplyUpgrade", new[] { typeof(string), typeof(int) });
            var upgrades = repo?.GetType("REPOLib.Modules.Upgrades");
            _repoDictionary = upgrades == null ? null : AccessTools.Field(upgrades, "_playerUpgrades");
            // These two arrays are aligned by index; for example, index 7 maps
            // "playerUpgradeSpeed" to UpgradePlayerSprintSpeed. A method that is not found is
            // stored as null, and ApplyLocal then falls back to writing the stat directly.
            var names = new[] { "CrouchRest", "DeathHeadBattery", "ExtraJump", "Health", "Launch", "MapPlayerCount", "Range", "Speed", "Stamina", "Strength", "Throw", "TumbleClimb", "TumbleWings" };
            var methods = new[] { "UpgradePlayerCrouchRest", "UpgradeDeathHeadBattery", "UpgradePlayerExtraJump", "UpgradePlayerHealth", "UpgradePlayerTumbleLaunch", "UpgradeMapPlayerCount", "UpgradePlayerGrabRange", "UpgradePlayerSprintSpeed", "UpgradePlayerEnergy", "UpgradePlayerGrabStrength", "UpgradePlayerThrowStrength", "UpgradePlayerTumbleClimb", "UpgradePlayerTumbleWings" };
            for (var index = 0; index < names.Length; index++)
                Vanilla["playerUpgrade" + names[index]] = AccessTools.Method(typeof(PunManager), methods[index], new[] { typeof(string), typeof(int) });
            _ready = _enabled != null && _chance != null && _modded != null && _upgradeEnabled != null && _limit != null;
            // Warns only when the assembly is present but its API is incomplete; if the assembly
            // is absent, nothing is logged.
            if (sup != null && !_ready)
                Plugin.Log.LogWarning("Highest-level reconciliation unavailable: SharedUpgradesPlus configuration API changed.");
        }

        /// <summary>
        /// Requires the ReconcileHighest setting, shared upgrades being enabled, and a sharing
        /// chance of exactly 100, so sharing by chance never triggers reconciliation.
        /// </summary>
        public static bool Active =>
            HostRules.Ready && _ready && HostRules.Bool("ReconcileHighest", Plugin.ReconcileHighest.Value)
            && (bool)_enabled.Invoke(null, null) && (int)_chance.Invoke(null, null) == 100;

        /// <summary>
        /// Decides whether this host reconciles a given upgrade key. The key must pass each gate in
        /// order: reconciliation active, the key not excluded and known to the catalog, not
        /// team-pooled when that is skipped, modded upgrades allowed for non-vanilla kinds, sharing
        /// allowed, and finally the per-upgrade config switch.
        /// </summary>
        public static bool Owns(string key)
        {
            if (!Active || UpgradeOptions.Excluded(key) || !Catalog.TryGet(key, out var upgrade))
                return false;
            if (HostRules.Bool("SkipTeamPooled", Plugin.SkipTeamPooled.Value) && upgrade.Pooled)
                return false;
            if (upgrade.Kind != UpgradeKind.Vanilla && !(bool)_modded.Invoke(null, null))
                return false;
            if (!UpgradeOptions.SharingAllowed(upgrade))
                return false;
            return (bool)_upgradeEnabled.Invoke(null, new object[] { key });
        }

        /// <summary>
        /// A client cannot read the host's config, so it trusts keys the host has already
        /// broadcast, still filtered by its own sharing rules and SharedPermanent handling. The
        /// host and singleplayer use Owns directly.
        /// </summary>
        internal static bool HostOwns(string key)
        {
            if (!HostRules.Ready) return false;
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return HostOwned.Contains(key) && HostRules.Bool("ReconcileHighest", Plugin.ReconcileHighest.Value)
                    && Catalog.TryGet(key, out var upgrade) && UpgradeOptions.SharingAllowed(upgrade)
                    && UpgradeOptions.Effective(upgrade) == UpgradeHandling.SharedPermanent;
            return Owns(key);
        }

        internal static void ResetHostState()
        {
            Reports.Clear();
            Peers.Clear();
            HostOwned.Clear();
            _nextHeartbeat = _nextCheck = 0f;
        }

        /// <summary>
        /// Runs a reconcile immediately after a purchase on the host, rather than waiting for the
        /// next throttled tick, and broadcasts only when a level actually changed. A failure is
        /// logged once and leaves the periodic check to retry.
        /// </summary>
        internal static void FlushPurchase()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !Active || _applying ||
                StatsManager.instance == null || PunManager.instance == null) return;
            try
            {
                if (Reconcile())
                {
                    SendStates();
                    UpgradePanelRefresh.Request();
                }
            }
            catch (Exception e)
            {
                Warn("purchase-flush", "Immediate permanent upgrade sharing unavailable: " + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Math.Min means a pending sooner check is never postponed; for example, with _nextCheck
        /// at 3.0 and the time at 10.0, the next check stays at 3.0, which is already due.
        /// </summary>
        public static void Request() => _nextCheck = Math.Min(_nextCheck, Time.unscaledTime + .25f);

        private void Update()
        {
            if (Time.unscaledTime < _nextCheck) return;
            // The interval is clamped to at least one second, whatever the host rule returns.
            _nextCheck = Time.unscaledTime + Mathf.Max(1f, HostRules.Interval(Plugin.ReconcileSeconds.Value));
            try
            {
                var room = PhotonNetwork.CurrentRoom;
                var host = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
                // Leaving a room (room becomes null) or a host migration counts as a new session,
                // and it drops every report and peer mark from the old host.
                if (_session != room || _sessionHost != host) { _session = room; _sessionHost = host; ResetHostState(); }
                if (!HostRules.Ready) return;
                if (StatsManager.instance == null || PunManager.instance == null || SemiFunc.PlayerAvatarLocal() == null) return;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    if (!Active)
                    {
                        // When reconciliation is off, the host still sends an empty state list
                        // every five seconds.
                        if (PhotonNetwork.InRoom && Time.unscaledTime >= _nextHeartbeat)
                        {
                            _nextHeartbeat = Time.unscaledTime + 5f;
                            Net.SendStates(Array.Empty<object>());
                        }
                        return;
                    }
                    var changed = Reconcile();
                    // Broadcasts at once after a change; otherwise it sends at most one heartbeat
                    // every five seconds.
                    if (PhotonNetwork.InRoom && (changed || Time.unscaledTime >= _nextHeartbeat))
                    {
                        _nextHeartbeat = Time.unscaledTime + 5f;
                        SendStates();
                    }
                }
                else if (PhotonNetwork.InRoom && Time.unscaledTime >= _nextHeartbeat)
                {
                    // Heartbeat report so a JoinRoom timing miss self-heals.
                    _nextHeartbeat = Time.unscaledTime + 5f;
                    var local = SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal());
                    // The report goes only to the master client, and the master client is the only
                    // role that handles reports in ReceiveReport.
                    Net.SendLevels("report", local, Snapshot(local), new[] { PhotonNetwork.MasterClient.ActorNumber });
                }
            }
            catch (Exception e) { Warn("tick", "Highest-level check failed; will retry: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// Builds a level map over every stat key with the "playerUpgrade" prefix, giving 0 for a
        /// player who has no entry. It returns an empty map when stats are missing or the id is
        /// empty.
        /// </summary>
        internal static Dictionary<string, int> Snapshot(string steamId)
        {
            var result = new Dictionary<string, int>();
            if (StatsManager.instance == null || string.IsNullOrEmpty(steamId)) return result;
            foreach (var stat in Dictionaries)
                if (stat.Key.StartsWith("playerUpgrade", StringComparison.Ordinal) && !UpgradeOptions.Excluded(stat.Key))
                    result[stat.Key] = stat.Value.TryGetValue(steamId, out var level) ? level : 0;
            return result;
        }

        internal static void ReceiveReport(int actor, string steamId, Dictionary<string, int> levels)
        {
            // IsMasterClient is false in singleplayer, so reports are handled only by a networked
            // host.
            if (!PhotonNetwork.IsMasterClient || !Active) return;
            // Accept the report only from the actor that owns this account's avatar.
            var owner = SemiFunc.PlayerGetAll().FirstOrDefault(p =>
                p != null && SemiFunc.PlayerGetSteamID(p) == steamId && p.photonView != null && p.photonView.OwnerActorNr == actor);
            if (owner == null) return;
            // Recording the actor in Peers also marks it as patched, which stops Reconcile from
            // sending it the vanilla RPC.
            Peers[actor] = Time.unscaledTime;
            Reports[actor] = levels;
            Request();
        }

        /// <summary>
        /// Client-side application of host states: it only ever raises local levels and never
        /// lowers them. Each key is rechecked against this client's own sharing rules before it is
        /// trusted.
        /// </summary>
        internal static void ReceiveState(string steamId, Dictionary<string, int> levels)
        {
            if (!HostRules.Ready || SemiFunc.IsMasterClientOrSingleplayer() || StatsManager.instance == null || PunManager.instance == null) return;
            foreach (var entry in levels)
            {
                if (!UpgradeOptions.Excluded(entry.Key) && Catalog.TryGet(entry.Key, out var upgrade)
                    && UpgradeOptions.SharingAllowed(upgrade) && UpgradeOptions.Effective(upgrade) == UpgradeHandling.SharedPermanent
                    && HostRules.Bool("ReconcileHighest", Plugin.ReconcileHighest.Value))
                {
                    // Added even when the level is not raised, so HostOwns reflects every key the
                    // host manages.
                    HostOwned.Add(entry.Key);
                    if (Dictionaries.TryGetValue(entry.Key, out var values))
                    {
                        var current = values.TryGetValue(steamId, out var value) ? value : 0;
                        if (entry.Value > current)
                        {
                            try { ApplyLocal(entry.Key, steamId, entry.Value, current); UpgradePanelRefresh.Request(); }
                            catch (Exception e) { Warn(entry.Key, "Applying host level for " + entry.Key + " failed: " + e.GetBaseException().Message); }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts a fresh record of which keys the host owns.
        /// </summary>
        internal static void BeginHostState() => HostOwned.Clear();

        /// <summary>
        /// Returns true if any player's level was raised. Reports are consumed whether or not this
        /// succeeds, so each report is used in at most one pass.
        /// </summary>
        private static bool Reconcile()
        {
            if (_applying) return false;
            _applying = true;
            var changed = false;
            try
            {
                // One avatar per distinct account.
                var players = SemiFunc.PlayerGetAll().Where(p => p != null && !string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(p))
                    && p.photonView != null).GroupBy(SemiFunc.PlayerGetSteamID).Select(g => g.First()).ToList();
                // Iterates over a copied list of the catalog rather than the live collection.
                foreach (var upgrade in Catalog.All.ToList())
                {
                    if (!Owns(upgrade.Key) || !Dictionaries.TryGetValue(upgrade.Key, out var values)) continue;
                    var samples = new List<int>();
                    foreach (var peer in players)
                    {
                        // Each player contributes its host-side level, plus its own reported level
                        // when one exists. For example, host values A=2 and B=1 with B reporting 3
                        // give the samples [2, 1, 3].
                        samples.Add(values.TryGetValue(SemiFunc.PlayerGetSteamID(peer), out var local) ? local : 0);
                        // A missing report adds no sample rather than counting as 0.
                        if (Reports.TryGetValue(peer.photonView.OwnerActorNr, out var report) && report.TryGetValue(upgrade.Key, out var value)) samples.Add(value);
                    }
                    var target = SyncPolicy.Target(samples, (int)_limit.Invoke(null, new object[] { upgrade.Key }));
                    foreach (var peer in players)
                    {
                        var steam = SemiFunc.PlayerGetSteamID(peer);
                        var current = values.TryGetValue(steam, out var value) ? value : 0;
                        // Levels are only ever raised; a player at or above the target is left
                        // untouched.
                        if (target <= current) continue;
                        try
                        {
                            if (upgrade.Kind == UpgradeKind.RepoLib && _trySetLevel != null)
                            {
                                // A REPOLib upgrade goes through SharedUpgradesPlus when that path
                                // exists; a false result is turned into an exception so that it is
                                // logged once for this key.
                                if (!(bool)_trySetLevel.Invoke(null, new object[] { upgrade.Key, steam, target })) throw new InvalidOperationException("REPOLib SetLevel returned false");
                            }
                            else
                            {
                                ApplyLocal(upgrade.Key, steam, target, current);
                                if (PhotonNetwork.InRoom)
                                {
                                    var punView = PunManager.instance.GetComponent<PhotonView>();
                                    // Clients that sent no report get the vanilla tester command
                                    // with the level delta; patched clients pick up the level from
                                    // the broadcast state.
                                    foreach (var actor in PhotonNetwork.PlayerListOthers)
                                        if (!Patched(actor.ActorNumber)) punView.RPC("TesterUpgradeCommandRPC", actor,
                                            steam, upgrade.Id, target - current);
                                }
                            }
                            changed = true;
                            Plugin.Debug(string.Format("Reconciled {0}: {1} {2} -> {3}", SemiFunc.PlayerGetName(peer), upgrade.Id, current, target));
                        }
                        catch (Exception e) { Warn(upgrade.Key, "Reconciliation for " + upgrade.Key + " failed: " + e.GetBaseException().Message); }
                    }
                }
            }
            finally { Reports.Clear(); _applying = false; }
            return changed;
        }

        private static bool Patched(int actor) => Peers.ContainsKey(actor);

        /// <summary>
        /// Each entry is [steamId, keys, values] in parallel arrays, limited to keys this host
        /// owns, and players with nothing owned are skipped.
        /// </summary>
        private static void SendStates()
        {
            var states = new List<object>();
            foreach (var peer in SemiFunc.PlayerGetAll())
            {
                if (peer == null || string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(peer))) continue;
                var steam = SemiFunc.PlayerGetSteamID(peer);
                var levels = Snapshot(steam).Where(kv => Owns(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
                if (levels.Count > 0) states.Add(new object[] { steam, levels.Keys.ToArray(), levels.Values.ToArray() });
            }
            Net.SendStates(states.ToArray());
        }

        /// <summary>
        /// Chooses how to apply a level, in this order: REPOLib's ApplyUpgrade with the absolute
        /// target, then the vanilla PunManager method with the delta from SyncPolicy.Delta, and
        /// otherwise a direct write of the target to the stat dictionary.
        /// </summary>
        private static void ApplyLocal(string key, string steamId, int target, int current)
        {
            if (_repoDictionary?.GetValue(null) is IDictionary repo && repo.Contains(Catalog.Strip(key)) && _repoApply != null)
                _repoApply.Invoke(repo[Catalog.Strip(key)], new object[] { steamId, target });
            else if (Vanilla.TryGetValue(key, out var method) && method != null)
                method.Invoke(PunManager.instance, new object[] { steamId, SyncPolicy.Delta(current, target) });
            else
                StatsManager.instance.DictionaryUpdateValue(key, steamId, target);
        }

        /// <summary>
        /// Logs each key's warning only the first time; Warned is never cleared, so repeats stay
        /// silent for the rest of the process.
        /// </summary>
        private static void Warn(string key, string message)
        {
            if (Warned.Add(key)) Plugin.Log.LogWarning(message);
        }
    }
}
