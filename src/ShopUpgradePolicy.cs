using System;
using System.Collections.Generic;
using System.Globalization;

namespace SharedUpgradesFix
{
    /// <summary>
    /// Decides which upgrades the host's shop stops carrying once the team has
    /// no use for more copies: one and done after the first, one with its own
    /// purchase limit or level cap after that many, one whose chance already
    /// reaches 100% after its full-chance level, and one listed explicitly
    /// after the configured level. Pure data so the rules can be checked
    /// without the game.
    /// </summary>
    internal static class ShopUpgradePolicy
    {
        // Normalized ids of upgrades that a single copy completes.
        private static readonly HashSet<string> OneAndDone = new HashSet<string>(StringComparer.Ordinal)
        {
            "mapplayercount", "mapplayertracker", "mapenemytracker", "mapcosmeticstracker", "valuablecount"
        };
        /// <summary>
        /// Upper bound for the FullChanceAt search.
        /// </summary>
        internal const int SearchLimit = 1000;

        internal static bool IsOneAndDone(string id)
        {
            // The set holds normalized ids, so the id is normalized the same way before lookup.
            return OneAndDone.Contains(SyncPolicy.Normalize(id));
        }

        /// <summary>
        /// How many copies the whole team needs: one when an upgrade is done
        /// with its first copy, otherwise the smallest of its limits.
        /// Zero means nothing here limits it.
        /// </summary>
        internal static int Enough(bool oneAndDone, params int[] limits)
        {
            // One-and-done takes precedence over every numeric limit.
            if (oneAndDone) return 1;
            int enough = 0;
            foreach (int limit in limits ?? new int[0])
                if (limit > 0 && (enough == 0 || limit < enough)) enough = limit;
            return enough;
        }

        /// <summary>
        /// Copies still to stock: what the team's lowest level is short of
        /// the needed level, or everything needed when no levels are known.
        /// Never negative.
        /// </summary>
        internal static int Room(int enough, IEnumerable<int> levels)
        {
            int lowest = int.MaxValue;
            foreach (int level in levels)
                lowest = Math.Min(lowest, Math.Max(0, level));
            // Negative levels count as 0, and no levels at all give the full need. Example: enough
            // 5 with levels {3, 7} gives 2.
            return lowest == int.MaxValue ? enough : Math.Max(0, enough - lowest);
        }

        /// <summary>First level (1..1000) whose effective chance is at least
        /// 100%. Zero means none exists in the searched range.</summary>
        internal static int FullChanceAt(float perLevel)
        {
            // Non-positive, NaN and infinite rates give 0. Example: 0.3 per level gives 4, because
            // 0.9 is still below 1 and 1.2 is not.
            if (!(perLevel > 0f) || float.IsNaN(perLevel) || float.IsInfinity(perLevel)) return 0;
            for (int level = 1; level <= SearchLimit; level++)
                if (perLevel * level >= 1f) return level;
            return 0;
        }

        internal static bool NameMatches(string entry, string id, string key)
        {
            if (string.IsNullOrWhiteSpace(entry)) return false;
            string trimmed = entry.Trim();
            // Anything up to the last colon is ignored, so "Mod:Map Zoom" is compared as "Map
            // Zoom", against either the id or the key.
            int colon = trimmed.LastIndexOf(':');
            string name = SyncPolicy.Normalize(colon >= 0 ? trimmed.Substring(colon + 1) : trimmed);
            return name.Length > 0 && (name == SyncPolicy.Normalize(id) ||
                                       name == SyncPolicy.Normalize(key));
        }

        /// <summary>The level given for a name in Name=Level text, or zero.</summary>
        internal static int ListedLevel(string list, Func<string, bool> matches)
        {
            if (string.IsNullOrWhiteSpace(list) || matches == null) return 0;
            // Entries are separated by commas or semicolons, and the first matching entry wins.
            foreach (var piece in list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = piece.LastIndexOf('=');
                int level;
                // The last "=" splits an entry. A missing name, a non-number, or a level of 0 or
                // less skips it. Example: "Panic Response=10" gives 10, while "=5" and "X=0" are
                // skipped.
                if (equals <= 0 || !int.TryParse(piece.Substring(equals + 1).Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out level) || level <= 0)
                    continue;
                string name = piece.Substring(0, equals).Trim();
                if (name.Length > 0 && matches(name)) return level;
            }
            return 0;
        }
    }
}
