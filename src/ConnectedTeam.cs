using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace SharedUpgradesFix;

internal static class ConnectedTeam {
  /** Players are still in the room but briefly have no character.  Keep their last Steam owner so
  a dead-team purchase has the same payer set as the live-team purchase; forget ActorNumbers that
  have really left the room, as they can be reused by another Steam account. */
  static readonly Dictionary<int, string> Ids = new();
  static object _room;
  internal static string[] UpgradeIds(Dictionary<string, int> levels) {
    // Offline, the payer set is just the local Steam ID, or empty when it is unknown.
    if (!SemiFunc.IsMultiplayer()) {
      var local = SemiFunc.PlayerAvatarLocal();
      var id = local == null ? null : SemiFunc.PlayerGetSteamID(local);
      return string.IsNullOrEmpty(id) ? [] : [id];
    }
    // ActorNumbers are per room, so a different room object discards the whole cache.
    if (!ReferenceEquals(_room, PhotonNetwork.CurrentRoom)) {
      _room = PhotonNetwork.CurrentRoom;
      Ids.Clear();
    }
    var players = PhotonNetwork.PlayerList;
    var actors = new HashSet<int>(players.Select(p => p.ActorNumber));
    foreach (var actor in Ids.Keys.Where(actor => !actors.Contains(actor)).ToArray())
      Ids.Remove(actor);
    foreach (var player in SemiFunc.PlayerGetAll()) {
      if (player == null || player.photonView == null
          || !actors.Contains(player.photonView.OwnerActorNr)) continue;
      var id = SemiFunc.PlayerGetSteamID(player);
      if (!string.IsNullOrEmpty(id))
        Ids[player.photonView.OwnerActorNr] = id;
    }
    /** A dead body has no Steam ID right now, but the player is still connected and may be the
    original purchaser.  Receive their co-payment; history prevents a later reconnect from
    counting the same lost purchase twice. */
    var result = new HashSet<string>(StringComparer.Ordinal);
    foreach (var player in players) {
      if (Ids.TryGetValue(player.ActorNumber, out var id)) result.Add(id);
      else if (!string.IsNullOrEmpty(player.UserId)
          && levels != null && levels.ContainsKey(player.UserId)) result.Add(player.UserId);
    }
    // The set drops duplicates when two actors map to one ID. Its order is unspecified.
    return result.ToArray();
  }
}
