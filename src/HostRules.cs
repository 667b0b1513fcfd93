/*
 * Keeps every client on the host's upgrade-sharing rules. The host's Update snapshots its settings
 * and per-upgrade policy with Capture, builds a text signature from it, and broadcasts the
 * snapshot when that signature changes or every five seconds; a client asks for it every five
 * seconds until one arrives. Receive validates the snapshot and stores flags, interval and per-key
 * rules, and Bool, Interval and TryRule then answer from those instead of local settings. Session
 * clears all cached state when the room, host actor or role changes, so each entry point calls it
 * first. MoreInterop reroutes two boolean setting reads in the MoreUpgrades plugin so its sharing
 * decisions follow the same rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SharedUpgradesFix;

internal sealed class HostRules : MonoBehaviour
{
    /// <summary>
    /// Flag names in wire order. Bool looks a name up by its index in the received flag array, and
    /// Capture must emit the local settings in this same order and count, because Receive rejects a
    /// flag array of any other length. Index 12 is TrackConsumableCharges, which Receive reads
    /// directly.
    /// </summary>
    private static readonly string[] Names =
    {
        "OnlyRealPurchases", "ShareOnce", "SkipTeamPooled", "CapAtModMaxLevel",
        "ShareSyncHostUpgrades", "SendPopups", "ReconcileHighest", "SyncTeamContributions", "RepairSlrTeamIdentity",
        "RepairMoreItemValue", "RepairMoreItemResist", "ShowTeamPooledLevels", "TrackConsumableCharges", "FitUpgradePanel",
        "GrantConsumablesToLateJoiners"
    };
    /// <summary>
    /// Per-upgrade policy received from the host, keyed by upgrade key; Cap is never negative, and
    /// Charges is true only when every guard in Receive passes.
    /// </summary>
    internal sealed class Rule
    {
        internal UpgradeHandling Handling;
        internal bool Allow, Charges;
        internal int Cap;
    }
    /// <summary>
    /// Last seen room, host actor number and role; Session compares the live values against these
    /// to detect a new session.
    /// </summary>
    private static object _room;
    private static int _host;
    /// <summary>
    /// _flags, _rules and _interval hold the host snapshot; _nextTick limits Update to once a
    /// second; _heartbeat is when the next request (client) or unchanged rebroadcast (host) is due;
    /// _joined is when this session was first seen.
    /// </summary>
    private static bool _remoteSession, _sessionKnown, _warned; private static bool[] _flags; private static float _interval, _nextTick, _heartbeat, _joined; private static string _lastSignature;
    /// <summary>
    /// Host-side time of the last config reply sent to each requesting actor, used to throttle
    /// replies.
    /// </summary>
    private static readonly Dictionary<int, float> Requests = new();
    private static Dictionary<string, Rule> _rules;

    /// <summary>
    /// Reads the live Photon state on every call. When room, host actor or role differ from the
    /// cached values, it drops the snapshot, signature, warning, timers and request log, and resets
    /// HighestSync's host state. Outside a room, room is null, host is 0 and remote is false, so
    /// leaving a room also counts as a change.
    /// </summary>
    private static void Session()
    {
        object room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        int host = PhotonNetwork.InRoom && PhotonNetwork.MasterClient is not null ? PhotonNetwork.MasterClient.ActorNumber : 0;
        bool remote = PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;
        if (_sessionKnown && room == _room && host == _host && remote == _remoteSession) return;
        _sessionKnown = true; _room = room; _host = host; _remoteSession = remote; _flags = null; _rules = null;
        _lastSignature = null; _warned = false; _nextTick = _heartbeat = 0f; _joined = Time.unscaledTime;
        Requests.Clear(); HighestSync.ResetHostState();
    }
    internal static bool Remote { get { Session(); return _remoteSession; } }
    /// <summary>
    /// True on the host or outside a room, where local settings apply; on a client, true only once
    /// a snapshot has been accepted.
    /// </summary>
    internal static bool Ready { get { Session(); return !_remoteSession || _rules is not null; } }

    /// <summary>
    /// On a client, returns the host's flag, or false before any snapshot arrives or when the name
    /// is not in Names; the local value is used only when not remote.
    /// </summary>
    internal static bool Bool(string name, bool local)
    {
        if (!Remote) return local;
        int index = Array.IndexOf(Names, name);
        return _flags is not null && index >= 0 && _flags[index];
    }

    /// <summary>
    /// Clients use 2 seconds until the host's interval arrives; Receive only accepts host intervals
    /// already inside 1 to 30.
    /// </summary>
    internal static float Interval(float local) => Remote ? (_rules is null ? 2f : _interval) : SafeInterval(local);
    /// <summary>
    /// Clamps to 1 to 30 seconds, with NaN or infinity falling back to 2; for example, 0.5 becomes
    /// 1 and 45 becomes 30.
    /// </summary>
    private static float SafeInterval(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 2f : Math.Max(1f, Math.Min(30f, value));
    /// <summary>
    /// Succeeds only on a client that holds a snapshot; on the host or outside a room callers get
    /// false and a null rule and must use local policy.
    /// </summary>
    internal static bool TryRule(string key, out Rule rule) { rule = null; return Remote && _rules is not null && _rules.TryGetValue(key, out rule); }

    /// <summary>
    /// Builds the nine-element payload Receive expects: version 2, the plugin version, the flags in
    /// Names order, the clamped interval, and five parallel arrays over the catalog. The catalog is
    /// sorted by key with an ordinal comparison so the order stays the same between calls.
    /// </summary>
    internal static object[] Capture()
    {
        var upgrades = Catalog.All.OrderBy(u => u.Key, StringComparer.Ordinal).ToArray();
        return new object[]
        {
            2, Plugin.Version,
            new[] { Plugin.OnlyRealPurchases.Value, Plugin.ShareOnce.Value, Plugin.SkipTeamPooled.Value, Plugin.CapAtModMaxLevel.Value,
                    Plugin.ShareSyncHostUpgrades.Value, Plugin.SendPopups.Value, Plugin.ReconcileHighest.Value, Plugin.SyncTeamContributions.Value, Plugin.RepairSlrTeamIdentity.Value,
                    Plugin.RepairMoreItemValue.Value, Plugin.RepairMoreItemResist.Value, Plugin.ShowTeamPooledLevels.Value,
                    Plugin.TrackConsumableCharges.Value, Plugin.FitUpgradePanel.Value, Plugin.GrantConsumablesToLateJoiners.Value },
            SafeInterval(Plugin.ReconcileSeconds.Value),
            upgrades.Select(u => u.Key).ToArray(), upgrades.Select(u => (int)UpgradeOptions.Effective(u)).ToArray(),
            upgrades.Select(UpgradeOptions.SharingAllowed).ToArray(), upgrades.Select(u => Math.Max(0, u.MaxLevel())).ToArray(),
            upgrades.Select(u => ChargeLedger.OwnsCandidate(u.Key)).ToArray()
        };
    }

    /// <summary>
    /// Accepts a snapshot only on a client, only from the current host actor, and only if each
    /// element has the expected type and the arrays line up. Any failure returns false and leaves
    /// the previous snapshot in place.
    /// </summary>
    internal static bool Receive(int sender, object raw)
    {
        Session();
        // The limits cap the payload size: at most 256 keys, a version string of at most 32
        // characters, and an interval already inside the range SafeInterval produces.
        if (!_remoteSession || _host == 0 || sender != _host || raw is not object[] p || p.Length != 9 || p[0] is not int version || version != 2 || p[1] is not string hostVersion || hostVersion.Length > 32 || p[2] is not bool[] flags || flags.Length != Names.Length || p[3] is not float interval || float.IsNaN(interval) || float.IsInfinity(interval) || interval < 1f || interval > 30f ||
            p[4] is not string[] keys || p[5] is not int[] handling || p[6] is not bool[] allow || p[7] is not int[] cap || p[8] is not bool[] charges || keys.Length != handling.Length || keys.Length != allow.Length || keys.Length != cap.Length || charges.Length != keys.Length || keys.Length > 256)
            return false;
        // The dictionary is built in full before any state changes, so one bad row rejects the
        // whole snapshot instead of applying part of it.
        var rules = new Dictionary<string, Rule>(StringComparer.Ordinal);
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            // Each key must start with playerUpgrade and be longer than that prefix, must not
            // repeat, must have handling from 1 to 3 and a cap of at least 0; any row that fails
            // rejects the snapshot.
            if (key is null || key.Length > 128 || key.Length <= "playerUpgrade".Length || !key.StartsWith("playerUpgrade", StringComparison.Ordinal) || rules.ContainsKey(key) ||
                handling[i] is < 1 or > 3 || cap[i] < 0)
                return false;
            // Charges survive only when sharing is allowed, handling is Consumable and flag 12
            // (TrackConsumableCharges) is on; consumables always use Consumable regardless of what
            // the host sent.
            rules.Add(key, new Rule { Handling = SyncPolicy.Consumable(key) ? UpgradeHandling.Consumable : (UpgradeHandling)handling[i], Allow = allow[i], Cap = cap[i], Charges = charges[i] && allow[i] && handling[i] == (int)UpgradeHandling.Consumable && flags[12] });
        }
        // Read before _rules is assigned, so the log line below is written only once per session.
        bool first = _rules is null;
        // Host state and display policy are reset only on the first snapshot or when the interval,
        // flags, rule count or any rule field changed, so an identical heartbeat leaves them
        // alone. Because the counts must match and every new key is looked up in the old rules, a
        // renamed or removed key also counts as a change.
        if (first || _interval != interval || !_flags.SequenceEqual(flags) || _rules.Count != rules.Count ||
            rules.Any(kv => !_rules.TryGetValue(kv.Key, out Rule old) || old.Handling != kv.Value.Handling || old.Allow != kv.Value.Allow || old.Cap != kv.Value.Cap || old.Charges != kv.Value.Charges))
        {
            HighestSync.ResetHostState();
            TeamUpgradeDisplay.InvalidatePolicy();
        }
        _flags = (bool[])flags.Clone(); _interval = interval; _rules = rules;
        // Every accepted snapshot, including unchanged heartbeats, asks both sync components for
        // fresh state.
        HighestSync.Request(); TeamContributionSync.Request();
        if (first) Plugin.Log.LogInfo("Using current host's upgrade compatibility settings (" + hostVersion + "); local saved settings are retained.");
        return true;
    }

    /// <summary>
    /// Host-side answer to a client's configrequest. The sender must be in the player list, and a
    /// repeat within 2 seconds of the last reply to that sender is dropped.
    /// </summary>
    internal static void ReceiveRequest(int sender)
    {
        Session();
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !PhotonNetwork.PlayerList.Any(p => p.ActorNumber == sender)) return;
        if (Requests.TryGetValue(sender, out float last) && Time.unscaledTime - last < 2f) return;
        // Once 32 senders are recorded, the table is cleared before this sender is recorded.
        if (Requests.Count >= 32) Requests.Clear(); Requests[sender] = Time.unscaledTime;
        // Replies only to the requester, with the full snapshot followed by the charge ledger.
        Catalog.RefreshForDisplay(); Net.SendConfig("config", Capture(), new[] { sender }); ChargeLedger.Send(new[] { sender });
    }

    /// <summary>
    /// Does its work at most once a second. A client polls the host every five seconds until a
    /// snapshot arrives and warns once after ten seconds without one; the host rebroadcasts when
    /// its signature changes or the five-second heartbeat runs out.
    /// </summary>
    private void Update()
    {
        Session();
        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 1f;
        // _host is 0 when no master client is known, so nothing is sent then.
        if (!PhotonNetwork.InRoom || _host == 0) return;

        if (_remoteSession)
        {
            // Covers a client joining before the host patch/config exists, including saved/network lobby starts.
            if (_rules is null && Time.unscaledTime >= _heartbeat)
            {
                // _heartbeat is 0 after Session, so the first request goes out on the first tick
                // in the room.
                _heartbeat = Time.unscaledTime + 5f;
                Net.SendConfig("configrequest", 1, new[] { _host });
            }
            // _joined is set in Session, so the ten seconds count from when this session was first
            // seen.
            if (_rules is null && !_warned && Time.unscaledTime - _joined >= 10f)
            {
                _warned = true;
                Plugin.Log.LogWarning("Waiting for host compatibility settings. Install SharedUpgradesPlus-compatibilitytweaks 1.5.0+ on the host and clients. Compatibility catch-up waits rather than using conflicting local rules.");
            }
            return;
        }
        Catalog.RefreshForDisplay(); object[] data = Capture();
        // The signature joins the flags, the interval in invariant round-trip form, and one
        // key:handling:allow:cap:charges row per upgrade, so any policy change gives a different
        // string; for example, a row reads playerUpgradeX:2:True:5:False.
        string signature = string.Join(",", (bool[])data[2]) + ";" + ((float)data[3]).ToString("R", CultureInfo.InvariantCulture) + ";" +
            string.Join("\n", ((string[])data[4]).Select((key, i) => key + ":" + ((int[])data[5])[i] + ":" + ((bool[])data[6])[i] + ":" + ((int[])data[7])[i] + ":" + ((bool[])data[8])[i]));
        // Unchanged settings are resent only when the heartbeat runs out, which also reaches
        // clients that missed earlier sends.
        if (_lastSignature == signature && Time.unscaledTime < _heartbeat) return;
        _lastSignature = signature; _heartbeat = Time.unscaledTime + 5f;
        // A null actor list sends to every other player in the room.
        Net.SendConfig("config", data, null);
    }
}

/// <summary>
/// Links to the plugin registered as bulletbot.moreupgrades through reflection. Apply finds its
/// item list and per-item fields, then patches two of its methods so that their one boolean
/// sharing-setting read goes through ConfigBool, which adds the host-rule and ownership checks.
/// </summary>
internal static class MoreInterop
{
    // Override those individual answers instead of suppressing MoreUpgrades' whole item-sync pass.
    private static FieldInfo _items, _playerUpgrade, _entries, _id;
    /// <summary>
    /// Null when that plugin is not loaded; then _items also stays null, and NativeOwner and
    /// TryTeamSharing return null or false.
    /// </summary>
    private static object _plugin;
    /// <summary>
    /// Upgrade ids the plugin registers itself; NativeOwner reports the plugin's assembly only for
    /// these.
    /// </summary>
    private static readonly HashSet<string> NativeIds = new(StringComparer.Ordinal)
    { "Sprint Usage", "Valuable Count", "Map Enemy Tracker", "Map Player Tracker", "Map Cosmetics Tracker", "Item Resist", "Item Value", "Extra Life", "Autoscan", "Map Zoom" };

    /// <summary>
    /// Finds the item whose playerUpgrade is this exact object, compared by reference. It returns
    /// the plugin's assembly only when the upgrade's UpgradeId is in NativeIds and equals the name
    /// of the item's upgradeBase; otherwise, or when no item matches, it returns null.
    /// </summary>
    internal static Assembly NativeOwner(object registered)
    {
        if (_plugin is null || registered is null || _playerUpgrade is null || _items?.GetValue(_plugin) is not IEnumerable items) return null;
        foreach (object item in items) if (_playerUpgrade.GetValue(item) == registered)
        {
            string id = registered.GetType().GetField("UpgradeId")?.GetValue(registered) as string;
            object backing = item.GetType().GetField("upgradeBase")?.GetValue(item); string backingName = backing?.GetType().GetField("name")?.GetValue(backing) as string;
            return NativeIds.Contains(id ?? "") && id == backingName ? _plugin.GetType().Assembly : null;
        }
        return null;
    }

    internal static string UpgradeKey(object upgrade)
    {
        if (upgrade is null) return null;
        // The UpgradeId field is looked up on the first object's type and cached, so later
        // upgrades are read through that same field.
        if (_id is null) _id = AccessTools.Field(upgrade.GetType(), "UpgradeId");
        // For example, an id of Map Zoom gives the key playerUpgradeMap Zoom; a missing or
        // non-string id gives null.
        return _id?.GetValue(upgrade) is string id ? "playerUpgrade" + id : null;
    }

    internal static void Apply(Harmony harmony)
    {
        // Does nothing unless the plugin is loaded and has a live instance.
        if (!Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out PluginInfo info) || info.Instance == null) return;
        _plugin = info.Instance;
        Assembly muAssembly = _plugin.GetType().Assembly;
        Type itemType = muAssembly.GetType("MoreUpgrades.Classes.UpgradeItem");
        _items = AccessTools.Field(_plugin.GetType(), "upgradeItems");
        _playerUpgrade = itemType is null ? null : AccessTools.Field(itemType, "playerUpgrade");
        _entries = itemType is null ? null : AccessTools.Field(itemType, "configEntries");
        // If any field is missing, clearing _items turns off NativeOwner and TryTeamSharing, and
        // no patch is applied.
        if (_items is null || _playerUpgrade is null || _entries is null) { _items = null; return; }
        try
        {
            MethodInfo tick = AccessTools.Method(muAssembly.GetType("MoreUpgrades.Classes.MoreUpgradesManager"), "FixedUpdate");
            MethodInfo purchase = AccessTools.Method(muAssembly.GetType("MoreUpgrades.REPOLibPatches.REPOLibItemUpgradePatch"), "Upgrade");
            // Either patch can also throw from the transpiler's count check. The exception is
            // logged as a warning, and a patch already applied stays in place.
            if (tick is null || purchase is null) throw new MissingMethodException("MoreUpgrades sharing methods");
            var replacement = new HarmonyMethod(typeof(MoreInterop), nameof(ConfigTranspiler));
            harmony.Patch(tick, transpiler: replacement);
            harmony.Patch(purchase, transpiler: replacement);
        }
        catch (Exception exception) { Plugin.Log.LogWarning("MoreUpgrades ownership hooks unavailable: " + exception.GetBaseException().Message); }
    }

    /// <summary>
    /// Compares the normalized id with each item's normalized, stripped key and reports that item's
    /// Allow Team Upgrades setting as filtered by ConfigBool; returns false when no item matches.
    /// </summary>
    internal static bool TryTeamSharing(string id, out bool enabled)
    {
        enabled = false;
        if (_items?.GetValue(_plugin) is not IEnumerable items) return false;
        foreach (object item in items)
        {
            string key = UpgradeKey(_playerUpgrade.GetValue(item));
            if (key is null || SyncPolicy.Normalize(Catalog.Strip(key)) != SyncPolicy.Normalize(id)) continue;
            enabled = ConfigBool(item, "Allow Team Upgrades"); return true;
        }
        return false;
    }

    // Only the GetConfig<bool> call for these two settings is rewired. Other MU settings and unrelated Harmony patches remain.
    private static IEnumerable<CodeInstruction> ConfigTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        // Scanning starts at the second instruction because a match needs the ldstr before it that
        // holds the setting name.
        var code = instructions.ToList(); int count = 0;
        for (int i = 1; i < code.Count; i++)
        {
            // Only the call target is swapped, so this relies on the stack already holding the
            // item and the name, the two arguments ConfigBool takes.
            if (code[i].operand is MethodInfo call && call.Name == "GetConfig" && call.IsGenericMethod && call.GetGenericArguments()[0] == typeof(bool) &&
                code[i - 1].opcode == OpCodes.Ldstr && code[i - 1].operand is string label && (label == "Sync Host Upgrades" || label == "Allow Team Upgrades"))
            { code[i].opcode = OpCodes.Call; code[i].operand = AccessTools.Method(typeof(MoreInterop), nameof(ConfigBool)); count++; }
        }
        // Each patched method must contain exactly one such call; zero or more than one throws,
        // and Apply catches and logs it.
        if (count != 1) throw new InvalidOperationException("Expected one MoreUpgrades sharing setting call, found " + count);
        return code;
    }

    /// <summary>
    /// Returns true only if the plugin's own setting is on and no override applies. The overrides
    /// are a client still waiting for host rules, a key owned by the charge ledger, a host-sync
    /// read of an excluded key, a team-pooled upgrade while SkipTeamPooled is on, and a key
    /// HighestSync owns. A key that cannot be resolved keeps the plugin's true.
    /// </summary>
    private static bool ConfigBool(object item, string name)
    {
        IDictionary entries = _entries.GetValue(item) as IDictionary;
        if (entries?[name] is not BepInEx.Configuration.ConfigEntry<bool> entry || !entry.Value) return false;
        if (HostRules.Remote && !HostRules.Ready) return false; // no inherited, conflicting fixed-catch-up policy
        string key = UpgradeKey(_playerUpgrade.GetValue(item)); if (key is null) return true;
        if (ChargeLedger.Owns(key)) return false;
        if (name == "Sync Host Upgrades" && UpgradeOptions.Excluded(key)) return false;
        if (HostRules.Bool("SkipTeamPooled", Plugin.SkipTeamPooled.Value) && Catalog.TryGet(key, out UpgradeInfo u) && u.Pooled) return false;
        return !HighestSync.HostOwns(key);
    }
}
