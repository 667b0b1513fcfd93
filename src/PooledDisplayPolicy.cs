/*
 * Pure helpers for the upgrade display. They sum pooled levels over connected ids, lay team values
 * over personal ones, and compare two level maps by content.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SharedUpgradesFix
{
    /// <summary>
    /// Pure team-total arithmetic used by the display.
    /// Duplicates and levels present for disconnected players are not counted.
    /// </summary>
    internal static class PooledDisplayPolicy
    {
        /// <summary>
        /// Each id counts once, and null, empty, missing or non-positive entries add nothing. The
        /// sum stops at int.MaxValue; e.g. ids a,a,b with a=2, b=3 gives 5.
        /// </summary>
        internal static int Total(Dictionary<string, int> levels, IEnumerable<string> connectedIds)
        {
            if (levels == null || connectedIds == null) return 0;
            long total = 0;
            var counted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in connectedIds)
            {
                if (!string.IsNullOrEmpty(id) && counted.Add(id) &&
                    levels.TryGetValue(id, out int level) && level > 0)
                    total = Math.Min(int.MaxValue, total + level);
            }
            return (int)total;
        }
        internal static Dictionary<string, int> DisplayCopy(Dictionary<string, int> personal, Dictionary<string, int> team)
        {
            var result = personal == null ? new Dictionary<string, int>() :
                new Dictionary<string, int>(personal);
            // Team values overwrite personal ones, and negative values become 0. A null team
            // throws here.
            foreach (var kv in team) result[kv.Key] = Math.Max(0, kv.Value);
            return result;
        }

        internal static bool Equal(Dictionary<string, int> left, Dictionary<string, int> right)
        {
            // Compares the two maps by entry count, then by each key and value; both arguments
            // must be non-null.
            if (left.Count != right.Count) return false;
            foreach (var kv in left)
                if (!right.TryGetValue(kv.Key, out int other) || other != kv.Value) return false;
            return true;
        }
    }
}
