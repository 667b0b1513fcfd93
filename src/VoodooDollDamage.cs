namespace SharedUpgradesFix;

using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;

/// <summary>
/// Reverses the WesleysEnemies voodoo doll's damage: the hurt goes back to whoever hurt the doll
/// instead of the player it is linked to.
/// </summary>
internal static class VoodooDollDamage
{
    private static ConfigEntry<bool> _reverse;

    internal static void Apply(Harmony harmony, ConfigFile config)
    {
        _reverse = config.Bind("Voodoo doll", "ReverseDamage", true,
            "Turn the WesleysEnemies voodoo doll's damage back on whoever hurts the doll instead of the player it is linked to. Needs WesleysEnemies; without it this does nothing.");
        if (!Chainloader.PluginInfos.TryGetValue("WesleysEnemies", out var info) || info.Instance == null) return;
        var method = info.Instance.GetType().Assembly.GetType("WesleysEnemies.VoodooDoll")?.GetMethod("DamagePlayer",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [typeof(PlayerAvatar), typeof(PlayerAvatar), typeof(int)], null);
        // Verify the doll's damage call rather than trusting a type name alone.
        if (method?.ReturnType != typeof(void)) throw new InvalidOperationException("WesleysEnemies voodoo doll layout is unsupported");
        harmony.Patch(method, new HarmonyMethod(typeof(VoodooDollDamage), nameof(ReversePrefix)));
        Plugin.Log.LogInfo("WesleysEnemies voodoo doll: damage goes back to whoever hurts the doll.");
    }

    /// <summary>
    /// __0 is the attacker and __1 the linked victim; swapping them by ref reverses the damage the
    /// original then deals.
    /// </summary>
    private static void ReversePrefix(ref PlayerAvatar __0, ref PlayerAvatar __1)
    {
        if (!_reverse.Value) return;
        (__0, __1) = (__1, __0);
    }
}
