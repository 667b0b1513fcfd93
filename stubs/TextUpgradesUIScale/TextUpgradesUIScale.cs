// Stand-in for the TextUpgradesUIScale mod, which sizes the HUD's upgrade list (StatsUI) to its own
// setting. The plug-in finds it by GUID, reads its static ModEnabled entry, and orders its own
// StatsUI.Fetch postfixes around this mod's postfix by its Harmony id. Written from those callers:
// while enabled, each Fetch sets both texts of the list to this mod's font size.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace TextUpgradesUIScale
{
    [BepInPlugin("DarkSpider90.TextUpgradesUIScale", "TextUpgradesUIScale", "1.0.0")]
    public class TextUpgradesUIScalePlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ModEnabled { get; private set; }
        public static ConfigEntry<float> FontSize { get; private set; }

        private void Awake()
        {
            ModEnabled = Config.Bind("General", "ModEnabled", true, "Size the upgrade list's text.");
            FontSize = Config.Bind("General", "FontSize", 14f, "Font size of the upgrade list.");
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.DeclaredMethod(typeof(StatsUI), "Fetch"),
                postfix: new HarmonyMethod(typeof(TextUpgradesUIScalePlugin), nameof(FetchPostfix)));
        }

        private static void FetchPostfix(StatsUI __instance)
        {
            if (!ModEnabled.Value) return;
            __instance.Text.enableAutoSizing = __instance.textNumbers.enableAutoSizing = false;
            __instance.Text.fontSize = __instance.textNumbers.fontSize = FontSize.Value;
        }
    }
}
