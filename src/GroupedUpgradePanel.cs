/*
 * Reworks the game's upgrade stats panel through Harmony patches on StatsUI. A Start postfix
 * snapshots each panel's native font, wrapping and position settings, and an EnergyUI Start
 * postfix measures again once the stamina bar exists. Around each Fetch, Prepare restores the
 * native text settings, then Render swaps in grouped team-pooled levels and snapshots the result.
 * Another plugin's fitter may run after that, and Fit runs last to lay the snapshot out as one or
 * two columns at the largest font that fits, moving the panel's shown and hidden positions to
 * match. Layouts are cached by the text they came from, and UpgradePanelRefresh batches re-Fetch
 * requests into at most one per frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SharedUpgradesFix
{
    internal static class GroupedUpgradePanel
    {
        /// <summary>
        /// GUID of the other panel-fitting plugin, used to read its ModEnabled setting and to order
        /// Render before, and Fit after, its Fetch postfixes.
        /// </summary>
        const string FitterGuid = "DarkSpider90.TextUpgradesUIScale";
        /// <summary>
        /// Space in HUD units kept between the text and the bottom of the HUD when measuring the
        /// available height.
        /// </summary>
        const float BottomMargin = 36f;
        /// <summary>
        /// Fraction of the HUD width, counted from its left edge, that the text may reach; with
        /// xMin -960 and width 1920 the right limit is 288.
        /// </summary>
        const float RightLimit = .65f;
        /// <summary>
        /// HideMargin and LeftMargin are handed to GroupedDisplayPolicy.HiddenX and ShownX when a
        /// two-column panel is placed.
        /// </summary>
        const float HideMargin = 24f;
        const float LeftMargin = 5.25f;
        /// <summary>
        /// Names already warned about, so ReportSharedNames logs each duplicate once while the
        /// plugin is loaded.
        /// </summary>
        static readonly HashSet<string> ReportedNames = new HashSet<string>();
        /// <summary>
        /// Snapshots are keyed weakly, so a destroyed StatsUI does not keep its entry alive.
        /// </summary>
        static readonly ConditionalWeakTable<StatsUI, Defaults> Original = new ConditionalWeakTable<StatsUI, Defaults>();
        static AccessTools.FieldRef<StatsUI, TMPro.TextMeshProUGUI> _names, _numbers, _header;
        static AccessTools.FieldRef<SemiUI, Vector2> _hideCurrent;
        static Func<string, string> _displayName;
        static Action<StatsUI> _fetch;
        static System.Reflection.PropertyInfo _otherEnabled;
        /// <summary>
        /// _ready is set only after every patch is installed, and _warned makes Warn log a single
        /// time.
        /// </summary>
        static bool _ready, _warned;

        /// <summary>
        /// Native settings captured from one panel, plus the measured layout area and the cached
        /// result of the last Arrange.
        /// </summary>
        sealed class Defaults
        {
            internal float NameSize, NumberSize, NameSpacing, NumberSpacing;
            /// <summary>
            /// Touched stays true while Fit's changes are on the text; Prepare and the disabled
            /// branch of Fit use it to put native values back.
            /// </summary>
            internal bool NameAuto, NumberAuto, Touched;
            internal TMPro.TextWrappingModes NameWrap, NumberWrap;
            internal TMPro.VerticalAlignmentOptions NameVertical;
            internal Color NumberColor;
            /// <summary>
            /// These stay infinite until MeasureArea succeeds, so the area never limits the font
            /// before a measurement exists.
            /// </summary>
            internal float AreaWidth = float.PositiveInfinity, AreaHeight = float.PositiveInfinity;
            internal float LayoutSize, LayoutWidth, LeftEdge, TextLeft, Scale, ScreenLeft = float.NaN;
            internal float NativeHideX, NativeShowX, NativeHeaderX, NativeShowY, RaisedShowY;
            internal int Columns;
            /// <summary>
            /// SingleNames and SingleNumbers hold the text as Render left it. LayoutKey is the pair
            /// that produced LayoutText, and clearing it forces a new Arrange.
            /// </summary>
            internal string SingleNames, SingleNumbers, LayoutKey, LayoutText, RenderedNames;
        }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // A missing field or method throws here, which leaves _ready false and the game's
                // panel as it was.
                _names = AccessTools.FieldRefAccess<StatsUI, TMPro.TextMeshProUGUI>("Text");
                _numbers = AccessTools.FieldRefAccess<StatsUI, TMPro.TextMeshProUGUI>("textNumbers");
                _header = AccessTools.FieldRefAccess<StatsUI, TMPro.TextMeshProUGUI>("upgradesHeader");
                _hideCurrent = AccessTools.FieldRefAccess<SemiUI, Vector2>("hidePositionCurrent");
                var fetch = AccessTools.DeclaredMethod(typeof(StatsUI), "Fetch", Type.EmptyTypes);
                _fetch = AccessTools.MethodDelegate<Action<StatsUI>>(fetch);
                _displayName = AccessTools.MethodDelegate<Func<string, string>>(AccessTools.DeclaredMethod(
                    typeof(StatsUI), "GetUpgradeDisplayName", new[] { typeof(string) }));
                // This is looked up only when that plugin is loaded; otherwise _otherEnabled stays
                // null and OtherFitterEnabled returns false.
                if (Chainloader.PluginInfos.TryGetValue(FitterGuid, out var other) && other.Instance)
                    _otherEnabled = other.Instance.GetType().GetProperty("ModEnabled",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

                harmony.Patch(AccessTools.DeclaredMethod(typeof(StatsUI), "Start"),
                    postfix: new HarmonyMethod(typeof(GroupedUpgradePanel), nameof(Capture)));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(EnergyUI), "Start"),
                    postfix: new HarmonyMethod(typeof(GroupedUpgradePanel), nameof(CaptureStamina)));
                // Render runs first and before the other fitter, so it sees the game's own output.
                // Fit runs last and after that fitter, so its layout is what remains.
                harmony.Patch(fetch,
                    prefix: new HarmonyMethod(typeof(GroupedUpgradePanel), nameof(Prepare)),
                    postfix: new HarmonyMethod(typeof(GroupedUpgradePanel), nameof(Render)) { priority = Priority.First, before = new[] { FitterGuid } });
                harmony.Patch(fetch,
                    postfix: new HarmonyMethod(typeof(GroupedUpgradePanel), nameof(Fit)) { priority = Priority.Last, after = new[] { FitterGuid } });
                _ready = true;
                Plugin.Log.LogInfo("Grouped upgrade panel ready: keep the original font size; use two columns when one would not fit. TextUpgradesUIScale may remain enabled.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Grouped upgrade panel unavailable; native panel retained: " + e.GetBaseException().Message);
            }
        }

        static Defaults Get(StatsUI panel)
        {
            // Later calls return the first snapshot, so native values are never re-read after Fit
            // has changed the text.
            if (Original.TryGetValue(panel, out var saved)) return saved;
            var name = _names(panel); var numbers = _numbers(panel);
            // Returning null makes every patch skip this panel.
            if (name == null || numbers == null) return null;
            saved = new Defaults
            {
                NameSize = name.fontSize,
                NumberSize = numbers.fontSize,
                NameSpacing = name.lineSpacing,
                NumberSpacing = numbers.lineSpacing,
                NameAuto = name.enableAutoSizing,
                NumberAuto = numbers.enableAutoSizing,
                NameWrap = name.textWrappingMode,
                NumberWrap = numbers.textWrappingMode,
                NameVertical = name.verticalAlignment,
                NumberColor = numbers.color,
                NativeHideX = panel.hidePosition.x,
                NativeShowX = panel.showPosition.x,
                NativeShowY = panel.showPosition.y,
                RaisedShowY = panel.showPosition.y
            };
            var header = _header(panel);
            if (header) saved.NativeHeaderX = header.rectTransform.anchoredPosition.x;
            // MeasureArea reads NativeShowX/Y and RaisedShowY, so they must already be set.
            MeasureArea(panel, saved, name.rectTransform);
            Original.Add(panel, saved);
            return saved;
        }

        static void MeasureArea(StatsUI panel, Defaults saved, RectTransform rect)
        {
            // scale is the text's local x scale; lengths measured in HUD space are divided by it
            // to get text-local units.
            var hud = rect.parent as RectTransform; var scale = rect.localScale.x;
            if (!hud || scale <= 0f) return;
            var bounds = hud.rect; var text = rect.rect;
            var show = new Vector2(saved.NativeShowX, saved.NativeShowY);
            saved.ScreenLeft = ScreenLeft(hud, bounds.xMin); saved.TextLeft = text.xMin * scale; saved.Scale = scale;
            var header = _header(panel)?.rectTransform;
            // LeftEdge is the leftmost of the text and header edges in HUD units, and Align uses
            // its gap to TextLeft.
            saved.LeftEdge = header
                ? Math.Min(saved.TextLeft, (header.localPosition.x + header.rect.xMin) * scale)
                : saved.TextLeft;
            var energy = EnergyUI.instance; var stamina = energy ? energy.transform as RectTransform : null;
            if (stamina && stamina.parent == hud)
            {
                // This is the bottom of the stamina bar at its shown position.
                var lowest = energy.showPosition.y + stamina.rect.yMin * stamina.localScale.y;
                var highest = text.yMax * scale;
                if (header)
                    highest = Math.Max(highest, (header.localPosition.y + header.rect.yMax * header.localScale.y) * scale);
                // raised is the panel y that puts the top of the text or header 6 units below the
                // stamina bar. It is used only inside the HUD bounds, and only to move the panel
                // up, never below its native height.
                var raised = lowest - 6f - highest;
                if (Finite(raised) && raised < bounds.yMax && raised > bounds.yMin)
                    saved.RaisedShowY = Math.Max(saved.NativeShowY, raised);
            }
            // The width runs from the text's left edge at the native show position to RightLimit;
            // with HUD xMin -960, width 1920, show.x -800, text.xMin -50 and scale 1 this gives
            // 288 - (-850) = 1138.
            var width = (bounds.xMin + bounds.width * RightLimit - (show.x + text.xMin * scale)) / scale;
            // The height runs from the text top at the raised position down to BottomMargin above
            // the HUD bottom.
            var height = (saved.RaisedShowY + text.yMax * scale - bounds.yMin - BottomMargin) / scale;
            // A non-finite or non-positive result keeps the previous area, which starts as
            // infinite.
            if (Finite(width) && Finite(height) && width > 0 && height > 0)
            {
                saved.AreaWidth = width;
                saved.AreaHeight = height;
            }
        }

        static float ScreenLeft(RectTransform hud, float fallback)
        {
            // Maps the bottom-left world corner of the HUD's parent into HUD space, and keeps
            // whichever of that and the HUD's own left edge lies further left.
            var parent = hud.parent as RectTransform; if (parent == null) return fallback;
            var corners = new Vector3[4]; parent.GetWorldCorners(corners);
            var left = hud.InverseTransformPoint(corners[0]).x;
            return Finite(left) ? Math.Min(left, fallback) : fallback;
        }

        static void Capture(StatsUI __instance)
        {
            // Takes the snapshot when the panel starts, before any Fetch can change its text
            // settings.
            if (_names != null) Get(__instance);
        }

        static void CaptureStamina()
        {
            var panel = StatsUI.instance;
            if (_names != null && panel && Original.TryGetValue(panel, out var saved))
            {
                // RaisedShowY depends on the stamina bar, so the area is measured again here.
                // LayoutKey is cleared so the next Fit arranges the text for the new area. This
                // only happens once the panel already has a snapshot.
                MeasureArea(panel, saved, _names(panel).rectTransform);
                saved.LayoutKey = null;
            }
        }

        static void Prepare(StatsUI __instance)
        {
            if (!_ready) return;
            try
            {
                var saved = Get(__instance); if (saved == null) return;
                var name = _names(__instance);
                var numbers = _numbers(__instance);
                // Restoring before the game's Fetch means both it and the other fitter start from
                // native values, not from Fit's last layout.
                if (saved.Touched)
                {
                    name.fontSize = saved.NameSize; numbers.fontSize = saved.NumberSize;
                    name.enableAutoSizing = saved.NameAuto; numbers.enableAutoSizing = saved.NumberAuto;
                    name.textWrappingMode = saved.NameWrap; numbers.textWrappingMode = saved.NumberWrap;
                    name.lineSpacing = saved.NameSpacing;
                    numbers.lineSpacing = saved.NumberSpacing;
                }
            }
            catch (Exception e) { Warn(e); }
        }

        static void Render(StatsUI __instance)
        {
            if (!_ready) return;
            try
            {
                var saved = Get(__instance); if (saved == null) return;
                var name = _names(__instance);
                var numbers = _numbers(__instance);
                // The game's text is snapshotted first, so Fit still lays out the native rows when
                // grouping is off or there is no local player.
                saved.SingleNames = name.text; saved.SingleNumbers = numbers.text;
                if (!HostRules.Ready || !HostRules.Bool("ShowTeamPooledLevels", Plugin.ShowTeamPooledLevels.Value) || !StatsManager.instance)
                    return;
                var local = SemiFunc.PlayerAvatarLocal();
                if (!local) return;
                var levels = TeamUpgradeDisplay.FetchForDisplay(StatsManager.instance, SemiFunc.PlayerGetSteamID(local));
                // Pooled keys come from Catalog; the extra-life test strips and normalizes the key
                // before comparing it.
                var text = GroupedDisplayPolicy.Build(levels, _displayName,
                    key => Catalog.TryGet(key, out var info) && info.Pooled,
                    key => SyncPolicy.Normalize(Catalog.Strip(key)) == "extralife");
                name.text = text.Names; numbers.text = text.Numbers;
                // Duplicate-name checks run only when the grouped names change, not on every
                // Fetch.
                if (text.Names != saved.RenderedNames)
                {
                    saved.RenderedNames = text.Names;
                    ReportSharedNames(levels);
                }
                saved.SingleNames = name.text; saved.SingleNumbers = numbers.text;
                // With no rows, the header and scanline are hidden.
                _header(__instance).enabled = text.Rows > 0;
                if (__instance.scanlineObject) __instance.scanlineObject.SetActive(text.Rows > 0);
            }
            catch (Exception e) { Warn(e); }
        }

        static void ReportSharedNames(IDictionary<string, int> levels)
        {
            foreach (var name in GroupedDisplayPolicy.SharedNames(levels, _displayName))
                if (ReportedNames.Add(name))
                    Plugin.Log.LogWarning("Two upgrade rows share a name, so they are separate saved upgrades. " + name);
        }

        static bool OtherFitterEnabled()
        {
            var value = _otherEnabled?.GetValue(null);
            // The other fitter counts as enabled only when the property yields a config entry
            // whose value is boolean true; any other shape reads as disabled.
            return value is ConfigEntryBase entry && entry.BoxedValue is bool enabled && enabled;
        }

        static void Fit(StatsUI __instance)
        {
            if (!_ready) return;
            try
            {
                var saved = Get(__instance); if (saved == null) return;
                var name = _names(__instance);
                var numbers = _numbers(__instance);
                var otherFitterEnabled = OtherFitterEnabled();
                // When fitting is disabled, Fit's changes are undone once and it returns. Font
                // settings are left alone when the other fitter is enabled, since that fitter
                // manages them.
                if (!HostRules.Ready || !HostRules.Bool("FitUpgradePanel", Plugin.FitUpgradePanel.Value))
                {
                    if (saved.Touched && !otherFitterEnabled)
                    {
                        name.fontSize = saved.NameSize; numbers.fontSize = saved.NumberSize;
                        name.enableAutoSizing = saved.NameAuto; numbers.enableAutoSizing = saved.NumberAuto;
                        name.textWrappingMode = saved.NameWrap; numbers.textWrappingMode = saved.NumberWrap;
                        name.lineSpacing = saved.NameSpacing;
                        numbers.lineSpacing = saved.NumberSpacing;
                    }
                    if (saved.Touched)
                    {
                        if (!otherFitterEnabled) name.verticalAlignment = saved.NameVertical;
                        Land(__instance, saved.NativeShowX, saved.NativeShowY);
                        Align(__instance, saved, false); Park(__instance, saved.NativeHideX);
                        // Clearing LayoutKey makes the next enabled Fit arrange and place the
                        // panel again, instead of reusing a layout whose positions were just
                        // undone.
                        saved.LayoutKey = null;
                    }
                    saved.Touched = false;
                    return;
                }

                // These are set on every call because Prepare restored the native values before
                // Fetch.
                name.enableAutoSizing = false;
                name.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                name.verticalAlignment = TMPro.VerticalAlignmentOptions.Top;
                name.lineSpacing = saved.NameSpacing;
                // The NUL separator keeps names "ab" with numbers "c" distinct from "a" with "bc".
                var key = saved.SingleNames + "\0" + saved.SingleNumbers;
                if (key != saved.LayoutKey)
                {
			Arrange(saved, name);
			saved.LayoutKey = key;
			// Two columns land at an x computed from the screen's left edge, while one column
			// keeps the native x; both use RaisedShowY.
			Land(__instance, saved.Columns > 1
				? GroupedDisplayPolicy.ShownX(saved.NativeShowX,
					saved.ScreenLeft, saved.TextLeft, LeftMargin)
				: saved.NativeShowX, saved.RaisedShowY);
			// The header is shifted by the text-to-header offset only when the panel was moved
			// left of its native spot.
			Align(__instance, saved, __instance.showPosition.x < saved.NativeShowX);
			Park(__instance, GroupedDisplayPolicy.HiddenX(saved.NativeHideX,
				saved.ScreenLeft, saved.TextLeft,
				saved.LayoutWidth * saved.Scale, HideMargin));
			if (saved.Columns > 1)
				Plugin.Log.LogInfo($"Two-column upgrade list: lands at {__instance.showPosition.x:0.#} (native {saved.NativeShowX:0.#}), screen left {saved.ScreenLeft:0.#}, width {saved.LayoutWidth * saved.Scale:0.#}, font {saved.LayoutSize:0.#}.");
                }
                // The layout text carries names and coloured counts together, so the numbers field
                // is emptied.
                name.text = saved.LayoutText;
                numbers.text = "";
                name.fontSize = saved.LayoutSize;
                saved.Touched = true;
            }
            catch (Exception e) { Warn(e); }
        }

        static void Arrange(Defaults saved, TMPro.TextMeshProUGUI names)
        {
            // Starts from the smaller native size, with 16 as the fallback when that size is
            // invalid or below 1.
            var font = Math.Min(saved.NameSize, saved.NumberSize);
            if (!Finite(font) || font < 1f) font = 16f;
            names.fontSize = font;
            // row is the height of one line per unit of font size: the height a second line adds,
            // divided by font.
            var row = (names.GetPreferredValues("X\nX").y - names.GetPreferredValues("X").y) / font;
            if (!Finite(row) || row <= 0f) row = 1f;
            var countColor = ColorUtility.ToHtmlStringRGB(saved.NumberColor);
            // Widths are measured per unit of font at the current size, so the layout width can be
            // scaled by any candidate size.
            Func<string, float> measure = value => names.GetPreferredValues(value).x / font;
            var layout = GroupedDisplayPolicy.Arrange(saved.SingleNames, saved.SingleNumbers, 1, countColor, measure);
            var size = Fit(layout);
            var columns = 1;
            // Two columns are tried only when one column must shrink below the native font, and
            // are kept only if they allow a larger font. With font 20, area 400 by 300 and row
            // 1.2, one column 15 wide and 20 rows tall gives min(26.7, 12.5) = 12.5. Two columns
            // 31 wide and 10 rows tall give min(12.9, 25) = 12.9, so two columns win.
            if (size < font)
            {
                var two = GroupedDisplayPolicy.Arrange(saved.SingleNames, saved.SingleNumbers, 2, countColor, measure);
                var twoSize = Fit(two);
                if (twoSize > size) { layout = two; size = twoSize; columns = 2; }
            }
            saved.LayoutText = layout.Text;
            saved.LayoutSize = size;
            // LayoutWidth is in text-local units at the chosen size; Fit multiplies it by Scale to
            // get HUD units.
            saved.LayoutWidth = layout.Width * size;
            saved.Columns = columns;

            // Inside Arrange, this local Fit hides the patch method of the same name. It returns
            // the smallest of the native font, area width over layout width, and area height over
            // rows times row height, never below 1; the .01 floors avoid dividing by zero.
            float Fit(GroupedDisplayPolicy.Layout value) =>
                Math.Max(1f, Math.Min(font, Math.Min(
                    saved.AreaWidth / Math.Max(.01f, value.Width),
                    saved.AreaHeight / Math.Max(.01f, value.Rows * row))));
        }

        static void Land(StatsUI panel, float x, float y)
        {
            var open = panel.showPosition; if (open.x == x && open.y == y) return;
            var current = _hideCurrent(panel);
            // When the current position sits exactly on the old show position, it moves to the new
            // one too; otherwise it is left where it is.
            var followsVisible = current.x == open.x && current.y == open.y;
            open.x = x; open.y = y; panel.showPosition = open;
            if (followsVisible) _hideCurrent(panel) = open;
        }

        static void Align(StatsUI panel, Defaults saved, bool withRows)
        {
            var header = _header(panel)?.rectTransform;
            if (!header || saved.Scale <= 0f) return;
            var position = header.anchoredPosition;
            // The header returns to its native x, or is shifted by the gap between TextLeft and
            // LeftEdge, converted to text-local units.
            position.x = saved.NativeHeaderX + (withRows ? (saved.TextLeft - saved.LeftEdge) / saved.Scale : 0f);
            header.anchoredPosition = position;
        }

        static void Park(StatsUI panel, float x)
        {
            // Only x changes, and the current position follows under the same rule as in Land.
            var hidden = panel.hidePosition; if (hidden.x == x) return;
            var current = _hideCurrent(panel);
            var followsVisible = current.x == hidden.x && current.y == hidden.y;
            hidden.x = x; panel.hidePosition = hidden;
            if (followsVisible) _hideCurrent(panel) = hidden;
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        internal static void Refresh()
        {
            // Calls the patched Fetch, so Prepare, Render and Fit all run again.
            if (_ready && StatsUI.instance) _fetch(StatsUI.instance);
        }

        static void Warn(Exception e)
        {
            // Only the first failure is logged; the text keeps whatever a failed step left on it.
            if (!_warned) { _warned = true; Plugin.Log.LogWarning("Upgrade panel layout retained its last valid state: " + e.GetBaseException().Message); }
        }
    }

    internal sealed class UpgradePanelRefresh : MonoBehaviour
    {
        /// <summary>
        /// Requests only set a flag. LateUpdate runs one refresh per frame however many requests
        /// arrived, and clears the flag first, so a failing refresh is not repeated until it is
        /// requested again.
        /// </summary>
        static bool _pending;
        internal static void Request() { _pending = true; }
        void LateUpdate()
        {
            if (!_pending) return;
            _pending = false;
            try { GroupedUpgradePanel.Refresh(); }
            catch (Exception e) { Plugin.Debug("Upgrade panel refresh deferred: " + e.GetBaseException().Message); }
        }
    }
}
