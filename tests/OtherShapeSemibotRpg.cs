using BepInEx;

namespace SemibotRPG;

/// <summary>A Semibot RPG whose RpgRuntime.Notify takes the text only (SemibotRpgPopupTests).</summary>
[BepInPlugin("briletro.semibotrpg", "Semibot RPG", "2.0.0")]
public class OtherShapeRpgPlugin : BaseUnityPlugin { }

public class RpgRuntime
{
    public static RpgRuntime Instance { get; } = new();
    public void Notify(string text) { }
}
