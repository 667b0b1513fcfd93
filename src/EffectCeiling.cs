/*
 * Recognizes effect types whose Calculate method, read from its IL, computes
 * Mathf.Clamp01(UpgradeAmount.Value × level). For turns that amount into a ceiling through
 * ShopUpgradePolicy.FullChanceAt. AmountOf caches the matching property per type and Read does the
 * IL check; For returns 0 whenever no match is found or reading fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace SharedUpgradesFix;

/** Finds effects whose small finite chance type multiplies an effect-specific amount.  This is
used only to stop the shop at the effect ceiling; it does not change the native chance formula. */
internal static class EffectCeiling {
  /// <summary>
  /// Null is stored for types that fail the check, so each type is inspected only once.
  /// </summary>
  static readonly Dictionary<Type, PropertyInfo> Amounts = new();
  /// <summary>
  /// Any opcode outside this set rejects the method.
  /// </summary>
  static readonly HashSet<string> Allowed = new(StringComparer.Ordinal) {
    "nop", "ldarg.0", "ldarg.3", "dup", "pop", "br", "br.s", "brtrue",
    "brtrue.s", "ldc.r4", "conv.r4", "mul", "call", "callvirt", "ret"
  };
  internal static int For(UpgradeInfo info) {
    var target = info?.Target;
    if (target == null) return 0;
    var amount = AmountOf(target.GetType());
    if (amount == null) return 0;
    // An exception from the property getter yields 0 rather than propagating.
    try {
      return amount.GetValue(target) is ConfigEntry<float> value
        ? ShopUpgradePolicy.FullChanceAt(value.Value) : 0;
    } catch { return 0; }
  }
  static PropertyInfo AmountOf(Type type) {
    if (Amounts.TryGetValue(type, out var cached)) return cached;
    PropertyInfo found = null;
    try { found = Read(type); }
    catch (Exception e) {
      Plugin.Debug("Effect ceiling: could not read " + type.Name + ".Calculate: "
        + e.GetBaseException().Message);
    }
    Amounts[type] = found;
    return found;
  }
  static PropertyInfo Read(Type type) {
    var calculate = AccessTools.DeclaredMethod(type, "Calculate");
    if (calculate == null || calculate.IsAbstract || calculate.ReturnType != typeof(float))
      return null;
    var parameters = calculate.GetParameters();
    // ldarg.0 is the instance, so the int level parameter is the one loaded by ldarg.3.
    if (parameters.Length != 3 || parameters[0].ParameterType != typeof(float)
        || parameters[2].ParameterType != typeof(int)) return null;
    var amount = AccessTools.Property(type, "UpgradeAmount");
    if (amount == null || amount.PropertyType != typeof(ConfigEntry<float>)
        || amount.GetGetMethod(true) == null) return null;
    // Found by reflection as the two-parameter overload whose second parameter is not by-ref, and
    // invoked with null for that parameter.
    var method = AccessTools.FirstMethod(typeof(PatchProcessor),
      m => m.Name == "GetOriginalInstructions"
        && m.GetParameters().Length == 2
        && !m.GetParameters()[1].ParameterType.IsByRef);
    if (method?.Invoke(null, [calculate, null])
        is not List<CodeInstruction> code) return null;
    var amountRead = -1;
    var amountOffset = -1;
    var chanceLoad = -1;
    var clamp = -1;
    var calls = 0;
    var loads = 0;
    var muls = 0;
    var mul = -1;
    var ret = -1;
    for (var i = 0; i < code.Count; i++) {
      var op = code[i].opcode.Name;
      if (!Allowed.Contains(op)) return null;
      if (op == "nop") continue;
      // ret keeps the index of the last non-nop instruction, which must itself be the ret.
      ret = i;
      // Only the constant 0.0 is allowed, so no other float literal can enter the calculation.
      if (op == "ldc.r4" && (code[i].operand is not float offset || offset != 0)) return null;
      if (op == "ldarg.3") { loads++; chanceLoad = i; }
      if (op == "mul") { muls++; mul = i; }
      if (op != "call" && op != "callvirt") continue;
      calls++;
      if (code[i].operand is not MethodInfo called) return null;
      if (called.Name == "get_UpgradeAmount" && called.DeclaringType != null
          && called.DeclaringType.IsAssignableFrom(type)) amountRead = i;
      else if (called.Name == "get_Value" && called.DeclaringType == typeof(ConfigEntry<float>))
        amountOffset = i;
      else if (called.Name == "Clamp01" && called.DeclaringType?.FullName == "UnityEngine.Mathf")
        clamp = i;
      else return null;
    }
    // Accepts only exactly three calls, one level load and one multiply. Their order must be
    // amount getter, Value, level, multiply and then Clamp01, with Clamp01 the last real
    // instruction before ret.
    var exact = calls == 3 && loads == 1 && muls == 1 && amountRead >= 0
      && amountRead < amountOffset && amountOffset < chanceLoad
      && chanceLoad < mul && mul < clamp && ret >= 0
      && code[ret].opcode.Name == "ret" && clamp == PreviousReal(code, ret);
    if (exact) {
      Plugin.Debug("Effect ceiling: " + type.Name + " is a chance of "
        + amount.Name + " × level, so the shop also stops where it reaches 100%.");
    }
    return exact ? amount : null;
  }
  /// <summary>
  /// Returns the index of the nearest non-nop instruction before index, or -1 if there is none.
  /// </summary>
  static int PreviousReal(List<CodeInstruction> code, int index) {
    for (var i = index - 1; i >= 0; i--) if (code[i].opcode.Name != "nop") return i;
    return -1;
  }
}
