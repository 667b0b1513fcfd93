namespace SharedUpgradesFix.Repeat;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Authenticated presence: a live Photon actor resolves to the SteamID advertised by its avatar and nothing else. PlayerList is
/// the current user-ID snapshot, not a Steam roster or a lifetime participant list. Upgrade keys deliberately have no user-ID key,
/// so a malformed/unauthenticated join cannot borrow an absent retained wallet. In singleplayer only the genuine local avatar remains.
/// </summary>
internal static class ConnectedTeam
{
    private static readonly Dictionary<int,string> Ids=new Dictionary<int,string>();
    private static object _room;

    internal static string[] UpgradeIds(Dictionary<string,int> levels)
    {
        // Singleplayer yields at most the local avatar's SteamID, or nothing if there is no avatar
        // or ID.
        if(!SemiFunc.IsMultiplayer())
        {
            PlayerAvatar local=SemiFunc.PlayerAvatarLocal();
            string self=local==null?null:SemiFunc.PlayerGetSteamID(local);
            return string.IsNullOrEmpty(self)?Array.Empty<string>():new[]{self};
        }
        // Actor numbers are only meaningful within one room, so the cache is cleared when the room
        // object changes.
        if(!ReferenceEquals(_room,PhotonNetwork.CurrentRoom)){_room=PhotonNetwork.CurrentRoom;Ids.Clear();}
        Player[] current=PhotonNetwork.PlayerList;
        HashSet<int> live=new HashSet<int>(current.Select(p=>p.ActorNumber));
        // Entries for departed actors are pruned so that a reused actor number cannot inherit an
        // old SteamID.
        foreach(int stale in Ids.Keys.Where(a=>!live.Contains(a)).ToArray()) Ids.Remove(stale);
        foreach(PlayerAvatar p in SemiFunc.PlayerGetAll())
        {
            // Only avatars owned by an actor in the current list are mapped.
            if(p==null || p.photonView==null || !live.Contains(p.photonView.OwnerActorNr)) continue;
            // User IDs are arbitrary Photon session credentials; PlayerNames remains untrusted display data.
            string id=SemiFunc.PlayerGetSteamID(p); if(!string.IsNullOrEmpty(id)) Ids[p.photonView.OwnerActorNr]=id;
        }
        HashSet<string> connected=new HashSet<string>(StringComparer.Ordinal);
        foreach(Player actor in current)
        {
            string id; if(Ids.TryGetValue(actor.ActorNumber,out id)) connected.Add(id);
            // An upgrade already exists for every present SteamID in vanilla multiplayer.
            // Match only authenticated user IDs that already identify a charged player;
            // display names and arbitrary new Photon ids never create host economic state.
            else if(!string.IsNullOrEmpty(actor.UserId)&&levels!=null&&levels.ContainsKey(actor.UserId)) connected.Add(actor.UserId);
        }
        return connected.ToArray();
    }
}
