/*
 * Keeps one charge pool per upgrade. Each pool holds a shared purchase count (Grants), and each
 * player has a wallet with issued, used and last-seen grant counts. Seed creates a pool, Join adds
 * a player or credits the grants made since their Seen mark, Purchase joins the connected players
 * on both sides of the increment, and Spend commits a player's cumulative usage against their
 * issued budget. Every mutation bumps Revision through Touch. Save/Load map the ledger to a flat
 * string-to-int dictionary and Packet/Decode to a typed array, and both loaders reject input that
 * breaks the limits the mutators keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SharedUpgradesFix;

internal sealed class ChargeLedgerModel {
  /// <summary>
  /// MaxOwners limits distinct players across all upgrades together, not per upgrade, because the
  /// checks in Seed, Join and Load count owners over every pool.
  /// </summary>
  internal const int MaxOwners = 64, MaxUpgrades = 16;
  /// <summary>
  /// Revision starts at zero and rises by one on each change; both serialized forms carry Epoch and
  /// Revision unchanged.
  /// </summary>
  internal int Epoch, Revision;
  internal readonly Dictionary<string, Upgrade> Upgrades =
    new(StringComparer.Ordinal);
  internal ChargeLedgerModel(int epoch) => Epoch = epoch;
  /// <summary>
  /// Returns false without change if the key already exists. Grants starts at the highest observed
  /// value clamped to zero. For example, observed {A:2, B:5} gives Grants 5, wallet A Issued 2,
  /// wallet B Issued 5 and every wallet Seen 5, so a later Join credits only purchases made after
  /// seeding.
  /// </summary>
  internal bool Seed(string key, IDictionary<string, int> observed,
    IEnumerable<string> known) {
    if (Upgrades.ContainsKey(key)) return false;
    if (Upgrades.Count >= MaxUpgrades)
      throw new InvalidOperationException("Charge ledger upgrade capacity reached");
    var u = new Upgrade();
    if (observed != null)
      foreach (var g in observed.Values)
        u.Grants = Math.Max(u.Grants, Math.Max(0, g));
    // Owners named only in known start with Issued 0; blank or over-long ids are skipped rather
    // than rejected.
    var ids = new HashSet<string>(known ?? Enumerable.Empty<string>(),
      StringComparer.Ordinal);
    if (observed != null) ids.UnionWith(observed.Keys);
    // Checked before anything is added, so an over-capacity seed leaves the ledger unchanged.
    if (ids.Where(ValidOwner).Concat(Upgrades.Values
        .SelectMany(ledgerUpgrade => ledgerUpgrade.Players.Keys))
        .Distinct(StringComparer.Ordinal).Count() > MaxOwners)
      throw new InvalidOperationException("Charge ledger player capacity reached");
    foreach (var id in ids.Where(ValidOwner)) {
      if (u.Players.Count >= MaxOwners)
        throw new InvalidOperationException("Charge ledger player capacity reached");
      var issued = observed != null && observed.TryGetValue(id, out var v)
        ? Math.Max(0, v) : 0;
      u.Players.Add(id, new Wallet { Issued = issued, Seen = u.Grants });
    }
    Upgrades.Add(key, u);
    Touch();
    return true;
  }
  /// <summary>
  /// Returns null for an invalid owner or unknown key. A new wallet is marked Seen at the current
  /// Grants and is issued the larger of observed and its historical share. An existing wallet is
  /// credited the grants it missed, limited by cap and historical, and is then marked seen.
  /// </summary>
  internal Wallet Join(string key, string owner, int observed, int cap, bool historical = true) {
    if (!ValidOwner(owner) || !Upgrades.TryGetValue(key, out var u)) return null;
    if (!u.Players.TryGetValue(owner, out var w)) {
      if (u.Players.Count >= MaxOwners || Upgrades.Values.SelectMany(
        ledgerUpgrade => ledgerUpgrade.Players.Keys).Append(owner)
        .Distinct(StringComparer.Ordinal).Count() > MaxOwners)
        throw new InvalidOperationException("Charge ledger player capacity reached");
      // With historical, a new player is owed past grants up to cap, where cap 0 means no limit:
      // Grants 5, cap 3 and observed 1 give Issued 3. Without historical, only observed counts.
      var seen = historical ? cap > 0 ? Math.Min(u.Grants, cap) : u.Grants : 0;
      w = new Wallet { Issued = Math.Max(Math.Max(0, observed), seen), Seen = u.Grants };
      u.Players.Add(owner, w);
      Touch();
      return w;
    }
    // Seen is set to Grants even when nothing is credited, so grants skipped because of cap or
    // historical false are dropped, not held for later.
    var delta = Math.Max(0, u.Grants - w.Seen);
    if (delta > 0) {
      /** A player away for many purchases may inherit only their available headroom; otherwise
      their return would change the total payment already made by connected players. */
      var available = !historical ? 0 : cap > 0 ? Math.Max(0, cap - w.Remaining) : int.MaxValue - w.Issued;
      // With cap 3: Issued 4, Used 2, Seen 1 and Grants 4 give delta 3, Remaining 2 and headroom
      // 1, so Issued becomes 5 and Seen 4. Without a cap the credit is bounded by int.MaxValue -
      // Issued, so the checked add cannot overflow.
      w.Issued = checked(w.Issued + Math.Min(delta, Math.Min(available,
        int.MaxValue - w.Issued)));
      w.Seen = u.Grants;
      Touch();
    }
    return w;
  }
  /// <summary>
  /// Throws KeyNotFoundException for an unknown key; observed is called twice for each owner.
  /// </summary>
  internal void Purchase(string key, IEnumerable<string> connected,
    Func<string, int> observed, int cap, bool historical = true) {
    var u = Upgrades[key];
    var ids = connected.Where(ValidOwner).Distinct(StringComparer.Ordinal).ToArray();
    // This pass uses the caller's historical flag, so missed grants are settled before the
    // increment. The later pass always uses historical and then credits exactly the one new grant,
    // subject to each wallet's cap headroom.
    foreach (var owner in ids) Join(key, owner, observed(owner), cap, historical);
    if (u.Grants == int.MaxValue)
      throw new InvalidOperationException("Charge grant counter overflow");
    u.Grants++;
    /** Join co-payers at their pre-purchase capacity; then every joined co-payer, including a
    just-reconnected player, receives the new grant. */
    foreach (var owner in ids)
      Join(key, owner, observed(owner), cap);
    Touch();
  }
  /** Commit a cumulative spend once.  A stale cumulative value can neither go backwards nor
  spend above the player's issued budget. */
  internal bool Spend(string key, string owner, int cumulative) {
    // With Used 2 and Issued 5, a cumulative of 3 or 5 is accepted and 2 or 6 is rejected; an
    // unknown key or owner also returns false.
    if (!Upgrades.TryGetValue(key, out var u) || !u.Players.TryGetValue(owner, out var w)
        || cumulative <= w.Used || cumulative > w.Issued) return false;
    w.Used = cumulative;
    Touch();
    return true;
  }
  internal Wallet Get(string key, string owner)
    => Upgrades.TryGetValue(key, out var u) && u.Players.TryGetValue(owner, out var w)
      ? w : null;
  /// <summary>
  /// Throws rather than wrapping, so Revision only ever increases.
  /// </summary>
  void Touch() {
    if (Revision == int.MaxValue) throw new InvalidOperationException("Charge revision overflow");
    Revision++;
  }
  internal static bool ValidOwner(string owner) => !string.IsNullOrWhiteSpace(owner)
    && owner.Length <= 96;
  /// <summary>
  /// "playerUpgrade" is 13 characters, so the length test requires a non-empty suffix.
  /// </summary>
  internal static bool ValidKey(string key) => key != null && key
    .StartsWith("playerUpgrade", StringComparison.Ordinal) && key.Length is > 13 and <= 128;
  /// <summary>
  /// Base64 output never contains '|', so the encoded parts can be split back on that separator.
  /// </summary>
  static string Enc(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
  /// <summary>
  /// Rows are "$schema", "$epoch" and "$revision"; "g|&lt;key&gt;" holds Grants; "i|", "u|" and
  /// "s|" followed by "&lt;key&gt;|&lt;owner&gt;" hold each wallet's Issued, Used and Seen. Key and
  /// owner are Base64 encoded.
  /// </summary>
  internal Dictionary<string, int> Save() {
    var data = new Dictionary<string, int>(StringComparer.Ordinal) {
      ["$schema"] = 1, ["$epoch"] = Epoch, ["$revision"] = Revision
    };
    foreach (var kv in Upgrades) {
      var key = Enc(kv.Key);
      data["g|" + key] = kv.Value.Grants;
      foreach (var w in kv.Value.Players) {
        var p = key + "|" + Enc(w.Key);
        data["i|" + p] = w.Value.Issued;
        data["u|" + p] = w.Value.Used;
        data["s|" + p] = w.Value.Seen;
      }
    }
    return data;
  }
  internal static bool Load(IDictionary<string, int> data, out ChargeLedgerModel ledger) {
    ledger = null;
    // The row bound is 16 pools × (3 rows × 64 players + 1 grant row) + 3 header rows = 3091.
    if (data == null || data.Count > MaxUpgrades * (3 * MaxOwners + 1) + 3
        || !data.TryGetValue("$schema", out var schema) || schema != 1
        || !data.TryGetValue("$epoch", out var epoch) || epoch <= 0
        || !data.TryGetValue("$revision", out var revision) || revision < 0) return false;
    // Malformed Base64 raises FormatException and a repeated Add raises ArgumentException; either
    // one makes Load return false.
    try {
      var result = new ChargeLedgerModel(epoch) { Revision = revision };
      // Pools are built first so each wallet row can be matched to its pool; an invalid key,
      // negative grants, a duplicate or more than MaxUpgrades pools fails the load.
      foreach (var kv in data.Where(row => row.Key.StartsWith("g|", StringComparison.Ordinal))) {
        var key = Encoding.UTF8.GetString(Convert.FromBase64String(kv.Key[2..]));
        if (!ValidKey(key) || kv.Value < 0
            || result.Upgrades.Count >= MaxUpgrades
            || result.Upgrades.ContainsKey(key)) return false;
        result.Upgrades.Add(key, new Upgrade { Grants = kv.Value });
      }
      // Each issued row needs matching used and seen rows with 0 ≤ Used ≤ Issued and 0 ≤ Seen ≤
      // the pool's Grants.
      foreach (var kv in data.Where(row => row.Key.StartsWith("i|", StringComparison.Ordinal))) {
        var parts = kv.Key.Split('|');
        if (parts.Length != 3) return false;
        var key = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
        var owner = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
        // payload is the still-encoded "<key>|<owner>", used to find the sibling rows.
        var payload = kv.Key[2..];
        if (!ValidOwner(owner) || !result.Upgrades.TryGetValue(key, out var u)
            || u.Players.Count >= MaxOwners
            || !data.TryGetValue("u|" + payload, out var used)
            || !data.TryGetValue("s|" + payload, out var seen) || kv.Value < 0
            || used < 0 || used > kv.Value || seen < 0 || seen > u.Grants) return false;
        u.Players.Add(owner, new Wallet { Issued = kv.Value, Used = used, Seen = seen });
      }
      /** Used or seen rows without an issued row are rejected. */
      foreach (var extra in data.Keys.Where(key => key.StartsWith("u|", StringComparison.Ordinal)
          || key.StartsWith("s|", StringComparison.Ordinal)))
        if (!data.ContainsKey("i|" + extra[2..])) return false;
      // Distinct owners are counted over all pools, matching the capacity rule of Seed and Join.
      if (result.Upgrades.Values.SelectMany(ledgerUpgrade => ledgerUpgrade.Players.Keys)
          .Distinct(StringComparer.Ordinal).Count() > MaxOwners) return false;
      ledger = result;
      return true;
    } catch (Exception e) when (e is FormatException or ArgumentException) {
      return false;
    }
  }
  /** Rank-aligned arrays are small, typed, and independent of Dictionary key objects. */
  internal object[] Packet() {
    // Upgrade keys and owners are sorted ordinally so the arrays have a deterministic order; each
    // wallet becomes one row across rank, ownerIndex, issued, used and seen.
    var ups = Upgrades.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
    var own = Upgrades.Values.SelectMany(ledgerUpgrade => ledgerUpgrade.Players.Keys)
      .Distinct(StringComparer.Ordinal).OrderBy(owner => owner,
      StringComparer.Ordinal).ToArray();
    var rank = new List<int>();
    var ownerIndex = new List<int>();
    var issued = new List<int>();
    var used = new List<int>();
    var seen = new List<int>();
    for (var u = 0; u < ups.Length; u++)
      foreach (var w in Upgrades[ups[u]].Players) {
        rank.Add(u);
        ownerIndex.Add(Array.IndexOf(own, w.Key));
        issued.Add(w.Value.Issued);
        used.Add(w.Value.Used);
        seen.Add(w.Value.Seen);
      }
    // The eleven entries are schema 1, Epoch, Revision, keys, grants per key, owners, rank, owner
    // index, issued, used and seen, which Decode checks by position and exact array type.
    return [1, Epoch, Revision,
      ups, ups.Select(key => Upgrades[key].Grants).ToArray(), own,
      rank.ToArray(), ownerIndex.ToArray(), issued.ToArray(), used.ToArray(), seen.ToArray()];
  }
  /// <summary>
  /// Rebuilds a ledger from a Packet array, returning false with a null ledger on any failure of
  /// shape, type, length, uniqueness or range.
  /// </summary>
  internal static bool Decode(object raw, out ChargeLedgerModel ledger) {
    ledger = null;
    if (raw is not object[] p || p.Length != 11 || p[0] is not int schema || schema != 1
        || p[1] is not int epoch || epoch <= 0 || p[2] is not int revision || revision < 0
        || p[3] is not string[] ups || p[4] is not int[] grants || p[5] is not string[] own
        || p[6] is not int[] rank || p[7] is not int[] owner || p[8] is not int[] issued
        || p[9] is not int[] used || p[10] is not int[] seen
        || ups.Length > MaxUpgrades || own.Length > MaxOwners || grants.Length != ups.Length
        || rank.Length > MaxUpgrades * MaxOwners || owner.Length != rank.Length
        || issued.Length != rank.Length || used.Length != rank.Length || seen.Length != rank.Length
        || ups.Any(key => !ValidKey(key)) || own.Any(name => !ValidOwner(name))
        || ups.Distinct(StringComparer.Ordinal).Count() != ups.Length
        || own.Distinct(StringComparer.Ordinal).Count() != own.Length
        || grants.Any(grant => grant < 0)) return false;
    var result = new ChargeLedgerModel(epoch) { Revision = revision };
    for (var u = 0; u < ups.Length; u++)
      result.Upgrades.Add(ups[u], new Upgrade { Grants = grants[u] });
    for (var i = 0; i < rank.Length; i++) {
      // Indices must point into ups and own, and each row keeps 0 ≤ used ≤ issued and 0 ≤ seen ≤
      // its pool's grants.
      if (rank[i] < 0 || rank[i] >= ups.Length || owner[i] < 0 || owner[i] >= own.Length
          || issued[i] < 0 || used[i] < 0 || used[i] > issued[i] || seen[i] < 0
          || seen[i] > grants[rank[i]]) return false;
      var u = result.Upgrades[ups[rank[i]]];
      var name = own[owner[i]];
      // A player repeated in the same pool fails the decode instead of throwing on Add.
      if (u.Players.ContainsKey(name)) return false;
      u.Players.Add(name, new Wallet { Issued = issued[i], Used = used[i], Seen = seen[i] });
    }
    ledger = result;
    return true;
  }
  internal sealed class Wallet {
    internal int Issued, Used, Seen;
    /// <summary>
    /// Clamped at zero, so Remaining is never negative.
    /// </summary>
    internal int Remaining => Math.Max(0, Issued - Used);
  }
  /** One charge pool per upgrade; its players follow connected room membership. */
  internal sealed class Upgrade {
    internal int Grants;
    internal readonly Dictionary<string, Wallet> Players =
      new(StringComparer.Ordinal);
  }
}
