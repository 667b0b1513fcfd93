/*
 * Builds and keeps a catalog of shareable player upgrades, keyed by stat key, from the game's
 * vanilla and modded key lists and from REPOLib's registered upgrades, which are read through
 * reflection. InitRepoLib must run first to resolve REPOLib's members. Rebuild then fills the
 * catalog, and later lookups through TryGet re-read REPOLib's list whenever its size changes. The
 * IL of each owning mod assembly is scanned once for signs that levels are totalled across the
 * team, and matching upgrades are marked as pooled with a reason. Helpers turn ids into display
 * names, match config lists against upgrades and log the catalog grouped by source.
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

namespace SharedUpgradesFix;

/// <summary>
/// One catalog entry per stat key, filled in by Catalog and read by the options, the sharing logic
/// and the log.
/// </summary>
internal sealed class UpgradeInfo
{
    public string Key;                      // vanilla stat key, e.g. playerUpgradeStrength
    public string Id;                       // key without "playerUpgrade"
    public string Source;                   // plugin(s) that own it
    public UpgradeKind Kind;                // how to save/restore its level
    public Assembly Owner;                  // the mod's code (for further scanning); null = vanilla
    public object Target;                   // REPOLib: the instance behind the upgrade's callback
    public bool DetectedPooled;             // scanner found team-wide accounting
    public string PooledReason;             // why (for the log)
    public string TeamEffect;               // how other players are affected, in words
    public PropertyInfo MaxLevelProp;       // REPOLib ConfigEntry property on Target, if any (read on demand, for logging)

    public string DisplayName => Catalog.Pretty(Id);
    public bool Pooled => UpgradeOptions.Pooled(this);
    /// <summary>
    /// When HostRules.Remote is set, the host's cap for this key is used, or 0 if the host sent no
    /// rule for it. Otherwise the int BoxedValue of the REPOLib ConfigEntry on Target is read. Here
    /// 0 means no known cap, and any failure while reading also gives 0.
    /// </summary>
    public int MaxLevel()
    {
        if (HostRules.Remote) { return HostRules.TryRule(Key, out var r) ? r.Cap : 0; }
        if (MaxLevelProp is null || Target is null) return 0;
        try { if (MaxLevelProp.GetValue(Target) is ConfigEntryBase ce && ce.BoxedValue is int m) return m; }
        catch { }
        return 0;
    }
}

internal static class Catalog
{
    public const string KeyPrefix = "playerUpgrade";

    private static FieldInfo? _repoDict;            // Upgrades._playerUpgrades
    private static FieldInfo? _idField;             // PlayerUpgrade.UpgradeId
    private static PropertyInfo? _repoProp;        // Upgrades.PlayerUpgrades
    private static FieldInfo[]? _callbackFields;    // fields holding upgrade behaviors
    private static Type? _repoPlayerUpgrade;
    private static MethodInfo? _repoGetLevel;      // PlayerUpgrade.GetLevel
    public static bool RepoLibReady { get; private set; }

    /// <summary>
    /// Keyed by the full stat key; entries are added or replaced but never removed, so All only
    /// grows over a session.
    /// </summary>
    private static readonly Dictionary<string, UpgradeInfo> ByKey = new();
    public static IEnumerable<UpgradeInfo> All => ByKey.Values;

    internal static void RefreshForDisplay() => RefreshRepoLib(force: false);

    /// <summary>
    /// Resolves REPOLib members by name. RepoLibReady is set only when the upgrade list (field or
    /// property) and UpgradeId are both found, and RefreshRepoLib does nothing until then. GetLevel
    /// and the callback fields are optional: without callbacks an upgrade has no Target and its
    /// Owner comes from MoreInterop.NativeOwner, and without GetLevel the level-summing check in
    /// the scan is off.
    /// </summary>
    public static void InitRepoLib(Assembly? repoLib)
    {
        if (repoLib is null) { Plugin.Log.LogWarning("REPOLib not found - REPOLib upgrades can't be identified; share-once and team-pool detection are off."); return; }
        var uType = repoLib.GetType("REPOLib.Modules.Upgrades");
        _repoPlayerUpgrade = repoLib.GetType("REPOLib.Modules.PlayerUpgrade");
        if (uType is null || _repoPlayerUpgrade is null)
        {
            Plugin.Log.LogWarning("REPOLib: 'REPOLib.Modules.Upgrades' or 'REPOLib.Modules.PlayerUpgrade' not found - REPOLib-specific fixes are off.");
            return;
        }
        _repoDict     = uType.GetField("_playerUpgrades", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        _repoProp     = uType.GetProperty("PlayerUpgrades", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        _idField      = _repoPlayerUpgrade.GetField("UpgradeId", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        _repoGetLevel = _repoPlayerUpgrade.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                                          .FirstOrDefault(m => m.Name == "GetLevel");
        // Only fields of delegate type are kept, and their order sets priority: _upgradeAction is
        // tried before StartAction when picking the callback.
        _callbackFields = new[]
        {
            _repoPlayerUpgrade.GetField("_upgradeAction", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            _repoPlayerUpgrade.GetField("StartAction",    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
        }.Where(f => f is not null && typeof(Delegate).IsAssignableFrom(f!.FieldType)).Select(f => f!).ToArray();
        if ((_repoDict is null && _repoProp is null) || _idField is null)
        {
            Plugin.Log.LogWarning("REPOLib: upgrade list ('Upgrades._playerUpgrades'/'PlayerUpgrades') or 'PlayerUpgrade.UpgradeId' not found - REPOLib-specific fixes are off.");
            return;
        }
        RepoLibReady = true;
    }

    /// <summary>
    /// Null keys and keys without the exact, case-sensitive prefix are rejected before REPOLib is
    /// touched, so unrelated stats cost no reflection. On false, info is null.
    /// </summary>
    public static bool TryGet(string? key, out UpgradeInfo info)
    {
        info = null!;
        if (key is null || !key.StartsWith(KeyPrefix, StringComparison.Ordinal)) return false;
        // Catch upgrades registered after startup.
        RefreshRepoLib(force: false);
        return ByKey.TryGetValue(key, out info!);
    }

    public static bool IsRepoLib(string key) => TryGet(key, out var u) && u.Kind == UpgradeKind.RepoLib;

    /// <summary>Builds the catalog from the game's declared keys.</summary>
    public static void Rebuild(IEnumerable<string> supVanilla, IEnumerable<string> supModded)
    {
        // Vanilla keys go in first. A REPOLib upgrade with the same key then replaces the vanilla
        // entry, because RefreshRepoLib skips only existing RepoLib entries, while the modded stat
        // keys added afterwards only fill keys that neither source knew.
        foreach (var k in supVanilla ?? Enumerable.Empty<string>())
            if (!ByKey.ContainsKey(k)) ByKey[k] = new UpgradeInfo { Key = k, Id = Strip(k), Source = "R.E.P.O. (vanilla)", Kind = UpgradeKind.Vanilla };

        // force bypasses the count check and keeps RefreshRepoLib from rescanning and registering,
        // since Rebuild does both itself below.
        RefreshRepoLib(force: true);

        foreach (var k in supModded ?? Enumerable.Empty<string>())
            if (!ByKey.ContainsKey(k)) ByKey[k] = new UpgradeInfo { Key = k, Id = Strip(k), Source = "unknown mod (stat key only)", Kind = UpgradeKind.StatKey };

        ScanNewOwners();
        UpgradeOptions.Register(ByKey.Values);
    }

    // ------------------------------------------------------------------
    // REPOLib upgrades can be registered after startup, so re-read the list
    // lazily - on every lookup and for display - and add the keys not yet
    // known. Entries already known are kept as they are.
    // ------------------------------------------------------------------
    private static int _lastRepoCount = -1;

    /// <summary>
    /// Prefers the dictionary field and falls back to the property. For example, if the list had 12
    /// entries last time and still has 12, a non-forced call returns at once. At 13 it stores 13
    /// and walks every entry, adding only keys that are not yet RepoLib entries. A reflection
    /// failure is logged at debug level and adds nothing.
    /// </summary>
    private static void RefreshRepoLib(bool force)
    {
        if (!RepoLibReady) return;
        // The count is enough to spot new registrations without reallocating
        // a list of every PlayerUpgrade on every tooltip draw.
        List<object> snapshot;
        try
        {
            if (_repoDict?.GetValue(null) is System.Collections.IDictionary dict)
            {
                if (!force && dict.Count == _lastRepoCount) return;
                _lastRepoCount = dict.Count;
                snapshot = dict.Values.Cast<object>().ToList();
            }
            else
            {
                var all = (_repoProp!.GetValue(null) as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                snapshot = all;
                if (!force && all.Count == _lastRepoCount) return;
                _lastRepoCount = all.Count;
            }
        }
        catch (Exception e) { Plugin.Debug($"reading REPOLib upgrades failed: {e.Message}"); return; }

        bool added = false;
        foreach (var pu in snapshot)
        {
            // Null entries and upgrades without an id are skipped.
            if (pu is null) continue;
            var id = _idField!.GetValue(pu) as string;
            if (string.IsNullOrEmpty(id)) continue;
            var key = KeyPrefix + id;
            // Already known REPOLib upgrades keep their entry.
            if (ByKey.TryGetValue(key, out var existing) && existing.Kind == UpgradeKind.RepoLib) continue;

            // The first non-null callback delegate decides the owner: its method's declaring
            // assembly is taken as the mod's code, and its Target is kept for the scan and for
            // MaxLevel.
            var cb = _callbackFields!.Select(f => f.GetValue(pu) as Delegate).FirstOrDefault(d => d is not null);
            var owner = cb?.Method?.DeclaringType?.Assembly ?? MoreInterop.NativeOwner(pu);
            var info = new UpgradeInfo
            {
                Key = key, Id = id, Kind = UpgradeKind.RepoLib, Owner = owner, Target = cb?.Target,
                Source = PluginName(owner) ?? "unknown REPOLib mod",
            };
            // MaxLevel on the callback target is kept only when its type derives from
            // ConfigEntryBase, which is what UpgradeInfo.MaxLevel reads.
            var repoMax = cb?.Target?.GetType().GetProperty("MaxLevel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (repoMax is not null && typeof(ConfigEntryBase).IsAssignableFrom(repoMax.PropertyType))
                info.MaxLevelProp = repoMax;
            // A known team effect marks the upgrade as pooled right away with that text as the
            // reason. Mark keeps the first reason, so a later scan will not replace it.
            info.TeamEffect = TeamEffectCompat.Description(info);
            if (info.TeamEffect is not null) Mark(info, info.TeamEffect);
            ByKey[key] = info;
            added = true;
        }

        // Only lazy refreshes rescan and re-register here; a forced refresh leaves both to
        // Rebuild.
        if (added && !force)
        {
            ScanNewOwners();  // new owners may reveal more pooled upgrades
            UpgradeOptions.Register(ByKey.Values);
        }
    }

    /// <summary>
    /// Looks for a loaded BepInEx plugin whose instance lives in this assembly and returns "Name
    /// Version". If none does, the assembly's simple name is used.
    /// </summary>
    private static string? PluginName(Assembly? a)
    {
        if (a is null) return null;
        foreach (var info in Chainloader.PluginInfos.Values)
            if (info.Instance != null && info.Instance.GetType().Assembly == a)
                return $"{info.Metadata.Name} {info.Metadata.Version}";
        return a.GetName().Name;
    }

    // ------------------------------------------------------------------
    // Scanning the mods themselves for pooled team totals
    // ------------------------------------------------------------------
    private static readonly HashSet<Assembly> Scanned = new();

    /// <summary>
    /// Scanned.Add returns false for an assembly seen before, so each owner assembly is scanned at
    /// most once per session even though this runs after every refresh that adds entries. An
    /// assembly whose scan throws still counts as scanned.
    /// </summary>
    private static void ScanNewOwners()
    {
        foreach (var asm in ByKey.Values.Where(u => u.Kind == UpgradeKind.RepoLib && u.Owner != null).Select(u => u.Owner!).Distinct().ToList())
        {
            if (!Scanned.Add(asm)) continue;
            try { ScanAssembly(asm); }
            catch (Exception e) { Plugin.Log.LogWarning($"Team-pool scan of {asm.GetName().Name} failed: {e.Message}"); }
        }
    }

    /// <summary>
    /// Three rules are applied below. byUpgradeId maps ids case-insensitively to the first upgrade
    /// with that id, and ownersByType maps the runtime type of each callback target to the upgrades
    /// it serves.
    /// </summary>
    private static void ScanAssembly(Assembly asm)
    {
        var mine = ByKey.Values.Where(u => u.Owner == asm).ToList();
        var byUpgradeId = mine.GroupBy(u => u.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var ownersByType = mine.Where(u => u.Target != null).GroupBy(u => u.Target!.GetType()).ToDictionary(g => g.Key, g => g.ToList());
        int methodsScanned = 0;

        foreach (var t in SafeTypes(asm))
        {
            MethodInfo[] ms;
            try { ms = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
            catch { continue; }

            // First rule: a callback target type that declares any GetTotal…Levels method marks
            // all of its upgrades as pooled.
            if (ownersByType.TryGetValue(t, out var owned) && ms.Any(IsTeamTotalName))
                foreach (var u in owned) Mark(u, $"{t.Name} declares {ms.First(IsTeamTotalName).Name}()");

            foreach (var m in ms)
            {
                List<KeyValuePair<OpCode, object>> code;
                try
                {
                    // Abstract methods and methods without a body are skipped, and a failure to
                    // read IL skips only that method.
                    if (m.IsAbstract || m.GetMethodBody() is null) continue;
                    code = PatchProcessor.ReadMethodBody(m).ToList();
                    methodsScanned++;
                }
                catch { continue; }
                // Whether the method touches a player collection anywhere, checked once per method
                // and needed by the third rule.
                bool iteratesPlayers = code.Any(i => IsPlayerCollection(i.Value));
                UpgradeInfo? current = null;
                Type? receiverType = null;
                // Instructions are walked in order, tracking the last upgrade id string loaded
                // (current) and the last field or return value whose type is a callback target
                // type (receiverType).
                for (int i = 0; i < code.Count; i++)
                {
                    var step = code[i];
                    var op = step.Key;
                    var operand = step.Value;
                    if (op == OpCodes.Ldstr && operand is string s)
                    {
                        // A string matches with or without the prefix, so both
                        // "playerUpgradeStaminaBattery" and "StaminaBattery" select the upgrade
                        // with id StaminaBattery.
                        if (byUpgradeId.TryGetValue(s.StartsWith(KeyPrefix, StringComparison.Ordinal) ? s[KeyPrefix.Length..] : s, out var found))
                            current = found;
                        continue;
                    }
                    if (operand is FieldInfo fi && ownersByType.ContainsKey(fi.FieldType)) { receiverType = fi.FieldType; continue; }
                    if (operand is not MethodInfo mi) continue;

                    // Second rule: a call to a GetTotal…Levels method marks the upgrades of its
                    // declaring type if that is a target type, otherwise those of the last
                    // receiver seen. With neither, nothing is marked.
                    if (IsTeamTotalName(mi))
                    {
                        Type? tt = ownersByType.ContainsKey(mi.DeclaringType!) ? mi.DeclaringType : receiverType;
                        if (tt != null) foreach (var u in ownersByType[tt]) Mark(u, $"{t.Name}.{m.Name} calls {mi.Name}()");
                        continue;
                    }
                    if (ownersByType.ContainsKey(mi.ReturnType)) { receiverType = mi.ReturnType; continue; }
                    // Third rule: in a method that touches players, a call to
                    // PlayerUpgrade.GetLevel after an id string has been loaded, followed by Add
                    // within the next three non-Nop instructions, marks that upgrade. For example,
                    // GetLevel, Stloc, Ldloc, Add marks it because Add is the third instruction,
                    // while a fourth-place Add does not.
                    if (iteratesPlayers && _repoGetLevel is not null && mi.DeclaringType == _repoPlayerUpgrade && mi.Name == "GetLevel" && current is not null)
                    {
                        for (int j = i + 1, seen = 0; j < code.Count && seen < 3; j++)
                        {
                            if (code[j].Key == OpCodes.Nop) continue;
                            seen++;
                            if (code[j].Key == OpCodes.Add) { Mark(current, $"{t.Name}.{m.Name} adds up players' levels"); break; }
                        }
                    }
                }
            }
        }
        Plugin.Debug($"team-pool scan of {asm.GetName().Name}: {methodsScanned} methods");
    }

    /// <summary>Per-upgrade automatic "pools once" rule.</summary>
    internal static bool AutomaticPooled(UpgradeInfo info)
    {
        // Known MoreUpgrades upgrades with a fixed answer.
        if (info.Owner?.GetName().Name == "MoreUpgrades")
        {
            // MoreUpgrades' Item Value follows TeamEffectCompat.MoreValueActive and Item Resist is
            // never pooled, whatever the scan found. All other upgrades use the scan result.
            if (info.Id == "Item Value") return TeamEffectCompat.MoreValueActive;
            if (info.Id == "Item Resist") return false;
        }
        return info.DetectedPooled;
    }

    /// <summary>
    /// The first reason wins; later marks for an upgrade that is already pooled change nothing.
    /// </summary>
    private static void Mark(UpgradeInfo u, string why)
    {
        if (u.DetectedPooled) return;
        u.DetectedPooled = true;
        u.PooledReason = why;
    }

    /// <summary>
    /// Matches names such as GetTotalStrengthLevels, checked by prefix and suffix with
    /// case-sensitive comparison.
    /// </summary>
    private static bool IsTeamTotalName(MethodInfo m) =>
        m.Name.StartsWith("GetTotal", StringComparison.Ordinal) && m.Name.EndsWith("Levels", StringComparison.Ordinal);

    /// <summary>
    /// Player collections are recognized only by these member names, whatever type declares them.
    /// </summary>
    private static bool IsPlayerCollection(object? operand) =>
        operand is MethodInfo m ? m.Name is "PlayerGetAll" or "get_PlayerList"
        : operand is FieldInfo f ? f.Name is "PlayerList" or "playerGrabbing"
        : false;

    /// <summary>
    /// If some types fail to load, the ones that did load are still scanned.
    /// </summary>
    private static IEnumerable<Type> SafeTypes(Assembly a)
    {
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null)!; }
    }

    // ------------------------------------------------------------------
    // Names
    // ------------------------------------------------------------------

    public static string Strip(string key) => key.StartsWith(KeyPrefix, StringComparison.Ordinal) ? key[KeyPrefix.Length..] : key;

    /// <summary>StaminaBattery -> "Stamina Battery"</summary>
    public static string Pretty(string id)
    {
        // Empty ids and ids that already contain a space are returned unchanged.
        if (string.IsNullOrEmpty(id) || id.Contains(' ')) return id;
        var sb = new StringBuilder();
        for (int i = 0; i < id.Length; i++)
        {
            // A space goes before a capital only when the previous character is not a capital, so
            // runs of capitals stay together: "ExtraHP" becomes "Extra HP" and "HPBoost" stays
            // "HPBoost".
            if (i > 0 && char.IsUpper(id[i]) && !char.IsUpper(id[i - 1])) sb.Append(' ');
            sb.Append(id[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splits the list on commas or semicolons, drops anything up to each entry's last colon, and
    /// compares the rest case-insensitively with the Id or the full Key. For example,
    /// "SomeMod:StaminaBattery; playerUpgradeSpeed" matches ids StaminaBattery and Speed. An empty
    /// or blank list matches nothing.
    /// </summary>
    public static bool MatchesAny(string? list, UpgradeInfo u)
    {
        if (string.IsNullOrWhiteSpace(list)) return false;
        foreach (var raw in list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = raw.Trim();
            var c = t.LastIndexOf(':');
            var name = c >= 0 ? t[(c + 1)..].Trim() : t;
            if (name.Equals(u.Id, StringComparison.OrdinalIgnoreCase) || name.Equals(u.Key, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public static void LogCatalog()
    {
        if (ByKey.Count == 0) return;
        Plugin.Log.LogInfo($"Upgrades SharedUpgradesPlus can share ({ByKey.Count}):");
        // Groups are sorted by source with vanilla first, because its key sorts as the empty
        // string.
        foreach (var grp in ByKey.Values.GroupBy(u => u.Source).OrderBy(g => g.Key == "R.E.P.O. (vanilla)" ? "" : g.Key))
        {
            var items = grp.OrderBy(u => u.Id).Select(u =>
            {
                var notes = new List<string>();
                if (UpgradeOptions.Effective(u) == UpgradeHandling.Consumable) notes.Add("consumable: no highest-level refill");
                if (!UpgradeOptions.SharingAllowed(u)) notes.Add("sharing disabled in patch options");
                // Notes use host rules where these exist and fall back to the local config values.
                if (u.Pooled && HostRules.Bool("SkipTeamPooled", Plugin.SkipTeamPooled.Value)) notes.Add("Team: one contribution per purchase");
                int max = u.MaxLevel();
                if (max > 0 && HostRules.Bool("CapAtModMaxLevel", Plugin.CapAtModMaxLevel.Value)) notes.Add($"max {max}");
                return notes.Count > 0 ? $"{u.DisplayName} ({string.Join(", ", notes)})" : u.DisplayName;
            });
            Plugin.Log.LogInfo($"  [{grp.Key}] {string.Join(", ", items)}");
        }
        // Pooling reasons go to debug output only, and only for upgrades that are currently
        // treated as pooled.
        foreach (var u in ByKey.Values.Where(u => u.Pooled && u.PooledReason != null))
            Plugin.Debug($"{u.Id}: team-pooled because {u.PooledReason}");
    }
}
