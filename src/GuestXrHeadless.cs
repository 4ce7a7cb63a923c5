/*
 * Runs a headless guest client for a Photon Realtime room. StartClient sets the guest's player
 * properties, starts connecting with fixed settings and starts a thread that services the client
 * until a disconnect is handled. Received events are dispatched on that thread to OnEvent, which
 * keeps the latest transform per avatar and passes live data to liveEventCallback. The public
 * methods either read the room's and players' custom properties, or pack their arguments through
 * the event data helpers and raise numbered events to the other clients, cached in the room or
 * not. The room callbacks also try to hand the master client role from this guest to a headset
 * player.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ExitGames.Client.Photon;
using Kiin.Core.API;
using Photon.Realtime;
using Teldalix.GuestXr.Api;
using Teldalix.Network.Core;
using Teldalix.Photon.Helpers;
using Player = Photon.Realtime.Player;
using Hashtable = System.Collections.Hashtable;
using DebugLevel = ExitGames.Client.Photon.DebugLevel;

namespace Teldalix.GuestXr.Library
{
    /// <summary>
    /// Passed as the look-at method to AgentLookAt, which packs it into the event payload.
    /// </summary>
    public enum AnimationMode
    {
        EyesOnly,
        EyesAndHead,
        OriginalPlayback
    }
    
    public enum PlaybackMode
    {
        Looping,
        PingPong,
        Once,
    }

    /// <summary>
    /// Carries the dictionary received in a live data event to liveEventCallback handlers; it is
    /// the received object itself, not a copy.
    /// </summary>
    public class LiveEventArgs : EventArgs
    {
        public Dictionary<object, object> data { get; set; }
    }
    
    public class GuestXrHeadless : IConnectionCallbacks, IGuestXrPublicApi, IMatchmakingCallbacks, IInRoomCallbacks
    {
        /// <summary>
        /// Event codes raised to, or handled from, the other clients in the room; each must match
        /// the code the receiving side switches on.
        /// </summary>
        private const byte PlayerTransformEventCode = 21;
        private const byte LiveDataEventCode = 22;
        private const byte PlayerAvatarSwapEventCode = 5;
        private const byte SwapPlayerWithAgentEventCode = 19;
        private const byte ButtonBoardSpawnEventCode = 26;
        private const byte SetNewAvatarEventCode = 4;
        private const byte AgentDeployedOnAnchorEventCode = 24;
        private const byte AgentDeployedEventCode = 0;
        private const byte MoveDeployedAgentEventCode = 14;
        private const byte DestroyAgentEventCode = 2;
        private const byte ChangeLightEventCode = 5;
        private const byte SetHrtfEventCode = 13;
        private const byte StartAudioRecordingEventCode = 7;
        private const byte StartMuscleRecordingEventCode = 9;
        private const byte StartTrackablesRecordingEventCode = 15;
        private const byte StartRecordingEventCode = 11;
        private const byte StopRecordingEventCode = 12;
        private const byte DeployQuestionnaireEventCode = 3;
        private const byte PlayRecordingsInAgentEventCode = 16;
        private const byte PlayTakeEventCode = 23;
        private const byte SendKiinCommandEventCode = 100;

        /// <summary>
        /// Created with the guest and registered for its callbacks in the constructor; every
        /// network call and callback goes through this client.
        /// </summary>
        private readonly LoadBalancingClient _client = new LoadBalancingClient();
        /// <summary>
        /// Cached events are stored in the room cache globally, so clients that join later still
        /// receive them; both option sets send to the others only, never back to this guest.
        /// </summary>
        private readonly RaiseEventOptions _raiseCacheEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.AddToRoomCacheGlobal };
        /// <summary>
        /// Uncached events reach only the players who are in the room when they are sent.
        /// </summary>
        private readonly RaiseEventOptions _raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.DoNotCache };
        
        /// <summary>
        /// Set in OnConnectedToMaster and cleared in OnDisconnected; only PrintState reads it.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Ends Loop when set; OnDisconnected sets it and StartClient resets it before starting the
        /// thread.
        /// </summary>
        private bool _quit;
        /// <summary>
        /// Holds the latest transform per avatar id. It is written on the service thread in OnEvent
        /// and read by callers of GetTransformData, so each use holds its lock.
        /// </summary>
        private Dictionary<string, AvatarTransformEventData> avatarTransformData;

        /// <summary>
        /// Invoked on the service thread once per live data event with a LiveEventArgs; a slow
        /// handler delays the next Service call.
        /// </summary>
        public EventHandler liveEventCallback;
        
        private Thread _thread;
        /// <summary>
        /// Set when this guest holds the master role and no headset is there to take it;
        /// OnPlayerEnteredRoom clears it once a headset joins and is made master.
        /// </summary>
        private bool _shouldReassignMasterOnNextConnection;

        public GuestXrHeadless()
        {
            // Registering makes the connection, matchmaking and in-room callbacks below fire on
            // whichever thread calls Service.
            _client.AddCallbackTarget(this);
        }

        /// <summary>
        /// The finalizer runs on the finalizer thread at an unknown time, and only once StopClient
        /// has ended the loop thread, which holds this guest until then.
        /// </summary>
        ~GuestXrHeadless()
        {
            _client.Disconnect(DisconnectCause.DisconnectByClientLogic);
            _client.RemoveCallbackTarget(this);
        }

        /// <summary>
        /// Must run before the other methods, because it creates the transform store that OnEvent,
        /// GetTransformData and OnDisconnected lock on.
        /// </summary>
        public void StartClient(string appId, string gameVersion)
        {
            Console.WriteLine("configuring for appid:" + appId + ", gameversion:" + gameVersion);
            
            // The is_guest flag and the player type let other clients, and
            // PlayerDescription.FromPlayer, tell this guest apart from headsets.
            Hashtable h = new Hashtable();
            h["is_guest"] = true;
            h[PhotonPlayerHelper.PlayerTypeKey] = ApplicationClientType.Guest;
            _client.StateChanged += OnStateChange;
            _client.NickName = "The_Guest";
            // Set before connecting, so the properties go with the local player when it joins a
            // room.
            _client.LocalPlayer.SetCustomProperties(h, null, null);

            var connectionData = new AppSettings();
            connectionData.AppVersion = gameVersion;
            connectionData.AppIdRealtime = appId;
            // The region is fixed, so every client has to use the same region to meet in a room.
            connectionData.FixedRegion = "EU";
            connectionData.UseNameServer = true;
            connectionData.EnableProtocolFallback = true;
            connectionData.EnableLobbyStatistics = true;
            connectionData.NetworkLogging = DebugLevel.ERROR;
            connectionData.Protocol = ExitGames.Client.Photon.ConnectionProtocol.Udp;
            // This only starts connecting; progress happens as Loop calls Service, and
            // OnConnectedToMaster reports success.
            _client.ConnectUsingSettings(connectionData);     
            
            _client.EventReceived += OnEvent;

            // Creating the store after attaching OnEvent works because events are dispatched only
            // from Service, which first runs on the new thread.
            avatarTransformData = new Dictionary<string, AvatarTransformEventData>();
            _quit = false;
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // the loop ends on disconnect.
            _thread = new Thread(Loop);
            _thread.Start();
            Console.WriteLine("started thread!");
        }

        /// <summary>
        /// Runs inside Service on the loop thread; event codes other than these two are ignored
        /// here.
        /// </summary>
        void OnEvent(EventData photonEvent)
        {
            switch (photonEvent.Code)
            {
                case PlayerTransformEventCode:
                    // A newer transform replaces the stored one for the same avatar id, so only
                    // the latest is kept: two events for avatar "a" leave just the second.
                    AvatarTransformEventData data = PunEventData.FromData<AvatarTransformEventData>(photonEvent.CustomData);
                    lock (avatarTransformData)
                    {
                        if (!avatarTransformData.ContainsKey(data.AvatarId))
                        {
                            avatarTransformData.Add(data.AvatarId, data);
                        }
                        else
                        {
                            avatarTransformData[data.AvatarId] = data;
                        }
                    }
                    break;
                case LiveDataEventCode:
                    // The sender has to send a Dictionary<object, object>, because this cast is
                    // unchecked.
                    Dictionary<object, object> updates = (Dictionary<object, object>)photonEvent.CustomData;
                    LiveEventArgs liveData = new LiveEventArgs();
                    liveData.data = updates;
                    liveEventCallback?.Invoke(this, liveData);
                    break;
            }
        }
        
        /// <summary>
        /// Services the client about 30 times a second (1000/30 = 33 ms sleep) until _quit is set,
        /// which OnDisconnected does.
        /// </summary>
        private void Loop(Object state)
        {
            while(!_quit)
            {
                // Service sends queued operations and dispatches received events and callbacks on
                // this thread.
                _client.Service();
                Thread.Sleep(1000/30);
            }
        }

        /// <summary>
        /// Disconnects; the loop thread ends once the disconnect is handled.
        /// </summary>
        public void StopClient()
        {
            _client.Disconnect(DisconnectCause.DisconnectByClientLogic);
        }

        public void OnStateChange(ClientState previousState, ClientState newState)
        {
            Console.WriteLine(previousState.ToString() + " -> " + newState.ToString());
        }

        public void PrintState()
        {
            Console.WriteLine(_connected);
        }

        /// <summary>
        /// Raised with the library's default options instead of either field above, and sent
        /// reliably.
        /// </summary>
        public void PlayerAvatarSwap(string player1, string player2)
        {
            Console.WriteLine("swapping " + player1 + " and " + player2);
            
            Hashtable h = new Hashtable();
            h.Add("player1", player1);
            h.Add("player2", player2);
            _client.OpRaiseEvent(PlayerAvatarSwapEventCode, h, RaiseEventOptions.Default, SendOptions.SendReliable);
        }

        public void OnConnected()
        {
            Console.WriteLine("OnConnected");
        }

        /// <summary>
        /// Fires once the client reaches the master server, after which JoinRoom can be used.
        /// </summary>
        public void OnConnectedToMaster()
        {
            Console.WriteLine("OnConnectedToMaster");
            _connected = true;
        }

        /// <summary>
        /// Loop exits on its next check. The stored transforms are dropped, so GetTransformData
        /// returns null until new events arrive.
        /// </summary>
        public void OnDisconnected(DisconnectCause cause)
        {
            Console.WriteLine(String.Format("OnDisconnected {0}", cause));
            _connected = false;
            _quit = true;
            lock (avatarTransformData)
            {
                avatarTransformData.Clear();
            }
        }

        public void OnRegionListReceived(RegionHandler regionHandler)
        {
            Console.WriteLine(String.Format("OnRegionListReceived {0}", regionHandler));   
        }

        public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
        {
        }

        public void OnCustomAuthenticationFailed(string debugMessage)
        {
            Console.WriteLine("OnCustomAuthenticationFailed " + debugMessage);
        }

        /// <summary>
        /// Joins the named room, or creates it if it does not exist; the room options take effect
        /// only when this call creates the room. The room is hidden from lobby listings, and
        /// PublishUserId lets clients read each other's UserId, which GetPlayerInfo,
        /// SwapPlayerWithAgent and the master handover compare.
        /// </summary>
        public void JoinRoom(string roomName, byte maxPlayers)
        {
            Console.WriteLine("joining room " + roomName);
            RoomOptions roomOptions = new RoomOptions();
            roomOptions.MaxPlayers = maxPlayers;
            roomOptions.IsVisible = false;
            roomOptions.PublishUserId = true;
        
            var enterRoomParams = new EnterRoomParams();
            enterRoomParams.RoomName = roomName;
            enterRoomParams.RoomOptions = roomOptions;
            _client.OpJoinOrCreateRoom(enterRoomParams);
        }

        public void LeaveRoom()
        {
            // The first false leaves for good instead of staying in the room as an inactive
            // player.
            _client.OpLeaveRoom(false, false);
        }
        
        /// <summary>
        /// Needs a joined room because it reads CurrentRoom directly; a Lights value that is not a
        /// string array comes back as null from the as cast.
        /// </summary>
        public string[] GetSceneLights()
        {
            if (_client.CurrentRoom.CustomProperties.ContainsKey("Lights"))
            {
                return _client.CurrentRoom.CustomProperties["Lights"] as string[];
            }

            return new string[0];
        }

        /// <summary>
        /// Returns the last transform received for avatarId. When none has arrived, it logs and
        /// returns null after the lock is released.
        /// </summary>
        public AvatarTransformEventData GetTransformData(string avatarId)
        {
            AvatarTransformEventData data;
            lock (avatarTransformData)
            {
                if (avatarTransformData.TryGetValue(avatarId, out data))
                {
                    return data;
                }
            }

            Console.WriteLine("The player or agent id " + avatarId + " was not found in the data");
            return null;
        }
        
        public void OnFriendListUpdate(List<FriendInfo> friendList)
        {
        }
        
        public void OnCreatedRoom()
        {
            Console.WriteLine("created room");
        }

        public void OnCreateRoomFailed(short returnCode, string message)
        {
            Console.WriteLine(String.Format("created room failed {0},{1}", returnCode, message));
        }

        public void OnJoinRoomFailed(short returnCode, string message)
        {
            Console.WriteLine(String.Format("OnJoinRoomFailed {0},{1}", returnCode, message));
        }

        public void OnJoinRandomFailed(short returnCode, string message)
        {
            Console.WriteLine(String.Format("OnJoinRandomFailed {0},{1}", returnCode, message));
        }

        public void OnLeftRoom()
        {
            Console.WriteLine("OnLeftRoom");
        }

        /// <summary>
        /// If this guest is master when it joins, it marks the role to be passed to the next
        /// headset that joins.
        /// </summary>
        public void OnJoinedRoom()
        {
            Console.WriteLine(String.Format("joined room {0} as player {1} master:{2}", _client.CurrentRoom.Name, _client.LocalPlayer.UserId, _client.LocalPlayer.IsMasterClient));
            if (_client.LocalPlayer.IsMasterClient)
            {
                _shouldReassignMasterOnNextConnection = true;
            }
        }

        /*
         * The following methods return data that is stored in the Room shared properties.
         * Sharing this information is critical to get all guests to share the same content, at the right times.
         */

        public string[] GetAudiosFromRoom()
        {
            string[] audios = new string[0];
            // Returns an empty array when not in a room or the key is absent, and null when the
            // stored value is not a string array.
            if (_client.InRoom && _client.CurrentRoom.CustomProperties.ContainsKey("audioRecordings"))
            {
                audios = _client.CurrentRoom.CustomProperties["audioRecordings"] as string[];
            }

            return audios;
        }
        
        public string[] GetMusclesFromRoom()
        {
            // Follows the same rules as GetAudiosFromRoom, for the muscleRecordings key.
            string[] muscles = new string[0];
            if (_client.InRoom && _client.CurrentRoom.CustomProperties.ContainsKey("muscleRecordings"))
            {
                muscles = _client.CurrentRoom.CustomProperties["muscleRecordings"] as string[];
            }

            return muscles;
        }
        
        /// <summary>
        /// Takes is a Hashtable whose values are Hashtables that NetworkTakeHelper decodes. Only
        /// each take's Id is collected, in the Hashtable's enumeration order.
        /// </summary>
        public List<string> GetTakesFromRoom()
        {
            List<string> takes = new List<string>();
            if (_client.InRoom && _client.CurrentRoom.CustomProperties.ContainsKey("Takes"))
            {
                foreach (DictionaryEntry entry in _client.CurrentRoom.CustomProperties["Takes"] as Hashtable)
                {
                    ITakeInfo info = NetworkTakeHelper.FromPhotonHashTable(entry.Value as Hashtable);
                    takes.Add(info.Id);
                }
            }

            return takes;
        }
        
        /// <summary>
        /// Scans the same Takes table and returns the subtakes of the first take whose Id equals
        /// id; an unknown id or a missing table gives an empty array.
        /// </summary>
        public string[] GetSubtakesFromTake(string id)
        {
            string[] subtakes = new string[0];
            if (_client.InRoom && _client.CurrentRoom.CustomProperties.ContainsKey("Takes"))
            {
                foreach (DictionaryEntry entry in _client.CurrentRoom.CustomProperties["Takes"] as Hashtable)
                {
                    ITakeInfo info = NetworkTakeHelper.FromPhotonHashTable(entry.Value as Hashtable);
                    if (info.Id.Equals(id))
                    {
                        return info.Subtakes;
                    }
                }
            }

            return subtakes;
        }

        /// <summary>
        /// Looks up the player's avatar and the agent's avatar and view id, rewrites the agents
        /// room property so that the agent wears the player's avatar, and then tells the others to
        /// swap. If no player matches, playerAvatar stays empty; if no agent's botName matches, id
        /// stays 0 and agentAvatar stays empty.
        /// </summary>
        public void SwapPlayerWithAgent(string playerId, string agentId)
        {
            string playerAvatar = "";
            string agentAvatar = "";
            int id = 0;

            foreach (var player in _client.CurrentRoom.Players.Values)
            {
                if (player.UserId.Equals(playerId))
                {
                    playerAvatar = player.CustomProperties["avatar"] as string;
                    break;
                }
            }

            if (_client.CurrentRoom.CustomProperties.ContainsKey("agents"))
            {
                var agents = _client.CurrentRoom.CustomProperties["agents"] as Hashtable;
                foreach (DictionaryEntry entry in agents)
                {
                    Hashtable agentData = entry.Value as Hashtable;
                    if (agentData["botName"].Equals(agentId))
                    {
                        agentAvatar = agentData["avatarId"] as string;
                        id = (int)agentData["viewId"];
                        break;
                    }
                }

                // The new entry keeps the view id and the name but takes the player's avatar, and
                // it is stored under the key agentId.
                Hashtable newData = new Hashtable()
                {
                    ["viewId"] = id,
                    ["botName"] = agentId,
                    ["avatarId"] = playerAvatar
                };
                agents[agentId] = newData;
                // Setting the whole agents table as a room property shares the change with every
                // client in the room.
                _client.CurrentRoom.SetCustomProperties(new Hashtable() { { "agents", agents } });
            }
            
            // The event is not cached, so only players present now receive it, while the property
            // change above persists.
            object data = SwapAvatarEventData.ToSetPlayerAndAvatarData(playerId, agentId, playerAvatar, agentAvatar);
            SendEvent(SwapPlayerWithAgentEventCode, data);
        }

        public void SpawnButtonBoard(string anchorId, string buttonBoardId, string[] buttonIds)
        {
            object data = SpawnButtonBoardEventData.ToSetSpawnButtonBoardData(anchorId, buttonBoardId, buttonIds);
            SendEvent(ButtonBoardSpawnEventCode, data);
        }

        /// <summary>
        /// Maps each agent's botName to its avatarId; Dictionary.Add throws if two agents share a
        /// botName.
        /// </summary>
        public Dictionary<string, string> GetAgentsInRoom()
        {
            Dictionary<string, string> agentInfo = new Dictionary<string, string>();
            if (_client.CurrentRoom.CustomProperties.ContainsKey("agents"))
            {
                foreach (DictionaryEntry entry in _client.CurrentRoom.CustomProperties["agents"] as Hashtable)
                {
                    Hashtable info = entry.Value as Hashtable;
                    string botName = info["botName"] as string;
                    string avatarId = info["avatarId"] as string;
                    agentInfo.Add(botName, avatarId);
                }
            }

            return agentInfo;
        }

        /*
         * The following methods let the guest interact with the players in the room.
         */
        
        public List<PlayerDescription> GetPlayersList()
        {
            // Each call builds a new snapshot, and the room's players include this guest itself.
            if (!_client.InRoom)
            {
                Console.WriteLine("Player not connected to any room.");
                return new List<PlayerDescription>();
            }
            
            var players = _client.CurrentRoom.Players;
            List<PlayerDescription> playerList = new List<PlayerDescription>();
            foreach (KeyValuePair<int, Player> pair in players)
            {
                playerList.Add(PlayerDescription.FromPlayer(pair.Value));
            }

            return playerList;
        }

        /// <summary>
        /// Searches a fresh snapshot by UserId; returns null when not in a room or when nothing
        /// matches.
        /// </summary>
        public IPlayerInfo GetPlayerInfo(string userId)
        {
            foreach (PlayerDescription player in GetPlayersList())
            {
                if (player.UserId == userId)
                {
                    return player;
                }
            }

            return null;
        }

        public void SetNewAvatar(string playerId, string avatarId)
        {
            object data = ChangeAvatarEventData.ToSetAvatarData(playerId, avatarId);
            // Cached, so players who join later still apply the avatar change.
            SendCachedEvent(SetNewAvatarEventCode, data);
        }

        /// <summary>
        /// A non-empty anchorId selects the on-anchor code; otherwise the plain deploy code is
        /// raised with the same payload. Neither is cached.
        /// </summary>
        public void DeployAgent(string agentId, string avatarID, string animId, int playbackMode, string anchorId, float positionx, float positiony, float positionz, float rotationx, float rotationy, float rotationz, float rotationw)
        {
            object data = DeployAgentEventData.ToDeployAgentData(agentId, avatarID, animId, playbackMode, anchorId, positionx, positiony, positionz, rotationx, rotationy, rotationz, rotationw);
            if (!string.IsNullOrEmpty(anchorId))
            {
                SendEvent(AgentDeployedOnAnchorEventCode, data);
                return;
            }
            SendEvent(AgentDeployedEventCode, data);
        }
        
        public void MoveAgent(string agentId, float positionx, float positiony, float positionz, float rotationx, float rotationy, float rotationz, float rotationw)
        {
            object data = MoveAgentEventData.ToMoveAgentEventData(agentId, positionx, positiony, positionz, rotationx, rotationy, rotationz, rotationw);
            SendEvent(MoveDeployedAgentEventCode, data);
        }

        public void DestroyAgent(string agentId)
        {
            object data = DestroyAgentEventData.ToSetAgentData(agentId);
            SendEvent(DestroyAgentEventCode, data);
        }

        public void SetLight(string lightName, float red, float green, float blue, float alpha)
        {
            // The overloads without fadeTime pass a fade time of 0.
            SetLight(lightName, red, green, blue, alpha, 0);
        }

        public void SetLight(string lightName, float red, float green, float blue, float alpha, float fadeTime)
        {
            object data = ChangeLightColorEventData.ToSetColorData(lightName, red, green, blue, alpha, fadeTime);
            // Cached, so later joiners receive the color change.
            SendCachedEvent(ChangeLightEventCode, data);
        }

        public void SetNewHRTF(string playerId, string hrtfName)
        {
            object data = ChangeHrtfEventData.ToSetHrtfData(playerId, hrtfName);
            // Raised with the default options instead of through SendEvent or SendCachedEvent.
            _client.OpRaiseEvent(SetHrtfEventCode, data, RaiseEventOptions.Default, SendOptions.SendReliable);
        }
        
        public void SetLightIntensity(string lightName, float intensity)
        {
            SetLightIntensity(lightName, intensity, 0);
        }
        
        public void SetLightIntensity(string lightName, float intensity, float fadeTime)
        {
            object data = ChangeLightIntensityEventData.ToSetIntensityData(lightName, intensity, fadeTime);
            SendCachedEvent(ChangeLightEventCode, data);
        }
        
        public void StartAudioRecording()
        {
            // The recording events carry no payload; the event code alone selects the action, and
            // each is cached.
            SendCachedEvent(StartAudioRecordingEventCode, null);
        }

        public void StartMuscleRecording()
        {
            SendCachedEvent(StartMuscleRecordingEventCode, null);
        }

        public void StartTrackablesRecording()
        {
            SendCachedEvent(StartTrackablesRecordingEventCode, null);
        }
        
        public void StartRecording()
        {
            SendCachedEvent(StartRecordingEventCode, null);
        }

        public void StopRecording(string fileName)
        {
            object data = RecordingEventData.ToSetRecordingData(fileName);
            SendCachedEvent(StopRecordingEventCode, data);
        }

        public void AgentLookAt(string agentId, string characterId, AnimationMode lookAtMethod)
        {
            object data = AgentLookAtEventData.ToSetAgentLookAtData(agentId, characterId, lookAtMethod);
            // Uses an event code defined on InRoomEventData instead of a constant in this class.
            SendCachedEvent(InRoomEventData.SetAgentLookAt, data);
        }

        public void DeployQuestionnaire(string playerId, string questionnaire)
        {
            object data = DeployQuestionnaireEventData.ToDeployQuestionnaireData(playerId, questionnaire);
            SendCachedEvent(DeployQuestionnaireEventCode, data);
        }

        public void PlayAudioAndMusclesInAgent(string recordedAudio, string recordedMuscle, string botName, float lerpTime)
        {
            object data = PlayAudioAndMusclesInAgentEventData.ToSetRecordingData(recordedAudio, recordedMuscle, botName, lerpTime);
            SendCachedEvent(PlayRecordingsInAgentEventCode, data);
        }
        
        public void PlayFullTake(string takeName)
        {
            // An empty subtake name is what sets this payload apart from the one PlaySubtake
            // sends.
            object data = PlayTakeEventData.ToSetTakeData(takeName, "");
            SendCachedEvent(PlayTakeEventCode, data);
        }
        
        public void PlaySubtake(string takeName, string subtakeName)
        {
            object data = PlayTakeEventData.ToSetTakeData(takeName, subtakeName);
            SendCachedEvent(PlayTakeEventCode, data);
        }
        
        /// <summary>
        /// Every send in this class is reliable; cached events stay in the room cache for later
        /// joiners.
        /// </summary>
        private void SendCachedEvent(byte eventCode, object evData)
        {
            _client.OpRaiseEvent(eventCode, evData, _raiseCacheEventOptions, SendOptions.SendReliable);
        }

        private void SendEvent(byte eventCode, object evData)
        {
            _client.OpRaiseEvent(eventCode, evData, _raiseEventOptions, SendOptions.SendReliable);
        }

        /// <summary>
        /// Passes the master role to a joining headset only while the flag is set, then clears it,
        /// so each setting of the flag leads to at most one handover here.
        /// </summary>
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            var type = PhotonPlayerHelper.GetPlayerType(newPlayer);
            bool shouldRestoreMasterClient = _shouldReassignMasterOnNextConnection &&
                                             type == ApplicationClientType.Headset;
            Console.WriteLine(String.Format("new player joined, of type {0} ", type));
            
            if (shouldRestoreMasterClient)
            {
                _client.CurrentRoom.SetMasterClient(newPlayer);
                Console.WriteLine("setting new player to " + newPlayer.NickName);
                _shouldReassignMasterOnNextConnection = false;
            }
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        public void SendGenericCommand(string command, string args)
        {
            // Not cached, so only the players present now receive the command.
            SendEvent(SendKiinCommandEventCode, KiinCommandEventData.ToData(command, args));
        }

        /// <summary>
        /// When the role lands on this guest, it passes it at once to a headset found by
        /// GetMasterCandidate; if there is none, it waits for one to join.
        /// </summary>
        public void OnMasterClientSwitched(Player newMasterClient)
        {
            Console.WriteLine("Master client switched to " + newMasterClient.UserId);
            
            if (newMasterClient.UserId == _client.LocalPlayer.UserId)
            {
                Console.WriteLine("I am the new master client");
                var candidate = GetMasterCandidate();
                
                if (candidate != null)
                {
                    _client.CurrentRoom.SetMasterClient(candidate);
                }
                else
                {
                    _shouldReassignMasterOnNextConnection = true;
                }
            }
        }
        
        /// <summary>
        /// Returns the first headset in the room's player collection, or null; other guests are
        /// never chosen.
        /// </summary>
        private Player GetMasterCandidate()
        {
            var players = _client.CurrentRoom.Players.Values;
            foreach (var player in players)
            {
                if (PhotonPlayerHelper.GetPlayerType(player) == ApplicationClientType.Headset)
                {
                    return player;
                }
            }

            return null;
        }
    }
}
