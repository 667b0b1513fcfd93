/*
 * Reshapes the game's upgrade stats panel without changing game data. Apply binds private StatsUI
 * members by reflection and patches Start and Fetch with Harmony. On each Fetch, Prepare first
 * puts back the captured native text settings and the game then fills the panel. Render replaces
 * that text with grouped team rows when the host allows it. Fit runs after the other fitter plugin
 * and either restores native settings or packs the rows into one or two columns at the largest
 * font that fits. UpgradePanelRefresh batches refresh requests into at most one Fetch per frame.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SharedUpgradesFix
{
    internal static class GroupedUpgradePanel
    {
        /// <summary>
        /// Plugin GUID of the other panel-fitting plugin, used both to order the Fetch postfixes
        /// and to read that plugin's enable switch.
        /// </summary>
        private const string FitterGuid = "SampleModder.TextUpgradesUIScale";
        /// <summary>
        /// Pixels kept free above the parent's bottom edge when MeasureArea works out the available
        /// height.
        /// </summary>
        private const float BottomMargin = 36f;
        /// <summary>
        /// Fraction of the parent's width, measured from its left edge, that the names text may
        /// extend to.
        /// </summary>
        private const float RightLimit = 0.65f;

        // One weak entry per live panel. No persistent change to game data.
        private static readonly ConditionalWeakTable<StatsUI, Defaults> Original =
            new ConditionalWeakTable<StatsUI, Defaults>();

        /// <summary>
        /// Per-panel snapshot of the native text settings, taken the first time a panel is seen,
        /// plus the measured area limits and the cached layout. Touched records that Fit has
        /// changed the text components, so the restore paths know there is something to undo.
        /// </summary>
        private sealed class Defaults
        {
            internal float NameSize, NumberSize;
            internal float NameSpacing, NumberSpacing;
            internal bool NameAuto, NumberAuto, Touched;
            internal TextWrappingModes NameWrap, NumberWrap;
            internal VerticalAlignmentOptions NameVertical;
            internal Color NumberColor;
            internal float LayoutSize;
            /// <summary>
            /// Stays at infinity until MeasureArea stores a valid size, so in that case only the
            /// native font size limits Arrange's fit.
            /// </summary>
            internal float AreaWidth = float.PositiveInfinity;
            internal float AreaHeight = float.PositiveInfinity;
            internal string SingleNames;
            internal string SingleNumbers;
            /// <summary>
            /// SingleNames and SingleNumbers joined by a NUL character; Fit rebuilds the layout
            /// only when this key changes.
            /// </summary>
            internal string LayoutKey;
            internal string LayoutText;
        }

        /// <summary>
        /// Accessors for private StatsUI fields; they are null until Apply has bound them.
        /// </summary>
        private static AccessTools.FieldRef<StatsUI, TextMeshProUGUI> _names;
        private static AccessTools.FieldRef<StatsUI, TextMeshProUGUI> _numbers;
        private static AccessTools.FieldRef<StatsUI, TextMeshProUGUI> _header;
        private static Func<string, string> _name;
        private static Action<StatsUI> _fetch;
        private static PropertyInfo _otherEnabled;
        /// <summary>
        /// _ready gates every patch body, and _warned limits Warn to one log line.
        /// </summary>
        private static bool _ready, _warned;

        /// <summary>
        /// Binds all reflection handles before patching, so a missing member throws first and
        /// leaves _ready false. In that case every patch returns early and the native panel is left
        /// as it is.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                _names = AccessTools.FieldRefAccess<StatsUI, TextMeshProUGUI>("Text");
                _numbers = AccessTools.FieldRefAccess<StatsUI, TextMeshProUGUI>("textNumbers");
                _header = AccessTools.FieldRefAccess<StatsUI, TextMeshProUGUI>("upgradesHeader");
                var fetch = AccessTools.DeclaredMethod(typeof(StatsUI), "Fetch", Type.EmptyTypes);
                _fetch = AccessTools.MethodDelegate<Action<StatsUI>>(fetch);
                _name = AccessTools.MethodDelegate<Func<string, string>>(
                    AccessTools.DeclaredMethod(typeof(StatsUI), "GetUpgradeDisplayName", new[] { typeof(string) }));

                PluginInfo other;
                // The ModEnabled property is looked up only when the other plugin is loaded;
                // otherwise _otherEnabled stays null and OtherFitterEnabled reports false.
                if (Chainloader.PluginInfos.TryGetValue(FitterGuid, out other) && other.Instance != null)
                    _otherEnabled = other.Instance.GetType().GetProperty("ModEnabled",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                harmony.Patch(AccessTools.DeclaredMethod(typeof(StatsUI), "Start"),
                    postfix: new HarmonyMethod(typeof(GroupedUpgradePanel), nameof(Capture)));
                // Render runs at priority 800 and before the other fitter, so the grouped text is
                // already in place when either fitting postfix measures it.
                harmony.Patch(fetch,
                    prefix: new HarmonyMethod(typeof(GroupedUpgradePanel), nameof(Prepare)),
                    postfix: new HarmonyMethod(typeof(GroupedUpgradePanel), nameof(Render))
                    { priority = 800, before = new[] { FitterGuid } });
                // TextUpgradesUIScale also recalculates font/area bounds on
                // the same Fetch exit. Run after it, so these two postfixes
                // do not fight over the same cells.
                harmony.Patch(fetch, postfix: new HarmonyMethod(
                    typeof(GroupedUpgradePanel), nameof(Fit))
                    { priority = 0, after = new[] { FitterGuid } });
                _ready = true;
                Plugin.Log.LogInfo(
                    "Grouped upgrade panel ready: keep the original font size; " +
                    "use two columns when one would not fit. " +
                    "TextUpgradesUIScale may remain enabled.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Grouped upgrade panel unavailable; native panel retained: " +
                                      e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Returns the cached snapshot, or captures a new one on first sight. While either text
        /// component is missing it returns null and caches nothing, so a later call tries again.
        /// </summary>
        private static Defaults Get(StatsUI panel)
        {
            Defaults saved;
            if (Original.TryGetValue(panel, out saved)) return saved;
            var names = _names(panel);
            var numbers = _numbers(panel);
            if (names == null || numbers == null) return null;

            saved = new Defaults
            {
                NameSize = names.fontSize,
                NumberSize = numbers.fontSize,
                NameSpacing = names.lineSpacing,
                NumberSpacing = numbers.lineSpacing,
                NameAuto = names.enableAutoSizing,
                NumberAuto = numbers.enableAutoSizing,
                NameWrap = names.textWrappingMode,
                NumberWrap = numbers.textWrappingMode,
                NameVertical = names.verticalAlignment,
                NumberColor = numbers.color,
            };

            // The area is measured only here, before the snapshot is stored, so it comes from the
            // native geometry.
            MeasureArea(panel, saved, names.rectTransform);
            Original.Add(panel, saved);
            return saved;
        }

        /// <summary>
        /// Works out, in the text's unscaled units, how far the names rect may reach rightward to
        /// RightLimit of the parent and downward to BottomMargin above its bottom, starting from
        /// showPosition. Example: parent xMin -500 and width 1000, showPosition.x -300, rect xMin
        /// -100, scale 1 give (-500+650-(-400))/1 = 550.
        /// </summary>
        private static void MeasureArea(StatsUI panel, Defaults saved, RectTransform rect)
        {
            var parent = rect.parent as RectTransform;
            float scale = rect.localScale.x;
            // A zero or negative scale would divide by zero or flip the signs, so the infinite
            // defaults are kept instead.
            if (parent == null || scale <= 0f) return;
            var b = parent.rect;
            var r = rect.rect;
            Vector2 at = panel.showPosition;
            float width = (b.xMin + b.width * RightLimit - (at.x + r.xMin * scale)) / scale;
            // Pivot is vertically centred, so use its actual centre, not the
            // top edge, when measuring the bottom limit.
            float height = (at.y + ((r.yMin + r.yMax) * 0.5f) * scale - b.yMin - BottomMargin) / scale;
            // Invalid coordinates never overwrite the last value.
            if (Finite(width) && Finite(height) && width > 0f && height > 0f)
            {
                saved.AreaWidth = width;
                saved.AreaHeight = height;
            }
        }

        /// <summary>
        /// Start postfix that captures the native settings before any Fetch can alter them.
        /// </summary>
        private static void Capture(StatsUI __instance)
        {
            if (_names != null) Get(__instance);
        }

        // Restore the native text settings before the game renders the panel.
        private static void Prepare(StatsUI __instance)
        {
            if (!_ready) return;
            try
            {
                var saved = Get(__instance);
                if (saved == null) return;
                var names = _names(__instance);
                var numbers = _numbers(__instance);
                // Only undoes changes that Fit made; a panel that was never touched keeps whatever
                // the game or the other plugin set.
                if (saved.Touched)
                {
                    names.fontSize = saved.NameSize;
                    numbers.fontSize = saved.NumberSize;
                    names.enableAutoSizing = saved.NameAuto;
                    numbers.enableAutoSizing = saved.NumberAuto;
                    names.textWrappingMode = saved.NameWrap;
                    numbers.textWrappingMode = saved.NumberWrap;
                    names.lineSpacing = saved.NameSpacing;
                    numbers.lineSpacing = saved.NumberSpacing;
                }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Fetch postfix. It records the game's single-column text first, so Fit still has input
        /// when grouping is off or unavailable.
        /// </summary>
        private static void Render(StatsUI __instance)
        {
            if (!_ready) return;
            try
            {
                var saved = Get(__instance);
                if (saved == null) return;
                var names = _names(__instance);
                var numbers = _numbers(__instance);
                saved.SingleNames = names.text;
                saved.SingleNumbers = numbers.text;
                // Any unmet condition returns here with the native text kept and already recorded.
                if (!HostRules.Ready || !HostRules.Bool(
                        "ShowTeamPooledLevels", Plugin.ShowTeamPooledLevels.Value) ||
                    StatsManager.instance == null) return;
                var player = SemiFunc.PlayerAvatarLocal();
                if (player == null) return;

                var text = GroupedDisplayPolicy.Build(
                    TeamUpgradeDisplay.FetchForDisplay(
                        StatsManager.instance, SemiFunc.PlayerGetSteamID(player)),
                    _name,
                    key => { UpgradeInfo info; return Catalog.TryGet(key, out info) && info.Pooled; });

                names.text = text.Names;
                numbers.text = text.Numbers;
                saved.SingleNames = names.text;
                saved.SingleNumbers = numbers.text;
                // With zero rows the header and scanline are hidden, so an empty panel shows
                // nothing.
                _header(__instance).enabled = text.Rows > 0;
                if (__instance.scanlineObject != null)
                    __instance.scanlineObject.SetActive(text.Rows > 0);
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Reads the other plugin's config entry through its static property. A missing plugin, a
        /// null entry or a non-bool value all count as disabled.
        /// </summary>
        private static bool OtherFitterEnabled()
        {
            var entry = _otherEnabled == null ? null : _otherEnabled.GetValue(null) as ConfigEntryBase;
            return entry != null && entry.BoxedValue is bool && (bool)entry.BoxedValue;
        }

        private static void Fit(StatsUI __instance)
        {
            if (!_ready) return;
            try
            {
                var saved = Get(__instance);
                if (saved == null) return;
                var names = _names(__instance);
                var numbers = _numbers(__instance);
                bool otherFitter = OtherFitterEnabled();
                // When fitting is off, native settings are restored only if the other fitter is
                // disabled, so this code does not undo that plugin's sizing. Touched is cleared
                // either way.
                if (!HostRules.Ready || !HostRules.Bool(
                        "FitUpgradePanel", Plugin.FitUpgradePanel.Value))
                {
                    if (saved.Touched && !otherFitter)
                    {
                        names.fontSize = saved.NameSize;
                        numbers.fontSize = saved.NumberSize;
                        names.enableAutoSizing = saved.NameAuto;
                        numbers.enableAutoSizing = saved.NumberAuto;
                        names.textWrappingMode = saved.NameWrap;
                        numbers.textWrappingMode = saved.NumberWrap;
                        names.lineSpacing = saved.NameSpacing;
                        numbers.lineSpacing = saved.NumberSpacing;
                    }
                    saved.Touched = false;
                    return;
                }

                // Column alignment relies on fixed-size text that does not wrap, so auto sizing
                // and wrapping are switched off on every Fetch before the cached layout is
                // applied.
                names.enableAutoSizing = false;
                names.textWrappingMode = TextWrappingModes.NoWrap;
                names.verticalAlignment = saved.NameVertical;
                names.lineSpacing = saved.NameSpacing;

                // Re-arrange only when the single-column text has changed;
                // otherwise reuse the cached layout.
                string key = saved.SingleNames + "\0" + saved.SingleNumbers;
                if (key != saved.LayoutKey)
                {
                    Arrange(saved, names);
                    saved.LayoutKey = key;
                }
                names.text = saved.LayoutText;
                // The arranged text carries both names and numbers inside the names component, so
                // the numbers component is emptied.
                numbers.text = "";
                names.fontSize = saved.LayoutSize;
                saved.Touched = true;
            }
            catch (Exception e) { Warn(e); }
        }

        // Estimate the rendered size with TMPro's preferred-value measurement
        // and pick the layout that allows the largest font up to the native size.
        private static void Arrange(Defaults saved, TextMeshProUGUI names)
        {
            // Starts from the smaller of the two native sizes; a NaN, infinite or sub-1 value
            // falls back to 16.
            float font = Math.Min(saved.NameSize, saved.NumberSize);
            if (!Finite(font) || font < 1f) font = 16f;
            names.fontSize = font;
            // Row height per unit of font size, as TMPro measures it.
            float row = (names.GetPreferredValues("X\nX", float.PositiveInfinity,
                float.PositiveInfinity).y - names.GetPreferredValues("X", float.PositiveInfinity,
                float.PositiveInfinity).y) / font;
            if (!Finite(row) || row <= 0f) row = 1f;
            // anger holds the number colour as an RGB hex string and is passed to the layout
            // builder.
            string anger = ColorUtility.ToHtmlStringRGB(saved.NumberColor);
            // The width callback measures each string at the base font and divides by it, which
            // gives a width per unit of font size in the same unit as row.
            var single = GroupedDisplayPolicy.Arrange(saved.SingleNames,
                saved.SingleNumbers, 1, anger, v => names.GetPreferredValues(v,
                float.PositiveInfinity, float.PositiveInfinity).x / font);
            // Gives the largest font at which a layout fits both area limits, clamped between 1
            // and font. Example: with font 20, AreaWidth 600, width 40, AreaHeight 300, 20 rows
            // and row 1.2, the result is min(15, 12.5) = 12.5.
            Func<GroupedDisplayPolicy.Layout, float> fit = layout =>
                Math.Max(1f, Math.Min(font,
                    Math.Min(saved.AreaWidth / Math.Max(0.01f, layout.Width),
                             saved.AreaHeight / Math.Max(0.01f, layout.Rows * row))));
            float best = fit(single);
            GroupedDisplayPolicy.Layout bestLayout = single;

            // Keep one column until it actually limits the font size.
            if (best < font)
            {
                var dual = GroupedDisplayPolicy.Arrange(saved.SingleNames,
                    saved.SingleNumbers, 2, anger, v => names.GetPreferredValues(v,
                    float.PositiveInfinity, float.PositiveInfinity).x / font);
                float dualFit = fit(dual);
                // The two-column layout replaces the single column only when it yields a strictly
                // larger font.
                if (dualFit > best) { best = dualFit; bestLayout = dual; }
            }

            saved.LayoutText = bestLayout.Text;
            saved.LayoutSize = best;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Calls Fetch on the live panel, which runs Prepare, Render and Fit through the patches.
        /// </summary>
        internal static void Refresh()
        {
            if (_ready && StatsUI.instance != null) _fetch(StatsUI.instance);
        }

        /// <summary>
        /// Logs only the first exception; later failures stay silent while the panel keeps its last
        /// state.
        /// </summary>
        private static void Warn(Exception e)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Upgrade panel layout retained its last valid state: " +
                                  e.GetBaseException().Message);
        }
    }

    // Coalesces many data arrivals into one native refresh per frame.
    internal sealed class UpgradePanelRefresh : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every instance, and any number of Request calls within a
        /// frame collapse into one refresh.
        /// </summary>
        private static bool _pending;
        internal static void Request() { _pending = true; }
        private void LateUpdate()
        {
            if (!_pending) return;
            // Cleared before refreshing, so a refresh that throws is not retried every frame; a
            // Request made during the refresh runs on the next frame.
            _pending = false;
            try { GroupedUpgradePanel.Refresh(); }
            catch (Exception e) { Plugin.Debug("Upgrade panel refresh deferred: " + e.GetBaseException().Message); }
        }
    }
}
