/*
 * Keeps a ledger for consumable player upgrades, so that each verified pickup grants its charges
 * once and each player's spent charges stay separate in the host's save. Apply installs Harmony
 * hooks on item use, level setters, upgrade events and the StatsManager save, load and reset
 * calls. The host owns the model in _model, writes it under SaveKey in the stats dictionary and
 * broadcasts it. Joiners keep the received copy in _remote and report cumulative spends back to
 * the host. Session clears all shared static state when the run or room changes. Update runs every
 * quarter second to seed players, fold in spends, push effective levels and resend state, and any
 * exception pauses the ledger through Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SharedUpgradesFix;

// The host's save file stores charges already consumed by each player, and
// each verified pickup is granted only once.
internal sealed class ChargeLedger : MonoBehaviour {
    /// <summary>
    /// Private StatsManager fields read by reflection; Apply checks their types before patching
    /// anything and throws if they differ.
    /// </summary>
    private static readonly FieldInfo Dictionaries = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
    private static readonly FieldInfo Names = AccessTools.Field(typeof(StatsManager), "playerNames");
    private static readonly FieldInfo SaveReady = AccessTools.Field(typeof(StatsManager), "saveFileReady");
    private static readonly FieldInfo TogglePlayer = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
    /// <summary>
    /// Reflection handles into the sharing mod's config service and REPOLib's upgrade types. Apply
    /// resolves them, and any of them stays null when its assembly or member is absent.
    /// </summary>
    private static MethodInfo _enabled, _chance, _modded, _upgradeEnabled, _limit, _apply;
    private static FieldInfo _registry, _levels;
    private static PropertyInfo _itemId;
    private static Type _itemType;
    /// <summary>
    /// Reported maps an upgrade key to the cumulative charges the local player is known to have
    /// spent. EarlySpend holds local spends seen before a wallet existed. PendingLower, keyed by
    /// Pair, holds a floor on used charges taken from an observed level drop that the ledger has
    /// not yet confirmed.
    /// </summary>
    private static readonly Dictionary<string, int> Reported = [];
    private static readonly Dictionary<string, int> EarlySpend = [];
    private static readonly Dictionary<string, int> PendingLower = [];
    /// <summary>
    /// Marks item components that have already produced a purchase, so a repeat proof on the same
    /// component grants nothing more; Clear replaces the whole table.
    /// </summary>
    private static ConditionalWeakTable<Component, Receipt> Receipts = new();
    internal const string SaveKey = "sharedUpgradesCompatibilityChargeLedgerV1";
    /// <summary>
    /// _model is the host's authoritative ledger; _remote is the last copy a joiner accepted from
    /// the host.
    /// </summary>
    private static ChargeLedgerModel _model, _remote;
    private static StatsManager _stats;
    /// <summary>
    /// _stats, _room and _host identify the run that the static state belongs to, and Session
    /// compares them on every call.
    /// </summary>
    private static object _room;
    private static int _host, _reportedEpoch;
    private static bool _sessionKnown, _failed, _installed;
    /// <summary>
    /// Set while ApplyBalances invokes the apply method, so BeforeChange and AfterChange ignore the
    /// level changes the ledger makes itself.
    /// </summary>
    internal static bool Applying { get; private set; }
    private static SortedDictionary<string, Dictionary<string, int>> Data => StatsManager.instance == null ? null : Dictionaries?.GetValue(StatsManager.instance) as SortedDictionary<string, Dictionary<string, int>>;
    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();
    /// <summary>
    /// _next throttles Update to every 0.25 s, and _heartbeat sets a 2 s resend (host) or re-report
    /// (joiner); resetting either to 0 makes the next Update act at once.
    /// </summary>
    private static float _next, _heartbeat;

    /// <summary>
    /// Builds the PendingLower key; BeforeSave splits it again at the first newline, so "k" and "o"
    /// become "k\no".
    /// </summary>
    private static string Pair(string key, string owner) => key + "\n" + owner;
    private static string LocalId() { var local = SemiFunc.PlayerAvatarLocal(); return local == null ? null : SemiFunc.PlayerGetSteamID(local); }

    /// <summary>
    /// Returns null when the registry field is unresolved, is not an IDictionary or lacks the
    /// stripped key.
    /// </summary>
    private static object Upgrade(string key) {
        if (_registry?.GetValue(null) is not System.Collections.IDictionary all || !all.Contains(Catalog.Strip(key))) return null;
        return all[Catalog.Strip(key)];
    }
    private static Dictionary<string, int> Levels(string key) { var value = Upgrade(key); return value == null ? null : _levels?.GetValue(value) as Dictionary<string, int>; }
    /// <summary>
    /// A missing owner reads as level 0, and a negative stored level is clamped to 0.
    /// </summary>
    private static int Current(string key, string owner) { var levels = Levels(key); return levels != null && levels.TryGetValue(owner, out var value) ? Math.Max(0, value) : 0; }
    private static bool Supported => _apply != null && _registry != null && _levels != null && _itemId != null;

    /// <summary>
    /// Validates the save fields first and throws on mismatch, then resolves the optional handles.
    /// Without REPOLib support it only warns, and otherwise it requires every hook target before it
    /// patches.
    /// </summary>
    internal static void Apply(Harmony harmony, Assembly repo, Assembly sup, Assembly more = null) {
        if (Dictionaries?.FieldType != typeof(SortedDictionary<string, Dictionary<string, int>>)
            || Names?.FieldType != typeof(Dictionary<string, string>)
            || SaveReady?.FieldType != typeof(bool))
            throw new MissingFieldException("Native ledger save contracts changed");
        var svc = sup?.GetType("SharedUpgradesPlus.Services.ConfigService");
        _enabled = svc == null ? null : AccessTools.Method(svc, "IsSharedUpgradesEnabled");
        _chance = svc == null ? null : AccessTools.Method(svc, "SharedUpgradesChancePercentage");
        _modded = svc == null ? null : AccessTools.Method(svc, "IsModdedUpgradesEnabled");
        _upgradeEnabled = svc == null ? null : AccessTools.Method(svc, "IsUpgradeEnabled", [typeof(string)]);
        _limit = svc == null ? null : AccessTools.Method(svc, "UpgradeShareLimit", [typeof(string)]);
        var type = repo?.GetType("REPOLib.Modules.PlayerUpgrade");
        var registry = repo?.GetType("REPOLib.Modules.Upgrades");
        _registry = registry == null ? null : AccessTools.Field(registry, "_playerUpgrades");
        _levels = type == null ? null : AccessTools.Field(type, "PlayerDictionary");
        _apply = type == null ? null : AccessTools.Method(type, "ApplyUpgrade", [typeof(string), typeof(int)]);
        _itemType = repo?.GetType("REPOLib.Modules.REPOLibItemUpgrade");
        _itemId = _itemType?.GetProperty("UpgradeId", BindingFlags.Instance | BindingFlags.Public);
        // Returning here leaves _installed false, so Owns and Candidate reject every key and the
        // game's own purchase flow runs.
        if (!Supported) { Plugin.Log.LogWarning("Consumable ledger unavailable: verified REPOLib APIs missing; original purchase behavior retained."); return; }

        var itemUpgrade = AccessTools.DeclaredMethod(_itemType, "Upgrade", Type.EmptyTypes);
        var setLevel = AccessTools.DeclaredMethod(type, "SetLevel", [typeof(string), typeof(int)]);
        var upgradeEvent = AccessTools.DeclaredMethod(registry, "HandleUpgradeEvent");
        if (itemUpgrade == null || setLevel == null || upgradeEvent == null || TogglePlayer == null || SaveReady == null)
            throw new MissingMethodException("Consumable ledger origin/spending/save contract changed");
        // Checks the other mod's purchase patch for an exact void (PlayerUpgrade, PlayerAvatar,
        // int) signature before prefixing it, so a changed signature fails installation instead of
        // binding the wrong arguments.
        if (more != null) {
            var moreUpgrade = more.GetType("MoreUpgrades.REPOLibPatches.REPOLibItemUpgradePatch")?.GetMethod("Upgrade", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (moreUpgrade?.ReturnType != typeof(void)
                || moreUpgrade.GetParameters() is not [{ ParameterType: var moreUpgradeType }, { ParameterType: var moreAvatarType }, { ParameterType: var moreViewType }]
                || moreUpgradeType != type || moreAvatarType != typeof(PlayerAvatar) || moreViewType != typeof(int))
                throw new MissingMethodException("MoreUpgrades purchase adapter contract changed");
            harmony.Patch(moreUpgrade, prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(MorePurchase)));
        }
        var lateSync = sup?.GetType("SharedUpgradesPlus.Services.NetworkCallbackService")?.GetMethod("LateSyncPlayer", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
        // Harmony binds __2 in FilterLegacyCatchup by position, so the catch-up method must take
        // four parameters with a Dictionary<string, int> third.
        if (sup != null && (lateSync?.GetParameters().Length != 4 || lateSync.GetParameters()[2].ParameterType != typeof(Dictionary<string, int>)))
            throw new MissingMethodException("SharedUpgradesPlus consumable catch-up contract changed");
        if (lateSync != null) harmony.Patch(lateSync, prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(FilterLegacyCatchup)));
        // Priority.First and the before list put this prefix ahead of that Harmony id, so the
        // ledger can claim an item use before the other purchase patch acts on it.
        harmony.Patch(itemUpgrade, prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(ItemUse)) { priority = Priority.First, before = ["bulletbot.moreupgrades"] });
        // Both level entry points share one prefix and postfix pair; BeforeChange records whether
        // SetLevel was the method called.
        harmony.Patch(setLevel, prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(BeforeChange)), postfix: new HarmonyMethod(typeof(ChargeLedger), nameof(AfterChange)));
        harmony.Patch(_apply, prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(BeforeChange)), postfix: new HarmonyMethod(typeof(ChargeLedger), nameof(AfterChange)));
        harmony.Patch(upgradeEvent, prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(UpgradeEvent)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(StatsManager), "Awake"), postfix: new HarmonyMethod(typeof(ChargeLedger), nameof(RegisterSave)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(StatsManager), "LoadGame"), prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(BeforeLoad)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(StatsManager), "ResetAllStats"), postfix: new HarmonyMethod(typeof(ChargeLedger), nameof(ResetSave)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(StatsManager), "SaveGame"), prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(BeforeSave)));
        // Also registers right away for a StatsManager that awoke before the Awake postfix
        // existed.
        RegisterSave();
        _installed = true;
        Plugin.Log.LogInfo("Host consumable ledger ready: verified pickups grant once; each player's spent charges remain separate and save with the run. Requires 100% host sharing for managed keys.");
    }

    /// <summary>
    /// Adds an empty ledger entry to the dictionary of dictionaries, so the key exists before
    /// anything is stored in it.
    /// </summary>
    private static void RegisterSave() {
        if (Data != null && !Data.ContainsKey(SaveKey)) Data.Add(SaveKey, []);
    }

    /// <summary>
    /// Before the game writes its save, folds each pending floor into the model, capped at the
    /// wallet's issued count (pending 3 with 2 issued spends 2), then stores the model;
    /// PendingLower itself is not cleared here.
    /// </summary>
    private static void BeforeSave() {
        if (!Host || _model == null) return;
        try {
            foreach (var pending in PendingLower.ToArray()) {
                var split = pending.Key.IndexOf('\n');
                if (split < 0) continue;
                var upgradeKey = pending.Key[..split];
                var owner = pending.Key[(split + 1)..];
                var wallet = _model.Get(upgradeKey, owner);
                if (wallet != null) _model.Spend(upgradeKey, owner, Math.Min(pending.Value, wallet.Issued));
            }
            Store();
        }
        catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Loading or resetting wipes in-memory state and leaves an empty ledger entry in place before
    /// the game's own method runs.
    /// </summary>
    private static void BeforeLoad() { Clear(); if (Data != null) Data[SaveKey] = []; }
    private static void ResetSave() { Clear(); if (Data != null) Data[SaveKey] = []; }
    /// <summary>
    /// Also clears _failed, so a paused ledger tries again after a load, a reset or a new run.
    /// </summary>
    private static void Clear() { _remote = null; _model = null; _reportedEpoch = 0; Reported.Clear(); EarlySpend.Clear(); PendingLower.Clear(); Receipts = new ConditionalWeakTable<Component, Receipt>(); _failed = false; _next = _heartbeat = 0; }

    /// <summary>
    /// A different StatsManager instance or room counts as a new run and clears everything, while a
    /// change of master client alone keeps the state.
    /// </summary>
    private static void Session() {
        object room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        var master = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
        var sameRun = StatsManager.instance == _stats && room == _room;
        if (_sessionKnown && sameRun && _host == master) return;
        // The joiner-side copy survives only within the same run, so a client that becomes host
        // can adopt what it last received.
        var preserved = sameRun ? _remote : null;
        if (!sameRun) Clear();
        _stats = StatsManager.instance; _room = room; _host = master; _sessionKnown = true;
        // When an interrupted host reconnects during the same run, the received
        // copy replaces a missing or older saved revision of the same ledger.
        if (Host && preserved != null) {
            // A missing or unparsable saved entry gives null here.
            var disk = Data != null && Data.TryGetValue(SaveKey, out var stored) && ChargeLedgerModel.Load(stored, out var diskModel) ? diskModel : null;
            // Adopts the received copy when nothing valid is saved, or when the save is an older
            // revision of the same epoch: saved epoch 7 rev 4 against received epoch 7 rev 6
            // adopts, while a different epoch keeps the saved ledger.
            if (disk == null || (disk.Epoch == preserved.Epoch && disk.Revision < preserved.Revision)) {
                _model = preserved; Store();
            }
        }
        // Dropping _remote makes a joiner wait for a fresh packet from the current host.
        _remote = null; _next = _heartbeat = 0;
    }

    /// <summary>
    /// Returns the host's live model, or null when not host, paused, uninstalled, unsupported, or
    /// the stats or save file is not ready.
    /// </summary>
    private static ChargeLedgerModel Ensure() {
        Session();
        if (!Host || _failed || !_installed || !Supported || Data == null || SaveReady.GetValue(StatsManager.instance) is false) return null;
        RegisterSave();
        var data = Data[SaveKey];
        // Reuse the live model while the saved epoch still matches it.
        if (_model != null && data.TryGetValue("$epoch", out var epoch) && epoch == _model.Epoch) return _model;
        if (ChargeLedgerModel.Load(data, out var loaded)) { _model = loaded; return loaded; }
        // If parsing failed but the entry holds ledger-shaped keys, the data counts as corrupt:
        // the ledger pauses and leaves it untouched instead of overwriting spent counts with a
        // fresh model.
        if (data.Keys.Any(key => key.StartsWith("$", StringComparison.Ordinal) || key.StartsWith("g|", StringComparison.Ordinal) || key.StartsWith("i|", StringComparison.Ordinal) || key.StartsWith("u|", StringComparison.Ordinal) || key.StartsWith("s|", StringComparison.Ordinal))) {
            Fail(new InvalidOperationException("Stored charge ledger is invalid; preserved without rebasing spent charges"));
            return null;
        }
        // A random epoch of at least 1 tells separate ledgers apart, and 0 stays free to mean no
        // epoch in ReceiveState.
        _model = new ChargeLedgerModel(new System.Random().Next(1, int.MaxValue));
        Store();
        return _model;
    }

    private static void Store() { if (_model != null && Data != null) Data[SaveKey] = _model.Save(); }

    // Public item proof stops here; it must not recursively test runtime Owns.
    internal static bool OwnsCandidate(string key) {
        try { return Candidate(key); }
        catch (Exception exception) { Fail(exception); return false; }
    }

    /// <summary>
    /// The &amp;&amp; chain short-circuits, so Ensure, which may create and store a model, runs
    /// only after every cheaper policy check passes.
    /// </summary>
    private static bool Candidate(string key) {
        // Sharing chance is all-or-nothing: only 100% qualifies.
        if (!(Host && !_failed && _installed && Supported && Plugin.TrackConsumableCharges.Value && Catalog.TryGet(key, out var info) && info.Kind == UpgradeKind.RepoLib
            && UpgradeOptions.Effective(info) == UpgradeHandling.Consumable && UpgradeOptions.SharingAllowed(info) && _enabled != null && _chance != null && _modded != null && _upgradeEnabled != null
            && (bool)_enabled.Invoke(null, null) && (int)_chance.Invoke(null, null) == 100 && (bool)_modded.Invoke(null, null)
            && (bool)_upgradeEnabled.Invoke(null, [key]) && Ensure() != null)) return false;
        return true;
    }

    // Public pipeline hooks need live membership/policy, unlike item-use proof.
    internal static bool Owns(string key) {
        // Until the host rules are ready, no key is owned.
        if (!_installed || _failed || !Supported || !ChargeLedgerModel.ValidKey(key)) return false;
        if (!HostRules.Ready) return false;
        if (HostRules.Remote) {
            // Joiners follow the host's published rules, not their local policy.
            return HostRules.TryRule(key, out var rule) && rule.Charges;
        }
        return OwnsCandidate(key);
    }

    /// <summary>
    /// A non-positive limit means none, so when one side is unlimited the other wins, and otherwise
    /// the lower applies: 5 and 3 give 3, 0 and 3 give 3, and 0 and 0 give 0.
    /// </summary>
    private static int Cap(string key) {
        var basic = _limit == null ? 0 : (int)_limit.Invoke(null, [key]);
        var local = Plugin.CapAtModMaxLevel.Value && Catalog.TryGet(key, out var info) ? info.MaxLevel() : 0;
        return basic <= 0 || local <= 0 ? Math.Max(basic, local) : Math.Min(basic, local);
    }
    private static string[] Players(string key) => ConnectedTeam.UpgradeIds(Levels(key));
    /// <summary>
    /// Seeds the key from current levels for the union of saved player names and the connected
    /// players that hold the upgrade.
    /// </summary>
    private static void Seed(ChargeLedgerModel model, string key) => model.Seed(key, Levels(key), (Names?.GetValue(StatsManager.instance) is Dictionary<string, string> names ? names.Keys.AsEnumerable() : Enumerable.Empty<string>()).Concat(Players(key)));

    /// <summary>
    /// Accepts only a toggled-on player upgrade item whose buyer, taken from the toggle's stored
    /// Photon id, has a valid Steam id. In a room it also needs a positive view id so that a joiner
    /// can name the item to the host, and key is set even when proof fails.
    /// </summary>
    private static bool Proof(Component component, out string key, out PlayerAvatar buyer, out PhotonView view) {
        key = null; buyer = null; view = null;
        if (component == null || _itemId == null) return false;
        key = "playerUpgrade" + (_itemId.GetValue(component) as string);
        var toggle = component.GetComponent<ItemToggle>();
        var item = component.GetComponent<ItemUpgrade>();
        if (toggle == null || item == null || !item.isPlayerUpgrade || !toggle.toggleState) return false;
        buyer = SemiFunc.PlayerAvatarGetFromPhotonID((int)TogglePlayer.GetValue(toggle));
        view = component.GetComponentInParent<PhotonView>();
        return buyer != null && ChargeLedgerModel.ValidOwner(SemiFunc.PlayerGetSteamID(buyer)) && (!PhotonNetwork.InRoom || view != null && view.ViewID > 0);
    }

    /// <summary>
    /// __2 is the catch-up method's third argument, the levels dictionary that is about to be sent.
    /// </summary>
    private static void FilterLegacyCatchup(ref Dictionary<string, int> __2) {
        // Drop consumable keys from the legacy catch-up; ordinary shared
        // upgrades pass through unchanged.
        if (__2 == null) return;
        __2 = __2.Where(pair => {
            // Keys are given the "playerUpgrade" prefix first, so short and full ids match the
            // same policy.
            var key = pair.Key.StartsWith("playerUpgrade", StringComparison.Ordinal) ? pair.Key : "playerUpgrade" + pair.Key;
            return !SyncPolicy.Consumable(key) && (!Catalog.TryGet(key, out var info) || UpgradeOptions.Effective(info) != UpgradeHandling.Consumable);
        }).ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    /// <summary>
    /// Returning false skips the other mod's purchase handling for keys the ledger owns.
    /// </summary>
    private static bool MorePurchase(object __0) => !Owns(MoreInterop.UpgradeKey(__0));

    // The host records the purchase in the ledger; a joiner asks the host to.
    private static bool ItemUse(Component __instance) {
        try {
            if (!Proof(__instance, out var key, out var buyer, out var view) || !Owns(key)) return true;
            if (Host) return !Purchase(__instance, key, buyer);
            if (buyer == SemiFunc.PlayerAvatarLocal()) Net.SendConfig("chargebuy", new object[] { view.ViewID, key, SemiFunc.PlayerGetSteamID(buyer) }, [PhotonNetwork.MasterClient.ActorNumber]);
            return false;
        }
        catch (Exception exception) { Fail(exception); return true; }
    }

    /// <summary>
    /// A receipted item returns true without granting again. A missing model, a key that fails the
    /// checks or a buyer outside the connected players returns false, so the caller keeps the
    /// original path.
    /// </summary>
    private static bool Purchase(Component item, string key, PlayerAvatar buyer) {
        if (Receipts.TryGetValue(item, out _)) return true;
        var model = Ensure();
        if (model == null || !OwnsCandidate(key)) return false;
        Seed(model, key);
        var players = Players(key);
        var owner = SemiFunc.PlayerGetSteamID(buyer);
        if (!players.Contains(owner)) return false;
        // Grants using the current-level reader, the combined cap and the late-joiner option, then
        // stores, applies, broadcasts and refreshes the panel.
        model.Purchase(key, players, id => Current(key, id), Cap(key), Plugin.GrantConsumablesToLateJoiners.Value);
        Receipts.Add(item, new Receipt());
        Store(); ApplyBalances(); Send(); UpgradePanelRefresh.Request();
        return true;
    }

    /// <summary>
    /// Reruns Proof on the host's own copy of the item. The proven key and Steam id must match the
    /// request, and the buyer's avatar must belong to the sender; any mismatch is silently ignored.
    /// </summary>
    internal static void ReceivePurchase(int sender, object raw) {
        if (!Host || !PhotonNetwork.InRoom || raw is not object[] { Length: 3 } data || data[0] is not int viewId || viewId <= 0 || data[1] is not string key || data[2] is not string steamId) return;
        var view = PhotonView.Find(viewId);
        var item = view == null ? null : view.GetComponentInChildren(_itemType);
        if (!Proof(item, out var proofKey, out var buyer, out var proofView) || proofKey != key || SemiFunc.PlayerGetSteamID(buyer) != steamId || buyer.photonView == null || buyer.photonView.OwnerActorNr != sender || !OwnsCandidate(key)) return;
        try { Purchase(item, key, buyer); }
        catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Events that lack any field pass through. For owned keys, levels above the current one are
    /// dropped, so an event can only lower a level (current 3: level 5 is dropped, level 2 passes).
    /// A non-master sender must own the avatar with that Steam id.
    /// </summary>
    private static bool UpgradeEvent(EventData __0) {
        if (__0.CustomData is not Hashtable data || !data.TryGetValue("UpgradeId", out var idValue) || idValue is not string id
            || !data.TryGetValue("SteamId", out var ownerValue) || ownerValue is not string owner || !data.TryGetValue("Level", out var value) || value is not int level) return true;
        var key = "playerUpgrade" + id;
        if (!Owns(key)) return true;
        if (!ChargeLedgerModel.ValidOwner(owner) || level < 0 || level > Current(key, owner)) return false;
        if (PhotonNetwork.InRoom && __0.Sender != PhotonNetwork.MasterClient?.ActorNumber)
            return SemiFunc.PlayerGetAll().Any(p => p != null && p.photonView != null && p.photonView.OwnerActorNr == __0.Sender && SemiFunc.PlayerGetSteamID(p) == owner);
        return true;
    }

    /// <summary>
    /// Records the level before the change for owned keys, and skips while the ledger is applying
    /// levels itself.
    /// </summary>
    private static void BeforeChange(object __instance, string __0, MethodBase __originalMethod, ref object __state) {
        __state = null;
        if (Applying || !Supported || string.IsNullOrEmpty(__0)) return;
        var key = MoreInterop.UpgradeKey(__instance);
        if (key == null || !Owns(key)) return;
        __state = new Change { Key = key, Owner = __0, Before = Current(key, __0), Setter = __originalMethod.Name == "SetLevel" };
    }

    /// <summary>
    /// Only drops matter. The floor becomes the larger of the known used count and the old floor,
    /// plus the drop: used 1 and a level going from 3 to 2 gives a floor of 2.
    /// </summary>
    private static void AfterChange(object __state) {
        if (__state is not Change change || Applying) return;
        var after = Current(change.Key, change.Owner);
        if (after >= change.Before) return;
        var pair = Pair(change.Key, change.Owner);
        UpgradePanelRefresh.Request();
        var model = Host ? _model : _remote;
        PendingLower[pair] = (int)Math.Min(int.MaxValue, Math.Max(model?.Get(change.Key, change.Owner)?.Used ?? 0, PendingLower.TryGetValue(pair, out var old) ? old : 0) + (long)change.Before - after);
        // Only SetLevel on the local player's own id counts as a new spend.
        if (!change.Setter || change.Owner != LocalId()) return; // incoming network/save replay is not a new charge.
        try {
            var target = Host ? Ensure() : _remote;
            var wallet = target?.Get(change.Key, change.Owner);
            // Without a wallet yet, the drop waits in EarlySpend until ReceiveState merges it.
            if (wallet == null) { EarlySpend[change.Key] = EarlySpend.TryGetValue(change.Key, out var earlier) ? earlier + change.Before - after : change.Before - after; return; }
            // The new total is the last reported value, or the wallet's used count, plus the drop,
            // clamped to int.MaxValue: reported 2 and a level going from 4 to 3 gives 3.
            var cumulative = (int)Math.Min(int.MaxValue, (long)(Reported.TryGetValue(change.Key, out var before) ? before : wallet.Used) + change.Before - after);
            Reported[change.Key] = cumulative;
            if (Host) AcceptSpend(change.Key, change.Owner, cumulative); else Report(change.Key, change.Owner, cumulative);
        }
        catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Sends epoch, key, owner and cumulative used to the master only.
    /// </summary>
    private static void Report(string key, string owner, int used) {
        if (_remote != null && PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null)
            Net.SendConfig("chargespent", new object[] { _remote.Epoch, key, owner, used }, [PhotonNetwork.MasterClient.ActorNumber]);
    }

    /// <summary>
    /// Rejects non-positive or decreasing totals and caps the spend at the issued count. On success
    /// it stores, lets the next Update run at once and moves the broadcast within 0.1 s.
    /// </summary>
    private static bool AcceptSpend(string key, string owner, int cumulative) {
        var model = Ensure();
        var wallet = model?.Get(key, owner);
        if (wallet == null || cumulative <= 0 || cumulative < wallet.Used) return false;
        PendingLower.Remove(Pair(key, owner));
        if (!model.Spend(key, owner, Math.Min(cumulative, wallet.Issued))) return false;
        Store(); _next = 0; _heartbeat = Math.Min(_heartbeat, Time.unscaledTime + 0.1f); UpgradePanelRefresh.Request(); return true;
    }

    /// <summary>
    /// Besides a valid payload, the epoch must match, and the sender must be in the room and own
    /// the avatar with that owner id.
    /// </summary>
    internal static void ReceiveSpend(int sender, object raw) {
        if (!Host || !PhotonNetwork.InRoom || raw is not object[] { Length: 4 } d || d[0] is not int epoch || d[1] is not string key || d[2] is not string owner || d[3] is not int cumulative || cumulative < 0 || !OwnsCandidate(key)) return;
        var model = Ensure();
        if (model == null || model.Epoch != epoch || !SemiFunc.PlayerGetAll().Any(p => p != null && p.photonView != null && p.photonView.OwnerActorNr == sender && SemiFunc.PlayerGetSteamID(p) == owner)
            || !PhotonNetwork.PlayerList.Any(p => p.ActorNumber == sender)) return;
        AcceptSpend(key, owner, cumulative);
    }

    /// <summary>
    /// Used counts are raised by the local Reported total and any pending floor, and a floor is
    /// dropped once the ledger reaches it. Issued 5, used 2 and floor 4 apply level 1, and the
    /// apply call is made only when the level differs.
    /// </summary>
    private static void ApplyBalances() {
        var model = Host ? _model : _remote;
        if (model == null || !HostRules.Ready) return;
        foreach (var pair in model.Upgrades) {
            if (!Owns(pair.Key)) continue;
            var players = new HashSet<string>(Players(pair.Key), StringComparer.Ordinal);
            foreach (var wallet in pair.Value.Players) {
                if (!players.Contains(wallet.Key)) continue;
                var used = wallet.Value.Used;
                if (wallet.Key == LocalId() && Reported.TryGetValue(pair.Key, out var mine)) used = Math.Max(used, mine);
                var pending = Pair(pair.Key, wallet.Key);
                if (PendingLower.TryGetValue(pending, out var floor)) { if (used >= floor) PendingLower.Remove(pending); else used = floor; }
                var effective = Math.Max(0, wallet.Value.Issued - used);
                var current = Current(pair.Key, wallet.Key);
                if (effective == current) continue;
                try { Applying = true; _apply.Invoke(Upgrade(pair.Key), [wallet.Key, effective]); UpgradePanelRefresh.Request(); }
                catch (Exception exception) { Plugin.Debug("Charge effect callback failed: " + exception.GetBaseException().Message); }
                finally { Applying = false; }
            }
        }
    }

    internal static Dictionary<string, int> Display(string owner, Dictionary<string, int> source) {
        // Ledger-owned entries show the player's remaining charges.
        var model = Host ? _model : _remote;
        // Returns a copy; owned entries become remaining charges, and an entry with none left is
        // removed.
        var result = new Dictionary<string, int>(source);
        if (model != null) foreach (var pair in model.Upgrades) {
                if (model.Get(pair.Key, owner) is not { } wallet || !Owns(pair.Key)) continue;
                var used = wallet.Used;
                if (owner == LocalId() && Reported.TryGetValue(pair.Key, out var reported)) used = Math.Max(used, reported);
                if (PendingLower.TryGetValue(Pair(pair.Key, owner), out var reducing)) used = Math.Max(used, reducing);
                var remaining = Math.Max(0, wallet.Issued - used);
                if (remaining == 0) result.Remove(pair.Key); else result[pair.Key] = remaining;
            }
        // Never expose negative carrier data or remove a normal upgrade.
        foreach (var key in result.Where(kv => kv.Value <= 0 && SyncPolicy.Consumable(kv.Key)).Select(kv => kv.Key).ToArray()) result.Remove(key);
        return result;
    }

    /// <summary>
    /// Accepts state only from the current master once the host rules are ready, and ignores older
    /// revisions of the same epoch.
    /// </summary>
    internal static void ReceiveState(int sender, object raw) {
        Session();
        if (Host || !HostRules.Ready || !PhotonNetwork.InRoom || PhotonNetwork.MasterClient?.ActorNumber != sender || !ChargeLedgerModel.Decode(raw, out var incoming)) return;
        if (_remote != null && incoming.Epoch == _remote.Epoch && incoming.Revision < _remote.Revision) return;
        // A new epoch resets Reported, while pending floors and early spends are cleared only when
        // an earlier epoch was already known.
        if (_reportedEpoch != incoming.Epoch) {
            Reported.Clear();
            if (_reportedEpoch != 0) { PendingLower.Clear(); EarlySpend.Clear(); }
            _reportedEpoch = incoming.Epoch;
        }
        _remote = incoming;
        string local = LocalId();
        if (!string.IsNullOrEmpty(local)) {
            foreach (var key in incoming.Upgrades.Keys) {
                if (incoming.Get(key, local) is not { } wallet) continue;
                if (!Reported.ContainsKey(key)) Reported[key] = wallet.Used;
                // Merges spends made before the wallet arrived and reports them: wallet used 1
                // plus early 2 sends 3.
                if (EarlySpend.TryGetValue(key, out var early)) { Reported[key] = (int)Math.Min(int.MaxValue, Reported[key] + (long)early); EarlySpend.Remove(key); Report(key, local, Reported[key]); }
            }
        }
        ApplyBalances(); UpgradePanelRefresh.Request();
    }

    /// <summary>
    /// actors is passed through unchanged; null is used for the regular broadcast.
    /// </summary>
    internal static void Send(int[] actors = null) { if (Host && _model != null && PhotonNetwork.InRoom) Net.SendConfig("charges", _model.Packet(), actors); }

    private void Update() {
        Session();
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;
        try {
            if (Host) {
                var model = Ensure();
                if (model == null) return;
                var before = model.Revision;
                // The catalogue is snapshot with ToArray before any seeding or joining.
                foreach (var info in Catalog.All.ToArray()) if (OwnsCandidate(info.Key)) {
                    Seed(model, info.Key);
                    foreach (var id in Players(info.Key)) model.Join(info.Key, id, Current(info.Key, id), Cap(info.Key), Plugin.GrantConsumablesToLateJoiners.Value);
                }
                var local = LocalId();
                // The host's own spends come through Reported and go straight into the model.
                foreach (var pair in Reported) if (model.Get(pair.Key, local) is { } wallet) model.Spend(pair.Key, local, Math.Min(pair.Value, wallet.Issued));
                if (model.Revision != before) { Store(); UpgradePanelRefresh.Request(); }
                ApplyBalances();
                // The host resends on any revision change, and otherwise every 2 s.
                if (model.Revision != before || Time.unscaledTime >= _heartbeat) { Send(); _heartbeat = Time.unscaledTime + 2; }
            }
            else if (_remote != null) {
                ApplyBalances(); var local = LocalId();
                if (Time.unscaledTime >= _heartbeat) {
                    _heartbeat = Time.unscaledTime + 2;
                    // The joiner repeats any total above the host's used count every 2 s until the
                    // host's state reflects it.
                    foreach (var pair in Reported) if (_remote.Get(pair.Key, local) is { } wallet && pair.Value > wallet.Used) Report(pair.Key, local, pair.Value);
                }
            }
        }
        catch (Exception exception) { Fail(exception); }
    }

    // Pause the ledger while keeping the original purchase path available.
    private static void Fail(Exception exception) {
        if (_failed) return;
        _failed = true;
        Plugin.Log.LogWarning("Consumable ledger paused; original purchase handling retained and saved ledger preserved: " + exception.GetBaseException().Message);
    }

    private sealed class Receipt;
    /// <summary>
    /// Carries the key, owner, earlier level and setter flag from BeforeChange to AfterChange.
    /// </summary>
    private sealed class Change { internal string Key, Owner; internal int Before; internal bool Setter; }
}
