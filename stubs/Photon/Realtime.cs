// Stand-in for Photon Realtime and ExitGames.Client.Photon: a client that connects, joins, leaves and disconnects at once, with no server.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    using Hashtable = ExitGames.Client.Photon.Hashtable;

    public enum ClientState { PeerCreated, ConnectedToMasterServer, Joined, Disconnected }

    public class FriendInfo { }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public class AppSettings
    {
        public string FixedRegion;
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
    }

    public class RoomOptions
    {
        public bool IsVisible = true;
    }

    public class Player
    {
        internal LoadBalancingClient client;
        public int ActorNumber { get; internal set; } = -1;
        public string NickName { get; set; }
        public string UserId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merges the properties (a null value removes the key) and tells the room's callbacks.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null) return false;
            // Keys of any type are merged here, whereas Photon keeps only string keys of custom
            // properties.
            Props.Merge(CustomProperties, propertiesToSet);
            // The callback runs at once inside this call, whereas in Photon it follows only when
            // the server's property event comes back.
            if (client != null && client.InRoom)
                client.Raise<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }
    }

    public class Room
    {
        internal LoadBalancingClient client;
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool IsOpen { get; set; } = true;

        public Room(string roomName) { Name = roomName; }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player p) ? p : null;

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null) return false;
            Props.Merge(CustomProperties, propertiesToSet);
            client?.Raise<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }
    }

    internal static class Props
    {
        internal static void Merge(Hashtable target, Hashtable changes)
        {
            foreach (KeyValuePair<object, object> kv in changes)
            {
                if (kv.Value == null) target.Remove(kv.Key);
                else target[kv.Key] = kv.Value;
            }
        }
    }

    /// <summary>
    /// A client alone on its own server: connecting to a region, joining or creating a room (as its
    /// only player and master client), leaving and disconnecting all take effect at once and call the
    /// callback targets.
    /// </summary>
    public class LoadBalancingClient
    {
        private readonly List<object> _targets = new List<object>();
        public ClientState State { get; private set; } = ClientState.PeerCreated;
        public string CloudRegion { get; private set; }
        public Room CurrentRoom { get; private set; }
        public Player LocalPlayer { get; }
        public bool InRoom => State == ClientState.Joined && CurrentRoom != null;
        private bool IsConnected => State != ClientState.PeerCreated && State != ClientState.Disconnected;

        public LoadBalancingClient() { LocalPlayer = new Player { client = this }; }

        public void AddCallbackTarget(object target) { if (!_targets.Contains(target)) _targets.Add(target); }
        public void RemoveCallbackTarget(object target) => _targets.Remove(target);

        internal void Raise<T>(Action<T> call)
        {
            foreach (T t in _targets.OfType<T>().ToArray())
                call(t);
        }

        public bool ConnectToRegionMaster(string region)
        {
            // Only the region and state are set, whereas Photon connects asynchronously and
            // reports success through OnConnectedToMaster, which this stub never raises.
            if (IsConnected || string.IsNullOrEmpty(region)) return false;
            CloudRegion = region;
            State = ClientState.ConnectedToMasterServer;
            return true;
        }

        public bool OpJoinOrCreateRoom(EnterRoomParams enterRoomParams)
        {
            if (State != ClientState.ConnectedToMasterServer || string.IsNullOrEmpty(enterRoomParams?.RoomName)) return false;
            // A fresh room is made every time, with the local player as actor 1 and master client,
            // and RoomOptions are ignored. Photon instead joins an existing room of that name when
            // there is one and raises OnCreatedRoom only for the creator.
            Room room = new Room(enterRoomParams.RoomName) { client = this, MasterClientId = 1 };
            LocalPlayer.ActorNumber = 1;
            room.Players[1] = LocalPlayer;
            CurrentRoom = room;
            State = ClientState.Joined;
            Raise<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            Raise<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
            return true;
        }

        public bool OpLeaveRoom(bool becomeInactive, bool sendAuthCookie = false)
        {
            if (!InRoom) return false;
            LeaveRoomLocally();
            State = ClientState.ConnectedToMasterServer;
            Raise<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            return true;
        }

        public void Disconnect()
        {
            if (!IsConnected) return;
            bool wasInRoom = InRoom;
            LeaveRoomLocally();
            State = ClientState.Disconnected;
            CloudRegion = null;
            if (wasInRoom) Raise<IMatchmakingCallbacks>(c => c.OnLeftRoom());
        }

        private void LeaveRoomLocally()
        {
            if (CurrentRoom != null) CurrentRoom.client = null;
            CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            LocalPlayer.CustomProperties.Clear();
        }
    }
}
