// Stand-in for Photon (PUN 2 and its realtime client), the game's networking: one room kept in
// this process. Players join and leave it and one of them is the master client. What RaiseEvent
// sends is kept in PhotonNetwork.Outbox for a caller to read; Deliver hands an event to
// NetworkingClient.EventReceived as if it came from a given actor. PhotonView.RPC records its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string UserId { get; set; }
        public string NickName { get; set; }
        public Player(int actorNumber, string userId, string nickName = null) { ActorNumber = actorNumber; UserId = userId; NickName = nickName; }
    }

    public class Room
    {
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new();
        public int MasterClientId { get; private set; }
        public Room(string name) => Name = name;

        /// <summary>The first player in the room becomes its master client.</summary>
        public void AddPlayer(Player player)
        {
            Players[player.ActorNumber] = player;
            if (MasterClientId == 0) MasterClientId = player.ActorNumber;
        }
        public void RemovePlayer(Player player)
        {
            Players.Remove(player.ActorNumber);
            if (MasterClientId == player.ActorNumber) MasterClientId = Players.Keys.DefaultIfEmpty(0).Min();
        }
        public bool SetMasterClient(Player player)
        {
            if (!Players.ContainsKey(player.ActorNumber)) return false;
            MasterClientId = player.ActorNumber;
            return true;
        }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void OnEvent(EventData data) => EventReceived?.Invoke(data);
    }

    /// <summary>One RaiseEvent call as it left this client.</summary>
    public record RaisedEvent(byte Code, object Content, RaiseEventOptions Options, int Sender);
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static readonly List<RaisedEvent> Outbox = new();

        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom != null && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out var p) ? p : null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => CurrentRoom?.Players.Values.OrderBy(p => p.ActorNumber).ToArray() ?? Array.Empty<Player>();
        public static Player[] PlayerListOthers => PlayerList.Where(p => p != LocalPlayer).ToArray();

        /// <summary>Enters a room as the given local player, who is added to it.</summary>
        public static void JoinRoom(Room room, Player local)
        {
            room.AddPlayer(local);
            CurrentRoom = room; LocalPlayer = local;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Outbox.Add(new RaisedEvent(eventCode, eventContent, raiseEventOptions, LocalPlayer.ActorNumber));
            return true;
        }

        /// <summary>The room hands this client an event that the given actor raised.</summary>
        public static void Deliver(byte code, object content, int senderActor) =>
            NetworkingClient.OnEvent(new EventData { Code = code, CustomData = content, Sender = senderActor });
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly List<PhotonView> Views = new();
        public int ViewID;
        public Player Owner;
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;
        /// <summary>Every RPC this view sent, in order.</summary>
        public readonly List<(string Method, Player Target, object[] Args)> Rpcs = new();

        private void Awake() => Views.Add(this);
        private void OnDestroy() => Views.Remove(this);

        public static PhotonView Find(int viewID) => Views.FirstOrDefault(v => v && v.ViewID == viewID);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            Rpcs.Add((methodName, targetPlayer, parameters));
    }
}
