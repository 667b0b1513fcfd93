/*
 * Builds and keeps a registry of shareable upgrades keyed by stat key. Entries come from vanilla
 * keys, from REPOLib's registered upgrades read through reflection, and from leftover modded keys.
 * InitRepoLib must succeed before any REPOLib data is read; until then RefreshRepoLib returns at
 * once and only the keys handed to Rebuild are entered. Lookups re-read REPOLib's list whenever
 * its size changes, so upgrades registered later still appear. Each owning assembly is IL-scanned
 * once with Harmony's body reader to flag upgrades whose mod already pools levels across the team.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SharedUpgradesFix;

internal static class Catalog {
    /// <summary>
    /// Every stat key starts with this prefix and the id is the remainder, so "playerUpgradeHealth"
    /// has id "Health".
    /// </summary>
    public const string KeyPrefix = "playerUpgrade";

    /// <summary>
    /// Keyed by full stat key with ordinal comparison; entries are added or replaced but never
    /// removed, so a key stays listed once seen.
    /// </summary>
    private static readonly Dictionary<string, UpgradeInfo> ByKey = new();
    /// <summary>
    /// Holds assemblies already IL-scanned; HashSet.Add returning false is what skips repeat scans.
    /// </summary>
    private static readonly HashSet<Assembly> Scanned = new();

    private static FieldInfo _repoDict, _idField, _itemField;
    private static PropertyInfo _repoProp;
    private static FieldInfo[] _callbackFields;
    private static Type _repoPlayerUpgrade;
    private static MethodInfo _repoGetLevel;
    /// <summary>
    /// Starts at -1 so the first non-forced refresh always reads, even when REPOLib's list is empty
    /// (count 0 differs from -1).
    /// </summary>
    private static int _lastRepoCount = -1;

    /// <summary>
    /// Turns true only when a list source and the UpgradeId field both resolved; every REPOLib read
    /// checks it first.
    /// </summary>
    public static bool RepoLibReady { get; private set; }

    public static IEnumerable<UpgradeInfo> All => ByKey.Values;

    /// <summary>
    /// Non-forced, so REPOLib is only re-read when its upgrade count changed since the last read.
    /// </summary>
    internal static void RefreshForDisplay() => RefreshRepoLib(false);

    // ------------------------------------------------------------------ REPOLib

    public static void InitRepoLib(Assembly repoLib) {
        // A null assembly leaves RepoLibReady false, so every later refresh is a no-op.
        if (repoLib == null) {
            Plugin.Log.LogWarning("REPOLib not found - REPOLib upgrades can't be identified; "
                + "share-once and team-pool detection are off.");
            return;
        }
        var upgradesType = repoLib.GetType("REPOLib.Modules.Upgrades");
        _repoPlayerUpgrade = repoLib.GetType("REPOLib.Modules.PlayerUpgrade");
        if (upgradesType == null || _repoPlayerUpgrade == null) {
            Plugin.Log.LogWarning("REPOLib: 'REPOLib.Modules.Upgrades' or 'REPOLib.Modules.PlayerUpgrade' "
                + "not found - REPOLib-specific fixes are off.");
            return;
        }
        const BindingFlags AnyStatic = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        _repoDict = upgradesType.GetField("_playerUpgrades", AnyStatic);
        _repoProp = upgradesType.GetProperty("PlayerUpgrades", AnyStatic);
        _idField = _repoPlayerUpgrade.GetField("UpgradeId", AnyInstance);
        _itemField = _repoPlayerUpgrade.GetField("Item", AnyInstance);
        // Takes the first instance method named GetLevel; the scan only compares name and
        // declaring type, so the overload picked does not matter.
        _repoGetLevel = _repoPlayerUpgrade.GetMethods(AnyInstance).FirstOrDefault(m => m.Name == "GetLevel");
        _callbackFields =
        [
            _repoPlayerUpgrade.GetField("_upgradeAction", AnyInstance),
            _repoPlayerUpgrade.GetField("StartAction", AnyInstance)
        ];
        // Drops fields that are missing or not delegates, so the array can end up empty and owner
        // detection then falls back to MoreInterop.NativeOwner.
        _callbackFields = _callbackFields.Where(f => f != null && typeof(Delegate).IsAssignableFrom(f.FieldType)).ToArray();
        // Only a list source and the id field are required; the item field, GetLevel and callbacks
        // are optional and their absence just disables the parts that use them.
        if ((_repoDict == null && _repoProp == null) || _idField == null) {
            Plugin.Log.LogWarning("REPOLib: upgrade list ('Upgrades._playerUpgrades'/'PlayerUpgrades') or "
                + "'PlayerUpgrade.UpgradeId' not found - REPOLib-specific fixes are off.");
            return;
        }
        RepoLibReady = true;
    }

    public static bool TryGet(string key, out UpgradeInfo info) {
        info = null;
        // Keys without the prefix return false before any reflection, so non-upgrade stats never
        // trigger a REPOLib read.
        if (key == null || !key.StartsWith(KeyPrefix, StringComparison.Ordinal)) return false;
        RefreshRepoLib(false);
        return ByKey.TryGetValue(key, out info);
    }

    public static bool IsRepoLib(string key)
        => TryGet(key, out var info) && info.Kind == UpgradeKind.RepoLib;

    /// <summary>The upgrade an item belongs to (REPOLib's level-up card item links to its UpgradeId).</summary>
    public static UpgradeInfo ForItem(Item item) {
        if (item == null) return null;
        RefreshRepoLib(false);
        // An exact card item name wins; otherwise only upgrades without a known item name are
        // tried, matching when the normalized item name ends with the normalized id. The first
        // match in dictionary order is returned.
        var byName = ByKey.Values.FirstOrDefault(u => u.ItemName == item.name);
        if (byName != null) return byName;
        string n = SyncPolicy.Normalize(item.name);
        return ByKey.Values.FirstOrDefault(u => u.ItemName == null
            && n.EndsWith(SyncPolicy.Normalize(u.Id), StringComparison.Ordinal));
    }

    // ------------------------------------------------------------------ build

    public static void Rebuild(IEnumerable<string> supVanilla, IEnumerable<string> supModded) {
        // Vanilla keys are added first and never overwrite, so repeating Rebuild keeps earlier
        // entries.
        foreach (var key in supVanilla ?? Enumerable.Empty<string>()) {
            if (!ByKey.ContainsKey(key))
                ByKey[key] = new UpgradeInfo { Key = key, Id = Strip(key), Source = "R.E.P.O. (vanilla)", Kind = UpgradeKind.Vanilla };
        }
        // Forced and placed between the loops so REPOLib entries claim their keys before leftovers
        // are labelled StatKey; forcing also skips the refresh's own scan and register, which
        // Rebuild does at its end.
        RefreshRepoLib(force: true);
        foreach (var key in supModded ?? Enumerable.Empty<string>()) {
            if (!ByKey.ContainsKey(key))
                ByKey[key] = new UpgradeInfo { Key = key, Id = Strip(key), Source = "unknown mod (stat key only)", Kind = UpgradeKind.StatKey };
        }
        ScanNewOwners();
        UpgradeOptions.Register(ByKey.Values);
    }

    private static void RefreshRepoLib(bool force) {
        if (!RepoLibReady) return;
        List<object> cur;
        try {
            // Prefers the backing dictionary, otherwise enumerates the property into a list. Only
            // the count is compared with the last read to decide whether anything changed.
            if (_repoDict?.GetValue(null) is IDictionary dict) {
                if (!force && dict.Count == _lastRepoCount) return;
                _lastRepoCount = dict.Count;
                cur = dict.Values.Cast<object>().ToList();
            }
            else {
                var list = (_repoProp.GetValue(null) as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                if (!force && list.Count == _lastRepoCount) return;
                _lastRepoCount = list.Count;
                cur = list;
            }
        }
        catch (Exception e) { Plugin.Debug("reading REPOLib upgrades failed: " + e.Message); return; }

        bool grew = false;
        foreach (var pu in cur) {
            // Null entries and entries with a null or empty id are skipped.
            string id = pu == null ? null : _idField.GetValue(pu) as string;
            if (string.IsNullOrEmpty(id)) continue;
            string key = KeyPrefix + id;
            // An existing REPOLib entry is kept, so its detected pooled flag survives refreshes; a
            // vanilla or stat-key entry with the same key is replaced by the REPOLib one.
            if (ByKey.TryGetValue(key, out var existing) && existing.Kind == UpgradeKind.RepoLib) continue;

            // identify the mod from its level-up callbacks
            var firstCb = _callbackFields.Select(f => f.GetValue(pu) as Delegate).FirstOrDefault(x => x != null);
            // The owner is the assembly declaring the first non-null callback's method, else
            // MoreInterop.NativeOwner; Target is that delegate's instance, null for a static
            // method.
            var owner = firstCb?.Method?.DeclaringType?.Assembly ?? MoreInterop.NativeOwner(pu);
            var target = firstCb?.Target;
            var info = new UpgradeInfo {
                Key = key, Id = id, Kind = UpgradeKind.RepoLib, Owner = owner, Target = target,
                ItemName = (_itemField?.GetValue(pu) as Item)?.name,
                Source = PluginName(owner) ?? "unknown REPOLib mod",
            };
            // A MaxLevel property on the callback target is kept only when its type derives from
            // ConfigEntryBase, which is what UpgradeInfo.MaxLevel reads.
            var mlProp = target?.GetType().GetProperty("MaxLevel", AnyInstance);
            if (mlProp != null && typeof(ConfigEntryBase).IsAssignableFrom(mlProp.PropertyType))
                info.MaxLevelProp = mlProp;
            // A known team effect marks the upgrade pooled right away, with the effect text as the
            // reason.
            info.TeamEffect = TeamEffectCompat.Description(info);
            if (info.TeamEffect != null)
                Mark(info, info.TeamEffect);

            ByKey[key] = info;
            grew = true;
        }
        // Only non-forced refreshes scan and register here; Rebuild does both itself after its
        // forced refresh.
        if (grew && !force) { ScanNewOwners(); UpgradeOptions.Register(ByKey.Values); }
    }

    private const BindingFlags AnyInstance = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

    /// <summary>
    /// Returns the name and version of the BepInEx plugin whose instance type lives in the
    /// assembly, else the assembly's simple name.
    /// </summary>
    private static string PluginName(Assembly a) {
        if (a == null) return null;
        foreach (var info in Chainloader.PluginInfos.Values)
            if (info.Instance != null && info.Instance.GetType().Assembly == a)
                return $"{info.Metadata.Name} {info.Metadata.Version}";
        return a.GetName().Name;
    }

    // ------------------------------------------------------------------ team-pool detection (owner IL scan)

    private static void ScanNewOwners() {
        foreach (var asm in ByKey.Values.Where(u => u.Kind == UpgradeKind.RepoLib && u.Owner != null)
                     .Select(u => u.Owner).Distinct().ToList()) {
            // The assembly is recorded before scanning, so a scan that throws is logged once and
            // never retried.
            if (!Scanned.Add(asm)) continue;
            try { ScanAssembly(asm); }
            catch (Exception e) { Plugin.Log.LogWarning($"Team-pool scan of {asm.GetName().Name} failed: {e.Message}"); }
        }
    }

    /// <summary>
    /// Flag declared team totals (GetTotal*Levels...) and methods that sum level-ups across players;
    /// attribute a method to an upgrade when it carries that upgrade's key or touches an upgrade type.
    /// </summary>
    private static void ScanAssembly(Assembly asm) {
        var owned = ByKey.Values.Where(u => u.Owner == asm).ToList();
        // Ids are matched case-insensitively and the first upgrade wins on duplicate ids; byType
        // groups upgrades by their callback target's runtime type.
        var byId = owned.GroupBy(u => u.Id, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byType = owned.Where(u => u.Target != null).GroupBy(u => u.Target.GetType())
                          .ToDictionary(g => g.Key, g => g.ToList());
        int methodsSeen = 0;

        foreach (var type in SafeTypes(asm)) {
            MethodInfo[] methods;
            // DeclaredOnly means inherited methods are scanned only in their declaring type; types
            // whose methods can't be listed are skipped.
            try { methods = type.GetMethods(BindingFlags.DeclaredOnly | AnyInstance | BindingFlags.Static); }
            catch { continue; }

            // 1. declared team totals
            if (byType.TryGetValue(type, out var ownedHere) && methods.Any(IsTeamTotalName))
                foreach (var u in ownedHere)
                    Mark(u, $"{type.Name} declares {methods.First(IsTeamTotalName).Name}()");

            // 2. generic level-up sums
            foreach (var m in methods) {
                List<KeyValuePair<OpCode, object>> ops;
                try {
                    // Abstract and bodyless methods are skipped, and bodies Harmony can't read are
                    // skipped silently without being counted.
                    if (m.IsAbstract || m.GetMethodBody() == null) continue;
                    ops = PatchProcessor.ReadMethodBody(m).ToList();
                    methodsSeen++;
                } catch { continue; }

                // True when the method touches a player collection anywhere in its body,
                // regardless of position.
                bool enumerates = ops.Any(i => IsPlayerCollection(i.Value));
                UpgradeInfo keyRef = null;
                Type sawType = null;
                for (int i = 0; i < ops.Count; i++) {
                    var op = ops[i].Key;
                    var operand = ops[i].Value;
                    // A string literal equal to an owned id, with or without the prefix, becomes
                    // keyRef; "playerUpgradeHealth" and "Health" both find "Health". A later
                    // literal replaces an earlier one.
                    if (op == OpCodes.Ldstr && operand is string str) {
                        string idRef = str.StartsWith(KeyPrefix, StringComparison.Ordinal) ? str.Substring(KeyPrefix.Length) : str;
                        if (byId.TryGetValue(idRef, out var u)) keyRef = u;
                        continue;
                    }
                    // sawType remembers the latest field or return value typed as a callback
                    // target type, so a later GetTotal call declared elsewhere can still be
                    // attributed.
                    if (operand is FieldInfo f && byType.ContainsKey(f.FieldType)) sawType = f.FieldType;
                    else if (operand is MethodInfo mi) {
                        if (IsTeamTotalName(mi)) {
                            // The GetTotal call is credited to its declaring type when that type
                            // is a target, else to the last seen type; with neither, nothing is
                            // marked.
                            var st = byType.ContainsKey(mi.DeclaringType) ? mi.DeclaringType : sawType;
                            if (st != null) foreach (var u in byType[st])
                                Mark(u, $"{type.Name}.{m.Name} calls {mi.Name}()");
                        }
                        else if (byType.ContainsKey(mi.ReturnType)) sawType = mi.ReturnType;
                        else if (enumerates && _repoGetLevel != null && mi.DeclaringType == _repoPlayerUpgrade
                                 && mi.Name == "GetLevel" && keyRef != null) {
                            // GetLevel() followed by the accumulator use within a few instructions => a sum
                            for (int j = i + 1, seen = 0; j < ops.Count && seen < 3; j++) {
                                // Only the next three non-Nop instructions are checked: GetLevel,
                                // stloc, ldloc, add counts because add is third, while an add
                                // fourth in line does not.
                                if (ops[j].Key == OpCodes.Nop) continue;
                                seen++;
                                if (ops[j].Key == OpCodes.Add) { Mark(keyRef, $"{type.Name}.{m.Name} adds up players' levels"); break; }
                            }
                        }
                    }
                }
            }
        }
        // The count covers only methods whose bodies were actually read.
        Plugin.Debug($"team-pool scan of {asm.GetName().Name}: {methodsSeen} methods");
    }

    /// <summary>Cards the owning mod itself computes as a team pool (don't add a second one).</summary>
    internal static bool AutomaticPooled(UpgradeInfo info) {
        // For the owner assembly named here two ids are fixed: "Item Value" counts as pooled only
        // while TeamEffectCompat.MoreValueActive, "Item Resist" never. Every other upgrade uses
        // the detected flag.
        if (info.Owner?.GetName().Name == "MoreUpgrades") {
            if (info.Id == "Item Value") return TeamEffectCompat.MoreValueActive;
            if (info.Id == "Item Resist") return false;
        }
        return info.DetectedPooled;
    }

    private static void Mark(UpgradeInfo u, string why) {
        // The first reason wins; later marks leave it unchanged.
        if (u.DetectedPooled) return;
        u.DetectedPooled = true;
        u.PooledReason = why;
    }

    /// <summary>
    /// "GetTotalHealthLevels" matches, "GetTotalHealth" does not.
    /// </summary>
    private static bool IsTeamTotalName(MethodInfo m) => m.Name.StartsWith("GetTotal", StringComparison.Ordinal)
        && m.Name.EndsWith("Levels", StringComparison.Ordinal);

    private static bool IsPlayerCollection(object operand) {
        // Recognized by member name alone, whatever type declares the member.
        if (operand is MethodInfo m) return m.Name == "PlayerGetAll" || m.Name == "get_PlayerList";
        if (operand is FieldInfo f) return f.Name == "PlayerList" || f.Name == "playerGrabbing";
        return false;
    }

    private static IEnumerable<Type> SafeTypes(Assembly a) {
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }

    // ------------------------------------------------------------------ helpers

    public static string Strip(string key)
        => key.StartsWith(KeyPrefix, StringComparison.Ordinal) ? key.Substring(KeyPrefix.Length) : key;

    public static string Pretty(string id) {
        // Ids already containing a space are returned unchanged; otherwise a space goes before
        // each capital following a non-capital, so "ExtraJumpUP" becomes "Extra Jump UP".
        if (string.IsNullOrEmpty(id) || id.Contains(' ')) return id;
        var sb = new StringBuilder();
        for (int i = 0; i < id.Length; i++) {
            if (i > 0 && char.IsUpper(id[i]) && !char.IsUpper(id[i - 1])) sb.Append(' ');
            sb.Append(id[i]);
        }
        return sb.ToString();
    }

    public static bool MatchesAny(string list, UpgradeInfo u) {
        if (string.IsNullOrWhiteSpace(list)) return false;
        // Entries split on commas or semicolons, with empty pieces dropped, are handed to
        // MatchesName untrimmed.
        foreach (var entry in list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            if (MatchesName(entry, u)) return true;
        return false;
    }

    /// <summary>Match a name entry (display name, config-key id or full key, case-insensitive).</summary>
    public static bool MatchesName(string entry, UpgradeInfo u)
        => u != null && ShopUpgradePolicy.NameMatches(entry, u.Id, u.Key);

    /// <summary>Everything the catalog can share, grouped by source mod, so "nothing is detected" is debuggable.</summary>
    public static void LogCatalog() {
        // An empty catalog logs nothing.
        if (ByKey.Count == 0) return;
        Plugin.Log.LogInfo($"Upgrades SharedUpgradesPlus can share ({ByKey.Count}):");
        // Vanilla sorts first by mapping its source to the empty string; other sources follow
        // alphabetically.
        foreach (var g in ByKey.Values.GroupBy(u => u.Source).OrderBy(g => g.Key == "R.E.P.O. (vanilla)" ? "" : g.Key)) {
            var names = g.OrderBy(u => u.Id).Select(u => {
                var bits = new List<string>();
                // Notes are gathered per upgrade, and host rules decide whether the team-pool and
                // max-level notes appear.
                if (UpgradeOptions.Effective(u) == UpgradeHandling.Consumable)
                    bits.Add("consumable: no highest-level refill");
                if (!UpgradeOptions.SharingAllowed(u)) bits.Add("sharing disabled in patch options");
                if (u.Pooled && HostRules.Bool("SkipTeamPooled", Plugin.SkipTeamPooled.Value))
                    bits.Add("Team: one contribution per purchase");
                int mx = u.MaxLevel();
                if (mx > 0 && HostRules.Bool("CapAtModMaxLevel", Plugin.CapAtModMaxLevel.Value))
                    bits.Add($"max {mx}");
                int eff = EffectCeiling.For(u);
                if (eff > 0) bits.Add($"full effect at {eff}");
                return bits.Count == 0 ? u.DisplayName : $"{u.DisplayName} ({string.Join(", ", bits)})";
            });
            Plugin.Log.LogInfo($"  [{g.Key}] {string.Join(", ", names)}");
        }
        // Reasons are logged only at debug level, and only for upgrades that are both pooled and
        // carry a reason.
        foreach (var u in ByKey.Values.Where(u => u.Pooled && u.PooledReason != null))
            Plugin.Debug($"{u.Id}: team-pooled because {u.PooledReason}");
    }
}
