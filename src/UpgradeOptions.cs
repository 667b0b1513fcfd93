/*
 * Binds the per-upgrade config entries (handling mode and sharing switch) and resolves the
 * handling that actually applies. Initialize stores the config and reads three older settings
 * straight from the file text; Get uses those settings only to pick the default when it first
 * binds an upgrade. Effective and SharingAllowed follow HostRules when the rules come from a
 * remote host, and otherwise read the local entries. Before Initialize, Register does nothing and
 * Get returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace SharedUpgradesFix
{
    /// <summary>
    /// Bound in place of UpgradeHandling for consumable upgrades, so their Handling entry offers
    /// Consumable alone.
    /// </summary>
    public enum ConsumableHandling { Consumable }
    public enum UpgradeHandling { Automatic, SharedPermanent, TeamPooled, Consumable }
    internal enum UpgradeKind { Vanilla, RepoLib, StatKey }

    internal static class UpgradeOptions
    {
        private static readonly Dictionary<string, Options> Entries = new Dictionary<string, Options>();
        private sealed class Options
        {
            internal ConfigEntry<UpgradeHandling> Handling;
            internal ConfigEntry<bool> AllowSharing;
        }
        private static ConfigFile _config;
        private static string _oldPooled = "", _oldIndividual = "", _oldExcluded = "";
        /// <summary>
        /// The older keys are read from the raw file rather than through bindings; a missing file
        /// or key gives "".
        /// </summary>
        internal static void Initialize(ConfigFile config) { _config = config; Entries.Clear(); _oldPooled = LegacyValue(config.ConfigFilePath, "Overrides", "TreatAsTeamPooled"); _oldIndividual = LegacyValue(config.ConfigFilePath, "Overrides", "NeverTreatAsTeamPooled"); _oldExcluded = LegacyValue(config.ConfigFilePath, "Reconciliation", "ExcludedUpgrades"); }
        /// <summary>
        /// Minimal INI scan: it skips # and ; lines, tracks the latest [section], and returns the
        /// trimmed text after the first = for the first case-sensitive key match. For example,
        /// "TreatAsTeamPooled = a, b" under [Overrides] gives "a, b".
        /// </summary>
        private static string LegacyValue(string path, string wantedSection, string wantedKey)
        {
            if (!File.Exists(path)) return "";
            var section = "";
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2); continue; }
                var separator = line.IndexOf('=');
                if (separator >= 0 && section == wantedSection && line.Substring(0, separator).Trim() == wantedKey) return line.Substring(separator + 1).Trim();
            }
            return "";
        }
        /// <summary>
        /// Autosave is off while binding, so many new upgrades cause one write; finally restores it
        /// even if a bind throws.
        /// </summary>
        internal static void Register(IEnumerable<UpgradeInfo> upgrades)
        {
            if (_config == null) return;
            bool oldSave = _config.SaveOnConfigSet;
            bool added = false;
            _config.SaveOnConfigSet = false;
            try { foreach (var upgrade in upgrades) if (!Entries.ContainsKey(upgrade.Key)) { Get(upgrade); added = true; } }
            finally { _config.SaveOnConfigSet = oldSave; }
            if (added && oldSave) _config.Save();
        }

        /// <summary>
        /// Later checks override earlier ones, giving this precedence: consumable, then legacy
        /// excluded, then legacy individual, then legacy pooled, then Automatic. These are only
        /// defaults, since Bind keeps any value already saved.
        /// </summary>
        private static Options Get(UpgradeInfo info)
        {
            if (Entries.TryGetValue(info.Key, out var existing)) return existing;
            if (_config == null) return null;
            bool consumable = SyncPolicy.Consumable(info.Key);
            var handling = UpgradeHandling.Automatic;
            if (Catalog.MatchesAny(_oldPooled, info)) handling = UpgradeHandling.TeamPooled;
            if (Catalog.MatchesAny(_oldIndividual, info)) handling = UpgradeHandling.SharedPermanent;
            if (SyncPolicy.Excluded(info.Key, _oldExcluded)) handling = UpgradeHandling.Consumable;
            if (consumable) handling = UpgradeHandling.Consumable;
            var owner = info.Owner?.GetName().Name ?? (info.Kind == UpgradeKind.Vanilla ? "Vanilla" : "Other modded upgrades");
            string section = Safe("Upgrade - " + owner + " - " + info.DisplayName);
            string prefix = Safe(info.Id);
            string text = consumable
                ? "Consumed life/revive charges are protected automatically. Purchases may share once; highest-level catch-up never refills spent charges."
                : (info.TeamEffect == null ? "" : info.TeamEffect + " Automatic uses TeamPooled. ")
                  + "Automatic follows the mod's detected behavior. SharedPermanent matches the highest connected level; TeamPooled keeps one existing team contribution per purchase, synchronizes that contributor's level across machines and shows its team total; Consumable shares purchases but never refills a consumed charge. Source: " + info.Source + ".";
            text += " The current host controls these choices in a lobby; client values are used when hosting or playing offline.";
            // For consumables Handling stays null; Effective returns before reading it for them.
            var options = new Options
            {
                Handling = consumable ? null : _config.Bind(section, prefix + " - Handling", handling, text),
                AllowSharing = _config.Bind(section, prefix + " - Allow sharing", true, "Allow this upgrade's purchase sharing/catch-up, subject to the host's SharedUpgradesPlus switches and limits. " + text)
            };
            if (consumable) _config.Bind(section, prefix + " - Handling", ConsumableHandling.Consumable, text);
            Entries[info.Key] = options; return options;
        }
        /// <summary>
        /// Any character other than a letter, digit, space, _, - or . becomes _, so "Boost [x]"
        /// becomes "Boost _x_".
        /// </summary>
        private static string Safe(string text) => new string((text ?? "").Select(c => char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-' || c == '.' ? c : '_').ToArray());
        internal static UpgradeHandling Effective(UpgradeInfo info)
        {
            if (SyncPolicy.Consumable(info.Key)) { Get(info); return UpgradeHandling.Consumable; }
            // Under remote rules, an upgrade missing from the host's rules is treated as
            // Consumable.
            if (HostRules.Remote) return HostRules.TryRule(info.Key, out var rule) ? rule.Handling : UpgradeHandling.Consumable;
            var mode = Get(info)?.Handling.Value ?? UpgradeHandling.Automatic;
            // Automatic is never returned; it resolves to TeamPooled or SharedPermanent.
            return mode == UpgradeHandling.Automatic ? (Catalog.AutomaticPooled(info) ? UpgradeHandling.TeamPooled : UpgradeHandling.SharedPermanent) : mode;
        }
        internal static bool Pooled(UpgradeInfo info) => Effective(info) == UpgradeHandling.TeamPooled;
        internal static bool SharingAllowed(UpgradeInfo info)
        {
            // A missing remote rule denies sharing, while a missing local entry allows it.
            if (HostRules.Remote) return HostRules.TryRule(info.Key, out var rule) && rule.Allow;
            return Get(info)?.AllowSharing.Value ?? true;
        }
        /// <summary>
        /// Known upgrades are excluded when their effective handling is Consumable; unknown keys
        /// fall back to the legacy excluded list.
        /// </summary>
        internal static bool Excluded(string key) => SyncPolicy.Consumable(key) || (Catalog.TryGet(key, out var info) ? Effective(info) == UpgradeHandling.Consumable : SyncPolicy.Excluded(key, _oldExcluded));
    }
}
