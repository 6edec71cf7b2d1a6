namespace TOAST.RealTime
{
    /// <summary>
    /// Keys of the operation and event messages exchanged with the game server. The keys of one
    /// message share one table, so every value is unique.
    /// </summary>
    public enum ParameterKey : byte
    {
        /// <summary>Event code of a raised game event (int)</summary>
        EVENT = 1,
        /// <summary>Receiver group of a raised game event (byte)</summary>
        RECIEVER_GROUP,
        /// <summary>Player numbers receiving a raised game event (byte[])</summary>
        RECIEVER_LIST,
        /// <summary>Cache operation of a raised game event (byte)</summary>
        CACHE_OPERATION,
        /// <summary>Arguments of a raised game event, keyed by EventParameterKey (DataObject)</summary>
        EVENT_DATA,
        /// <summary>Player number in the room (byte)</summary>
        USER_NUMBER,
        /// <summary>Application key (string)</summary>
        APPLICATION_KEY,
        /// <summary>User ID (string)</summary>
        USER_ID,
        /// <summary>Room type (string)</summary>
        ROOM_TYPE,
        /// <summary>Maximum players of the room (int)</summary>
        MAX_PLAYER,
        /// <summary>Room is enabled (bool)</summary>
        ROOM_ENABLE,
        /// <summary>Room may be reopened (bool)</summary>
        ROOM_REOPEN,
        /// <summary>Room is listed (bool)</summary>
        ROOM_VISIBLE,
        /// <summary>Nickname inside USER_INFO (string)</summary>
        NICK_NAME,
        /// <summary>A player's info (DataObject)</summary>
        USER_INFO,
        /// <summary>Room ID (string)</summary>
        GAME_ID,
        /// <summary>True for the player that created the room, its master (bool)</summary>
        GAME_START,
        /// <summary>Players already in the room: player number to USER_INFO (DataObject)</summary>
        ENTERED_PLAYERS,
        /// <summary>Room properties (DataObject)</summary>
        ROOM_INFO,
        /// <summary>RealtimeMultiplayer ErrorCode of a failed request (short)</summary>
        ERROR_RESPONSE,
        /// <summary>Text of a failed request (string)</summary>
        ERROR_MESSAGE,
        /// <summary>Minutes left until the server shuts down (int)</summary>
        TTS,
        /// <summary>Player number of the room's master (byte)</summary>
        MASTER_NUMBER
    }

    /// <summary>
    /// Keys inside ParameterKey.EVENT_DATA. They start above every ParameterKey, since a request
    /// of ownership puts ParameterKey.USER_NUMBER beside them.
    /// </summary>
    public enum EventParameterKey : byte
    {
        /// <summary>Network identity ID (int)</summary>
        NETWORK_ID = 100,
        /// <summary>Behaviour ID within the identity (int)</summary>
        NETWORK_BEHAVIOUR_ID,
        /// <summary>Serialized state of the behaviour (DataObject)</summary>
        NETWORK_BEHAVIOUR_DATA,
        /// <summary>Asset ID of a spawned prefab (string)</summary>
        NETWORK_ASSETID,
        /// <summary>Position (float[3])</summary>
        POSITION,
        /// <summary>Rotation (float[4])</summary>
        ROTATION,
        /// <summary>Owner player number (byte)</summary>
        OWNER,
        /// <summary>Object belongs to the master (bool)</summary>
        BELONGTO_MASTER,
        /// <summary>Delay of a destroy in milliseconds (int)</summary>
        DESTROY_TIME,
        /// <summary>Method name of an RPC (string)</summary>
        NETWORK_BEHAVIOURID,
        /// <summary>Arguments of an RPC (DataObject)</summary>
        DATA
    }

    /// <summary>
    /// Operations the client requests from the game server.
    /// </summary>
    public enum OperationRequestCode : short
    {
        /// <summary>Authenticate with APPLICATION_KEY and USER_ID</summary>
        Authenticate = 1,
        /// <summary>Create a room</summary>
        CreateGame,
        /// <summary>Join the room GAME_ID</summary>
        JoinGame,
        /// <summary>Join any room of ROOM_TYPE, creating one when none is open</summary>
        JoinRandomGame,
        /// <summary>Send a game event to other players</summary>
        RaiseEvent
    }

    /// <summary>
    /// Events the game server sends on its own.
    /// </summary>
    public enum OperationEventCode : short
    {
        /// <summary>Another player joined the room (USER_NUMBER, USER_INFO)</summary>
        PlayerJoinGame = 1,
        /// <summary>A player left the room (USER_NUMBER, MASTER_NUMBER)</summary>
        PlayerLeaveGame,
        /// <summary>A game event raised by another player (EVENT, EVENT_DATA)</summary>
        RaisedGameEvent,
        /// <summary>The server shuts down in TTS minutes</summary>
        ShutdownWarning
    }
}
