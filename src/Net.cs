/*
 * Carries the mod's two Photon custom events: a reliable pop-up text sent to one player, and a
 * sync channel whose payloads start with a marker string and a kind name. Register hooks up
 * OnEvent, which checks the marker, routes config and configrequest at once, drops every other
 * sync kind until HostRules.Ready, and turns level tables into dictionaries with Decode. The Send
 * methods build the same object-array layout OnEvent unpacks; state and poolstate are accepted
 * only from the master client.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SharedUpgradesFix;

internal static class Net
{
    private const byte EventCode = 169; // arbitrary, unlikely to collide with the game or other mods
    /// <summary>
    /// Pop-up payloads must begin with this marker or they are ignored.
    /// </summary>
    private const string Magic = "SUPFIX1";
    /// <summary>
    /// Sync events have their own code and marker; every sync payload is laid out as marker, kind,
    /// then data.
    /// </summary>
    private const byte SyncCode = 170; private const string SyncMagic = "SUPFIX2";

    /// <summary>
    /// If subscribing fails, the failure is logged, and both pop-ups and all sync messages go
    /// unhandled.
    /// </summary>
    public static void Register()
    {
        try { PhotonNetwork.NetworkingClient.EventReceived += OnEvent; }
        catch (Exception exception) { Plugin.Log.LogWarning("Couldn't listen for share pop-ups: " + exception.Message); }
    }

    // Send to the target by ActorNumber (their photonView owner).
    public static void SendShared(string steamId, string buyer, string upgrade, int amount)
    {
        PlayerAvatar target = SemiFunc.PlayerAvatarGetFromSteamID(steamId);
        if (target == null) return;
        // For example, an amount of 3 appends (+3); an amount of 1 or less appends nothing.
        string message = buyer + " shared " + upgrade + (amount > 1 ? $" (+{amount})" : "");
        // The local player gets the pop-up directly, subject to ShowPopups, and no event is
        // raised.
        if (target == SemiFunc.PlayerAvatarLocal()) { if (Plugin.ShowPopups.Value) Popups.Show(message); return; }
        Player targetPlayer = target.photonView != null ? target.photonView.Owner : null;
        if (targetPlayer is null || !PhotonNetwork.InRoom) return;
        PhotonNetwork.RaiseEvent(EventCode, new object[] { Magic, message },
            new RaiseEventOptions { TargetActors = new[] { targetPlayer.ActorNumber } }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Sync events are parsed inside a try, so a malformed payload is logged at debug level and
    /// dropped. Pop-up events are shown only when ShowPopups is on and the sender is the master
    /// client.
    /// </summary>
    private static void OnEvent(EventData data)
    {
        if (!PhotonNetwork.InRoom) return;
        if (data.Code == SyncCode)
        {
            try
            {
                if (data.CustomData is not object[] s || s.Length < 3 || s[0] as string != SyncMagic) return;
                // config and configrequest are handled before the Ready check, because a client
                // has to receive the host's rules before anything else can be processed.
                if (s[1] as string == "config" && s.Length == 3) { HostRules.Receive(data.Sender, s[2]); return; }
                if (s[1] as string == "configrequest" && s.Length == 3 && s[2] is int request && request == 1) { HostRules.ReceiveRequest(data.Sender); return; }
                // Every later kind waits until a client holds the host's rules; on the host, Ready
                // is always true.
                if (!HostRules.Ready) return;
                if (s[1] as string == "charges" && s.Length == 3) { ChargeLedger.ReceiveState(data.Sender, s[2]); return; }
                if (s[1] as string == "chargebuy" && s.Length == 3) { ChargeLedger.ReceivePurchase(data.Sender, s[2]); return; }
                if (s[1] as string == "chargespent" && s.Length == 3) { ChargeLedger.ReceiveSpend(data.Sender, s[2]); return; }
                // Report kinds carry marker, kind, id, keys and values; Decode pairs the last two.
                if (s[1] as string == "report" && s.Length == 5 && s[2] is string reportKey) { HighestSync.ReceiveReport(data.Sender, reportKey, Decode(s[3], s[4])); return; }
                if (s[1] as string == "poolreport" && s.Length == 5 && s[2] is string poolReportKey) { TeamContributionSync.ReceiveReport(data.Sender, poolReportKey, Decode(s[3], s[4])); return; }
                // Row batches of at most 32 are accepted only from the master client, and
                // malformed rows are skipped one by one.
                if (s[1] as string == "poolstate" && s.Length == 3 && PhotonNetwork.MasterClient is not null && data.Sender == PhotonNetwork.MasterClient.ActorNumber && s[2] is object[] poolRows && poolRows.Length <= 32)
                {
                    foreach (object row in poolRows) if (row is object[] r && r.Length == 3 && r[0] is string id) TeamContributionSync.ReceiveState(data.Sender, id, Decode(r[1], r[2]));
                    return;
                }
                if (s[1] as string == "pooled" && s.Length == 4) TeamUpgradeDisplay.ReceiveHostTotals(data.Sender, Decode(s[2], s[3]));
                else if (s[1] as string == "state" && PhotonNetwork.MasterClient is not null && data.Sender == PhotonNetwork.MasterClient.ActorNumber)
                {
                    if (s[2] is object[] rows && rows.Length <= 32)
                    {
                        // BeginHostState runs before the rows are read, even if none of them are
                        // well formed.
                        HighestSync.BeginHostState();
                        foreach (object row in rows) if (row is object[] r && r.Length == 3 && r[0] is string id) HighestSync.ReceiveState(id, Decode(r[1], r[2]));
                    }
                }
            }
            catch (Exception e) { Plugin.Debug("State message ignored: " + e.GetBaseException().Message); }
            return;
        }
        if (data.Code != EventCode || !Plugin.ShowPopups.Value) return;
        if (PhotonNetwork.MasterClient is null || data.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
        if (data.CustomData is object[] objects && objects.Length >= 2 && objects[0] as string == Magic && objects[1] is string message) Popups.Show(message);
    }

    /// <summary>
    /// With a null actor list and ReceiverGroup.Others the event reaches every other player; a
    /// non-null list targets only those actors.
    /// </summary>
    internal static void SendConfig(string kind, object payload, int[] actors)
    {
        if (!PhotonNetwork.InRoom) return;
        PhotonNetwork.RaiseEvent(SyncCode, new object[] { SyncMagic, kind, payload },
            new RaiseEventOptions { TargetActors = actors, Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Empty tables are never sent; a null actor list uses Photon's default receivers.
    /// </summary>
    internal static void SendLevels(string kind, string id, System.Collections.Generic.Dictionary<string, int> levels, int[] actors)
    {
        if (!PhotonNetwork.InRoom || levels.Count == 0) return;
        PhotonNetwork.RaiseEvent(SyncCode, new object[] { SyncMagic, kind, id, System.Linq.Enumerable.ToArray(levels.Keys), System.Linq.Enumerable.ToArray(levels.Values) },
            new RaiseEventOptions { TargetActors = actors }, SendOptions.SendReliable);
    }

    internal static void SendStates(object[] rows)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(SyncCode, new object[] { SyncMagic, "state", rows },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    internal static void SendPooledTotals(System.Collections.Generic.Dictionary<string, int> totals)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(SyncCode, new object[] { SyncMagic, "pooled", System.Linq.Enumerable.ToArray(totals.Keys), System.Linq.Enumerable.ToArray(totals.Values) },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }


    internal static void SendPooledStates(object[] rows)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(SyncCode, new object[] { SyncMagic, "poolstate", rows },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Pairs the parallel arrays into a dictionary. It returns an empty one if either array is
    /// missing, has the wrong type, differs in length or is longer than 256. Null keys, keys
    /// without the playerUpgrade prefix and negative values are dropped, and a repeated key keeps
    /// its last value. For example, keys playerUpgradeA and foo with values 2 and 5 give only
    /// playerUpgradeA mapped to 2.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, int> Decode(object keyData, object valueData)
    {
        var result = new System.Collections.Generic.Dictionary<string, int>();
        if (keyData is not string[] keys || valueData is not int[] values || keys.Length != values.Length || keys.Length > 256) return result;
        for (int i = 0; i < keys.Length; i++) if (keys[i] is not null && keys[i].StartsWith("playerUpgrade", StringComparison.Ordinal) && values[i] >= 0) result[keys[i]] = values[i];
        return result;
    }
}
