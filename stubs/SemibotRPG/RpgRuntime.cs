// Stand-in for the Semibot RPG mod, of which the plug-in uses only its notification stack:
// RpgRuntime.Instance (the runtime while it lives) and Notify(kind, text, tint, key). Assumed:
// Notify adds a notification to the stack; the stack on screen is not stood in for, so each one
// is kept and printed.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace SemibotRPG
{
    [BepInPlugin("briletro.semibotrpg", "Semibot RPG", "1.0.0")]
    public class SemibotRpgPlugin : BaseUnityPlugin
    {
        private void Awake() => gameObject.AddComponent<RpgRuntime>();
    }

    /// <summary>Other is not the first kind, so a caller picks it by name.</summary>
    public enum NotifyKind { Level, Other }

    public class RpgRuntime : MonoBehaviour
    {
        private static readonly ManualLogSource Log = new("Semibot RPG");
        public static RpgRuntime Instance { get; private set; }
        public readonly List<(NotifyKind Kind, string Text, Color Tint, string Key)> Notifications = new();

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void Notify(NotifyKind kind, string text, Color tint, string key)
        {
            Notifications.Add((kind, text, tint, key));
            Log.LogMessage(kind + ": " + text);
        }
    }
}
