// Stand-in for the Photon network library and the relay server of a room, which can't be had here.
// One process plays this PC; the host (the example or a test) plays the server and the other
// players through the members marked "host": joining a room, players entering and leaving, an event
// from a player arriving, and a record of each event this PC raised and to whom.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum EventCaching : byte { DoNotCache = 0 }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
        public EventCaching CachingOption;
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public class Player
    {
        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; } = new();

        //The server merges the change and tells everyone in the room, this PC included.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> entry in propertiesToSet) CustomProperties[entry.Key] = entry.Value;
            PhotonNetwork.Tell(target => target.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        //Host: an event that a player raised reaches this PC.
        public void Receive(byte code, object content, int sender) =>
            EventReceived?.Invoke(new EventData { Code = code, CustomData = content, Sender = sender });
    }
}

namespace Photon.Pun
{
    public sealed record SentEvent(byte Code, object Content, int[] TargetActors);

    public static class PhotonNetwork
    {
        static readonly List<object> Targets = new();
        static readonly List<Player> Others = new();

        public static bool InRoom => LocalPlayer != null;
        public static bool OfflineMode { get; set; }
        public static Player LocalPlayer { get; private set; }
        public static Player[] PlayerListOthers => Others.ToArray();
        public static LoadBalancingClient NetworkingClient { get; } = new();

        public static void AddCallbackTarget(object target) => Targets.Add(target);
        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Sent.Add(new SentEvent(eventCode, eventContent, raiseEventOptions.TargetActors));
            return true;
        }

        internal static void Tell(Action<IInRoomCallbacks> callback)
        {
            foreach (IInRoomCallbacks target in Targets.OfType<IInRoomCallbacks>().ToArray()) callback(target);
        }

        //Host: what this PC raised, oldest first.
        public static readonly List<SentEvent> Sent = new();

        //Host: this PC joins a room as its first player, actor 1.
        public static void JoinRoom() => LocalPlayer ??= new Player(1, true);

        //Host: another player enters the room.
        public static Player Enter(int actorNumber)
        {
            if (actorNumber == 1 || Others.Any(p => p.ActorNumber == actorNumber))
                throw new ArgumentException($"actor {actorNumber} is already in the room");
            Player player = new(actorNumber, false);
            Others.Add(player);
            Tell(target => target.OnPlayerEnteredRoom(player));
            return player;
        }

        //Host: another player leaves the room.
        public static void Leave(int actorNumber)
        {
            Player player = Others.Single(p => p.ActorNumber == actorNumber);
            Others.Remove(player);
            Tell(target => target.OnPlayerLeftRoom(player));
        }
    }
}
