using System;
using System.Linq;

namespace SharedUpgradesFix
{
    /// <summary>Which game upgrades should never be copied between players.</summary>
    internal static class SyncPolicy
    {
        public static bool Excluded(string key, string exclusions)
        {
            // Exclusions may name either the bare or the prefixed key, so both forms are compared,
            // ignoring case and surrounding spaces.
            var bare = key != null && key.StartsWith("playerUpgrade", StringComparison.Ordinal) ? key.Substring("playerUpgrade".Length) : key;
            // Consumables are always excluded, whatever the list contains.
            if (Consumable(key)) return true;
            // A null list means nothing but consumables is excluded; commas and semicolons both
            // separate entries.
            var list = (exclusions ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return list.Any(s => string.Equals(s.Trim(), bare, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(s.Trim(), key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>One-charge consumables: Extra Life and Second Chance.</summary>
        public static bool Consumable(string key)
        {
            var bare = key != null && key.StartsWith("playerUpgrade", StringComparison.Ordinal) ? key.Substring("playerUpgrade".Length) : key;
            // Letters and digits only, lower-cased, so "Extra Life" and "extra_life" both match
            // "extralife".
            var full = Normalize(bare);
            return full == "extralife" || full == "secondchance";
        }

        /// <summary>The level everyone should be at: the highest level any connected player has, capped.</summary>
        public static int Target(System.Collections.Generic.IEnumerable<int> levels, int cap)
        {
            // Starting at 0 means no levels or only negative ones give 0.
            int target = 0;
            foreach (var l in levels) if (l > target) target = l;
            // A cap of zero or less means uncapped.
            return cap > 0 ? Math.Min(target, cap) : target;
        }

        /// <summary>Points to raise a teammate's count by; a level is never lowered.</summary>
        public static int Delta(int current, int target) => target <= current ? 0 : target - Math.Max(0, current);

        public static string Normalize(string value) => new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
