/*
 * Adapts team-effect upgrades in three optional BepInEx plugins so their effect level comes from
 * the pool of connected players. Apply locates each plugin through the Chainloader and checks the
 * target method's signature and body for an expected shape. Only then does it install a Harmony
 * prefix or transpiler. A failed check throws inside a per-plugin try block, which logs a warning
 * and leaves that plugin's method unpatched. The installed hooks read the host's rule flags on
 * every call. They replace the level with PooledDisplayPolicy.Total over ConnectedTeam.UpgradeIds,
 * and Description supplies UI text for the affected upgrades.
 */
namespace SharedUpgradesFix;

using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

internal static class TeamEffectCompat
{
    /// <summary>
    /// Set by Apply only after the matching hook was installed; the Active properties also require
    /// the host rule.
    /// </summary>
    private static bool _valueInstalled;
    private static bool _resistInstalled;
    internal static bool MoreValueActive => _valueInstalled && HostRules.Bool("RepairMoreItemValue", Plugin.RepairMoreItemValue.Value);
    internal static bool MoreResistActive => _resistInstalled && HostRules.Bool("RepairMoreItemResist", Plugin.RepairMoreItemResist.Value);
    /// <summary>
    /// Reflected SLR ValuableDensity register members, resolved and type-checked in Apply before
    /// ConnectedPrefix is patched in.
    /// </summary>
    private static PropertyInfo _slrRegister;
    private static FieldInfo _slrLevels;
    private static FieldInfo _slrId;
    private static FieldInfo _moreRegister;
    private static FieldInfo _moreId;
    /// <summary>
    /// Written by ItemValueTranspiler while Harmony patches, so that Apply can tell whether the
    /// rewrite matched.
    /// </summary>
    private static bool _moreApplied;

