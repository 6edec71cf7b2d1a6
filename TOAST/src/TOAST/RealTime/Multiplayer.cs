namespace TOAST.RealTime
{
    /// <summary>
    /// Defines the different RoomOperations
    /// </summary>
    public enum RoomOperation
    {
        /// <summary>
        /// create room
        /// </summary>
        Create,
        /// <summary>
        /// join the room
        /// </summary>
        Join,
        /// <summary>
        /// join the random room
        /// </summary>
        JoinRandom
    }

    /// <summary>
    /// Defines which players will receive a sent event
    /// </summary>
    public enum ReceiverGroup : byte
    {
        /// <summary>
        /// undefined group of recipients
        /// </summary>
        None,
        /// <summary>
        /// all players in the room
        /// </summary>
        All,
        /// <summary>
        /// all players except the sender
        /// </summary>
        Others,
        /// <summary>
        /// only the masterclient of the room
        /// </summary>
        MasterClient
    }

    /// <summary>
    /// How the event caching behaves
    /// </summary>
    public enum CacheOperation : byte
    {
        /// <summary>
        /// None: don't cache. This is the default.
        /// </summary>
        None,
        /// <summary>
        /// 	Add: add message to cache list. Will be forwarded and stored for players joining later.
        /// </summary>
        Add,
        /// <summary>
        /// Remove: remove one message from cache list
        /// </summary>
        Remove,
        /// <summary>
        /// Update follows Remove, so its value is 3. Every member after it depends on this order,
        /// since the numbers are implicit.
        /// </summary>
        Update,
        /// <summary>
        /// Replace: message replaces eqiv. message from cache list
        /// </summary>
        Replace,
        /// <summary>
        /// Transfer takes value 5 from its position. Sender and receiver must share the same order,
        /// because the byte value and not the name is what travels.
        /// </summary>
        Transfer,
    }

    /// <summary>
    /// Network transmission event code from NetworkBehaviour
    /// </summary>
    public enum EventCode
    {
        /// <summary>
        /// None is pinned to 0, which is default(int). An event code that was never set therefore
        /// reads as None.
        /// </summary>
        None = 0,
        /// <summary>
        /// The following codes count up from 1 in the order listed. Inserting or reordering a
        /// member shifts every later code on the wire.
        /// </summary>
        Instantiation,
        Serialize,
        Destroy,
        RPC,
        RemoveRPC,
        RequestOwnership,
        TransferOwnership,
        Custom
    }

    /// <summary>
    /// The values run 0 to 3 in declaration order, following the session flow from connection
    /// through authentication, joining and leaving.
    /// </summary>
    public enum GameStates
    {
        CONNECT_ESTABLISHED,
        AUTH,
        JOINGAME,
        LEAVEGAME
    }

    /// <summary>
    /// Callbacks of NetworkBehaviour
    /// </summary>
    internal enum GOCallbacks
    {
        /// <summary>
        ///    <para>Called when the game connected.</para>
        /// </summary>
        OnConnected,
        /// <summary>
        ///    <para>Called when the game failed to connect.</para>
        /// </summary>
        OnFailedToConnect,
        /// <summary>
        ///    <para>Called when the game was disconnected.</para>
        /// </summary>
        OnDisconnected,
        /// <summary>
        ///    <para>Called after a successfull room create or join operation. When this is
        ///            called you can usually already access .playerList and .currentRoom.</para>
        /// </summary>
        OnJoinedGame,
        /// <summary>
        ///    <para>Called when an event is received.</para>
        /// </summary>
        OnEvent,
        /// <summary>
        ///    <para>Called when the response is received.</para>
        /// </summary>
        OnResponse,
        /// <summary>
        ///    <para>Called when the debug message is received.</para>
        /// </summary>
        OnDebugMessage,
        /// <summary>
        /// Called when server time becomes known. Its numeric value depends on its position in the
        /// list.
        /// </summary>
        OnServerTimeAvailable,
        OnWarning
    }

    /// <summary>
    /// A game state implements StateUpdate, which performs that state's repeated per-step work.
    /// </summary>
    public interface IGameStateBase
    {
        void StateUpdate();
    }
}
