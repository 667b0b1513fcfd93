/*
 * Keeps per-upgrade charge accounts. Each upgrade holds a grant counter and one wallet per owner,
 * and each wallet records how many charges were issued, how many were used and up to which grant
 * count it has been caught up. Seed creates an upgrade from observed counts, Join adds an owner or
 * catches one up, Purchase catches connected owners up, counts a new grant and credits them, and
 * Spend records cumulative use, with every mutation bumping Revision through Touch. Save and Load
 * convert the state to a flat string-to-int map, Packet and Decode to an eleven-element array, and
 * both loaders reject data that breaks the capacity or range rules.
 */
namespace SharedUpgradesFix;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Host-owned charge custody. Owner ceilings are permanent receipts for the available
/// aggregate issuance. Live membership controls only whether future issuance materializes;
/// it cannot retire a sleeping or transiently missing owner's custody.
/// </summary>
internal sealed class ChargeLedgerModel
{
    /// <summary>
    /// Caps distinct owners across all upgrades and the number of upgrades; together they bound
    /// Save at 3 + 16 + 16*64*3 = 3091 entries, the limit Load checks.
    /// </summary>
    internal const int MaxOwners = 64;
    internal const int MaxUpgrades = 16;

    internal sealed class Wallet
    {
        /// <summary>
        /// Issued is the charge ceiling, Used the cumulative count consumed, and Seen the upgrade's
        /// Grants value this wallet was last caught up to; Issued 5 with Used 2 leaves Remaining 3.
        /// </summary>
        internal int Issued;
        internal int Used;
        internal int Seen;
        internal int Remaining => Math.Max(0, Issued - Used);
    }

    internal sealed class Upgrade
    {
        /// <summary>
        /// Counts purchases of this upgrade; wallets compare it with Seen to find grants they have
        /// not yet been credited for.
        /// </summary>
        internal int Grants;
        internal readonly Dictionary<string, Wallet> Players = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Epoch is set at construction and must be positive to load; Revision counts mutations and is
    /// carried through Save, Packet, Load and Decode.
    /// </summary>
    internal int Epoch, Revision;
    internal readonly Dictionary<string, Upgrade> Upgrades = new(StringComparer.Ordinal);

    internal ChargeLedgerModel(int epoch) => Epoch = epoch;

    // First tracker observation is marked historical; do not infer grants from a missing birth record.
    internal bool Seed(string key,IDictionary<string,int> observed,IEnumerable<string> known)
    {
        // Returns false instead of reseeding, so an existing upgrade's wallets and grant count are
        // never overwritten.
        if(Upgrades.ContainsKey(key)) return false;
        if(Upgrades.Count>=MaxUpgrades) throw new InvalidOperationException("Charge ledger upgrade capacity reached");
        Upgrade u=new Upgrade();
        // Grants starts at the largest observed count, with negatives read as zero: observed {A:2,
        // B:3} gives Grants 3.
        if(observed!=null) foreach(int v in observed.Values) u.Grants=Math.Max(u.Grants,Math.Max(0,v));
        HashSet<string> owners=new HashSet<string>(known??Enumerable.Empty<string>(),StringComparer.Ordinal);
        if(observed!=null) owners.UnionWith(observed.Keys);
        // Checks the combined distinct owner count, new valid owners plus those of other upgrades,
        // before adding anything, so a capacity failure leaves the ledger unchanged.
        if(owners.Where(ValidOwner).Concat(Upgrades.Values.SelectMany(v=>v.Players.Keys)).Distinct(StringComparer.Ordinal).Count()>MaxOwners) throw new InvalidOperationException("Charge ledger player capacity reached");
        foreach(string owner in owners.Where(ValidOwner))
        {
            if(u.Players.Count>=MaxOwners) throw new InvalidOperationException("Charge ledger player capacity reached");
            // With the example above and known {C}, A gets 2, B gets 3 and C gets 0, all with Seen
            // 3, so none of the current grants counts as missing later.
            int count=observed!=null && observed.TryGetValue(owner,out int issued)?Math.Max(0,issued):0;
            u.Players.Add(owner,new Wallet{Issued=count,Seen=u.Grants});
        }
        Upgrades.Add(key,u);Touch();return true;
    }

