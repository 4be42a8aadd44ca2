// Stand-in for the Photon networking service (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon),
// which is not on this machine: one client in one room. What the client raises for others goes
// into PhotonNetwork.Outbox for the host to read; PhotonNetwork.Receive hands a packet from another
// actor to the registered handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new();
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }

        public bool SetCustomProperties(Hashtable props)
        {
            foreach (var kv in props) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class Room
    {
        public readonly Dictionary<int, Player> Players = new();
        public int MasterClientId;
        public Hashtable CustomProperties { get; } = new();

        public bool SetCustomProperties(Hashtable props)
        {
            foreach (var kv in props) CustomProperties[kv.Key] = kv.Value;
            return true;
        }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            return Players.TryGetValue(id, out var p) ? p : null;
        }
    }

    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>Stand-in only: the host sets the connection, the local player and the room.</summary>
        public static bool IsConnected { get; set; }
        public static Player LocalPlayer { get; set; }
        public static Room CurrentRoom { get; set; }
        public static bool IsConnectedAndReady => IsConnected;
        public static bool InRoom => IsConnected && CurrentRoom != null;
        public static Player MasterClient => InRoom ? CurrentRoom.GetPlayer(CurrentRoom.MasterClientId) : null;
        public static bool IsMasterClient => MasterClient != null && MasterClient == LocalPlayer;

        /// <summary>Every event raised for others, oldest first.</summary>
        public static readonly List<EventData> Outbox = new();
        public static event Action<EventData> EventReceived;

        public static bool RaiseEvent(byte eventCode, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            Outbox.Add(new EventData { Code = eventCode, Sender = LocalPlayer?.ActorNumber ?? 0, CustomData = content });
            return true;
        }

        /// <summary>Stand-in only: an event from another actor arrives.</summary>
        public static void Receive(EventData evt) => EventReceived?.Invoke(evt);
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID;
        public int OwnerActorNr;

        public static PhotonView Find(int viewID) =>
            FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }

    public class PhotonTransformView : UnityEngine.MonoBehaviour { }
}
