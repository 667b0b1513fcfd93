/*
 * Loads as a BepInEx plugin that moves any earlier settings file into place, binds the settings,
 * and then, in a fixed order, adds its components and applies its Harmony patches through one
 * shared Harmony instance. If SharedUpgradesPlus is not loaded, it stops before the sharing hooks,
 * so only the client-side parts run. The static settings entries and Log are shared state that the
 * other types here read through Plugin. The file also holds pure pooled-level helpers and a pop-up
 * stack that prefers Semibot RPG's notifier and otherwise draws with IMGUI. It also holds a shop
 * filter that changes upgrade purchase limits only while two shop methods run and then restores
 * the saved values.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SharedUpgradesFix
{
    /// <summary>
    /// Optional patch layered on top of SharedUpgradesPlus.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(SupGuid, BepInDependency.DependencyFlags.SoftDependency)]
    // All optional: listed only so that these mods load before this patch.
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("bulletbot.moreupgrades", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("SolarAaron.SLRUpgradePack", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("DarkSpider90.TextUpgradesUIScale", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("WesleysEnemies", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony instance id created in Awake.
        /// </summary>
        public const string Guid = "DorbeRo.SharedUpgradesPlusCompatibilityTweaks";
        /// <summary>
        /// Also forms the marker that CarryOverSettings looks for, so changing it stops older
        /// settings files from being recognized.
        /// </summary>
        public const string Name = "SharedUpgradesPlus-compatibilitytweaks";
        public const string Version = "1.7.4";
        /// <summary>
        /// Used as a soft dependency and to look up the loaded SharedUpgradesPlus instance, whose
        /// assembly is passed to HighestSync, ChargeLedger and Hooks.
        /// </summary>
        public const string SupGuid = "Vippy.SharedUpgradesPlus";
        /// <summary>
        /// Compared by prefix in WarnVersion. "1.6.2" matches an installed "1.6.2" and also
        /// "1.6.20", but not "1.6.1".
        /// </summary>
        private const string TestedSup = "1.6.2";
        private const string TestedRepoLib = "4.3.0";

        /// <summary>
        /// Assigned first in Awake. Every logging call in this file goes through it, so it is null
        /// until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// All these entries are static and stay null until BindConfig runs. Other code reads them
        /// as Plugin.X.Value, and only Debug checks for null.
        /// </summary>
        internal static ConfigEntry<bool> OnlyRealPurchases;
        internal static ConfigEntry<bool> ShareOnce;
        internal static ConfigEntry<bool> SkipTeamPooled;
        internal static ConfigEntry<bool> CapAtModMaxLevel;
        internal static ConfigEntry<bool> ShareSyncHostUpgrades;
        internal static ConfigEntry<bool> SendPopups;
        internal static ConfigEntry<bool> ShowPopups;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<float> PopupSeconds;
        internal static ConfigEntry<bool> ReconcileHighest;
        internal static ConfigEntry<float> ReconcileSeconds;
        internal static ConfigEntry<bool> TrackConsumableCharges;
        internal static ConfigEntry<bool> FitUpgradePanel;
        internal static ConfigEntry<bool> GrantConsumablesToLateJoiners;
        internal static ConfigEntry<bool> ShowTeamPooledLevels;
        internal static ConfigEntry<bool> SyncTeamContributions;
        internal static ConfigEntry<bool> RepairSlrTeamIdentity;
        internal static ConfigEntry<bool> RepairMoreItemValue;
        internal static ConfigEntry<bool> RepairMoreItemResist;
        internal static ConfigEntry<bool> HideFinishedUpgrades;
        /// <summary>
        /// Raw comma-separated text that ShopUpgradeFilter.Limit reads again on each shop query, so
        /// edits apply at the next query.
        /// </summary>
        internal static ConfigEntry<string> ExtraOneAndDone;
        internal static ConfigEntry<string> ShopStopsAtLevel;

        /// <summary>
        /// When this plugin's settings file does not exist yet, looks for a
        /// settings file whose first line says this plugin wrote it and moves
        /// the first one found into place, so existing settings are kept.
        /// </summary>
        private void CarryOverSettings()
        {
            // Any I/O failure during the search or the move is caught, and the plugin goes on with
            // a fresh file or defaults.
            try
            {
                var ours = Config.ConfigFilePath;
                // Once our file exists, nothing is ever moved again, so the migration happens at
                // most once.
                if (System.IO.File.Exists(ours)) return; // already settled
                // The marker ends at " v", so a file written by any version of this plugin name
                // matches.
                var marker = "## Settings file was created by plugin " + Name + " v";
                // Only .cfg files directly in the config folder are checked, and the first match
                // in GetFiles order wins.
                foreach (var path in System.IO.Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
                {
                    // The reader is disposed before the move, so the candidate file is not held
                    // open while it is renamed.
                    using (var reader = new System.IO.StreamReader(path))
                    {
                        var firstLine = reader.ReadLine();
                        // An empty file gives a null first line and is skipped.
                        if (firstLine == null || !firstLine.StartsWith(marker, StringComparison.Ordinal)) continue;
                    }
                    System.IO.File.Move(path, ours);
                    // Reload reads the moved file before UpgradeOptions.Initialize and BindConfig
                    // run, so their Bind calls pick up the saved values instead of defaults.
                    Config.Reload();
                    Log.LogInfo("Carried over existing settings from " + System.IO.Path.GetFileName(path) + ".");
                    return;
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not carry over existing settings: " + e.GetBaseException().Message);
            }
        }

        private void Awake()
        {
            // Set before CarryOverSettings, because that method logs its result or failure.
            Log = Logger;
            // Must come before any Bind call. Otherwise a new default file could be written at our
            // path, and the return check would then skip the migration.
            CarryOverSettings();
            UpgradeOptions.Initialize(Config);
            BindConfig();

            // Added before the dependency checks, so pop-ups work whether or not
            // SharedUpgradesPlus is present.
            gameObject.AddComponent<Popups>();
            Net.Register();
            gameObject.AddComponent<HostRules>();
            gameObject.AddComponent<HighestSync>();
            // Only a warning. Both plugins still load, and nothing here is turned off.
            if (Chainloader.PluginInfos.ContainsKey("briletro.SharedUpgrades_SLRPatch"))
                Log.LogWarning("SharedUpgrades_SLRPatch is also installed. This compatibility mod replaces it - please remove SharedUpgrades_SLRPatch.");

            PluginInfo supInfo;
            // TryGetValue leaves supInfo null when SharedUpgradesPlus is not loaded. Later code
            // checks supInfo?.Instance for that case.
            Chainloader.PluginInfos.TryGetValue(SupGuid, out supInfo);
            PluginInfo repoInfo;
            Chainloader.PluginInfos.TryGetValue("REPOLib", out repoInfo);
            // Takes the REPOLib assembly from its plugin instance, or otherwise from any loaded
            // assembly named REPOLib. It may be null, and the setup calls below receive that null
            // as is.
            var repoAssembly = repoInfo?.Instance != null
                ? repoInfo.Instance.GetType().Assembly
                : AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "REPOLib");
            Catalog.InitRepoLib(repoAssembly);
            HighestSync.Initialize(
                supInfo?.Instance != null ? supInfo.Instance.GetType().Assembly : null,
                repoAssembly);

            // One Harmony instance is shared by every Apply call below.
            var h = new Harmony(Guid);
            TeamEffectCompat.Apply(h);
            TeamContributionSync.Initialize(repoAssembly);
            gameObject.AddComponent<TeamContributionSync>();
            TeamUpgradeDisplay.Apply(h);
            gameObject.AddComponent<TeamUpgradeDisplay>();
            MoreInterop.Apply(h);
            PluginInfo moreUpgrades;
            Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out moreUpgrades);
            // If ChargeLedger.Apply throws, the failure is logged and the ChargeLedger component
            // is still added afterwards.
            try
            {
                ChargeLedger.Apply(h, repoAssembly,
                    supInfo?.Instance != null ? supInfo.Instance.GetType().Assembly : null,
                    moreUpgrades?.Instance != null ? moreUpgrades.Instance.GetType().Assembly : null);
            }
            catch (Exception e)
            {
                Log.LogWarning("Consumable ledger setup unavailable: " + e.GetBaseException().Message);
            }
            gameObject.AddComponent<ChargeLedger>();
            GroupedUpgradePanel.Apply(h);
            // Each of these two patches has its own try, so a failure in one does not stop the
            // other or the parts that follow.
            try { ShopUpgradeFilter.Apply(h); }
            catch (Exception e) { Log.LogWarning("Shop upgrade filter unavailable: " + e.GetBaseException().Message); }
            try { VoodooDollDamage.Apply(h, Config); }
            catch (Exception e) { Log.LogWarning("Voodoo doll reverse unavailable: " + e.GetBaseException().Message); }
            gameObject.AddComponent<UpgradePanelRefresh>();

            // The components and patches above are already in place at this point. Without
            // SharedUpgradesPlus, only the version warnings and Hooks.Apply are skipped.
            if (supInfo?.Instance == null)
            {
                // The sharing hooks attach to SharedUpgradesPlus, so without it
                // only the client-side parts run.
                Log.LogInfo("Client support ready. SharedUpgradesPlus is required on the host; this client can report and apply host reconciliation states without it.");
                return;
            }

            WarnVersion("SharedUpgradesPlus", supInfo, TestedSup);
            // The REPOLib version is checked only when REPOLib is present as a plugin. A REPOLib
            // assembly found only by name is not checked.
            if (repoInfo != null)
                WarnVersion("REPOLib", repoInfo, TestedRepoLib);

            try
            {
                // On failure, the whole exception is logged, not just its message, and Awake ends
                // normally with the earlier parts still active.
                Hooks.Apply(h, supInfo.Instance.GetType().Assembly, repoAssembly);
                Log.LogInfo("Ready. Sharing uses events 169/170; team effects keep individual contributions synchronized without multiplying purchases. The list of shareable upgrades is logged when a run starts.");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed, SharedUpgradesPlus runs unmodified: " + e);
            }
        }

        /// <summary>
        /// Runs in Unity's Start, after this component's Awake has bound the settings and applied
        /// the patches.
        /// </summary>
        private void Start()
        {
            Catalog.RefreshForDisplay();
        }

        /// <summary>
        /// Section and key strings are the names stored in the file, so renaming one loses the
        /// saved value for that option. Bind returns the value from the file when present, and the
        /// default otherwise.
        /// </summary>
        private void BindConfig()
        {
            TrackConsumableCharges = Config.Bind("Consumable charges", "HostChargeLedger", true,
                "At 100% sharing, the host records real consumable purchases and each player's own spending. Share pickups immediately; late/new players receive historical grants without refilling a returning player's used charges. Ledger saves with the run. Requires this version on everyone. Cooldown-based Second Chance retains its native behavior. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            GrantConsumablesToLateJoiners = Config.Bind("Consumable charges", "GrantHistoryOnJoin", true,
                "Give newly joined players the ledger's grant history, and returning players purchases missed while away, minus their own saved spending. This replaces SharedUpgradesPlus' generic host-level catch-up for ledger-managed charges. Off skips historical grants while keeping new pickups shared immediately. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            FitUpgradePanel = Config.Bind("Display", "FitUpgradePanel", true,
                "Place the upgrade list just below stamina and keep the game's original font size. Lists too long for one column split into two, and text shrinks only if two columns still would not fit the free HUD space. Works alongside TextUpgradesUIScale; disabling this fitting restores the native landing position and lets that mod control its own layout. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            SyncTeamContributions = Config.Bind("Team effects", "SynchronizeContributions", true,
                "Repair each connected player's own permanent team-pooled contribution on every machine. Never copy a team total into individual counts or refill consumable charges. Install on everyone. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            RepairSlrTeamIdentity = Config.Bind("Team effects", "SLRUpgradePack", true,
                "Fix SLR Valuable Density's connected-player pool lookup using avatar upgrade IDs when Photon user IDs are missing or differ. Includes dead connected contributors; retains native value/durability active-player eligibility. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            RepairMoreItemValue = Config.Bind("Team effects", "MoreUpgradesItemValue", true,
                "Fix MoreUpgrades Item Value using the sum of connected contributions rather than the last iterated player's level. Automatically uses TeamPooled handling; one contribution per purchase. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            RepairMoreItemResist = Config.Bind("Team effects", "MoreUpgradesItemResist", true,
                "Item Resist is personal by default: it uses the levels of the players holding the item, or the last grabber. This option matters only if Item Resist's Handling is explicitly set to TeamPooled, which applies connected contributions once regardless of who grabs. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            ShowTeamPooledLevels = Config.Bind("Display", "ShowTeamPooledLevels", true,
                "Group the upgrade panel under External Map and Personal, with indented entries. External Map shows one pooled total, including Investor, without granting extra individual copies. Zero remaining life charges are hidden. Cosmetic layout only. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            OnlyRealPurchases = Config.Bind("Sharing", "OnlyShareRealPurchases", true,
                "Only share a modded (REPOLib) level increase when it comes from someone using an upgrade. Levels a mod sets by itself (starting amounts, MoreUpgrades' host sync, revive costs) aren't treated as purchases. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            ShareOnce = Config.Bind("Sharing", "ShareEachPurchaseOnce", true,
                "Share a modded (REPOLib) purchase only through SharedUpgradesPlus' REPOLib hook. Its stat-diff and item-name fallbacks can see the same purchase again and give teammates +2. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            SkipTeamPooled = Config.Bind("Sharing", "SkipTeamPooledUpgrades", true,
                "Don't share upgrades whose mod already adds up every player's level (found automatically, e.g. SLR Object Value / Object Durability / Valuable Density, Nikki's Investor). Sharing those multiplies the effect by the player count. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            CapAtModMaxLevel = Config.Bind("Sharing", "CapAtModMaxLevel", true,
                "Don't push a teammate past an upgrade's own 'Maximum Level' (e.g. SLR Inventory Slot). Combines with SharedUpgradesPlus' Share Limit; the lower one wins. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            ShareSyncHostUpgrades = Config.Bind("Sharing", "ShareMoreUpgradesSyncHostUpgrades", true,
                "Let SharedUpgradesPlus share MoreUpgrades upgrades that only have 'Sync Host Upgrades' on. That option copies the host's level to everyone, which wipes a client's purchase; SharedUpgradesPlus normally leaves those alone. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            SendPopups = Config.Bind("Popups", "SendSharePopups", true,
                "Host: tell each player when they receive a shared upgrade. Only players who also have this patch see it. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            ShowPopups = Config.Bind("Popups", "ShowSharePopups", true,
                "Show 'X shared Y' pop-ups in the bottom-left stack (Semibot RPG's stack when it's installed).");
            // Show uses at least one second, even if a smaller or negative value is saved here.
            PopupSeconds = Config.Bind("Popups", "PopupSeconds", 4f, "How long a built-in pop-up stays on screen.");
            HideFinishedUpgrades = Config.Bind("Shop", "HideFinishedUpgrades", true,
                "Stop stocking an upgrade once another copy would do nothing for anyone connected. Covers one-and-done upgrades (Map Player Count, Map Player Tracker, Map Enemy Tracker, Map Cosmetics Tracker, Valuable Count) upgrades at their own limit (Max Purchase Amount or Maximum Level), upgrades whose chance is already 100% (SLRUpgradePack's Safe Trigger), and levels listed in ShopStopsAtLevel. Until then, the shop carries no more copies than the team can use. Also applies to upgrade stand rerolls. Only the host stocks the shop, so only the host's setting counts.");
            // The empty default adds no extra one-and-done upgrades. ShopUpgradePolicy.Enough then
            // depends only on the built-in list and the limits.
            ExtraOneAndDone = Config.Bind("Shop", "ExtraOneAndDoneUpgrades", "",
                "More upgrades to treat as one-and-done, separated by commas. Use the name from this mod's upgrade sections, such as Map Zoom. Needs HideFinishedUpgrades on. Only the host's setting counts.");
            // The empty default makes ListedLevel return zero, which Enough ignores.
            ShopStopsAtLevel = Config.Bind("Shop", "ShopStopsAtLevel", "",
                "Upgrades whose effect is full before their own limit, as Name=Level separated by commas, such as Panic Response=10. The shop stops stocking one once every connected player has that many. This can only lower a limit, never raise one. Use the name from this mod's upgrade sections. Needs HideFinishedUpgrades on. Only the host's setting counts.");
            // Read only through Plugin.Debug.
            DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Log every decision this patch makes.");
            ReconcileHighest = Config.Bind("Reconciliation", "MatchHighestPermanentLevel", true,
                "At 100% sharing chance, periodically raise enabled permanent upgrades to the highest connected player's count. Never lowers levels. Team-pooled and excluded consumable upgrades are not reconciled. Install this patch on every player for private client-state repair. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            ReconcileSeconds = Config.Bind("Reconciliation", "CheckSeconds", 2f,
                "Seconds between bounded host checks (1-30). Idle checks send no upgrade writes. Client reports and host snapshots run every 5 seconds. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
        }

        /// <summary>
        /// Only logs a warning and never disables anything itself.
        /// </summary>
        private static void WarnVersion(string name, PluginInfo info, string tested)
        {
            // A missing plugin info, metadata or version gives "?", which never starts with a
            // tested version, so the warning is logged.
            string v = info?.Metadata?.Version?.ToString() ?? "?";
            if (!v.StartsWith(tested))
            {
                Log.LogWarning(name + " " + v + " is installed; this patch was built against " + tested +
                    ". If something it relies on changed, that part turns itself off and says so here.");
            }
        }

        /// <summary>
        /// Checks for null, so it can be called before BindConfig without throwing. It then logs
        /// nothing.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (DebugLogging != null && DebugLogging.Value) Log.LogInfo("[debug] " + msg);
        }
    }

    /// <summary>Pure TeamPooled display-copy policy testable without Unity.</summary>
    internal static class PooledDisplayPolicy
    {
        /// <summary>Sum each connected contributor once.</summary>
        internal static int Total(Dictionary<string, int> levels, IEnumerable<string> connectedIds)
        {
            // Null input gives zero instead of throwing.
            if (levels == null || connectedIds == null) return 0;
            // Adds up in a long and clamps at int.MaxValue after each step. For two ids at
            // int.MaxValue, the second addition gives about 4.29 billion, which is clamped back to
            // int.MaxValue.
            long total = 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in connectedIds)
            {
                // Empty ids and repeated ids are skipped. Ids missing from levels, or with zero or
                // negative values, add nothing. Ids "a","a","b","" with a=2, b=3, c=5 give 5.
                if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue;
                int value;
                if (levels.TryGetValue(id, out value) && value > 0)
                    total = Math.Min(int.MaxValue, total + value);
            }
            return (int)total;
        }

        /// <summary>
        /// Copies one player's value from each stat table whose key begins with "playerUpgrade".
        /// Tables without that player are left out. There are no null checks, so stats, each inner
        /// table and id must be non-null.
        /// </summary>
        internal static Dictionary<string, int> PlayerLevels(
            IDictionary<string, Dictionary<string, int>> stats, string id)
        {
            var result = new Dictionary<string, int>();
            foreach (var item in stats)
            {
                int value;
                if (item.Key.StartsWith("playerUpgrade", StringComparison.Ordinal) &&
                    item.Value.TryGetValue(id, out value)) result[item.Key] = value;
            }
            return result;
        }

        /// <summary>Display-only overlay. The per-player values must be unchanged copies.</summary>
        internal static Dictionary<string, int> DisplayCopy(
            Dictionary<string, int> personal, Dictionary<string, int> team)
        {
            // Copies personal, so the caller's dictionary is never changed. A null personal starts
            // from an empty table.
            var result = personal == null ? new Dictionary<string, int>()
                : new Dictionary<string, int>(personal);
            // Team values override personal ones, and negatives become zero. For personal
            // {x:1,y:2} and team {y:5,z:-1}, the result is {x:1,y:5,z:0}. team must not be null.
            foreach (var item in team) result[item.Key] = Math.Max(0, item.Value);
            return result;
        }

        /// <summary>
        /// Equal counts plus a match for every left key prove both tables hold the same pairs,
        /// because keys are unique. Neither argument may be null.
        /// </summary>
        internal static bool Equal(Dictionary<string, int> left, Dictionary<string, int> right)
        {
            if (left.Count != right.Count) return false;
            foreach (var item in left)
            {
                int value;
                if (!right.TryGetValue(item.Key, out value) || value != item.Value) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// On-screen popups near the bottom-left: in Semibot RPG's stack when that mod is installed,
    /// otherwise drawn through IMGUI.
    /// </summary>
    internal class Popups : MonoBehaviour
    {
        /// <summary>
        /// Colors the IMGUI text and is also passed as the color argument to Semibot RPG's Notify.
        /// </summary>
        private static readonly Color Tint = new Color(0.45f, 0.85f, 1f);
        /// <summary>
        /// Static text and expiry pairs, with expiry measured in unscaled time, so pausing or time
        /// scaling does not change how long a pop-up shows. Show adds to it and OnGUI removes
        /// expired entries.
        /// </summary>
        private static readonly List<KeyValuePair<string, float>> Items = new List<KeyValuePair<string, float>>();
        /// <summary>
        /// Built lazily inside OnGUI, since GUI.skin can only be read during GUI calls.
        /// </summary>
        private static GUIStyle _style, _shadow;

        private const string RpgGuid = "briletro.semibotrpg";
        /// <summary>
        /// Set once the lookup has been tried, so the reflection lookup runs only once per session
        /// even when it fails.
        /// </summary>
        private static bool _rpgResolved;
        private static PropertyInfo _rpgInstance;
        private static MethodInfo _rpgNotify;
        private static object _rpgKind;

        /// <summary>
        /// Uses Semibot RPG's notifier when it accepts the text. Otherwise it queues the text with
        /// an expiry of now plus PopupSeconds, floored at one second.
        /// </summary>
        public static void Show(string text)
        {
            if (TryRpg(text)) return;
            // When a sixth entry arrives, the oldest entries are dropped from the front until five
            // remain.
            Items.Add(new KeyValuePair<string, float>(text, Time.unscaledTime + Mathf.Max(1f, Plugin.PopupSeconds.Value)));
            while (Items.Count > 5) Items.RemoveAt(0);
        }

        private static bool TryRpg(string text)
        {
            // Resolved once. On failure _rpgNotify stays null and every later call goes straight
            // to the built-in stack.
            if (!_rpgResolved)
            {
                // Set before the attempt, so a throwing lookup is not retried on later pop-ups.
                _rpgResolved = true;
                try
                {
                    PluginInfo info;
                    if (Chainloader.PluginInfos.TryGetValue(RpgGuid, out info) && info.Instance != null)
                    {
                        // If the type is missing, rt is null, both members stay null, and the
                        // warning below is logged.
                        var rt = info.Instance.GetType().Assembly.GetType("SemibotRPG.RpgRuntime");
                        _rpgInstance = rt?.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        _rpgNotify = rt?.GetMethod("Notify", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        var ps = _rpgNotify?.GetParameters();
                        // Notify is used only with four parameters and an enum first. Its "Other"
                        // member is passed, else the enum's zero value.
                        if (ps != null && ps.Length == 4 && ps[0].ParameterType.IsEnum)
                            _rpgKind = Enum.IsDefined(ps[0].ParameterType, "Other") ? Enum.Parse(ps[0].ParameterType, "Other") : Enum.ToObject(ps[0].ParameterType, 0);
                        else
                            _rpgNotify = null;
                        // This warning appears only when Semibot RPG is loaded. If it is absent,
                        // _rpgNotify stays null with no message.
                        if (_rpgInstance == null || _rpgNotify == null)
                            Plugin.Log.LogWarning("Semibot RPG is installed but its RpgRuntime.Notify wasn't found - using the built-in pop-up stack.");
                    }
                }
                catch (Exception e)
                {
                    _rpgNotify = null;
                    Plugin.Debug("Semibot RPG pop-ups unavailable: " + e.Message);
                }
            }
            // Without a usable Notify, the built-in stack is used.
            if (_rpgNotify == null) return false;
            try
            {
                // Read on each call, because the runtime may not exist yet or may be replaced.
                var rt = _rpgInstance.GetValue(null);
                // A missing runtime instance sends only this pop-up to the built-in stack. Later
                // calls read Instance again.
                if (rt == null) return false;
                // The last argument is a key per text.
                _rpgNotify.Invoke(rt, new object[] { _rpgKind, text, Tint, "sharedupgradesfix:" + text });
                return true;
            }
            catch (Exception e)
            {
                // A failing Notify falls back to the built-in stack for this text, and it is
                // logged only in debug mode.
                Plugin.Debug("Semibot RPG Notify failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame. Each call first drops expired entries and
        /// then draws all the rest.
        /// </summary>
        private void OnGUI()
        {
            if (Items.Count == 0) return;
            float now = Time.unscaledTime;
            // Removes each entry whose expiry time has passed before drawing, so none is drawn
            // with a negative fade.
            Items.RemoveAll(i => i.Value < now);
            if (_style == null)
            {
                // The font scales with screen height. At 1080 pixels, 1080 / 45 gives 24.
                _style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(Screen.height / 45f), fontStyle = FontStyle.Bold };
                _style.normal.textColor = Tint;
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            }
            // At 1920 by 1080, the first line is drawn at y = 842.4 with a line height of 36 and x
            // = 28.8. Each older entry moves one line up.
            float y = Screen.height * 0.78f, lineH = _style.fontSize * 1.5f, x = Screen.width * 0.015f;
            for (int i = Items.Count - 1; i >= 0; i--) // newest at the bottom
            {
                // Alpha is the remaining seconds clamped to 0..1, so text is opaque until its last
                // second and then fades out.
                float fade = Items[i].Value - now;
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(fade));
                var rect = new Rect(x, y, Screen.width * 0.5f, lineH);
                // The shadow is drawn first, offset by 2 pixels, so the colored text lies on top
                // of it.
                GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), Items[i].Key, _shadow);
                GUI.Label(rect, Items[i].Key, _style);
                // Restores the previous GUI color so other IMGUI drawing is not tinted by this
                // fade.
                GUI.color = prev;
                y -= lineH;
            }
        }
    }

    /// <summary>
    /// Keeps the host from stocking copies nobody can use.
    /// Site: ShopManager.GetAllItemsFromStatsManager and
    /// UpgradeStand.GetWeightedUpgradeExcluding, so upgrade stand rerolls
    /// follow the same rule as the armory.
    /// Every upgrade whose needs are met has maxPurchase set and
    /// maxPurchaseAmount set to 0, so the game treats it as sold out; for the
    /// others maxAmountInShop is capped to what is already purchased plus what
    /// is still needed. The original values are put back when the outermost
    /// call returns.
    /// </summary>
    internal static class ShopUpgradeFilter
    {
        /// <summary>
        /// Counts nested calls of the two patched methods. Only the outermost call changes limits,
        /// and only its finalizer restores them.
        /// </summary>
        private static int _depth;
        /// <summary>
        /// Original values of every item Limit touched. They stay here until Undo puts them back
        /// and clears the list.
        /// </summary>
        private static readonly List<Saved> Changed = new List<Saved>();

        private sealed class Saved
        {
            internal Item Item;
            internal bool MaxPurchase;
            internal int MaxPurchaseAmount;
            internal int MaxAmountInShop;
        }

        internal static void Apply(HarmonyLib.Harmony harmony)
        {
            // All three lookups must succeed, or no patch is applied. _levels is the StatsManager
            // field that Limit reads per-player levels from.
            var m = AccessTools.Method(typeof(ShopManager), "GetAllItemsFromStatsManager");
            MethodInfo weighted = AccessTools.Method(typeof(UpgradeStand), "GetWeightedUpgradeExcluding");
            _levels = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
            if (m == null || weighted == null || _levels == null)
            {
                // The shop then carries extra copies exactly as without this patch.
                Plugin.Log.LogWarning("Shop upgrade filter off: the game's shop methods have changed.");
                return;
            }
            // In Harmony, the prefix at Priority.Last runs after other prefixes, and the finalizer
            // at Priority.First runs before other finalizers. The changed limits are therefore in
            // place only around the original call.
            var before = new HarmonyMethod(typeof(ShopUpgradeFilter), nameof(Before)) { priority = Priority.Last };
            var after = new HarmonyMethod(typeof(ShopUpgradeFilter), nameof(After)) { priority = Priority.First };
            // A finalizer, not a postfix, so the limits are restored even when the original method
            // throws.
            harmony.Patch(m, prefix: before, finalizer: after);
            harmony.Patch(weighted, prefix: before, finalizer: after);
        }

        /// <summary>
        /// Harmony supplies __originalMethod, which tells the shop stock query apart from an
        /// upgrade stand reroll for logging.
        /// </summary>
        private static void Before(MethodBase __originalMethod)
        {
            // The counter is increased on every call, even one that returns early, so the
            // finalizer's decrease always balances it.
            if (_depth++ > 0) return; // a shop query inside a shop query
            try
            {
                // Nothing is changed when the option is off, when SemiFunc.IsNotMasterClient is
                // true, or when StatsManager has no instance.
                if (!Plugin.HideFinishedUpgrades.Value || SemiFunc.IsNotMasterClient()) return;
                if (StatsManager.instance == null) return;
                var limited = Limit();
                if (limited.Count == 0) return;
                var summary = "left out " + string.Join(", ", limited) +
                              ": nobody connected can use another copy.";
                // The weighted pick runs for every reroll, so it only logs in debug mode.
                if (__originalMethod.DeclaringType == typeof(ShopManager))
                    Plugin.Log.LogInfo("Shop stock " + summary);
                else
                    Plugin.Debug("Upgrade stand reroll " + summary);
            }
            catch (Exception e)
            {
                // Restore first, then let the call run.
                Undo();
                Plugin.Log.LogWarning("Shop upgrade filter skipped: " + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Returns the exception unchanged, so an error from the game method still reaches its
        /// caller. The counter never drops below zero.
        /// </summary>
        private static Exception After(Exception __exception)
        {
            _depth = Math.Max(0, _depth - 1);
            // Only the outermost call restores, so an inner shop query keeps the outer query's
            // limits in effect.
            if (_depth == 0) Undo();
            return __exception;
        }

        private static FieldInfo _levels;

        /// <summary>
        /// Handles each upgrade item known to Catalog. Limit works out the copies needed, saves the
        /// original limits, and then marks the item sold out or caps its shop count. It returns the
        /// display names of the items marked sold out.
        /// </summary>
        private static List<string> Limit()
        {
            var removed = new List<string>();
            // If the field value is not an IDictionary, the cast gives null. Every item then gets
            // no known levels, so Room returns the full needed amount.
            System.Collections.IDictionary levels =
                _levels.GetValue(StatsManager.instance) as System.Collections.IDictionary;
            var extra = Plugin.ExtraOneAndDone.Value;
            var stops = Plugin.ShopStopsAtLevel.Value;
            foreach (var pair in StatsManager.instance.itemDictionary)
            {
                Item item = pair.Value;
                if (item == null || item.itemType != SemiFunc.itemType.upgrade) continue;
                var info = Catalog.ForItem(item);
                if (info == null) continue;
                // For an item that is not one-and-done, with maxPurchase on and amount 5, MaxLevel
                // 3, no effect ceiling and no listed level, the call is Enough(false, 5, 3, 0, 0),
                // which gives 3. With maxPurchase off, 0 is passed, and Enough ignores it.
                int enough = ShopUpgradePolicy.Enough(
                    ShopUpgradePolicy.IsOneAndDone(info.Id) ||
                    Catalog.MatchesAny(extra, info),
                    item.maxPurchase ? item.maxPurchaseAmount : 0,
                    info.MaxLevel(),
                    EffectCeiling.For(info),
                    ShopUpgradePolicy.ListedLevel(stops, name => Catalog.MatchesName(name, info)));
                // Zero means no limit applies, so the item is neither saved nor changed.
                if (enough <= 0) continue;
                Dictionary<string, int> levelsFor = levels != null && levels.Contains(info.Key)
                    ? levels[info.Key] as Dictionary<string, int>
                    : null;
                // If the needed amount is 3 and the connected levels are 1 and 3, the lowest level
                // is 1, so 2 copies are still useful.
                int room = ShopUpgradePolicy.Room(enough, TeamLevels(levelsFor));
                // Saved before any change, including items that end up unchanged because their
                // maxAmountInShop is 0, so Undo always sees complete originals.
                Changed.Add(new Saved
                {
                    Item = item,
                    MaxPurchase = item.maxPurchase,
                    MaxPurchaseAmount = item.maxPurchaseAmount,
                    MaxAmountInShop = item.maxAmountInShop
                });
                // The game then treats the item as sold out, because purchases are limited to
                // zero.
                if (room <= 0)
                {
                    item.maxPurchase = true;
                    item.maxPurchaseAmount = 0;
                    removed.Add(info.DisplayName);
                }
                else if (item.maxAmountInShop > 0)
                {
                    // Caps shop copies at the purchased count plus the remaining room. With a shop
                    // limit of 4, 1 purchased and room 2, the cap becomes min(4, 3), which is 3. A
                    // shop limit of 0 is left as is.
                    int held = SemiFunc.StatGetItemsPurchased(item.name);
                    item.maxAmountInShop = Math.Min(item.maxAmountInShop, held + room);
                }
            }
            return removed;
        }

        /// <summary>
        /// When ConnectedTeam.UpgradeIds returns no ids, every recorded level counts. Otherwise
        /// only connected ids count, and a connected player without an entry counts as 0, which
        /// keeps the full needed amount in stock.
        /// </summary>
        private static IEnumerable<int> TeamLevels(Dictionary<string, int> levels)
        {
            if (levels == null) return Enumerable.Empty<int>();
            var ids = ConnectedTeam.UpgradeIds(levels);
            return ids.Length == 0
                ? levels.Values
                : ids.Select(id => { int value; return levels.TryGetValue(id, out value) ? value : 0; });
        }

        /// <summary>
        /// Restores all three fields for each saved item, skipping items that are now null.
        /// </summary>
        private static void Undo()
        {
            foreach (var saved in Changed)
            {
                if (saved.Item == null) continue;
                saved.Item.maxPurchase = saved.MaxPurchase;
                saved.Item.maxPurchaseAmount = saved.MaxPurchaseAmount;
                saved.Item.maxAmountInShop = saved.MaxAmountInShop;
            }
            // Clearing the list ensures the next outermost call saves fresh originals, rather than
            // restoring stale values twice.
            Changed.Clear();
        }
    }
}
