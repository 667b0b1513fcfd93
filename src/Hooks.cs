/*
 * Patches SharedUpgradesPlus, REPOLib and the vanilla upgrade item by reflection, so each feature
 * turns itself off with a warning when its target member can't be found or patched. Apply looks up
 * the types, patches them and records which features are live in static flags that the hook
 * methods read later. Purchase hooks raise and lower a depth counter. SUP's REPOLib share hook is
 * bracketed by a second counter. The distribution prefix reads both counters to decide whether a
 * share belongs to a real purchase or would pay the team twice, and the postfix sends pop-ups from
 * level snapshots taken before and after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace SharedUpgradesFix;

/// <summary>
/// Harmony hooks against SharedUpgradesPlus, reached by name at patch time.
/// Nothing here is referenced at compile time: if a private member goes
/// away in a future SUP build, the patch is skipped with a warning
/// instead of the plugin failing to load.
/// </summary>
internal static class Hooks
{
    /// <summary>
    /// Prefix for SUP type names, used both for lookups in SupType and in warning text.
    /// </summary>
    private const string SupNs = "SharedUpgradesPlus.";
    private const string MoreUpgradesGuid = "bulletbot.moreupgrades";

    /// <summary>
    /// Depth of nested purchase calls, from either the vanilla item or REPOLib's event.
    /// PurchasePrefix raises it and PurchaseFinalizer lowers it, clamped so it never goes below
    /// zero.
    /// </summary>
    private static int _purchaseDepth;
    /// <summary>
    /// Nonzero only while SUP's REPOLib hook is running. DistributePrefix reads zero as "this
    /// distribution came from SUP's fallback path".
    /// </summary>
    private static int _supHookDepth;

    private static FieldInfo _supToggles;
    private static FieldInfo _supVanilla;
    private static FieldInfo _supModded;
    private static FieldInfo _statsDicts; // StatsManager.dictionaryOfDictionaries
    private static PropertyInfo _ctxPlayerName;
    private static PropertyInfo _ctxSteamId;
    /// <summary>
    /// True only when both purchase origins and SUP's hook were patched; otherwise a zero purchase
    /// depth would not prove the change came from outside a purchase.
    /// </summary>
    private static bool _gateAvailable;
    private static bool _hookBracketed; // the purchase gate actually wrapped SUP's REPOLib hook
    /// <summary>
    /// Whether SUP's ApplyUpgradePostfix is a postfix on REPOLib's ApplyUpgrade. Share-once only
    /// applies when this holds.
    /// </summary>
    private static bool _supHooksRepoLib;

    /// <summary>
    /// Ids of messages already logged (for example "catalog", "pooled:"+key, "cfg:"+key), so each
    /// is written once per session.
    /// </summary>
    private static readonly HashSet<string> LoggedOnce = new HashSet<string>();

    /// <summary>
    /// Each Patch call below stands alone: a missing type or method disables only its own feature.
    /// The gate flags are computed after the patches they depend on, because they read Patch's
    /// return values.
    /// </summary>
    public static void Apply(Harmony h, Assembly sup, Assembly repoLib)
    {
        var config = SupType(sup, "Services.ConfigService");
        var registry = SupType(sup, "Services.RegistryService");
        var compat = SupType(sup, "Services.CompatibilityService");
        var patches = SupType(sup, "Patches.PlayerUpgradePatches");
        var distribution = SupType(sup, "Services.DistributionService");
        var ctx = SupType(sup, "Models.UpgradeContext");
        _supVanilla = registry != null ? AccessTools.Field(registry, "vanillaUpgrades") : null;
        _supModded = registry != null ? AccessTools.Field(registry, "moddedUpgrades") : null;

        Patch(h, registry, "RegisterAll", null, "upgrade list",
            postfix: nameof(RegisterAllPostfix));
        Patch(h, config, "IsUpgradeEnabled", new[] { typeof(string) },
            "team-pooled skip", postfix: nameof(IsUpgradeEnabledPostfix));
        Patch(h, config, "UpgradeShareLimit", new[] { typeof(string) },
            "max level cap", postfix: nameof(UpgradeShareLimitPostfix));

        // PluginInfos is keyed by plugin GUID, so the MoreUpgrades fix is only installed when that
        // plugin is loaded.
        if (Chainloader.PluginInfos.ContainsKey(MoreUpgradesGuid))
            Patch(h, compat, "IsSharedByMoreUpgrades", new[] { typeof(string) },
                "MoreUpgrades Sync Host fix",
                postfix: nameof(IsSharedByMoreUpgradesPostfix));

        // ---- what "only real purchases" needs to see ----
        // A purchase is the vanilla item's PlayerUpgrade or REPOLib's upgrade
        // event; both bracket the purchase depth counter.
        var itemPurchase = AccessTools.Method(typeof(ItemUpgrade), "PlayerUpgrade");
        // repoLib may be null, in which case both REPOLib lookups yield null and only the vanilla
        // origin can be hooked.
        var repoUpgrades = repoLib?.GetType("REPOLib.Modules.Upgrades");
        var repoHandle = repoUpgrades != null ? AccessTools.Method(repoUpgrades, "HandleUpgradeEvent") : null;
        int hooked = 0;
        // Both origins share one prefix/finalizer pair, so the depth counter rises for either kind
        // of purchase, and nested calls (event inside item) add up.
        if (itemPurchase != null && Patch(h, itemPurchase, "purchase origin",
                prefix: nameof(PurchasePrefix), finalizer: nameof(PurchaseFinalizer)))
            hooked++;
        if (repoHandle != null && Patch(h, repoHandle, "purchase origin",
                prefix: nameof(PurchasePrefix), finalizer: nameof(PurchaseFinalizer)))
            hooked++;
        // The gate needs both origins; with one missing, purchases from the other would look like
        // outside changes.
        if (hooked < 2)
            Plugin.Log.LogWarning("Couldn't hook " +
                (itemPurchase == null ? "ItemUpgrade.PlayerUpgrade" : "REPOLib Upgrades.HandleUpgradeEvent") +
                " - 'only real purchases' is off.");

        var applyHook = patches != null ? AccessTools.Method(patches, "ApplyUpgradePostfix") : null;
        if (applyHook == null)
            Warn($"{SupNs}Patches.PlayerUpgradePatches.ApplyUpgradePostfix", "'only real purchases' and share-once");
        _hookBracketed = applyHook != null && Patch(h, applyHook, "SUP REPOLib hook",
            prefix: nameof(SupHookPrefix), finalizer: nameof(SupHookFinalizer));
        // Example: item and REPOLib origins patched (hooked = 2) and SUP's hook bracketed gives
        // true; any one failure gives false, and SupHookPrefix then never blocks for "outside a
        // purchase".
        _gateAvailable = _hookBracketed && hooked == 2;

        var dist = distribution != null ? AccessTools.Method(distribution, "DistributeUpgrade") : null;
        var rUpgrade = repoLib?.GetType("REPOLib.Modules.PlayerUpgrade");
        var rApply = rUpgrade != null ? AccessTools.Method(rUpgrade, "ApplyUpgrade") : null;
        // GetPatchInfo reflects patches present when Apply runs and is null for an unpatched
        // method; "== true" turns that null into false.
        _supHooksRepoLib = applyHook != null && rApply != null &&
            Harmony.GetPatchInfo(rApply)?.Postfixes.Any(p => p.PatchMethod == applyHook) == true;
        if (!_supHooksRepoLib)
            Plugin.Log.LogWarning("SharedUpgradesPlus isn't hooked into REPOLib's PlayerUpgrade.ApplyUpgrade - share-once is off (its fallback paths are the only ones that see modded purchases).");

        _ctxPlayerName = ctx != null ? AccessTools.Property(ctx, "PlayerName") : null;
        _ctxSteamId = ctx != null ? AccessTools.Property(ctx, "SteamID") : null;
        // StatsManager's dictionary of per-upgrade player levels, read by Levels for pop-up
        // snapshots.
        _statsDicts = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");

        if (dist == null)
            Warn($"{SupNs}Services.DistributionService.DistributeUpgrade",
                "share-once and share pop-ups");
        else
            Patch(h, dist, "share-once / pop-ups",
                prefix: nameof(DistributePrefix), postfix: nameof(DistributePostfix));

        // Once SUP has read its modded-upgrade toggles, any REPOLib upgrade
        // in the catalog that has NO entry there gets a warning saying so.
        _supToggles = config != null ? AccessTools.Field(config, "upgradeToggles") : null;
        // The config check reads the toggles field statically, so it is only installed when the
        // field exists.
        if (_supToggles != null)
            Patch(h, config, "LoadModsIntoConfig", Type.EmptyTypes, "config check",
                postfix: nameof(LoadModsIntoConfigPostfix));
    }

    // ----- catalogue terms -----

    private static void RegisterAllPostfix(object __instance)
    {
        // Runs after SUP rebuilds its registry. The vanilla and modded dictionaries' keys become
        // the catalog; a missing field passes null for that list.
        try
        {
            var v = _supVanilla?.GetValue(__instance) as IDictionary;
            var vanilla = v?.Keys.Cast<string>().ToList();
            var m = _supModded?.GetValue(__instance) as IDictionary;
            var modded = m?.Keys.Cast<string>().ToList();
            Catalog.Rebuild(vanilla, modded);
            // Once SUP has the full list, log the catalog a single time.
            if (LoggedOnce.Add("catalog")) Catalog.LogCatalog();
        }
        catch (Exception e)
        {
            // Reflection or cast failures are logged and swallowed so SUP's own registration still
            // completes.
            Plugin.Log.LogWarning("Reading SharedUpgradesPlus' upgrade list failed: " + e.Message);
        }
    }

    /// <summary>
    /// Upgrades whose sharing isn't allowed are turned off in SUP; with
    /// SkipTeamPooled on, team-pooled upgrades are left out of SUP's
    /// sharing too, since they keep one team contribution per purchase.
    /// </summary>
    private static void IsUpgradeEnabledPostfix(object[] __args, ref bool __result)
    {
        // Only narrows: an upgrade SUP already disabled, or one not in the catalog, keeps SUP's
        // answer.
        if (!__result || !Catalog.TryGet(Arg(__args, 0), out var u)) return;
        if (!UpgradeOptions.SharingAllowed(u))
        {
            __result = false;
            return;
        }
        // HostRules.Bool gets the setting name and the local value; the host's rule decides when
        // it has one.
        if (!HostRules.Bool(nameof(Plugin.SkipTeamPooled), Plugin.SkipTeamPooled.Value)) return;
        if (!u.Pooled) return;
        __result = false;
        Once("pooled:" + u.Key, () => Plugin.Log.LogInfo(
            $"{u.DisplayName} ({u.Source}) keeps one team contribution per purchase. " +
            "Its named compatibility setting controls how it is handled."));
    }

    private static void UpgradeShareLimitPostfix(object[] __args, ref int __result)
    {
        if (!HostRules.Bool(nameof(Plugin.CapAtModMaxLevel), Plugin.CapAtModMaxLevel.Value))
            return;
        if (!Catalog.TryGet(Arg(__args, 0), out var u)) return;
        int cap = u.MaxLevel();
        if (cap <= 0) return;
        // Example: SUP limit 10 with a mod max of 5 gives 5. A SUP limit of 0 or less is replaced
        // by the cap, so 0 becomes 5. A cap of 0 or less returned earlier and left SUP's value
        // untouched.
        __result = __result <= 0 ? cap : Math.Min(__result, cap);
    }

    /// <summary>
    /// MoreUpgrades' "Sync Host Upgrades" resets clients' levels to the
    /// host's - a wipe of their own purchases. When that is all MoreUpgrades
    /// has on for an upgrade, SUP shares it instead.
    /// </summary>
    private static void IsSharedByMoreUpgradesPostfix(object[] __args, ref bool __result)
    {
        if (!HostRules.Bool(nameof(Plugin.ShareSyncHostUpgrades), Plugin.ShareSyncHostUpgrades.Value))
            return;
        string? key = Arg(__args, 0);
        // When MoreInterop can read MoreUpgrades' team setting, that value replaces SUP's answer
        // in either direction.
        if (key is not null && MoreInterop.TryTeamSharing(Catalog.Strip(key), out bool teamShared))
        {
            __result = teamShared;
            return;
        }
        // Without that reading, this only turns true into false, and only when MoreUpgrades' own
        // team option is off.
        if (!__result) return;
        if (key == null || MoreUpgradesAllowsTeam(Catalog.Strip(key))) return;
        __result = false;
        Once("synchost:" + key, () => Plugin.Log.LogInfo(
            $"{Catalog.Strip(key)}: MoreUpgrades only has 'Sync Host Upgrades' " +
            "on for it, which resets clients to the host's level, so " +
            "SharedUpgradesPlus shares it instead (client purchases stick)."));
    }

    /// <summary>
    /// Whether MoreUpgrades' own "Allow Team Upgrades" is on for this
    /// upgrade; assumed on when MoreUpgrades can't be read.
    /// </summary>
    private static bool MoreUpgradesAllowsTeam(string id)
    {
        if (MoreInterop.TryTeamSharing(id, out bool configured)) return configured;
        try
        {
            // With MoreUpgrades absent or not yet instantiated, team upgrades count as allowed,
            // which leaves SUP's answer in place.
            if (!Chainloader.PluginInfos.TryGetValue(MoreUpgradesGuid, out var info) || info.Instance == null) return true;
            foreach (var def in info.Instance.Config.Keys)
            {
                if (def.Key != "Allow Team Upgrades") continue;
                var section = def.Section;
                // Strips a trailing " (...)" from the section name: "Extra Jump (Player)" becomes
                // "Extra Jump". Norm then compares letters and digits lowercased, so it matches an
                // id like "ExtraJump".
                int paren = section.LastIndexOf(" (", StringComparison.Ordinal);
                if (paren >= 0 && section.EndsWith(")", StringComparison.Ordinal))
                    section = section.Substring(0, paren);
                if (!string.Equals(Norm(section), Norm(id), StringComparison.Ordinal)) continue;
                return info.Instance.Config.TryGetEntry<bool>(def, out var entry) && entry.Value;
            }
        }
        catch { return true; /* can't read — assume it's left on */ }
        // The config was read but no matching "Allow Team Upgrades" entry exists, so it counts as
        // off.
        return false;
    }

    // ----- only real purchases -----

    private static void PurchasePrefix(ref bool __state)
    {
        // The flag tells the finalizer that this call incremented the depth, so it decrements only
        // its own increment.
        _purchaseDepth++;
        __state = true;
    }

    /// <summary>
    /// Finalizers run whether or not the method threw; returning __exception unchanged leaves any
    /// error propagating as before.
    /// </summary>
    private static Exception PurchaseFinalizer(bool __state, Exception __exception)
    {
        if (__state)
        {
            _purchaseDepth = Math.Max(0, _purchaseDepth - 1);
            // Requested on every exit, nested or failed, not only the outermost one.
            TeamContributionSync.Request();
            // Flush only after the outermost buy completes (not crashed).
            if (_purchaseDepth == 0 && __exception == null)
            {
                HighestSync.FlushPurchase();
                TeamUpgradeDisplay.FlushPurchase();
            }
        }
        return __exception;
    }

    /// <summary>
    /// SUP's REPOLib share hook. Skipped while levels are being re-applied,
    /// for upgrades the charge ledger or Highest owns, and - with "only real
    /// purchases" on - for level changes outside a purchase.
    /// </summary>
    private static bool SupHookPrefix(object[] __args, ref bool __state)
    {
        // Returning false skips SUP's hook entirely; __state stays false so the finalizer doesn't
        // lower a depth this call never raised.
        __state = false;
        if (TeamContributionSync.Applying || ChargeLedger.Applying) return false;
        // Upgrades owned by the charge ledger are never shared through SUP; Highest-owned ones
        // below get a resync request instead.
        if (__args.Length != 0 && ChargeLedger.Owns(MoreInterop.UpgradeKey(__args[0]))) return false;
        if (__args.Length != 0)
        {
            string? key = MoreInterop.UpgradeKey(__args[0]);
            if (key != null && HighestSync.Owns(key))
            {
                HighestSync.Request();
                return false;
            }
        }
        // With the gate live, zero purchase depth means no purchase is on the stack, so the level
        // change came from elsewhere.
        if (HostRules.Bool(nameof(Plugin.OnlyRealPurchases), Plugin.OnlyRealPurchases.Value)
            && _gateAvailable && _purchaseDepth == 0)
        {
            Plugin.Debug("REPOLib level change outside a purchase (a mod setting it itself) - not shared.");
            return false;
        }
        // Marks SUP's hook as running, so distributions it triggers aren't mistaken for the
        // fallback path.
        _supHookDepth++;
        __state = true;
        return true;
    }

    private static Exception SupHookFinalizer(bool __state, Exception __exception)
    {
        // Clamped for the same reason as the purchase counter: it never goes negative.
        if (__state) _supHookDepth = Math.Max(0, _supHookDepth - 1);
        return __exception;
    }

    // ----- share once + share pop-ups -----

    /// <summary>
    /// State is every player's level before this distribution, or null when
    /// there's nothing to report.
    /// </summary>
    private static bool DistributePrefix(object[] __args, ref Dictionary<string, int>? __state)
    {
        __state = null;
        if (TeamContributionSync.Applying || ChargeLedger.Applying) return false;
        // Argument 1 is the upgrade key and argument 0 the context object that DistributePostfix
        // reads the buyer from.
        var key = Arg(__args, 1);
        if (ChargeLedger.Owns(key)) return false;
        if (HighestSync.Owns(key))
        {
            HighestSync.Request();
            return false;
        }
        // Share once: when SUP's REPOLib hook already shares a modded
        // upgrade, its fallback distribution would pay the team a second
        // time for the same click.
        if (HostRules.Bool(nameof(Plugin.ShareOnce), Plugin.ShareOnce.Value)
            && _supHooksRepoLib && _hookBracketed && _supHookDepth == 0 && Catalog.IsRepoLib(key))
        {
            Plugin.Debug($"{key}: fallback share skipped, SharedUpgradesPlus' REPOLib hook shares this purchase.");
            return false;
        }
        // Snapshot before the distribution; left null when pop-ups are off, which makes the
        // postfix do nothing.
        if (HostRules.Bool(nameof(Plugin.SendPopups), Plugin.SendPopups.Value))
            __state = Levels(key);
        return true;
    }

    private static void DistributePostfix(object[] __args, Dictionary<string, int>? __state)
    {
        // Null when the prefix skipped distribution, pop-ups are off, or the levels couldn't be
        // read.
        if (__state is null) return;
        try
        {
            string? key = Arg(__args, 1);
            var now = Levels(key);
            if (now is null) return;
            var ctx = __args.Length != 0 ? __args[0] : null;
            string? buyerName = ctx != null ? _ctxPlayerName?.GetValue(ctx) as string : null;
            string? buyerId = ctx != null ? _ctxSteamId?.GetValue(ctx) as string : null;
            string display = Catalog.TryGet(key, out var info)
                ? info.DisplayName
                : Catalog.Pretty(Catalog.Strip(key ?? "?"));
            // Example: a player at level 2 before and 3 now gets a pop-up for 1 level. A player
            // absent from the snapshot counts as 0 before, and unchanged or lower levels send
            // nothing.
            foreach (var (player, level) in now)
            {
                // Player keys are compared with the context's SteamID string, so the buyer is
                // skipped only when those match.
                if (player == buyerId) continue; // the buyer already sees vanilla's own "upgraded" text
                __state.TryGetValue(player, out int before);
                if (level <= before) continue;
                Net.SendShared(player, buyerName ?? "A teammate", display, level - before);
            }
        }
        catch (Exception e)
        {
            // Pop-up failures are only logged at debug level and never affect the distribution
            // that already ran.
            Plugin.Debug("pop-up send failed: " + e.Message);
        }
    }

    /// <summary>A copy of every player's level for this upgrade key.</summary>
    private static Dictionary<string, int>? Levels(string? key)
    {
        // Null for any missing piece, which DistributePrefix stores as "nothing to report".
        if (key == null || _statsDicts == null || StatsManager.instance == null) return null;
        if (!(_statsDicts.GetValue(StatsManager.instance) is IDictionary all) || !all.Contains(key)) return null;
        // Copied so the snapshot keeps the pre-distribution levels while SUP updates the live
        // dictionary.
        return all[key] is Dictionary<string, int> levels ? new Dictionary<string, int>(levels) : null;
    }

    private static void LoadModsIntoConfigPostfix()
    {
        try
        {
            // Read with a null target, so the toggles are a static field. It is set whenever this
            // postfix is installed.
            if (!(_supToggles.GetValue(null) is IDictionary toggles)) return;
            // Only REPOLib upgrades are checked; one missing from SUP's toggles triggers a single
            // warning per key.
            foreach (var u in Catalog.All.Where(x => x.Kind == UpgradeKind.RepoLib))
            {
                if (toggles.Contains(u.Key)) continue;
                Once("cfg:" + u.Key, () => Plugin.Log.LogWarning(
                    $"{u.DisplayName} ({u.Source}) has no entry in SharedUpgradesPlus' config, " +
                    "so it won't be shared. Is EnableModdedUpgrades on?"));
            }
        }
        catch (Exception e)
        {
            Plugin.Debug("config check failed: " + e.Message);
        }
    }

    // ----- helpers -----

    private static Type? SupType(Assembly? asm, string name)
    {
        // Logs each missing type; callers get null and their Patch calls return false.
        var type = asm?.GetType(SupNs + name);
        if (type == null)
            Plugin.Log.LogWarning($"SharedUpgradesPlus: type '{SupNs}{name}' not found.");
        return type;
    }

    private static void Warn(string member, string feature) =>
        Plugin.Log.LogWarning($"'{member}' not found - {feature} off.");

    /// <summary>
    /// Null when the argument is missing or not a string, which callers treat as an unknown key.
    /// </summary>
    private static string? Arg(object[] args, int index) =>
        args == null || args.Length <= index ? null : args[index] as string;

    /// <summary>
    /// A null input becomes an empty string, so it never throws.
    /// </summary>
    private static string Norm(string s) =>
        new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static void Once(string id, Action log)
    {
        if (LoggedOnce.Add(id)) log();
    }

    private static bool Patch(Harmony h, Type? type, string method, Type[]? args, string feature,
        string? prefix = null, string? postfix = null, string? finalizer = null)
    {
        if (type == null) return false;
        // With null args the method is looked up by name alone; otherwise the parameter types pick
        // one overload.
        var target = args == null
            ? AccessTools.Method(type, method)
            : AccessTools.Method(type, method, args);
        if (target == null)
        {
            Warn(type.FullName + "." + method, feature);
            return false;
        }
        return Patch(h, target, feature, prefix, postfix, finalizer);
    }

    private static bool Patch(Harmony h, MethodBase target, string feature,
        string? prefix = null, string? postfix = null, string? finalizer = null)
    {
        try
        {
            // Handlers are named methods on Hooks. Harmony binds __args, __result, __state,
            // __instance and __exception by parameter name, so renaming a handler's parameters
            // breaks the binding.
            h.Patch(target,
                prefix != null ? new HarmonyMethod(typeof(Hooks), prefix) : null,
                postfix != null ? new HarmonyMethod(typeof(Hooks), postfix) : null,
                null,
                finalizer != null ? new HarmonyMethod(typeof(Hooks), finalizer) : null);
            Plugin.Debug($"patched {target.DeclaringType?.FullName}.{target.Name} ({feature})");
            return true;
        }
        catch (Exception e)
        {
            // Patching failures are caught and reported as false, which is what the hooked count
            // and gate flags rely on.
            Plugin.Log.LogWarning($"Patching '{target.DeclaringType?.FullName}.{target.Name}' failed - {feature} off. {e.Message}");
            return false;
        }
    }
}
