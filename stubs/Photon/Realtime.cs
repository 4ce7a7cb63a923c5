// Stand-in for Photon's Photon.Realtime client, with only the members this project calls, over a
// plain in-process stand-in for the Photon server (a game's server is not rebuilt): rooms, players,
// properties, events and the room cache live in memory, shared by every client in the process.
// Each operation changes that shared state at once; a client's callbacks, state changes and events
// reach it only inside its own Service() call, in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, ConnectingToMasterServer, ConnectedToMasterServer, Joining, Joined, Disconnected }

    public enum DisconnectCause { None, DisconnectByClientLogic }

    public enum ReceiverGroup { Others }

    public enum EventCaching { DoNotCache, AddToRoomCacheGlobal }

    public class RaiseEventOptions
    {
        /// <summary>To the others, not cached.</summary>
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers;
        public EventCaching CachingOption;
    }

    /// <summary>
    /// This stub reads none of these fields, whereas Photon uses them for the app id, version,
    /// region, name server, protocol and logging.
    /// </summary>
    public class AppSettings
    {
        public string AppIdRealtime, AppVersion, FixedRegion;
        public bool UseNameServer, EnableProtocolFallback, EnableLobbyStatistics;
        public DebugLevel NetworkLogging;
        public ConnectionProtocol Protocol;
    }

    public class RoomOptions
    {
        /// <summary>0 for no limit.</summary>
        public byte MaxPlayers;
        public bool IsVisible = true;
        /// <summary>
        /// This stub ignores PublishUserId, and every client sees each player's UserId because all
        /// clients share one Player object. Photon gives clients the user ids of other players only
        /// when the room was created with PublishUserId true.
        /// </summary>
        public bool PublishUserId;
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
    }

    public class RegionHandler { }

    public class FriendInfo { }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnJoinedRoom();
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

    /// <summary>One client's player; the same object stands in every client's view of the room.</summary>
    public class Player
    {
        internal readonly LoadBalancingClient Client;
        internal Room Room;

        internal Player(LoadBalancingClient client)
        {
            Client = client;
        }

        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; internal set; }
        public bool IsMasterClient => Room != null && Room.MasterActor == ActorNumber;
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merges into this player's properties, before joining as after.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, object webFlags = null)
        {
            lock (Server.Lock)
            {
                Server.Merge(CustomProperties, propertiesToSet);
                Room?.Notify<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(this, propertiesToSet));
            }
            return true;
        }
    }

    public class Room
    {
        internal readonly byte MaxPlayers;
        internal readonly List<EventData> Cache = new List<EventData>();
        internal int MasterActor;
        internal int LastActor;

        internal Room(string name, byte maxPlayers)
        {
            Name = name;
            MaxPlayers = maxPlayers;
        }

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            lock (Server.Lock)
            {
                Server.Merge(CustomProperties, propertiesToSet);
                Notify<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(propertiesToSet));
            }
            return true;
        }

        public bool SetMasterClient(Player masterClientPlayer)
        {
            lock (Server.Lock)
            {
                MasterActor = masterClientPlayer.ActorNumber;
                Notify<IInRoomCallbacks>(c => c.OnMasterClientSwitched(masterClientPlayer));
            }
            return true;
        }

        internal void Notify<T>(Action<T> callback)
        {
            foreach (Player player in Players.Values)
            {
                player.Client.Post(callback);
            }
        }
    }

    /// <summary>The stand-in server's state, shared by every client in the process.</summary>
    internal static class Server
    {
        internal static readonly object Lock = new object();
        internal static readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();

        internal static void Merge(Hashtable properties, Hashtable changes)
        {
            foreach (DictionaryEntry entry in changes)
            {
                properties[entry.Key] = entry.Value;
            }
        }
    }

    public class LoadBalancingClient
    {
        /// <summary>
        /// In this stub a full room fails with code 1, whereas Photon reports it as
        /// ErrorCode.GameFull, 32765.
        /// </summary>
        private const short GameFull = 1;
        private readonly List<object> _targets = new List<object>();
        private readonly Queue<Action> _pending = new Queue<Action>();
        private ClientState _state;

        public LoadBalancingClient()
        {
            LocalPlayer = new Player(this);
        }

        public event Action<ClientState, ClientState> StateChanged;
        public event Action<EventData> EventReceived;

        public Player LocalPlayer { get; }
        public string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public Room CurrentRoom => LocalPlayer.Room;
        public bool InRoom => CurrentRoom != null;

        public void AddCallbackTarget(object target) => _targets.Add(target);

        public void RemoveCallbackTarget(object target) => _targets.Remove(target);

        /// <summary>Connects with any app id; a client without a user id gets a unique one.</summary>
        public bool ConnectUsingSettings(AppSettings appSettings)
        {
            lock (Server.Lock)
            {
                LocalPlayer.UserId ??= Guid.NewGuid().ToString();
                SetState(ClientState.ConnectingToMasterServer);
                Post<IConnectionCallbacks>(c => c.OnConnected());
                SetState(ClientState.ConnectedToMasterServer);
                Post<IConnectionCallbacks>(c => c.OnConnectedToMaster());
            }
            return true;
        }

        /// <summary>Hands this client what reached it since the last call.</summary>
        public void Service()
        {
            Action[] due;
            lock (Server.Lock)
            {
                due = _pending.ToArray();
                _pending.Clear();
            }
            foreach (Action action in due)
            {
                action();
            }
        }

        /// <summary>
        /// Joins the named room, or creates it with the given options and becomes its master. A room
        /// whose MaxPlayers is reached refuses. The joiner gets the room's cached events after joining.
        /// </summary>
        public bool OpJoinOrCreateRoom(EnterRoomParams enterRoomParams)
        {
            // This stub does not check the connection state and joins at once. Photon refuses the
            // operation and returns false when the client is not connected to the master server.
            lock (Server.Lock)
            {
                string name = enterRoomParams.RoomName;
                bool created = !Server.Rooms.TryGetValue(name, out Room room);
                if (created)
                {
                    room = Server.Rooms[name] = new Room(name, enterRoomParams.RoomOptions.MaxPlayers);
                }
                else if (room.MaxPlayers > 0 && room.Players.Count >= room.MaxPlayers)
                {
                    Post<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(GameFull, "room " + name + " is full"));
                    return true;
                }

                SetState(ClientState.Joining);
                room.Notify<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(LocalPlayer));
                LocalPlayer.ActorNumber = ++room.LastActor;
                LocalPlayer.Room = room;
                room.Players[LocalPlayer.ActorNumber] = LocalPlayer;
                if (created)
                {
                    room.MasterActor = LocalPlayer.ActorNumber;
                    Post<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
                }
                SetState(ClientState.Joined);
                Post<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
                foreach (EventData cached in room.Cache)
                {
                    Post(cached);
                }
            }
            return true;
        }

        /// <summary>
        /// When the master leaves, the remaining player with the lowest actor number becomes master.
        /// An empty room is removed.
        /// </summary>
        public bool OpLeaveRoom(bool becomeInactive, bool sendAuthCookie = false)
        {
            lock (Server.Lock)
            {
                Room room = CurrentRoom;
                if (room == null)
                {
                    return false;
                }

                room.Players.Remove(LocalPlayer.ActorNumber);
                LocalPlayer.Room = null;
                SetState(ClientState.ConnectedToMasterServer);
                Post<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                room.Notify<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(LocalPlayer));
                if (room.Players.Count == 0)
                {
                    Server.Rooms.Remove(room.Name);
                }
                else if (room.MasterActor == LocalPlayer.ActorNumber)
                {
                    room.SetMasterClient(room.Players[room.Players.Keys.Min()]);
                }
            }
            return true;
        }

        /// <summary>Raises to the other players in the room; AddToRoomCacheGlobal also keeps it for late joiners.</summary>
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            lock (Server.Lock)
            {
                if (!InRoom)
                {
                    return false;
                }

                var ev = new EventData { Code = eventCode, CustomData = customEventContent };
                if (raiseEventOptions.CachingOption == EventCaching.AddToRoomCacheGlobal)
                {
                    CurrentRoom.Cache.Add(ev);
                }
                foreach (Player player in CurrentRoom.Players.Values)
                {
                    if (player != LocalPlayer)
                    {
                        player.Client.Post(ev);
                    }
                }
            }
            return true;
        }

        public void Disconnect(DisconnectCause cause = DisconnectCause.DisconnectByClientLogic)
        {
            lock (Server.Lock)
            {
                OpLeaveRoom(false);
                SetState(ClientState.Disconnected);
                Post<IConnectionCallbacks>(c => c.OnDisconnected(cause));
            }
        }

        private void SetState(ClientState state)
        {
            ClientState previous = _state;
            _state = state;
            _pending.Enqueue(() => StateChanged?.Invoke(previous, state));
        }

        internal void Post(EventData ev)
        {
            _pending.Enqueue(() => EventReceived?.Invoke(ev));
        }

        internal void Post<T>(Action<T> callback)
        {
            _pending.Enqueue(() =>
            {
                foreach (T target in _targets.OfType<T>().ToList())
                {
                    callback(target);
                }
            });
        }
    }
}