    internal static void Apply(Harmony harmony)
    {
        if (Chainloader.PluginInfos.TryGetValue("SolarAaron.SLRUpgradePack", out var slrInfo) && slrInfo.Instance != null)
        {
            try
            {
                var type = slrInfo.Instance.GetType().Assembly.GetType("SLRUpgradePack.UpgradeManagers.ValuableDensityUpgrade");
                var method = type?.GetMethod("GetTotalConnectedPlayerLevels", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // code is only read when method is non-null, because the ReturnType check just
                // below fails first when method is null.
                var code = method == null ? null : PatchProcessor.ReadMethodBody(method).ToList();
                _slrRegister = type?.GetProperty("UpgradeRegister", BindingFlags.Instance | BindingFlags.Public);
                _slrLevels = _slrRegister?.PropertyType.GetField("PlayerDictionary");
                _slrId = _slrRegister?.PropertyType.GetField("UpgradeId");
                // Verify the original source body rather than trusting a member name alone.
                if (method?.ReturnType != typeof(int) || _slrLevels?.FieldType != typeof(Dictionary<string, int>) || _slrId?.FieldType != typeof(string)
                    || !code.Any(i => i.Value is MethodInfo m && m.DeclaringType.FullName == "Photon.Pun.PhotonNetwork" && m.Name == "get_PlayerList")
                    || !code.Any(i => i.Value is FieldInfo f && f == _slrLevels))
                    throw new InvalidOperationException("SLR connected-pool layout is unsupported");
                // Reached only if the method returns int, the reflected fields have the expected
                // types, and the body both reads PhotonNetwork.PlayerList and uses the same
                // PlayerDictionary field.
                harmony.Patch(method, new HarmonyMethod(typeof(TeamEffectCompat), nameof(ConnectedPrefix)));
                Plugin.Log.LogInfo("SLR Valuable Density: team pool resolves connected avatar upgrade IDs rather than relying on published Photon user IDs.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("SLR team-pool identity repair unavailable: " + ex.GetBaseException().Message); }
        }

        if (Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out var valueInfo) && valueInfo.Instance != null)
        {
            try
            {
                var method = valueInfo.Instance.GetType().Assembly.GetType("MoreUpgrades.Patches.ValuableObjectPatch")?.GetMethod("DollarValueSetLogic",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, [typeof(float)], null);
                if (method?.ReturnType != typeof(float)) throw new MissingMethodException("MoreUpgrades Item Value calculation");
                _moreApplied = false;
                // Harmony runs the transpiler during this call. If no match was found, the
                // transpiler returned the body unchanged, so the exception below leaves the
                // original behaviour in place.
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(TeamEffectCompat), nameof(ItemValueTranspiler)));
                _valueInstalled = _moreApplied;
                if (!_moreApplied) throw new InvalidOperationException("MoreUpgrades Item Value layout is unsupported; original handling retained");
                Plugin.Log.LogInfo("MoreUpgrades Item Value: one team contribution per purchase; world values use the connected pool instead of the last player's level.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("MoreUpgrades Item Value team adapter unavailable: " + ex.GetBaseException().Message); }
        }

        // The same plugin is looked up a second time, so a failure in the Item Value adapter does
        // not prevent the Item Resist adapter from being tried.
        if (Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out var resistInfo) && resistInfo.Instance != null)
        {
            try
            {
                var assembly = resistInfo.Instance.GetType().Assembly;
                var item = assembly.GetType("MoreUpgrades.Classes.UpgradeItem");
                var patch = assembly.GetType("MoreUpgrades.Patches.PhysGrabObjectImpactDetectorPatch");
                _moreRegister = item?.GetField("playerUpgrade");
                _moreId = _moreRegister?.FieldType.GetField("UpgradeId");
                var method = item == null ? null : patch?.GetMethod("ReduceValueLost", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, [item, typeof(float), typeof(int)], null);
                // Requires ReduceValueLost(UpgradeItem, float, int) to return float and to call
                // Mathf.Pow. The int argument is the one ResistPrefix overwrites.
                if (method?.ReturnType != typeof(float) || _moreId?.FieldType != typeof(string)
                    || !PatchProcessor.ReadMethodBody(method).Any(i => i.Value is MethodInfo m && m.DeclaringType.FullName == "UnityEngine.Mathf" && m.Name == "Pow"))
                    throw new InvalidOperationException("MoreUpgrades Item Resist layout is unsupported; original handling retained");
                harmony.Patch(method, new HarmonyMethod(typeof(TeamEffectCompat), nameof(ResistPrefix)));
                _resistInstalled = true;
                Plugin.Log.LogInfo("MoreUpgrades Item Resist: personal by default; connected contributions apply only with explicit TeamPooled handling.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("MoreUpgrades Item Resist team adapter unavailable: " + ex.GetBaseException().Message); }
        }
    }

    /// <summary>
    /// Returning true runs SLR's own method; returning false skips it and uses __result. Only the
    /// ValuableDensity register is redirected, and any other register keeps SLR's count.
    /// </summary>
    private static bool ConnectedPrefix(object __instance, ref int __result)
    {
        if (!HostRules.Bool("RepairSlrTeamIdentity", Plugin.RepairSlrTeamIdentity.Value) || _slrRegister == null) return true;
        var register = _slrRegister.GetValue(__instance);
        if (register == null || _slrId.GetValue(register) as string != "ValuableDensity"
            || _slrLevels.GetValue(register) is not Dictionary<string, int> levels) return true;
        __result = PooledDisplayPolicy.Total(levels, ConnectedTeam.UpgradeIds(levels));
        return false;
    }

    /// <summary>
    /// Called from the transpiled code with the value it would have used. It returns that value
    /// unchanged unless the rule is on, the upgrade is pooled and its level table is available.
    /// </summary>
    internal static int ItemValueLevel(int original) => HostRules.Bool("RepairMoreItemValue", Plugin.RepairMoreItemValue.Value) && Catalog.TryGet("playerUpgradeItem Value", out var info)
        && info.Pooled && TeamContributionSync.Levels("playerUpgradeItem Value") is { } levels
        ? PooledDisplayPolicy.Total(levels, ConnectedTeam.UpgradeIds(levels)) : original;

    internal static IEnumerable<CodeInstruction> ItemValueTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        _moreApplied = false;
        // Matches calls to REPOLib PlayerUpgrade.GetLevel(PlayerAvatar) returning int; exactly one
        // such call must exist or nothing is changed.
        bool ReadsLevel(CodeInstruction i) => i.operand is MethodInfo m && m.DeclaringType.FullName == "REPOLib.Modules.PlayerUpgrade"
            && m.Name == "GetLevel" && m.ReturnType == typeof(int) && m.GetParameters() is [{ ParameterType: var p }] && p == typeof(PlayerAvatar);
        // One expected local-player read; only DollarValueSetLogic can contain
        // this factor-1 read of the value upgrade.
        if (code.Count(ReadsLevel) != 1) return code;
        // Searches for the sequence ldarg.0, ldc.r4 1, ldloc.1, conv.r4, ldloc.0, ldstr "Scaling
        // Factor", call GetConfig<float>. The Count - 6 bound keeps i + 6 inside the list.
        var factor = Enumerable.Range(0, Math.Max(0, code.Count - 6)).Where(i => code[i].opcode == OpCodes.Ldarg_0
            && code[i + 1].opcode == OpCodes.Ldc_R4 && Equals(code[i + 1].operand, 1f)
            && code[i + 2].opcode == OpCodes.Ldloc_1 && code[i + 3].opcode == OpCodes.Conv_R4
            && code[i + 4].opcode == OpCodes.Ldloc_0 && code[i + 5].opcode == OpCodes.Ldstr && Equals(code[i + 5].operand, "Scaling Factor")
            && code[i + 6].operand is MethodInfo m && m.DeclaringType.FullName == "MoreUpgrades.Classes.UpgradeItem"
            && m.Name == "GetConfig" && m.IsGenericMethod && m.GetGenericArguments().SequenceEqual([typeof(float)])).ToList();
        if (factor.Count != 1) return code;
        // Inserting at offset 3 places the call between ldloc.1 and conv.r4. The int from local 1
        // then passes through ItemValueLevel before being converted to float.
        code.Insert(factor[0] + 3, new CodeInstruction(OpCodes.Call, typeof(TeamEffectCompat).GetMethod(nameof(ItemValueLevel), BindingFlags.Static | BindingFlags.NonPublic)));
        _moreApplied = true;
        return code;
    }

    /// <summary>
    /// A void prefix, so the original always runs, but with the third argument replaced by the
    /// pooled total when every check passes. Otherwise the argument is left as passed.
    /// </summary>
    private static void ResistPrefix(object __0, ref int __2)
    {
        if (!HostRules.Bool("RepairMoreItemResist", Plugin.RepairMoreItemResist.Value) || __0 == null || !Catalog.TryGet("playerUpgradeItem Resist", out var info)
            || !info.Pooled || _moreRegister.GetValue(__0) is not { } register || _moreId.GetValue(register) as string != "Item Resist"
            || TeamContributionSync.Levels("playerUpgradeItem Resist") is not { } levels) return;
        __2 = PooledDisplayPolicy.Total(levels, ConnectedTeam.UpgradeIds(levels));
    }

    /// <summary>
    /// owner is the simple name of the declaring assembly. Only the listed owner and id pairs get
    /// team-effect text, and MoreUpgrades Item Value gets it only while its adapter is active.
    /// Every other upgrade returns null.
    /// </summary>
    internal static string Description(UpgradeInfo info)
    {
        string owner = info.Owner?.GetName().Name;
        if (owner == "SLRUpgradePack" && info.Id == "ValuableDensity")
            return "Team effect: valuable spawn quantity/value budgets at the next level generation; one contribution per purchase, including connected dead players.";
        if (owner == "SLRUpgradePack" && info.Id == "ObjectValue") return "Team effect: world valuable prices; one contribution per purchase, using SLR's active-player pool.";
        if (owner == "SLRUpgradePack" && info.Id == "ObjectDurability") return "Team effect: valuable damage resistance; one contribution per purchase, using SLR's active-player pool.";
        if (owner == "NikkiUpgrades" && info.Id == "Investor") return "Team effect: shared Investor income; one contribution per purchase.";
        if (owner == "MoreUpgrades" && info.Id == "Item Value" && MoreValueActive) return "Team effect: world valuable prices; one contribution per purchase, summed over connected players.";
        return null;
    }
}
