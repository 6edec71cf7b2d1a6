/*
 * Runs a client's realtime multiplayer session as a Unity component. Connect asks a lobby over
 * HTTP for a game server, connectToGameServer opens a UDP Cocoon.NetworkConnection, OnConnected
 * authenticates, OnAuth creates or joins a room, and OnJoinGame builds the player list. Connection
 * callbacks are not handled where they are raised: they are queued under _syncRoot and replayed in
 * Update as SendMessage calls, which reach OnConnected, OnResponse, OnEvent and the rest by method
 * name. Each frame Update also pumps the connection and sends serialized state for identities this
 * client may write. Incoming game events run at once only in OnlineState; otherwise they wait in
 * eventWaitingQueue until OnLevelWasLoaded has registered the scene's identities.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

using LitJson;
using LadyBug.Operations;
using RealtimeMultiplayer.Operations.Response;

namespace TOAST.RealTime
{
    [AddComponentMenu("TOAST/Network Manager")]
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>
        /// Prefix for the error logged when subscribing to connection events throws
        /// ExecutionEngineException in connectToGameServer.
        /// </summary>
        private const String IL2CPP_ERROR_MSG = "iOS build requries the IL2CPP";
        /// <summary>
        /// Progresses LEAVEGAME, then CONNECT_ESTABLISHED in OnConnected, AUTH in OnAuth and
        /// JOINGAME in OnJoinGame; Initialize puts it back to LEAVEGAME.
        /// </summary>
        private GameStates _gameState = GameStates.LEAVEGAME;

        //Stats
        private NetworkStats _networkStatistic = new NetworkStats();

        // Connection object for talking with game server through Gconnect library
        private Cocoon.NetworkConnection _connection;

        /// <summary>
        /// Current state object. Update calls its StateUpdate every frame, and
        /// RaisedGameEventHandler checks whether it is an OnlineState to decide between running an
        /// event now and queuing it.
        /// </summary>
        private IGameStateBase _gameStateMachine;

        /// <summary>
        /// When true, Awake keeps only the first instance alive and Initialize marks its GameObject
        /// to survive scene loads.
        /// </summary>
        [SerializeField]
        private bool _dontDestroyOnLoad = true;

        /// <summary>
        /// Sent as ROOM_REOPEN by both createRoom and joinRandomRoom.
        /// </summary>
        [SerializeField]
        private bool _reopen = false;

        /*
         * Lobby address
         */
        [SerializeField]
        private String _url = String.Empty;

        // Access key issued by GConnect
        [SerializeField]
        private String _appkey = String.Empty;
        /// <summary>
        /// Path segment that WaitForRequest puts between the lobby URL and the appkey.
        /// </summary>
        private readonly string _lobbyVersion = "lobby/v1/game/room";
        /// <summary>
        /// Defaults only; WaitForRequest overwrites address and port from the lobby's
        /// gameServerInfo. connectToGameServer parses the address with IPAddress.Parse, so it must
        /// be a numeric IP literal and not a host name.
        /// </summary>
        private String _serverAddress = "127.0.0.1";
        private int _serverPort = 10000;

        // Game Mode (Create, Join, JoinRandom)
        [SerializeField]
        private RoomOperation _roomOperation = RoomOperation.JoinRandom;

        // ID for join room
        [SerializeField]
        private String _roomID = "Reqiured only if Room Operation is Join";

        // User's unique player ID issued by service server
        [SerializeField]
        private String _userID = "Unique userID is reqiured";

        // User's nickname
        [SerializeField]
        private String _nickName = "user Property";

        /*
         * Game server property
         */
        // GameType to look for. (Please refers dashboard app if you don't know this value)
        [SerializeField]
        private String _roomType = "default";

        // Maximun player for a room
        [SerializeField]
        private int _maxPlayer = 2;

        // Name of scene whcich loaded OnConnect
        [SerializeField]
        private String _onlineScene = String.Empty;

        [SerializeField]
        private String _offlineScene = String.Empty;

        /// <summary>
        /// Prefabs that remote Instantiation events may create. OnLevelWasLoaded copies them into
        /// _spawnPrefabCache keyed by their NetworkIdentity.AssetID, so each one needs a
        /// NetworkIdentity component.
        /// </summary>
        [SerializeField]
        private List<GameObject> _spawnPrefabs = new List<GameObject>();

        [SerializeField]
        private Dictionary<string, UnityEngine.Object> spawning = new Dictionary<string, UnityEngine.Object>();

        /*
         * Debugging option
         */
        [SerializeField]
        private Cocoon.LogFilter.FilterLevel _logLevel = Cocoon.LogFilter.FilterLevel.Error;

        /// <summary>
        /// When true and the connection is Onsync, Update copies the connection's statistics into
        /// _networkStatistic every frame.
        /// </summary>
        [SerializeField]
        private bool _showNetworkStats = false;

        /// <summary>
        /// _mtu, _pingInterval, _disconnectTimeout and _channelCount go into the ConnectionConfig
        /// in connectToGameServer. Configure is only called while NetStatus is None, so changing
        /// these while connected does not touch the live connection.
        /// </summary>
        [SerializeField]
        private int _mtu = 1200;

        [SerializeField]
        private int _pingInterval = 1000;

        [SerializeField]
        private int _disconnectTimeout = 3000;

        [SerializeField]
        private int _channelCount = 5;
        /// <summary>
        /// Passed to _connection.Connect together with the appkey.
        /// </summary>
        private Version _version = SDKVersion.Version; //SDK Version

        [SerializeField]
        private int _sentCountAllowance = 5; // number of times we can re-send a reliable command

        [SerializeField]
        private int _warningQueueSize = 100; // each queue should hold N commands before client pushes warnings. The impact is outgoing and ackWaitQueue
        /// <summary>
        /// Channel used by each request built in this class when no SendParameters are supplied; it
        /// is cast to byte at every use.
        /// </summary>
        [SerializeField]
        private int _defaultChannel = 0;

        /// <summary>
        /// Target of SendListener, which calls the GOCallbacks name on it. While null, no
        /// notifications are delivered.
        /// </summary>
        [SerializeField]
        private GameObject _listener;

        private static NetworkManagerHUD _hud;

        /// <summary>
        /// Set in Awake. Update returns at once on any instance that is not this one, so only the
        /// singleton pumps the network and drains its queues.
        /// </summary>
        private static NetworkManager singleton = null;
        
        /// <summary>
        /// Guards _gameObjectMessageQueue: connection callbacks enqueue through
        /// sendGameObjectMessage, and Update dequeues.
        /// </summary>
        private object _syncRoot = new object();
        private Queue<Action> _gameObjectMessageQueue = new Queue<Action>();
        /// <summary>
        /// Game-event actions that arrived before the state machine reached OnlineState.
        /// OnLevelWasLoaded runs them in arrival order when online and clears them when the
        /// connection is None.
        /// </summary>
        private Queue<Action> eventWaitingQueue = new Queue<Action>();

        /// <summary>
        /// Created in OnConnected and set to null in OnDisconnected. OnJoinGame, AddOtherPlayer and
        /// RemoveOtherPlayer call methods on it, so they depend on OnConnected having run first.
        /// </summary>
        internal RoomInfo _roomInfo;

        public String Appkey
        {
            get { return _appkey; }
            set { _appkey = value; }
        }

        public GameStates GameState { get { return _gameState; } set { _gameState = value; } }

        /// <summary>
        /// Reads through _connection, which Initialize creates in Start, so reading it before Start
        /// throws NullReferenceException.
        /// </summary>
        public Cocoon.NetStates NetStatus { get { return _connection.NetStatus; } }

        // UserID is key value for authentification. It may be display name in ORG 
        public String UserID { get { return _userID; } set { _userID = value; } }

        /// <summary>
        /// Null until OnJoinGame. IsMaster checks for null, but UpdateNetworkBehaviour, Destroy,
        /// RPC and RemoveOtherPlayer read LocalPlayer.PlayerNr directly.
        /// </summary>
        public Player LocalPlayer
        {
            get;
            private set;
        }

        public bool IsMaster
        {
            get { return LocalPlayer == null ? false : LocalPlayer.IsMaster; }
        }

        public bool dontDestroyOnLoad
        {
            get { return _dontDestroyOnLoad; }
            set { _dontDestroyOnLoad = value; }
        }

        public String ServerAddress { get { return _serverAddress; } }

        public int ServerPort { get { return _serverPort; } }

        public int MaxPlayer
        {
            get { return _maxPlayer; }
            set { _maxPlayer = value; }
        }

        /// <summary>
        /// Write-only; the value is used as the lobby roomType query parameter and as ROOM_TYPE in
        /// createRoom and joinRandomRoom.
        /// </summary>
        public string RoomType
        {
            set { _roomType = value; }
        }

        public bool Reopen
        {
            get { return _reopen; }
            set { _reopen = value; }
        }

        public String OfflineScene
        {
            get { return _offlineScene; }
            set { _offlineScene = value; }
        }

        public String OnlineScene
        {
            get { return _onlineScene; }
            set { _onlineScene = value; }
        }

        public List<GameObject> SpawnPrefabs
        {
            get { return _spawnPrefabs; }
            set { _spawnPrefabs = value; }
        }

        public Cocoon.LogFilter.FilterLevel LogLevel
        {
            get { return _logLevel; }
            // Also sets the global Cocoon.LogFilter.current, which debugMessageReceived compares
            // against. connectToGameServer applies _logLevel again if the global value was changed
            // elsewhere.
            set
            {
                this._logLevel = value;
                Cocoon.LogFilter.current = this._logLevel;
            }
        }

        ///<summary>MaxPayloadSize</summary>
        public int MTU
        {
            get { return _mtu; }
            set { _mtu = value; }
        }

        ///<summary>PingInterval(millisecond)</summary>
        public int PingInterval
        {
            get { return _pingInterval; }
            set { _pingInterval = value; }
        }

        ///<summary>DisconenctTimeout(millisecond)</summary>
        public int DisconenctTimeout
        {
            get { return _disconnectTimeout; }
            set { _disconnectTimeout = value; }
        }

        public int ChannelCount
        {
            get { return _channelCount; }
            set
            {
                // Values 1 through 31 inclusive are stored. For example, 0 or 32 throws
                // ArgumentException and the previous value stays.
                if (value < 1 || value > 31)
                {
                    throw new ArgumentException("Channel is Out of range [1~30]");
                }

                this._channelCount = value;
            }
        }

        public bool ShowNetworkStats
        {
            get { return _showNetworkStats; }
            set { this._showNetworkStats = value; }
        }

        public NetworkStats NetworkStatistic
        {
            get {
                    // Recreated on demand if it was set to null, so callers always get an object.
                    if (_networkStatistic == null)
                    {
                        _networkStatistic = new NetworkStats();
                    }
                    return _networkStatistic;
                }
        }

        // listener 는 server 가 아닌 client 가 지정합니다.
        public GameObject Listener
        {
            set { _listener = value; }
        }
        /// <summary>
        /// Forwards to the connection, so it requires Start to have created _connection.
        /// </summary>
        public void FetchServerTimestamp()
        {
            _connection.FetchServerTimestamp();
        }


        [SerializeField]
        private bool _advancedConfig;

        /// <summary>
        /// _enableCrc and _maxUnreliableCommands are copied into the ConnectionConfig in
        /// connectToGameServer along with the other settings.
        /// </summary>
        [SerializeField]
        private bool _enableCrc;

        [SerializeField]
        int _maxUnreliableCommands;

        public bool advancedConfig
        {
            get { return _advancedConfig; }
            set { _advancedConfig = value; }
        }

        #region Unity Monobehaviour
        /// <summary>
        /// NetworkUpdate runs every frame to pump the connection. Outgoing state is sent only once
        /// the status is Onsync, so nothing is serialized while the connection is still being set
        /// up.
        /// </summary>
        private void UpdateNetwork()
        {
            _connection.NetworkUpdate();

            if (_connection.NetStatus != Cocoon.NetStates.Onsync)
                return;

            // Traverse and calling this method on all Networkidentites components
            UpdateNetworkBehaviour();
        }

        private void UpdateNetworkBehaviour()
        {
            // Builds every outgoing serialize event first and sends them in a second loop, one
            // RaiseEvent request each.
            List<UpdateEvent> update = new List<UpdateEvent>();
            foreach (var networkIden in NetworkIdentityManager.Networkidentities)
            {
                // An identity is written only if the local player owns it, or if the local player
                // is master and the identity belongs to master without local-player authority.
                // Example: player 2 skips an object owned by player 3, while the master sends a
                // master-owned object whose LocalPlayerAuthority is false.
                NetworkIdentity identity = networkIden.Value;

                //Check permission
                if (identity.OwnerPlayerNr != LocalPlayer.PlayerNr && !(IsMaster && identity.BelongToMaster && !identity.LocalPlayerAuthority))
                    continue;

                foreach (var networkBehav in identity.Behaviors)
                {
                    // Get Behaviors
                    NetworkBehaviour behaviour = networkBehav.Value;
                    
                    // Per-behaviour rate gate: a behaviour that is not due this frame is skipped
                    // without serializing.
                    if (!behaviour.CheckSendRate())
                        continue;

                    Cocoon.Data.DataObject payload = new Cocoon.Data.DataObject();
                    // The behaviour's first serialization gets InitialState true so it can write
                    // its full state. The flag is cleared right after, even when the payload comes
                    // out empty and nothing is sent.
                    behaviour.OnSerialize(payload, behaviour.InitialState);

                    // if not first send, clear initial flag
                    if (behaviour.InitialState)
                        behaviour.InitialState = false;

                    // nothing to send
                    if (payload.Count == 0) continue;

                    // Create event data
                    Cocoon.Data.DataObject eventData = new Cocoon.Data.DataObject();
                    // Serialize events go to Others with CacheOperation.None. Instantiation uses
                    // Add and Destroy uses Remove.
                    eventData.SetInt32((byte)ParameterKey.EVENT, (int)EventCode.Serialize);
                    eventData.SetByte((byte)ParameterKey.RECIEVER_GROUP, (byte)ReceiverGroup.Others);
                    eventData.SetByte((byte)ParameterKey.CACHE_OPERATION, (byte)CacheOperation.None);

                    Cocoon.Data.DataObject args = new Cocoon.Data.DataObject();
                    // The receiver in RaisedGameEventHandler finds the identity by NETWORK_ID and
                    // then the behaviour as identity.Behaviors[NETWORK_BEHAVIOUR_ID], so both IDs
                    // must match on every client.
                    args.SetInt32((byte)EventParameterKey.NETWORK_ID, identity.ID);//NetworkInstanceID
                    args.SetInt32((byte)EventParameterKey.NETWORK_BEHAVIOUR_ID, behaviour.ID);//NetworkBehaviourID
                    args.SetDataObject((byte)EventParameterKey.NETWORK_BEHAVIOUR_DATA, payload);
                    eventData.SetDataObject((byte)ParameterKey.EVENT_DATA, args);

                    // Channel and QoS come from each behaviour, so different behaviours on one
                    // identity may use different channels.
                    update.Add(new UpdateEvent
                    {
                        Payload = eventData,
                        Channel = behaviour.GetNetworkChannel(),
                        Qos = behaviour.GetQoS()
                    });
                }
            }
            foreach (var update_data in update)
            {
                // State updates are always sent unencrypted.
                Cocoon.SendParameters sendParameters = new Cocoon.SendParameters()
                {
                    Channel = update_data.Channel,
                    Encrypted = false,
                    QoS = update_data.Qos

                };
                _connection.SendOperationRequest((Int16)OperationRequestCode.RaiseEvent, update_data.Payload, sendParameters);
            }
        }

        /// <summary>
        /// Only replaces the reference; no exit or enter step runs on the old or new state here.
        /// </summary>
        internal void SwitchState(IGameStateBase state)
        {
            this._gameStateMachine = state;
        }

        private void DestroyNetwork()
        {
            // Does nothing if the connection was never created or is already in None.
            if (_connection == null || _connection.NetStatus == Cocoon.NetStates.None)
                return;

            _connection.Disconnect();
        }

        /// <summary>
        /// The call is deferred: Update later runs SendMessage on this GameObject, so every
        /// component with a method of that name receives it, including this class's OnConnected,
        /// OnResponse and the like. With DontRequireReceiver, a name nobody implements is ignored.
        /// </summary>
        public void sendGameObjectMessage(String method)
        {
            lock (_syncRoot)
            {
                _gameObjectMessageQueue.Enqueue(() => this.SendMessage(method, SendMessageOptions.DontRequireReceiver));
            }
        }

        public void sendGameObjectMessage(String method, params object[] objs)
        {
            lock (_syncRoot)
            {
                _gameObjectMessageQueue.Enqueue(()=> {
                    // A single argument is passed by itself so receivers with one parameter, such
                    // as OnEvent(object), get the object. Null or any other count passes the array
                    // itself. Example: statusChanged passes one message string, so
                    // OnFailedToConnect receives that string.
                    if (objs != null && objs.Length == 1)
                    {
                        this.SendMessage(method, objs[0], SendMessageOptions.DontRequireReceiver);
                    }
                    else
                    {
                        this.SendMessage(method, objs, SendMessageOptions.DontRequireReceiver);
                    }
                });
            }
        }

        private void sendJoinMessage(byte playerNum)
        {
            // Notifies every behaviour of every registered identity, whoever owns it.
            iterateAllBehaviour(delegate (NetworkBehaviour b) {
                b.OnJoinedRoom(playerNum);
            });
        }

        private void sendLeaveMessage(byte playerNum, byte newMasterNum)
        {
            iterateAllBehaviour(delegate (NetworkBehaviour b) {
                b.OnLeavedRoom(playerNum, newMasterNum);
            });
        }

        private void iterateAllBehaviour(Action<NetworkBehaviour> action)
        {
            foreach (var networkIdentity in NetworkIdentityManager.Networkidentities.Values)
            {
                foreach (var networkBehaviour in networkIdentity.Behaviors.Values)
                {
                    action(networkBehaviour);
                }
            }
        }

        /// <summary>
        /// Maps AssetID to prefab. OnLevelWasLoaded rebuilds it; an Instantiation event whose asset
        /// ID is missing here spawns nothing.
        /// </summary>
        private Dictionary<string, GameObject> _spawnPrefabCache = new Dictionary<string, GameObject>();
        #endregion

        #region Which Gconnect genertaed based on Unity SendMessage method, developer may override these methods
        /// <summary>
        /// Uses the enum name as the method name and passes no argument to the listener.
        /// </summary>
        private void SendListener(GOCallbacks callback)
        {
            if (_listener != null) _listener.SendMessage(callback.ToString(), SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>
        /// Connect to game server using settings which is fetched from the lobby server
        /// </summary>
        public void Connect()
        {
            // Returns at once; the lobby request runs as a coroutine, and its result reaches the
            // listener later as OnConnected or OnFailedToConnect.
            StartCoroutine(WaitForRequest());
        }

        private System.Collections.IEnumerator WaitForRequest()
        {
            // Query Params
            if (_url.LastIndexOf('/') + 1 == _url.Length)
            {
                _url = _url.Substring(0, _url.LastIndexOf('/'));
            }
            // The request path is lobby URL, lobby version, appkey and userID, with roomType as a
            // query parameter.
            String request = String.Format("{0}/{1}/{2}/{3}?roomType={4}&", _url, _lobbyVersion, _appkey, _userID, _roomType);
            WWW www = new WWW(request);
            Debug.Log("Lobby Request: " + _url);

            // The coroutine resumes on a later frame once the request finishes; the code below
            // then runs on the main thread.
            yield return www;
            if (www.error == null)
            {
                try
                {
                    // A missing header or gameServerInfo key, or a value of the wrong type, throws
                    // into the catch below, which also reports OnFailedToConnect.
                    JsonData data = JsonMapper.ToObject(www.text);
                    int resultCode = (int)data["header"]["resultCode"];
                    string message = (string)data["header"]["resultMessage"];
                    bool successful = (bool)data["header"]["successful"];
                    if (successful)
                    {
                        _serverAddress = (string)data["gameServerInfo"]["ip"];
                        // The port arrives as a string; text that is not a number throws
                        // FormatException and ends in the catch.
                        _serverPort = System.Convert.ToInt32((string)data["gameServerInfo"]["port"]);
                        _roomID = (string)data["gameServerInfo"]["roomID"];
                        // Runs before the IP is logged. An exception from connectToGameServer,
                        // such as an unparsable address, is also caught below and reported as a
                        // failed connection.
                        connectToGameServer();
                        Debug.Log(string.Format("IP: {0}, Port: {1}", _serverAddress, _serverPort));
                    }
                    else
                    {
                        Debug.LogError(string.Format("Failed to get server address : {0}:{1}", resultCode, message));

                        // The listener gets OnFailedToConnect on each of the three failure paths:
                        // unsuccessful header, exception, or HTTP error.
                        SendListener(GOCallbacks.OnFailedToConnect);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogErrorFormat("Exception [{0}] : {1}\n{2}", ex, ex.Message, www.text);

                    SendListener(GOCallbacks.OnFailedToConnect);
                }
            }
            else
            {
                Debug.LogError(string.Format("Http Error : {0}", www.error));

                SendListener(GOCallbacks.OnFailedToConnect);
            }
        }

        /// <summary>
        /// Connect directly with game server, regardless of Lobby
        /// </summary>
        internal void connectToGameServer()
        {
            // Compares the exact type, so any state other than BeginState, including a subclass of
            // it, is replaced with a new BeginState.
            if (_gameStateMachine == null || _gameStateMachine.GetType() != typeof(BeginState))
            {
                SwitchState(new BeginState(this));
            }

            // Runs on every call, even when the connection turns out to be busy and nothing is
            // opened.
            NetworkIdentityIDs.Init();

            if (Cocoon.LogFilter.current != _logLevel)
                LogLevel = _logLevel;

            // A new connection is opened only from None. Otherwise, for example on a second
            // Connect while already connecting, the call only logs a warning.
            if (_connection.NetStatus == Cocoon.NetStates.None)
            {
                System.Net.IPAddress ipaddr = System.Net.IPAddress.Parse(this._serverAddress);
                System.Net.IPEndPoint ipend = new System.Net.IPEndPoint(ipaddr, _serverPort);

                //Configure connection here
                Cocoon.ConnectionConfig initConfig = new Cocoon.ConnectionConfig
                {
                    ChannelCount = _channelCount,
                    DisconnectionTimeout = _disconnectTimeout,
                    IsCrcEnabled = _enableCrc,
                    MaxUnreliableCommands = _maxUnreliableCommands,
                    MTUSize = _mtu,
                    PingInterval = _pingInterval,
                    SentCountAllowance = _sentCountAllowance,
                    WarningQueueSize = _warningQueueSize
                };
                // Configuration is applied before Connect, the only point at which these settings
                // reach the connection.
                _connection.Configure(initConfig);

                try
                {
                    //Register Event callback to be fired from Cocoon.NetworkConnection
                    _connection.DebugMessageReceived -= debugMessageReceived;
                    // Removing each handler before adding it leaves exactly one subscription per
                    // handler across repeated connects; removing a handler that was never added
                    // does nothing in C# events.
                    _connection.StatusChanged -= statusChanged;
                    _connection.OperationResponseReceived -= operationResponseReceived;
                    _connection.OperationEventReceived -= operationEventReceived;
                    _connection.DebugMessageReceived += debugMessageReceived;
                    _connection.StatusChanged += statusChanged;
                    _connection.OperationResponseReceived += operationResponseReceived;
                    _connection.OperationEventReceived += operationEventReceived;
                }
                catch (ExecutionEngineException e)
                {
                    // The error is logged and execution continues to Connect, which then runs
                    // without the handlers that failed to subscribe.
                    Debug.LogErrorFormat("{0} [{1}] : {2}", IL2CPP_ERROR_MSG, e, e.Message);
                }

                //Connection!!
                _connection.Connect(ipend, _appkey, _version, System.Net.Sockets.ProtocolType.Udp);
            }
            else
            {
                Debug.LogWarning("NetState: " + _connection.NetStatus.ToString());
            }
        }

        /// <summary>
        /// These connection handlers only enqueue; the work happens in OnEvent, OnResponse and the
        /// others when Update drains the queue.
        /// </summary>
        private void operationEventReceived(Cocoon.Data.OperationEvent eventData)
        {
            sendGameObjectMessage(GOCallbacks.OnEvent.ToString(), eventData);
        }

        private void operationResponseReceived(Cocoon.Data.OperationResponse response)
        {
            sendGameObjectMessage(GOCallbacks.OnResponse.ToString(), response);
        }

        private void debugMessageReceived(Cocoon.LogFilter.FilterLevel level, String message)
        {
            // Forwarded only when the current filter value is less than or equal to the message's
            // level.
            if (Cocoon.LogFilter.current <= level)
            {
                sendGameObjectMessage(GOCallbacks.OnDebugMessage.ToString(), message);
            }
        }

        private void statusChanged(Cocoon.StatusCode statusCode, String message)
        {
            switch (statusCode)
            {
                // Each of the three disconnect codes maps to OnDisconnected with the message. The
                // queue-limit, send/receive exception and timeout codes map to OnWarning. Any
                // other code is dropped.
                case Cocoon.StatusCode.Connected: sendGameObjectMessage(GOCallbacks.OnConnected.ToString()); break;
                case Cocoon.StatusCode.ConnectFailed: sendGameObjectMessage(GOCallbacks.OnFailedToConnect.ToString(), message); break;
                case Cocoon.StatusCode.ServerTimeAvailable: sendGameObjectMessage(GOCallbacks.OnServerTimeAvailable.ToString()); break;
                case Cocoon.StatusCode.Disconnected: sendGameObjectMessage(GOCallbacks.OnDisconnected.ToString(), message); break;
                case Cocoon.StatusCode.DisconnectByServerReasonUnknown: sendGameObjectMessage(GOCallbacks.OnDisconnected.ToString(), message); break;
                case Cocoon.StatusCode.DisconnectByServerLogic: sendGameObjectMessage(GOCallbacks.OnDisconnected.ToString(), message); break;
                case Cocoon.StatusCode.SendReliableQueueLimitReached: sendGameObjectMessage(GOCallbacks.OnWarning.ToString(), message); break;
                case Cocoon.StatusCode.SendAckQueueLimitReached: sendGameObjectMessage(GOCallbacks.OnWarning.ToString(), message); break;
                case Cocoon.StatusCode.ReceivedReliableQueueLimitReached: sendGameObjectMessage(GOCallbacks.OnWarning.ToString(), message); break;
                case Cocoon.StatusCode.ExceptionOnReceive: sendGameObjectMessage(GOCallbacks.OnWarning.ToString(), message); break;
                case Cocoon.StatusCode.ExceptionOnSend: sendGameObjectMessage(GOCallbacks.OnWarning.ToString(), message); break;
                // A timeout is reported as OnWarning, not OnDisconnected.
                case Cocoon.StatusCode.TimeoutDisconnect:
                    sendGameObjectMessage(GOCallbacks.OnWarning.ToString(), message); break;
                default: break;
            }
        }
        #endregion

        #region Core methods based on Gconnect
        public void Disconnect()
        {
            // Calls the connection directly, with no status check as in DestroyNetwork.
            _connection.Disconnect();
        }

        /// <summary>
        /// Returns false without sending unless Onsync; otherwise it returns the result of
        /// SendOperationRequest. The event is cached with CacheOperation.Add and handled on
        /// receivers by the Instantiation case of RaisedGameEventHandler.
        /// </summary>
        internal bool Instantiate(byte owner, String assetID, int identityID, Vector3 position, Quaternion rotation, Cocoon.SendParameters sendParameters = null)
        {
            if (_connection.NetStatus != Cocoon.NetStates.Onsync)
                return false;

            Cocoon.Data.DataObject eventData = new Cocoon.Data.DataObject();
            eventData.SetInt32((byte)ParameterKey.EVENT, (int)EventCode.Instantiation);
            eventData.SetByte((byte)ParameterKey.RECIEVER_GROUP, (byte)ReceiverGroup.Others);
            eventData.SetByte((byte)ParameterKey.CACHE_OPERATION, (byte)CacheOperation.Add);

            Cocoon.Data.DataObject evArgs = new Cocoon.Data.DataObject();
            evArgs.SetString((byte)EventParameterKey.NETWORK_ASSETID, assetID);
            evArgs.SetInt32((byte)EventParameterKey.NETWORK_ID, identityID);
            // Sent as float arrays; the receiver rebuilds them with ToVector3 and ToQuaternion.
            evArgs.SetFloats((byte)EventParameterKey.POSITION, position.ToArray());
            evArgs.SetFloats((byte)EventParameterKey.ROTATION, rotation.ToArray());
            evArgs.SetByte((byte)EventParameterKey.OWNER, owner);
            // BELONGTO_MASTER is true only when the given owner equals Player.MasterNr.
            evArgs.SetBoolean((byte)EventParameterKey.BELONGTO_MASTER, owner == Player.MasterNr);
            eventData.SetDataObject((byte)ParameterKey.EVENT_DATA, evArgs);

            if (sendParameters == null)
            {
                // Default: default channel, reliable, unencrypted.
                sendParameters = new Cocoon.SendParameters()
                {
                    Channel = (byte)_defaultChannel,
                    Encrypted = false,
                    QoS = Cocoon.QosType.Reliable
                };
            }

            return _connection.SendOperationRequest((Int16)OperationRequestCode.RaiseEvent, eventData, sendParameters);
        }

        internal bool Destroy(NetworkIdentity identity, int time = 0, Cocoon.SendParameters sendParameters = null)
        {
            // Sends only for master-owned identities when the local player is master, or for
            // identities the local player owns; otherwise it returns false without sending. Unlike
            // Instantiate and RPC, it does not check the connection status.
            if ((identity.BelongToMaster && IsMaster) ||
                identity.OwnerPlayerNr == LocalPlayer.PlayerNr) // Permission check
            {
                Cocoon.Data.DataObject eventData = new Cocoon.Data.DataObject();
                eventData.SetInt32((byte)ParameterKey.EVENT, (int)EventCode.Destroy);
                eventData.SetByte((byte)ParameterKey.RECIEVER_GROUP, (byte)ReceiverGroup.Others);
                eventData.SetByte((byte)ParameterKey.CACHE_OPERATION, (byte)CacheOperation.Remove);

                Cocoon.Data.DataObject evArgs = new Cocoon.Data.DataObject();
                evArgs.SetInt32((byte)EventParameterKey.NETWORK_ID, identity.ID);
                // Delay in milliseconds. The receiver divides by 1000, so 1500 becomes a 1.5
                // second Object.Destroy delay.
                evArgs.SetInt32((byte)EventParameterKey.DESTROY_TIME, time);
                // Receivers compare this with their own record of the owner and reject the destroy
                // on a mismatch.
                evArgs.SetByte((byte)EventParameterKey.OWNER, identity.OwnerPlayerNr);
                eventData.SetDataObject((byte)ParameterKey.EVENT_DATA, evArgs);

                if (sendParameters == null)
                {
                    // Unlike the other default parameters in this region, destroy requests default
                    // to encrypted.
                    sendParameters = new Cocoon.SendParameters()
                    {
                        Channel = (byte)_defaultChannel,
                        Encrypted = true,
                        QoS = Cocoon.QosType.Reliable
                    };
                }


                return _connection.SendOperationRequest((Int16)OperationRequestCode.RaiseEvent, eventData, sendParameters);
            }
            return false;
        }

        /// <summary>
        /// Returns false unless Onsync. The receiver calls SendMessage with methodName on the
        /// identity's GameObject, passing parameters only when the object is not empty.
        /// </summary>
        internal bool RPC(NetworkIdentity identity, String methodName, Cocoon.Data.DataObject parameters,CacheOperation cache, byte[] playerNrs = null, ReceiverGroup receiverGroup = ReceiverGroup.Others, Cocoon.SendParameters sendParameters = null)
        {
            if (_connection.NetStatus != Cocoon.NetStates.Onsync)
                return false;
            byte owner = identity.BelongToMaster ? Player.MasterNr : LocalPlayer.PlayerNr;

            Cocoon.Data.DataObject eventData = new Cocoon.Data.DataObject();
            eventData.SetInt32((byte)ParameterKey.EVENT, (int)EventCode.RPC);
            
            // An explicit player list takes the place of the receiver group; only one of the two
            // keys is written.
            if (playerNrs != null)
            {
                eventData.SetBytes((byte)ParameterKey.RECIEVER_LIST, playerNrs);
            }
            else
            {
                eventData.SetByte((byte)ParameterKey.RECIEVER_GROUP, (byte)receiverGroup);
            }

            // The caller's cache operation is passed through, so an RPC can be stored by the
            // server and later removed with RemoveRPC.
            eventData.SetByte((byte)ParameterKey.CACHE_OPERATION, (byte)cache);

            Cocoon.Data.DataObject evArgs = new Cocoon.Data.DataObject();
            evArgs.SetInt32((byte)EventParameterKey.NETWORK_ID, identity.ID);
            evArgs.SetString((byte)EventParameterKey.NETWORK_BEHAVIOURID, methodName);
            evArgs.SetDataObject((byte)EventParameterKey.DATA, parameters);
            eventData.SetDataObject((byte)ParameterKey.EVENT_DATA, evArgs);
            
            if (sendParameters == null)
            {
                sendParameters = new Cocoon.SendParameters()
                {
                    Channel = (byte)_defaultChannel,
                    Encrypted = false,
                    QoS = Cocoon.QosType.Reliable
                };
            }
            
            return _connection.SendOperationRequest((Int16)OperationRequestCode.RaiseEvent, eventData, sendParameters);
        }

        /// <summary>
        /// Returns false unless Onsync. It sends ReceiverGroup.None with CacheOperation.Remove,
        /// keyed by identity ID and method name, the same keys RPC writes.
        /// </summary>
        internal bool RemoveRPC(NetworkIdentity identity, String methodName, Cocoon.SendParameters sendParameters = null)
        {
            if (_connection.NetStatus != Cocoon.NetStates.Onsync)
                return false;

            byte owner = identity.BelongToMaster ? Player.MasterNr : LocalPlayer.PlayerNr;

            Cocoon.Data.DataObject eventData = new Cocoon.Data.DataObject();
            eventData.SetInt32((byte)ParameterKey.EVENT, (int)EventCode.RemoveRPC);
            eventData.SetByte((byte)ParameterKey.RECIEVER_GROUP, (byte)ReceiverGroup.None);
            eventData.SetByte((byte)ParameterKey.CACHE_OPERATION, (byte)CacheOperation.Remove);

            Cocoon.Data.DataObject evArgs = new Cocoon.Data.DataObject();
            evArgs.SetInt32((byte)EventParameterKey.NETWORK_ID, identity.ID);
            evArgs.SetString((byte)EventParameterKey.NETWORK_BEHAVIOURID, methodName);
            eventData.SetDataObject((byte)ParameterKey.EVENT_DATA, evArgs);

            if (sendParameters == null)
            {
                sendParameters = new Cocoon.SendParameters()
                {
                    Channel = (byte)_defaultChannel,
                    Encrypted = false,
                    QoS = Cocoon.QosType.Reliable
                };
            }

            return _connection.SendOperationRequest((Int16)OperationRequestCode.RaiseEvent, eventData, sendParameters);
        }

        /// <summary>
        /// Has no status check. It is addressed to the master client for master-owned identities
        /// and otherwise to the current owner alone. The requester's number travels under
        /// USER_NUMBER, and a receiver that grants the request replies with TransferOwnership.
        /// </summary>
        internal bool RequestOwnership(NetworkIdentity identity)
        {
            Cocoon.Data.DataObject eventData = new Cocoon.Data.DataObject();
            eventData.SetInt32((byte)ParameterKey.EVENT, (int)EventCode.RequestOwnership);

            if (identity.BelongToMaster)
            {
                eventData.SetByte((byte)ParameterKey.RECIEVER_GROUP, (byte)ReceiverGroup.MasterClient);
            }
            else
            {
                // For send master
                byte[] playerNrs = { identity.OwnerPlayerNr };
                eventData.SetBytes((byte)ParameterKey.RECIEVER_LIST, playerNrs);
            }

            eventData.SetByte((byte)ParameterKey.CACHE_OPERATION, (byte)CacheOperation.None);

            Cocoon.Data.DataObject evArgs = new Cocoon.Data.DataObject();
            evArgs.SetInt32((byte)EventParameterKey.NETWORK_ID, identity.ID);
            evArgs.SetByte((byte)ParameterKey.USER_NUMBER, LocalPlayer.PlayerNr);
            eventData.SetDataObject((byte)ParameterKey.EVENT_DATA, evArgs);

            Cocoon.SendParameters sendParameters = new Cocoon.SendParameters()
            {
                Channel = (byte)_defaultChannel,
                Encrypted = false,
                QoS = Cocoon.QosType.Reliable
            };

            return _connection.SendOperationRequest((Int16)OperationRequestCode.RaiseEvent, eventData, sendParameters);
        }

        /// <summary>
        /// Sent to ReceiverGroup.All with CacheOperation.Update. Receivers set the owner and give
        /// LocalPlayerAuthority to any owner except the master.
        /// </summary>
        internal bool TransferOwnership(NetworkIdentity identity, byte newOwner)
        {
            Cocoon.Data.DataObject eventData = new Cocoon.Data.DataObject();
            eventData.SetInt32((byte)ParameterKey.EVENT, (int)EventCode.TransferOwnership);
            eventData.SetByte((byte)ParameterKey.RECIEVER_GROUP, (byte)ReceiverGroup.All);
            eventData.SetByte((byte)ParameterKey.CACHE_OPERATION, (byte)CacheOperation.Update);

            Cocoon.Data.DataObject evArgs = new Cocoon.Data.DataObject();
            evArgs.SetByte((byte)EventParameterKey.OWNER, newOwner);
            evArgs.SetInt32((byte)EventParameterKey.NETWORK_ID, identity.ID);
            eventData.SetDataObject((byte)ParameterKey.EVENT_DATA, evArgs);
            
            Cocoon.SendParameters sendParameters = new Cocoon.SendParameters()
            {
                Channel = (byte)_defaultChannel,
                Encrypted = false,
                QoS = Cocoon.QosType.Reliable
            };

            Debug.Log("Send TransferOwnership");
            return _connection.SendOperationRequest((Int16)OperationRequestCode.RaiseEvent, eventData, sendParameters);
        }
        #endregion

        public uint ServerTime
        {
            get
            {
                return _connection.ServerTime;
            }
        }

        public uint RoundTripTime
        {
            get
            {
                return _connection.RoundTripTime;
            }
        }

        /// <summary>
        /// Set by OnServerTimeAvailable, reached when the ServerTimeAvailable status is dispatched
        /// in Update; nothing in this class sets it back to false.
        /// </summary>
        private bool _isServerTimeAvailable;
        public bool IsServerTimeAvailable
        {
            get
            {
                return this._isServerTimeAvailable;
            }
        }

        public void OnServerTimeAvailable()
        {
            this._isServerTimeAvailable = true;
        }



        #region Which will be called by Gconnect, developer may override methods
        internal virtual void OnDebugMessage(object obj)
        {
            // The argument is the queued debug string; anything that is not a string logs as null.
            string msg = obj as string;
            Debug.Log(msg);
        }

        /// <summary>
        /// Runs from the queued Connected status. It creates a fresh RoomInfo, then sends an
        /// encrypted Authenticate request with appkey and userID. The listener hears OnConnected
        /// right after sending, before authentication has finished; OnResponse later answers with
        /// OnAuth.
        /// </summary>
        protected virtual void OnConnected()
        {
            Debug.Log(string.Format("OnConnected. IP: {0} Port: {1}", _serverAddress, _serverPort));
            _gameState = GameStates.CONNECT_ESTABLISHED;

            // Init
            this._roomInfo = new RoomInfo();

            Cocoon.Data.DataObject authInfo = new Cocoon.Data.DataObject();
            authInfo.SetString((Byte)ParameterKey.APPLICATION_KEY, _appkey);
            authInfo.SetString((Byte)ParameterKey.USER_ID, _userID);

            Cocoon.SendParameters sendParameters = new Cocoon.SendParameters()
            {
                Channel = (byte)_defaultChannel,
                Encrypted = true,
                QoS = Cocoon.QosType.Reliable
            };

            _connection.SendOperationRequest((short)OperationRequestCode.Authenticate, authInfo, sendParameters);

            SendListener(GOCallbacks.OnConnected);
        }

        /// <summary>
        /// The message is the text queued by statusChanged for ConnectFailed.
        /// </summary>
        protected virtual void OnFailedToConnect(object message)
        {
            Debug.LogError(message as string);
            SendListener(GOCallbacks.OnFailedToConnect);
        }

        /// <summary>
        /// Runs after a successful Authenticate response and sends exactly one room request chosen
        /// by _roomOperation. AUTH is set after the request is sent, and also when the operation
        /// matches no case and nothing is sent.
        /// </summary>
        protected virtual void OnAuth()
        {
            Debug.Log("OnAuth");

            switch (_roomOperation)
            {
                case RoomOperation.Create:
                    createRoom();
                    break;
                case RoomOperation.Join:
                    joinRoom();
                    break;
                case RoomOperation.JoinRandom:
                    joinRandomRoom();
                    break;
                default:
                    break;
            }

            _gameState = GameStates.AUTH;
        }

        /// <summary>
        /// Creates an enabled, visible room of _roomType for up to _maxPlayer players, with the
        /// nickname as user info; this request is sent unencrypted.
        /// </summary>
        internal virtual void createRoom()
        {
            Cocoon.Data.DataObject requestData = new Cocoon.Data.DataObject();
            requestData.SetString((Byte)ParameterKey.ROOM_TYPE, _roomType);
            requestData.SetInt32((Byte)ParameterKey.MAX_PLAYER, _maxPlayer);
            requestData.SetBoolean((byte)ParameterKey.ROOM_ENABLE, true);
            requestData.SetBoolean((byte)ParameterKey.ROOM_REOPEN, _reopen);
            requestData.SetBoolean((byte)ParameterKey.ROOM_VISIBLE, true);
            Cocoon.Data.DataObject userInfo = new Cocoon.Data.DataObject();
            userInfo.SetString((byte)ParameterKey.NICK_NAME, _nickName);
            requestData.SetDataObject((Byte)ParameterKey.USER_INFO, userInfo);

            Cocoon.SendParameters sendParameters = new Cocoon.SendParameters()
            {
                Channel = (byte)_defaultChannel,
                Encrypted = false,
                QoS = Cocoon.QosType.Reliable
            };

            _connection.SendOperationRequest((Int16)OperationRequestCode.CreateGame, requestData, sendParameters);
        }

        /// <summary>
        /// Uses _roomID, which WaitForRequest overwrites with the lobby's roomID, so after a lobby
        /// connect the lobby's room is joined.
        /// </summary>
        internal virtual void joinRoom()
        {
            Cocoon.Data.DataObject requestData = new Cocoon.Data.DataObject();
            requestData.SetString((byte)ParameterKey.GAME_ID, _roomID);
            Cocoon.Data.DataObject userInfo = new Cocoon.Data.DataObject();
            userInfo.SetString((byte)ParameterKey.NICK_NAME, _nickName);
            requestData.SetDataObject((Byte)ParameterKey.USER_INFO, userInfo);

            Cocoon.SendParameters sendParameters = new Cocoon.SendParameters()
            {
                Channel = (byte)_defaultChannel,
                Encrypted = true,
                QoS = Cocoon.QosType.Reliable
            };

            _connection.SendOperationRequest((Int16)OperationRequestCode.JoinGame, requestData, sendParameters);
        }

        /// <summary>
        /// Same fields as createRoom but sent encrypted under JoinRandomGame; the server's reply is
        /// handled by OnJoinGame just as for create and join.
        /// </summary>
        internal virtual void joinRandomRoom()
        {
            Cocoon.Data.DataObject requestData = new Cocoon.Data.DataObject();
            requestData.SetString((Byte)ParameterKey.ROOM_TYPE, _roomType);
            requestData.SetInt32((Byte)ParameterKey.MAX_PLAYER, _maxPlayer);
            requestData.SetBoolean((byte)ParameterKey.ROOM_ENABLE, true);
            requestData.SetBoolean((byte)ParameterKey.ROOM_REOPEN, _reopen);
            requestData.SetBoolean((byte)ParameterKey.ROOM_VISIBLE, true);
            Cocoon.Data.DataObject userInfo = new Cocoon.Data.DataObject();
            userInfo.SetString((byte)ParameterKey.NICK_NAME, _nickName);
            requestData.SetDataObject((Byte)ParameterKey.USER_INFO, userInfo);

            Cocoon.SendParameters sendParameters = new Cocoon.SendParameters()
            {
                Channel = (byte)_defaultChannel,
                Encrypted = true,
                QoS = Cocoon.QosType.Reliable
            };

            _connection.SendOperationRequest((Int16)OperationRequestCode.JoinRandomGame, requestData, sendParameters);
        }

        /// <summary>
        /// Handles the reply to create, join and join-random alike. Throws on null data. Stores the
        /// room ID, creates the local player with the started flag, then adds players already in
        /// the room and stores room properties when those keys are present.
        /// </summary>
        protected virtual void OnJoinGame(Cocoon.Data.DataObject data)
        {
            if (data == null)
            {
                throw new Exception("Invalid Operation Error");
            }

            _roomID = data.GetValue<string>((byte)ParameterKey.GAME_ID);
            byte playerNr = data.GetValue<byte>((byte)ParameterKey.USER_NUMBER);
            bool started = data.GetValue<bool>((byte)ParameterKey.GAME_START);

            Cocoon.Data.DataObject userInfo;
            if (data.ContainsKey((byte)ParameterKey.USER_INFO))
            {
                userInfo = data.GetValue<Cocoon.Data.DataObject>((byte)ParameterKey.USER_INFO);
            }
            else
            {
                userInfo = new Cocoon.Data.DataObject();
            }
            LocalPlayer = new Player(playerNr, userInfo, true, started);
            _roomInfo.AddNewPlayer(LocalPlayer);

            // Rregister other player info if player exist
            if (data.ContainsKey((byte)ParameterKey.ENTERED_PLAYERS))
            {
                // List can be subdivided into multiple datawrappers
                Cocoon.Data.DataObject enteredPlayers = data.GetValue<Cocoon.Data.DataObject>((byte)ParameterKey.ENTERED_PLAYERS);

                foreach (var pair in enteredPlayers)
                {
                    // Each entry's key is used as the player number and its wrapped value as that
                    // player's info; other players are created as not local and not started.
                    Player player = new Player(pair.Key, (Cocoon.Data.DataObject)pair.Value.Value, false, false);
                    _roomInfo.AddNewPlayer(player);
                }
            }

            // Save room information
            if (data.ContainsKey((byte)ParameterKey.ROOM_INFO))
            {
                Cocoon.Data.DataObject roomInfo = data.GetValue<Cocoon.Data.DataObject>((byte)ParameterKey.ROOM_INFO);
                _roomInfo.SetRoomProperties(roomInfo);
            }

            // Switch AppState
            GameState = GameStates.JOINGAME;
            SendListener(GOCallbacks.OnJoinedGame);
        }

        protected virtual void OnDisconnected(object message)
        {
            Debug.Log("OnDisconnected: " + message);
            // Delete all networkGameobjects
            foreach (var item in NetworkIdentityManager.Networkidentities)
            {
                // Every behaviour of every registered identity gets OnNetworkDestroy; the
                // identities are neither unregistered nor destroyed here.
                NetworkBehaviour[] unetViews = item.Value.GetComponents<NetworkBehaviour>();

                foreach (NetworkBehaviour view in unetViews)
                {
                    view.OnNetworkDestroy();
                }
            }

            _roomInfo = null;

            SendListener(GOCallbacks.OnDisconnected);
        }

        /// <summary>
        /// Override To receive responses
        /// </summary>
        /// <param name="parameter"></param>
        protected virtual void OnResponse(object parameter)
        {
            Cocoon.Data.OperationResponse response = parameter as Cocoon.Data.OperationResponse;

            // An error response is only logged: no listener callback runs and the game state stays
            // where it was, so a failed join leaves the client at AUTH.
            if (response.Data.ContainsKey((byte)ParameterKey.ERROR_RESPONSE))
            {
                OperationRequestCode request = (OperationRequestCode)response.Code;
                ErrorCode errorCode = (ErrorCode)response.Data.GetValue<short>((byte)ParameterKey.ERROR_RESPONSE);
                String errorMessage = response.Data.GetValue<string>((byte)ParameterKey.ERROR_MESSAGE);
                Debug.LogError(string.Format("Received Error Response. Request[{0}] ErrorCode[{1}] :{2}", request, errorCode, errorMessage));
            }
            else
            {
                // Create, join and join-random replies share OnJoinGame; other successful
                // responses are ignored.
                switch ((OperationRequestCode)response.Code)
                {
                    case OperationRequestCode.Authenticate: OnAuth(); break;
                    case OperationRequestCode.CreateGame:
                    case OperationRequestCode.JoinGame:
                    case OperationRequestCode.JoinRandomGame:
                        OnJoinGame(response.Data);
                        break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// Override to receive events from server
        /// </summary>
        /// <param name="parameter"></param>
        protected virtual void OnEvent(object parameter)
        {
            Cocoon.Data.OperationEvent eventData = parameter as Cocoon.Data.OperationEvent;

            switch ((OperationEventCode)eventData.Code)
            {
                case OperationEventCode.PlayerJoinGame: AddOtherPlayer(eventData.Data); break;
                case OperationEventCode.PlayerLeaveGame: RemoveOtherPlayer(eventData.Data); break;
                case OperationEventCode.RaisedGameEvent:
                    RaisedGameEventHandler(eventData.Data); break;
                case OperationEventCode.ShutdownWarning:
                    // TTS is passed to ShuttingDown as the remaining time.
                    int timeLeft = eventData.Data.GetValue<int>((byte)ParameterKey.TTS);
                    ShuttingDown(timeLeft);
                    break;
                default:
                    Debug.Log(String.Format("Unhandled OperationCode: {0}", eventData.Code));
                    break;
            }
        }

        /// <summary>
        /// Logs the remaining time and disconnects only when it has reached zero.
        /// </summary>
        internal virtual void ShuttingDown(int timeLeft)
        {
            Debug.Log(string.Format("Shutting down. Time Left {0} minutes", timeLeft));
            if (timeLeft == 0)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// User info is optional and defaults to an empty object. The new player is stored before
        /// OnJoinedRoom goes out to every behaviour.
        /// </summary>
        internal virtual void AddOtherPlayer(Cocoon.Data.DataObject data)
        {
            byte playerNr = data.GetValue<byte>((byte)ParameterKey.USER_NUMBER);

            Debug.Log(String.Format("A player[{0}] join a room", playerNr));
            Cocoon.Data.DataObject userInfo;
            if (data.ContainsKey((byte)ParameterKey.USER_INFO))
            {
                userInfo = data.GetValue<Cocoon.Data.DataObject>((byte)ParameterKey.USER_INFO);
            }
            else
            {
                userInfo = new Cocoon.Data.DataObject();
            }

            Player player = new Player(playerNr, userInfo, false, false);
            _roomInfo.AddNewPlayer(player);

            sendJoinMessage(playerNr);
        }

        internal virtual void RemoveOtherPlayer(Cocoon.Data.DataObject data)
        {
            byte playerNr = data.GetValue<byte>((byte)ParameterKey.USER_NUMBER);
            byte newMaster = data.GetValue<byte>((byte)ParameterKey.MASTER_NUMBER);
            
            // The master flag is promoted before the migration loop, so the IsMaster check there
            // already sees the new master.
            if (newMaster == LocalPlayer.PlayerNr)
            {
                LocalPlayer.IsMaster = true;
            }
            
            _roomInfo.RemovePlayer(playerNr);

            // Removes all identities the leaving player owned. Those marked as master objects are
            // re-registered under Player.MasterNr without local authority, and the rest are
            // destroyed at once.
            List<NetworkIdentity> deleted = NetworkIdentityManager.UnregisterByPlayerNr(playerNr);

            Debug.Log(String.Format("A player[{0}] leave a room. Delete GO[{1}]", playerNr, deleted.Count));

            // Migrate GO which belongs to master
            foreach (NetworkIdentity identity in deleted)
            {
                if (identity.IsMasterObjectId)
                {
                    identity.OwnerPlayerNr = Player.MasterNr;
                    identity.LocalPlayerAuthority = false;
                    NetworkIdentityManager.Register(identity.gameObject, Player.MasterNr);//To owner Master

                    // Change ownership for new master
                    if (LocalPlayer.IsMaster)
                    {
                        // Only the new master broadcasts the ownership change, so the others learn
                        // of it through one TransferOwnership event.
                        TransferOwnership(identity, Player.MasterNr);
                    }
                }
                else
                {
                    DestroyImmediate(identity.gameObject);
                }
            }

            // Behaviours hear about the departure last, after ownership has moved and the player's
            // objects are gone.
            sendLeaveMessage(playerNr, newMaster);
        }

        private void Awake()
        {
            // With persistence on, a second instance, for example from reloading the scene that
            // holds the manager, destroys its HUD and itself so the first instance keeps the
            // session. With persistence off, each Awake takes over singleton, so the last instance
            // wins.
            if (_dontDestroyOnLoad)
            {
                if (singleton != null)
                {
                    if (Cocoon.LogFilter.logDebug) Debug.Log("NetworkManager created but singleton already exists");

                    UnityEngine.Object.DestroyImmediate(this.gameObject.GetComponent<NetworkManagerHUD>());
                    UnityEngine.Object.DestroyImmediate(this.gameObject, true);
                    return;
                }
                else
                {
                    singleton = this;
                    // if this logic doesn't depend on NetworkManagerHUD it has separate class.
                    _hud = this.gameObject.GetComponent<NetworkManagerHUD>();
                }
            }
            else
            {
                singleton = this;
            }
        }

        internal virtual void RaisedGameEventHandler(Cocoon.Data.DataObject payload)
        {
            Cocoon.Data.DataObject data = null;
            EventCode evCode = EventCode.None;

            try
            {
                // A malformed payload is logged and rethrown, so no action is built or queued for
                // it.
                data = payload.GetValue<Cocoon.Data.DataObject>((byte)ParameterKey.EVENT_DATA);
                evCode = (EventCode)payload.GetValue<int>((Byte)ParameterKey.EVENT);
            }
            catch (Exception)
            {
                Debug.LogError("Invalid Data format");
                throw;
            }

            Action waitingEvent;
            switch (evCode)
            {
                case EventCode.Instantiation:
                    waitingEvent = new Action(() =>
                    {
                        String assetID = data.GetValue<String>((Byte)EventParameterKey.NETWORK_ASSETID);
                        int networkID = data.GetValue<int>((Byte)EventParameterKey.NETWORK_ID);
                        Vector3 position = data.GetValue<float[]>((Byte)EventParameterKey.POSITION).ToVector3();
                        Quaternion rotation = data.GetValue<float[]>((Byte)EventParameterKey.ROTATION).ToQuaternion();
                        var networkOwner = data.GetValue<byte>((Byte)EventParameterKey.OWNER);
                        // With no cached prefab for the asset ID, nothing is spawned: an existing
                        // identity with that network ID only takes the sender's owner number, and
                        // only when that owner is not the master.
                        if (!_spawnPrefabCache.ContainsKey(assetID))
                        {
                            if (networkOwner != Player.MasterNr)
                            {
                                NetworkIdentity identity = NetworkIdentityManager.Networkidentities[networkID];
                                identity.OwnerPlayerNr = networkOwner;
                            }

                            return;
                        }

                        GameObject prefab = _spawnPrefabCache[assetID];
                        // The sender's network ID and owner are assigned before Register so the
                        // new object is filed under the same ID on every client.
                        GameObject gameObject = (UnityEngine.Object.Instantiate(prefab, position, rotation) as GameObject);

                        NetworkIdentity spawnedIdentity = gameObject.GetComponent<NetworkIdentity>();
                        spawnedIdentity.ID = networkID;
                        spawnedIdentity.OwnerPlayerNr = networkOwner;

                        Debug.Log("Instantiate");
                        if (!NetworkIdentityManager.Register(gameObject, networkOwner))
                        {
                            Debug.Log(string.Format("Failed to instantiate gameObject. AssetID [{0}] Owner[{1}]", assetID, networkOwner));
                        }
                    });
                    break;
                case EventCode.Serialize:
                    waitingEvent = new Action(() =>
                    {
                        //Info
                        int requsetNetID = data.GetValue<int>((Byte)EventParameterKey.NETWORK_ID);
                        int networkBehaviourID = data.GetValue<int>((Byte)EventParameterKey.NETWORK_BEHAVIOUR_ID);
                        Cocoon.Data.DataObject behaviourData = data.GetValue<Cocoon.Data.DataObject>((Byte)EventParameterKey.NETWORK_BEHAVIOUR_DATA);

                        // Updates for unknown identities are dropped; the behaviour ID must still
                        // exist in that identity's Behaviors.
                        if (!NetworkIdentityManager.Networkidentities.ContainsKey(requsetNetID)) return;

                        NetworkIdentity identity = NetworkIdentityManager.Networkidentities[requsetNetID];
                        NetworkBehaviour behaviour = identity.Behaviors[networkBehaviourID];

                        // Deserialize the payload
                        behaviour.OnDeserialize(behaviourData, behaviour.InitialState);

                        // Clear Initial state
                        if (behaviour.InitialState)
                            behaviour.InitialState = false;
                    });
                    break;
                case EventCode.Destroy:
                    waitingEvent = new Action(() =>
                    {
                        int networkID = data.GetValue<int>((Byte)EventParameterKey.NETWORK_ID);
                        var sender = data.GetValue<Byte>((Byte)EventParameterKey.OWNER);
                        // Converts milliseconds to seconds; for example, 500 gives a 0.5 second
                        // delay.
                        float time = data.GetValue<int>((Byte)EventParameterKey.DESTROY_TIME) / 1000.0f;
                        // Check parameter validation
                        if (NetworkIdentityManager.Contains(networkID))
                        {
                            NetworkIdentity identity = NetworkIdentityManager.Networkidentities[networkID];

                            // Only a destroy sent by the object's recorded owner is accepted.
                            if (identity.OwnerPlayerNr != sender)
                            {
                                Debug.LogError("Invalid network destroy");
                                return;
                            }

                            // Unregister gameObject
                            GameObject deleted = NetworkIdentityManager.UnregisterByIdentityID(networkID);

                            Debug.Log(string.Format("Destroy GO [{0}]", networkID));
                            // Resolves to Unity's Object.Destroy(Object, float), not this class's
                            // Destroy(NetworkIdentity, ...), because the argument is a GameObject
                            // with a float delay.
                            Destroy(deleted, time);
                        }
                    });
                    break;
                case EventCode.RPC:
                    waitingEvent = new Action(() =>
                    {
                        int requsetNetID = data.GetValue<int>((Byte)EventParameterKey.NETWORK_ID);
                        string methedName = data.GetValue<System.String>((Byte)EventParameterKey.NETWORK_BEHAVIOURID);
                        var parameters = data.GetValue<Cocoon.Data.DataObject>((Byte)EventParameterKey.DATA);
                        if (NetworkIdentityManager.Networkidentities.ContainsKey(requsetNetID))
                        {
                            NetworkIdentity identity = NetworkIdentityManager.Networkidentities[requsetNetID];
                            // Called with the default SendMessage options, so Unity logs an error
                            // when no component has the named method.
                            if (parameters.Count > 0)
                                identity.gameObject.SendMessage(methedName, parameters);
                            else
                                identity.gameObject.SendMessage(methedName);
                        }
                    });
                    break;
                case EventCode.RequestOwnership:
                    waitingEvent = new Action(() =>
                    {
                        Debug.Log("Receive RequestOwnership");
                        int networkInstanceID = data.GetValue<int>((Byte)EventParameterKey.NETWORK_ID);
                        var newOwner = data.GetValue<byte>((Byte)ParameterKey.USER_NUMBER);
                        if (NetworkIdentityManager.Networkidentities.ContainsKey(networkInstanceID))
                        {
                            NetworkIdentity identity = NetworkIdentityManager.Networkidentities[networkInstanceID];
                            // Check permission
                            if ((identity.OwnerPlayerNr == LocalPlayer.PlayerNr) || // Request self
                                (identity.OwnerPlayerNr == Player.MasterNr && IsMaster)) // Request master
                            {
                                TransferOwnership(identity, newOwner);
                            }
                            else
                            {
                                Debug.LogError("Invalide ownership request");
                            }
                        }
                    });
                    break;
                case EventCode.TransferOwnership:
                    waitingEvent = new Action(() =>
                    {
                        Debug.Log("Receive TransferOwnership");
                        int networkInstanceID = data.GetValue<int>((Byte)EventParameterKey.NETWORK_ID);
                        var newOwner = data.GetValue<byte>((Byte)EventParameterKey.OWNER);
                        if (NetworkIdentityManager.Networkidentities.ContainsKey(networkInstanceID))
                        {
                            // Change ownership
                            NetworkIdentity identity = NetworkIdentityManager.Networkidentities[networkInstanceID];
                            identity.OwnerPlayerNr = newOwner;
                            // A master owner gets no local authority; any other owner does.
                            identity.LocalPlayerAuthority = newOwner == Player.MasterNr ? false : true;
                        }
                    });
                    break;
                case EventCode.Custom:
                    // Custom events are accepted but do nothing here.
                    waitingEvent = new Action(() => { });
                    break;
                default:
                    waitingEvent = new Action(() =>
                    {
                        Debug.Log(string.Format("Unhandled EventCode: {0}", evCode));
                    });
                    break;
            }

            // Every event, including unknown codes, runs at once in OnlineState and otherwise
            // waits for OnLevelWasLoaded.
            if (_gameStateMachine is OnlineState)
                waitingEvent();
            else
                eventWaitingQueue.Enqueue(waitingEvent);
        }

        private void Start()
        {
            // Creates the connection and initial state, so NetStatus, Connect and the send methods
            // depend on Start having run.
            Initialize();
        }


        /// <summary>
        /// Process network update and game state
        /// </summary>
        private void Update()
        {
            // Order per frame: run queued callbacks, pump the connection, advance the state
            // machine, then copy statistics.
            if (singleton != this) return;

            while (_gameObjectMessageQueue.Count > 0) {
                Action action;
                lock (_syncRoot) {
                    action = _gameObjectMessageQueue.Dequeue();
                }
                // The action runs outside the lock, so callbacks may keep enqueuing while it runs.
                // The loop also runs anything enqueued in the meantime, and entries added after it
                // ends wait for the next frame.
                action();
            }

            UpdateNetwork();

            if (_gameStateMachine != null)
            {
                _gameStateMachine.StateUpdate();
            }

            // Stats
            if (_showNetworkStats && this._connection.NetStatus == Cocoon.NetStates.Onsync)
            {
                // Update stats
                this._networkStatistic.TimeOfLastReceive = this._connection.NetStatistics.TimestampOfLastReceive;
                this._networkStatistic.LastServerSentTime = this._connection.NetStatistics.TimestampOfLastServerSentTime;
                this._networkStatistic.TimeOfLastAck = this._connection.NetStatistics.TimestampOfLastAckReceived;
                this._networkStatistic.RoundTripTime = this._connection.NetStatistics.RoundTripTime;
                this._networkStatistic.CRCErrorCount = this._connection.NetStatistics.CRCErrorCount;
                this._networkStatistic.ReliableCommandsRepeated = this._connection.NetStatistics.ReliableCommandsRepeated;
                this._networkStatistic.AckWaitQueueCount = this._connection.AckWaitQueueCount;
            }
        }

        /// <summary>
        /// Destroy network
        /// </summary>
        private void OnDestroy()
        {
            // Disconnects when the component is destroyed, for example a duplicate removed in
            // Awake.
            DestroyNetwork();
            if (Cocoon.LogFilter.logDev) Debug.Log("NetworkManager destroyed");
        }

        private void OnApplicationQuit()
        {
            DestroyNetwork();
        }

        /// <summary>
        /// When online, it rebuilds the prefab cache, re-registers the scene's identities as
        /// master-owned, calls OnStart on their behaviours, then runs the deferred events. The
        /// early returns on a bad prefab or non-master object skip the rest, leaving those events
        /// queued.
        /// </summary>
        internal void OnLevelWasLoaded()
        {
            // Scene load when online
            if (_connection != null && _connection.NetStatus == Cocoon.NetStates.Onsync)
            {
                _spawnPrefabCache.Clear();
                foreach (var item in _spawnPrefabs)
                {
                    NetworkIdentity identity = item.GetComponent<NetworkIdentity>();
                    if (identity == null)
                    {
                        Debug.LogError("Invalid spawn prefab due to no NetworkIdentity.");
                        return;
                    }
                    // Dictionary.Add throws ArgumentException if two spawn prefabs share an
                    // AssetID.
                    _spawnPrefabCache.Add(identity.AssetID, item);
                }

                // Clear Networkidentities manager
                NetworkIdentityManager.Clear();

                // GO in menu scene contains identity component
                NetworkIdentity[] identities = FindObjectsOfType<NetworkIdentity>();
                foreach (var identity in identities)
                {
                    if (!identity.BelongToMaster)
                    {
                        Debug.LogError("Invalid GameObject. Only GameObjects which belong to master can exit before secne load");
                        return;
                    }

                    // Setup network identity
                    identity.OwnerPlayerNr = Player.MasterNr;
                    // A negative ID counts as unassigned and is allocated for the master owner.
                    if (identity.ID < 0)
                        identity.ID = NetworkIdentityIDs.GetNetworkIdentityID(identity.OwnerPlayerNr);

                    // Register gameObject for network
                    NetworkIdentityManager.Register(identity.gameObject, identity.OwnerPlayerNr);
                }

                foreach (var item in NetworkIdentityManager.Networkidentities)
                {
                    NetworkBehaviour[] unetViews = item.Value.GetComponents<NetworkBehaviour>();

                    foreach (NetworkBehaviour view in unetViews)
                    {
                        view.OnStart();
                    }
                }

                // Deferred events run only after registration and OnStart, so Serialize and RPC
                // events find their identities.
                while (eventWaitingQueue.Count > 0)
                {
                    Action target = eventWaitingQueue.Dequeue();
                    target();
                }
            }
            else
            {
                // Back offline with no connection: pending events and registrations are discarded
                // and the manager returns to its initial state.
                if (_connection.NetStatus == Cocoon.NetStates.None)
                {
                    eventWaitingQueue.Clear();

                    NetworkIdentityManager.Clear();
                    Initialize();
                }
            }
        }

        /// <summary>
        /// Keeps an existing connection object and only creates one when none exists; the state
        /// machine and game state are reset on every call.
        /// </summary>
        private void Initialize()
        {
            if (_dontDestroyOnLoad)
                UnityEngine.Object.DontDestroyOnLoad(this.transform.gameObject);

            _gameStateMachine = new BeginState(this);

            GameState = GameStates.LEAVEGAME;

            if (_connection == null)
            {
                _connection = new Cocoon.NetworkConnection();
            }
        }

        #endregion

    }
}
