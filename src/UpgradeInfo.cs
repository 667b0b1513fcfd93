/*
 * Holds what the catalog knows about one upgrade: stat key and id, origin, owner and callback
 * target, team-pool detection and the reflected max-level property. The display name and pooled
 * state are derived through Catalog and UpgradeOptions.
 */
using System.Reflection;
using BepInEx.Configuration;

namespace SharedUpgradesFix;

internal sealed class UpgradeInfo {
    public string Key;
    public string Id;
    public string Source;
    public string ItemName;
    public UpgradeKind Kind;
    public Assembly Owner;
    public object Target;
    public bool DetectedPooled;
    public string PooledReason;
    public string TeamEffect;
    public PropertyInfo MaxLevelProp;

    public string DisplayName => Catalog.Pretty(Id);

    public bool Pooled => UpgradeOptions.Pooled(this);

    /// <summary>The owning mod's max level (the host's cap when connected as a client), 0 when unknown.</summary>
    public int MaxLevel() {
        // As a client the host's cap is used, 0 without a rule, and local config is never read.
        if (HostRules.Remote)
            return HostRules.TryRule(Key, out var rule) ? rule.Cap : 0;
        if (MaxLevelProp == null || Target == null) return 0;
        try {
            // Exceptions are swallowed and non-int config values fall through to 0.
            if (MaxLevelProp.GetValue(Target) is ConfigEntryBase entry && entry.BoxedValue is int level)
                return level;
        } catch { }
        return 0;
    }
}
