/*
 * Sets up the mod when it loads and shows short share messages on screen. Awake binds the settings
 * and adds the helper components. It then finds the assemblies of optional mods through the
 * loaded-plugin table and applies every patch set with one shared Harmony instance. The
 * SharedUpgradesPlus hooks are installed only when that plugin has a live instance. Popups keeps a
 * small list of timed messages and draws it each GUI pass, unless it can hand the text to another
 * plugin's Notify method through reflection. Other classes read the static settings and the Log
 * bound here, so these must be assigned in Awake before anything uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SharedUpgradesFix
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(SupGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("bulletbot.moreupgrades", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("SolarAaron.SLRUpgradePack", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("briletro.semibotrpg", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("DarkSpider90.TextUpgradesUIScale", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID at the start of patching, so every patch this mod applies is
        /// grouped under this one identifier.
        /// </summary>
        public const string Guid = "briletro.SharedUpgradesFix";
        public const string Name = "SharedUpgradesPlus-compatibilitytweaks";
        public const string Version = "1.5.2";
        /// <summary>
        /// Used both as a soft dependency and as the key for finding the plugin's instance, so a
        /// wrong value would silently make the mod run in client-only mode.
        /// </summary>
        public const string SupGuid = "Vippy.SharedUpgradesPlus";
        /// <summary>
        /// WarnVersion compares these by prefix only; a mismatch logs a warning but never stops
        /// loading.
        /// </summary>
        private const string TestedSup = "1.6.2";
        private const string TestedRepoLib = "4.3.0";

        /// <summary>
        /// Null until Awake runs; Popups and Debug write through it, so they depend on Awake having
        /// run first.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// These are static so the other classes can read the current values directly; each is
        /// assigned once in BindConfig.
        /// </summary>
        internal static ConfigEntry<bool> OnlyRealPurchases;
        internal static ConfigEntry<bool> ShareOnce, SkipTeamPooled, CapAtModMaxLevel, ShareSyncHostUpgrades;
        internal static ConfigEntry<bool> SendPopups, ShowPopups, DebugLogging;
        internal static ConfigEntry<float> PopupSeconds;
        internal static ConfigEntry<bool> ReconcileHighest;
        internal static ConfigEntry<float> ReconcileSeconds;
        internal static ConfigEntry<bool> TrackConsumableCharges;
        internal static ConfigEntry<bool> FitUpgradePanel;
        internal static ConfigEntry<bool> GrantConsumablesToLateJoiners;
        internal static ConfigEntry<bool> ShowTeamPooledLevels;
        internal static ConfigEntry<bool> SyncTeamContributions, RepairSlrTeamIdentity, RepairMoreItemValue, RepairMoreItemResist;

        void Awake()
        {
            // Assigned before any setup call, because the later steps and their error handlers log
            // through Plugin.Log.
            Log = Logger;
            // Receives the same config file that BindConfig writes to below.
            UpgradeOptions.Initialize(Config);
            BindConfig();

            gameObject.AddComponent<Popups>();
            Net.Register();
            gameObject.AddComponent<HostRules>();
            gameObject.AddComponent<HighestSync>();
            // This only warns; loading continues with both mods present.
            if (Chainloader.PluginInfos.ContainsKey("briletro.SharedUpgrades_SLRPatch"))
                Log.LogWarning("SharedUpgrades_SLRPatch is also installed. This compatibility mod replaces it - please remove SharedUpgrades_SLRPatch.");

            Chainloader.PluginInfos.TryGetValue(SupGuid, out var sup);
            Chainloader.PluginInfos.TryGetValue("REPOLib", out var repoLibInfo);
            // The loaded plugin's own assembly is used first. Otherwise every loaded assembly is
            // searched by the name "REPOLib". If neither is found, repoAsm is null and is passed
            // on unchanged to the setup calls below.
            var repoAsm = repoLibInfo?.Instance != null
                ? repoLibInfo.Instance.GetType().Assembly
                : AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "REPOLib");
            Catalog.InitRepoLib(repoAsm);
            // The SharedUpgradesPlus assembly is passed as null when that plugin has no instance,
            // so this runs even on clients without it.
            HighestSync.Initialize(sup?.Instance != null ? sup.Instance.GetType().Assembly : null, repoAsm);
            // One Harmony instance is shared by every patch set, so all patches carry the ID from
            // Guid.
            var harmony = new Harmony(Guid);
            TeamEffectCompat.Apply(harmony);
            TeamContributionSync.Initialize(repoAsm);
            gameObject.AddComponent<TeamContributionSync>();
            TeamUpgradeDisplay.Apply(harmony);
            gameObject.AddComponent<TeamUpgradeDisplay>();
            MoreInterop.Apply(harmony);
            Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out var moreInfo);
            // Setup failure here is only a warning; the ChargeLedger component is still added on
            // the next line, and the remaining setup goes on.
            try { ChargeLedger.Apply(harmony, repoAsm, sup?.Instance != null ? sup.Instance.GetType().Assembly : null, moreInfo?.Instance != null ? moreInfo.Instance.GetType().Assembly : null); }
            catch (Exception ex) { Log.LogWarning("Consumable ledger setup unavailable: " + ex.GetBaseException().Message); }
            gameObject.AddComponent<ChargeLedger>();
            GroupedUpgradePanel.Apply(harmony);
            gameObject.AddComponent<UpgradePanelRefresh>();
            // Without a SharedUpgradesPlus instance, Awake returns here and skips the version
            // checks and Hooks.Apply. The patches and components added above stay active.
            if (sup?.Instance == null)
            {
                Log.LogInfo("Client support ready. SharedUpgradesPlus is required on the host; this client can report and apply host reconciliation states without it.");
                return;
            }
            WarnVersion("SharedUpgradesPlus", sup, TestedSup);
            // The REPOLib version is checked only when it is registered as a plugin, even though
            // repoAsm may have come from the assembly search.
            if (repoLibInfo != null) WarnVersion("REPOLib", repoLibInfo, TestedRepoLib);
            // If Hooks.Apply throws, the error is logged and Awake ends normally. Patches already
            // applied by earlier steps are not undone.
            try
            {
                Hooks.Apply(harmony, sup.Instance.GetType().Assembly, repoAsm);
                Log.LogInfo("Ready. Sharing uses events 169/170; team effects keep individual contributions synchronized without multiplying purchases. The list of shareable upgrades is logged when a run starts.");
            }
            catch (Exception ex)
            {
                Log.LogError("Setup failed, SharedUpgradesPlus runs unmodified: " + ex);
            }
        }

        void Start()
        {
            // Called from Start, which Unity runs once after this component's Awake and before its
            // first Update.
            Catalog.RefreshForDisplay();
        }

        private void BindConfig()
        {
            // Each setting is stored in the config file under its section and key strings.
            // Renaming either one makes BepInEx create a new entry with the default value, so
            // players' saved choices would be lost.
            TrackConsumableCharges = Config.Bind("Consumable charges", "HostChargeLedger", true,
                "At 100% sharing, the host records real consumable purchases and each player's own spending. Share pickups immediately; late/new players receive historical grants without refilling a returning player's used charges. Ledger saves with the run. Requires this version on everyone. Cooldown-based Second Chance retains its native behavior. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            GrantConsumablesToLateJoiners = Config.Bind("Consumable charges", "GrantHistoryOnJoin", true,
                "Give newly joined players the ledger's grant history, and returning players purchases missed while away, minus their own saved spending. This replaces SharedUpgradesPlus' generic host-level catch-up for ledger-managed charges. Off skips historical grants while keeping new pickups shared immediately. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            FitUpgradePanel = Config.Bind("Display", "FitUpgradePanel", true,
                "Keep the game's original upgrade font size. Lists too long for one column split into two, and text shrinks only if two columns still would not fit the free HUD space. Works alongside TextUpgradesUIScale; disabling this fitting lets that mod control its own layout. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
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
            // The default is 4 seconds; Popups.Show raises any value below 1 up to 1.
            PopupSeconds = Config.Bind("Popups", "PopupSeconds", 4f, "How long a built-in pop-up stays on screen.");
            DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Log every decision this patch makes.");
            ReconcileHighest = Config.Bind("Reconciliation", "MatchHighestPermanentLevel", true,
                "At 100% sharing chance, periodically raise enabled permanent upgrades to the highest connected player's count. Never lowers levels. Team-pooled and excluded consumable upgrades are not reconciled. Install this patch on every player for private client-state repair. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
            // The default is 2 seconds. No range is applied at binding, so the stored value
            // reaches readers unchanged.
            ReconcileSeconds = Config.Bind("Reconciliation", "CheckSeconds", 2f, "Seconds between bounded host checks (1-30). Idle checks send no upgrade writes. Client reports and host snapshots run every 5 seconds. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
        }

        private static void WarnVersion(string name, PluginInfo info, string tested)
        {
            // Falls back to "?" when the metadata or version is missing; "?" never matches a
            // tested prefix, so that case always warns.
            var v = info?.Metadata?.Version?.ToString() ?? "?";
            // Prefix test: with tested "1.6.2", an installed "1.6.2" passes and "1.6.3" warns.
            if (!v.StartsWith(tested)) Log.LogWarning(name + " " + v + " is installed; this patch was built against " + tested +
                ". If something it relies on changed, that part turns itself off and says so here.");
        }

        internal static void Debug(string msg)
        {
            // The null check lets Debug be called before BindConfig has run without throwing; such
            // messages are dropped.
            if (DebugLogging != null && DebugLogging.Value) Log.LogInfo("[debug] " + msg);
        }
    }

    /// <summary>Popups appear in Semibot RPG's bottom-left stack when that mod is installed,
    /// otherwise in our own small stack.</summary>
    internal class Popups : MonoBehaviour
    {
        /// <summary>
        /// Each entry holds the text and its expiry time in unscaled seconds. New entries are
        /// appended, so the newest is last.
        /// </summary>
        static readonly List<KeyValuePair<string, float>> Items = new();
        /// <summary>
        /// Used for the built-in label colour and also passed to the other plugin's Notify, so both
        /// stacks share one colour.
        /// </summary>
        static readonly Color Tint = new(0.45f, 0.85f, 1f);

        private const string RpgGuid = "briletro.semibotrpg";
        /// <summary>
        /// Set before the lookup is attempted, so reflection runs at most once per session, even
        /// when it fails.
        /// </summary>
        static bool _rpgResolved;
        static PropertyInfo _rpgInstance;
        static MethodInfo _rpgNotify;
        /// <summary>
        /// The value passed as Notify's first, enum-typed argument; chosen once during resolution.
        /// </summary>
        static object _rpgKind;

        public static void Show(string text)
        {
            if (TryRpg(text)) return;
            // Expiry is now plus at least one second; e.g. with PopupSeconds 0.2 a message lasts 1
            // second. Unscaled time keeps pauses and time scale from affecting it. Past five
            // entries, the oldest ones are removed first.
            Items.Add(new KeyValuePair<string, float>(text, Time.unscaledTime + Mathf.Max(1f, Plugin.PopupSeconds.Value)));
            while (Items.Count > 5) Items.RemoveAt(0);
        }

        static bool TryRpg(string text)
        {
            if (!_rpgResolved)
            {
                _rpgResolved = true;
                try
                {
                    if (Chainloader.PluginInfos.TryGetValue(RpgGuid, out var info) && info.Instance != null)
                    {
                        // A missing type leaves rt null; the null-conditional lookups then leave
                        // both members null, and the warning below fires.
                        var rt = info.Instance.GetType().Assembly.GetType("SemibotRPG.RpgRuntime");
                        // Instance may be public or non-public but must be static, because
                        // GetValue(null) reads it later.
                        _rpgInstance = rt?.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        _rpgNotify = rt?.GetMethod("Notify", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        var ps = _rpgNotify?.GetParameters();
                        // Forwarding is used only when Notify takes exactly four parameters and
                        // the first is an enum. The enum member named "Other" is used when it
                        // exists, otherwise the underlying value 0. Any other signature clears
                        // _rpgNotify, so the built-in stack is used.
                        if (ps != null && ps.Length == 4 && ps[0].ParameterType.IsEnum)
                            _rpgKind = Enum.IsDefined(ps[0].ParameterType, "Other") ? Enum.Parse(ps[0].ParameterType, "Other") : Enum.ToObject(ps[0].ParameterType, 0);
                        else
                            _rpgNotify = null;
                        if (_rpgInstance == null || _rpgNotify == null)
                            Plugin.Log.LogWarning("Semibot RPG is installed but its RpgRuntime.Notify wasn't found - using the built-in pop-up stack.");
                    }
                }
                catch (Exception ex)
                {
                    // Any reflection error disables forwarding for the session, since resolution
                    // is not retried.
                    _rpgNotify = null;
                    Plugin.Debug("Semibot RPG pop-ups unavailable: " + ex.Message);
                }
            }
            if (_rpgNotify == null) return false;
            try
            {
                // The instance is read on every call, so a runtime that is not yet created returns
                // null here. That message falls back to the built-in stack, and later messages try
                // again.
                var rt = _rpgInstance.GetValue(null);
                if (rt == null) return false;
                // The argument order matches the checked signature: enum kind, message text,
                // colour, and a string built from a fixed prefix plus the text.
                _rpgNotify.Invoke(rt, new object[] { _rpgKind, text, Tint, "sharedupgradesfix:" + text });
                return true;
            }
            catch (Exception ex)
            {
                // A failed call returns false, so Show puts this message in the built-in stack
                // instead.
                Plugin.Debug("Semibot RPG Notify failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Created lazily inside OnGUI because Unity only allows GUI.skin to be accessed during a
        /// GUI call. The font size is fixed when first built and does not follow later screen
        /// resizes.
        /// </summary>
        static GUIStyle _style, _shadow;
        void OnGUI()
        {
            if (Items.Count == 0) return;
            float now = Time.unscaledTime;
            // Expired entries are removed before drawing; an emptied list simply draws nothing
            // this pass.
            Items.RemoveAll(i => i.Value < now);
            if (_style == null)
            {
                // The font size scales with screen height; at 1080 pixels it is 1080 / 45 = 24.
                _style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(Screen.height / 45f), fontStyle = FontStyle.Bold };
                _style.normal.textColor = Tint;
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0, 0, 0, 0.8f);
            }
            // Each line is 1.5 times the font size, so 36 pixels at a size of 24.
            float h = _style.fontSize * 1.5f;
            float x = Screen.width * 0.015f;
            // The stack starts at 78% of screen height (842.4 at 1080) and grows upward.
            float y = Screen.height * 0.78f;
            // Drawn newest first, so the newest message sits at the bottom and older ones move up
            // by one line height each.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                float left = Items[i].Value - now;
                var c = GUI.color;
                // Alpha is the remaining seconds clamped to 0..1, so a message fades out over its
                // final second.
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01(left));
                var rect = new Rect(x, y, Screen.width * 0.5f, h);
                // The shadow is drawn 2 pixels down-right first, so the coloured text lands on top
                // of it.
                GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), Items[i].Key, _shadow);
                GUI.Label(rect, Items[i].Key, _style);
                // Restoring the saved GUI.color keeps the fade from affecting later GUI drawing in
                // the same pass.
                GUI.color = c;
                y -= h;
            }
        }
    }
}