    // New owners inherit retained receipts for this upgrade, including earlier purchases after their connection.
    // A historical uncertain join also joins an in-progress observed grant; their immutable ceiling still caps it.
    // Trusted membership events alone start exposure.
    internal Wallet Join(string key,string owner,int observed,int cap,bool historical=true)
    {
        // Returns null without changing state for an invalid owner or an unseeded key.
        if(!ValidOwner(owner)||!Upgrades.TryGetValue(key,out Upgrade u)) return null;
        if(!u.Players.TryGetValue(owner,out Wallet w))
        {
            if(u.Players.Count>=MaxOwners||Upgrades.Values.SelectMany(v=>v.Players.Keys).Append(owner).Distinct(StringComparer.Ordinal).Count()>MaxOwners) throw new InvalidOperationException("Charge ledger player capacity reached");
            // A historical newcomer is credited every counted grant, limited by a positive cap,
            // while a non-historical one starts from zero. Grants 3 with cap 2 gives 2, and the
            // observed count can still raise it, so observed 4 yields Issued 4.
            int issued=!historical?0:cap>0?Math.Min(u.Grants,cap):u.Grants;
            w=new Wallet{Issued=Math.Max(Math.Max(0,observed),issued),Seen=u.Grants};u.Players.Add(owner,w);Touch();return w;
        }
        // Missing counts grants since the wallet last caught up; when it is zero nothing changes
        // and Revision is not bumped.
        int missing=Math.Max(0,u.Grants-w.Seen);
        if(missing>0)
        {
            // Never invent credit that no host grant transaction maintained (corruption, future
            // reconnect protocol, or chained grants). Observation alone cannot exceed the exact ceiling.
            int allowance=!historical?0:cap>0?Math.Max(0,cap-w.Remaining):int.MaxValue-w.Issued;
            // Seen advances even when the allowance is zero, so a non-historical join discards
            // missed grants. With a cap, credit stops once Remaining reaches it: Issued 3, Used 2,
            // cap 2 and missing 2 give allowance 1 and Issued 4.
            w.Issued=checked(w.Issued+Math.Min(missing,Math.Min(allowance,int.MaxValue-w.Issued)));w.Seen=u.Grants;Touch();
        }
        return w;
    }

    // Aggregate cap: RPCs already in flight may finish, but no new issuance occurs at cap.
    // Custody is retained independently. Unknown players are included but never authoritative.
    internal void Purchase(string key,IEnumerable<string> connected,Func<string,int> observed,int cap,bool historical=true)
    {
        // The indexer throws if the key was never seeded; invalid and repeated connected ids are
        // dropped, so each owner is credited once.
        Upgrade u=Upgrades[key];string[] players=connected.Where(ValidOwner).Distinct(StringComparer.Ordinal).ToArray();
        // This first pass brings every connected owner up to the current grant count under the
        // caller's historical flag, so the second pass sees exactly one missing grant.
        foreach(string p in players) Join(key,p,observed(p),cap,historical);
        if(u.Grants==int.MaxValue) throw new InvalidOperationException("Charge grant counter overflow");
        // The increment comes after the catch-up pass; done first, that pass would apply the
        // caller's flag to the new grant too.
        u.Grants++;
        // Recorded joiners are non-static: their committed ceilings may roll this upgrade's retained custody.
        foreach(string p in players) Join(key,p,observed(p),cap,true);
        Touch();
    }

    internal bool Spend(string key,string owner,int cumulative)
    {
        // Cumulative must exceed Used and stay within Issued, so a replayed or lower value is
        // refused: with Used 1 and Issued 3, 2 or 3 is accepted, while 1 and 4 are rejected.
        if(!Upgrades.TryGetValue(key,out Upgrade u)||!u.Players.TryGetValue(owner,out Wallet w)||cumulative<=w.Used||cumulative>w.Issued) return false;
        w.Used=cumulative;Touch();return true;
    }

    internal Wallet Get(string key,string owner) => Upgrades.TryGetValue(key,out Upgrade u)&&u.Players.TryGetValue(owner,out Wallet w)?w:null;

    private void Touch()
    {
        // Throws instead of wrapping, so Revision never falls back to a smaller value.
        if(Revision==int.MaxValue) throw new InvalidOperationException("Charge revision overflow");
        Revision++;
    }

    internal static bool ValidOwner(string owner) => !string.IsNullOrWhiteSpace(owner)&&owner.Length<=96;
    /// <summary>
    /// Requires the 13-character "playerUpgrade" prefix, at least one character after it and at
    /// most 128 in total.
    /// </summary>
    internal static bool ValidKey(string key) => key!=null && key.StartsWith("playerUpgrade",StringComparison.Ordinal) && key.Length>13 && key.Length<=128;
    /// <summary>
    /// Base64 output contains no '|', so encoded keys and owners can be joined with '|' in Save and
    /// split back in Load without ambiguity.
    /// </summary>
    private static string Enc(string value)=>Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));

    internal Dictionary<string,int> Save()
    {
        Dictionary<string,int> result=new Dictionary<string,int>(StringComparer.Ordinal){["$schema"]=1,["$epoch"]=Epoch,["$revision"]=Revision};
        foreach(KeyValuePair<string,Upgrade> upgrade in Upgrades)
        {
            // g| rows hold each upgrade's grant count; i|, u| and s| rows share one key|owner
            // suffix and hold issued, used and seen.
            string key=Enc(upgrade.Key);result["g|"+key]=upgrade.Value.Grants;
            foreach(KeyValuePair<string,Wallet> owner in upgrade.Value.Players)
            {
                string id=key+"|"+Enc(owner.Key);result["i|"+id]=owner.Value.Issued;result["u|"+id]=owner.Value.Used;result["s|"+id]=owner.Value.Seen;
            }
        }
        return result;
    }

    internal static bool Load(IDictionary<string,int> data,out ChargeLedgerModel ledger)
    {
        ledger=null;int schema,epoch,revision;
        // 3091 is the largest map Save can produce within the caps; schema must be 1, epoch
        // positive and revision non-negative.
        if(data==null || data.Count>3091 || !data.TryGetValue("$schema",out schema) || schema!=1 || !data.TryGetValue("$epoch",out epoch) || epoch<=0 || !data.TryGetValue("$revision",out revision) || revision<0) return false;
        try
        {
            ChargeLedgerModel loaded=new ChargeLedgerModel(epoch){Revision=revision};
            // Grant rows are read before wallet rows so each wallet can find its upgrade and check
            // Seen against Grants.
            foreach(KeyValuePair<string,int> row in data.Where(kv=>kv.Key.StartsWith("g|",StringComparison.Ordinal)))
            {
                // Invalid Base64 throws FormatException, which the handler below turns into false.
                string key=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(row.Key.Substring(2)));
                if(!ValidKey(key) || row.Value<0 || loaded.Upgrades.Count>=MaxUpgrades || loaded.Upgrades.ContainsKey(key)) return false;
                loaded.Upgrades.Add(key,new Upgrade{Grants=row.Value});
            }
            foreach(KeyValuePair<string,int> row in data.Where(kv=>kv.Key.StartsWith("i|",StringComparison.Ordinal)))
            {
                string[] parts=row.Key.Split('|');if(parts.Length!=3) return false;
                string key=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                string owner=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                string suffix=row.Key.Substring(2);Upgrade u;int used,seen;
                // A wallet row needs its u| and s| partners, Used within 0..Issued and Seen within
                // 0..Grants; the per-upgrade owner cap is checked as rows are added.
                if(!ValidOwner(owner) || !loaded.Upgrades.TryGetValue(key,out u) || u.Players.Count>=MaxOwners || !data.TryGetValue("u|"+suffix,out used) || !data.TryGetValue("s|"+suffix,out seen) || row.Value<0 || used<0 || used>row.Value || seen<0 || seen>u.Grants) return false;
                u.Players.Add(owner,new Wallet{Issued=row.Value,Used=used,Seen=seen});
            }
            // Rejects u| or s| rows that have no matching i| row.
            foreach(string k in data.Keys.Where(k=>k.StartsWith("u|",StringComparison.Ordinal)||k.StartsWith("s|",StringComparison.Ordinal))) if(!data.ContainsKey("i|"+k.Substring(2))) return false;
            // Repeats the cross-upgrade distinct owner limit that Seed and Join enforce.
            if(loaded.Upgrades.Values.SelectMany(v=>v.Players.Keys).Distinct(StringComparer.Ordinal).Count()>MaxOwners) return false;
            ledger=loaded;return true;
        }
        catch(Exception ex) when(ex is FormatException || ex is ArgumentException) { return false; }
    }

    // Serialized order is by upgrade then owner. Indices are interpreted relative to the received arrays.
    internal object[] Packet()
    {
        // Ordinal sorting gives sender and receiver the same key and owner order, so the indices
        // agree.
        string[] keys=Upgrades.Keys.OrderBy(k=>k,StringComparer.Ordinal).ToArray();
        string[] owners=Upgrades.Values.SelectMany(v=>v.Players.Keys).Distinct(StringComparer.Ordinal).OrderBy(o=>o,StringComparer.Ordinal).ToArray();
        List<int> u=new List<int>(),o=new List<int>(),i=new List<int>(),c=new List<int>(),s=new List<int>();
        // Each wallet becomes one row across five parallel arrays: upgrade index, owner index,
        // issued, used and seen.
        for(int a=0;a<keys.Length;a++)foreach(KeyValuePair<string,Wallet> w in Upgrades[keys[a]].Players){u.Add(a);o.Add(Array.IndexOf(owners,w.Key));i.Add(w.Value.Issued);c.Add(w.Value.Used);s.Add(w.Value.Seen);}
        // The layout is schema 1, epoch, revision, keys, grants aligned to keys, owners, then the
        // five row arrays.
        return new object[]{1,Epoch,Revision,keys,keys.Select(k=>Upgrades[k].Grants).ToArray(),owners,u.ToArray(),o.ToArray(),i.ToArray(),c.ToArray(),s.ToArray()};
    }

    internal static bool Decode(object raw,out ChargeLedgerModel ledger)
    {
        ledger=null;
        if(!(raw is object[] data) || data.Length!=11 || !(data[0] is int schema) || schema!=1 || !(data[1] is int epoch) || !(data[2] is int revision)) return false;
        // One-perspective-at-a-time contract: all receipt arrays are relative to this same packet.
        if(epoch<=0 || revision<0 || !(data[3] is string[] keys) || !(data[4] is int[] grants) || !(data[5] is string[] owners) || !(data[6] is int[] upgradeIndex) || !(data[7] is int[] ownerIndex) || !(data[8] is int[] issued) || !(data[9] is int[] used) || !(data[10] is int[] seen) ||
            keys.Length>MaxUpgrades || owners.Length>MaxOwners || grants.Length!=keys.Length || upgradeIndex.Length>MaxOwners*MaxUpgrades || ownerIndex.Length!=upgradeIndex.Length || issued.Length!=upgradeIndex.Length || used.Length!=upgradeIndex.Length || seen.Length!=upgradeIndex.Length ||
            keys.Any(key=>!ValidKey(key)) || owners.Any(owner=>!ValidOwner(owner)) || keys.Distinct(StringComparer.Ordinal).Count()!=keys.Length || owners.Distinct(StringComparer.Ordinal).Count()!=owners.Length || grants.Any(g=>g<0)) return false;
        // The ledger is built only after every shape, length, uniqueness and value check above has
        // passed.
        ChargeLedgerModel loaded=new ChargeLedgerModel(epoch){Revision=revision};
        for(int k=0;k<keys.Length;k++) loaded.Upgrades.Add(keys[k],new Upgrade{Grants=grants[k]});
        for(int r=0;r<upgradeIndex.Length;r++)
        {
            // Indices must fall inside the received arrays and the same ranges as Load apply, with
            // Seen checked against the decoded grant count of the row's upgrade.
            if(upgradeIndex[r]<0 || upgradeIndex[r]>=keys.Length || ownerIndex[r]<0 || ownerIndex[r]>=owners.Length || issued[r]<0 || used[r]<0 || used[r]>issued[r] || seen[r]<0 || seen[r]>grants[upgradeIndex[r]]) return false;
            Upgrade upgrade=loaded.Upgrades[keys[upgradeIndex[r]]]; string owner=owners[ownerIndex[r]];
            // A second row for the same upgrade and owner rejects the whole packet.
            if(upgrade.Players.ContainsKey(owner)) return false;
            upgrade.Players.Add(owner,new Wallet{Issued=issued[r],Used=used[r],Seen=seen[r]});
        }
        ledger=loaded;return true;
    }
}
