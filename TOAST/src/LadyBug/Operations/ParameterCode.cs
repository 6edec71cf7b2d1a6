namespace LadyBug.Operations
{
    /// <summary>
    /// Lists parameter codes for operations and events.
    /// </summary>
    public enum ParameterCode : byte
    {
        /// <summary>(0) Code for "event code".</summary>
        EvCode = 0,
        /// <summary>(1) Code for "sender".</summary>
        Sender = 1,
        /// <summary>(2) Code for "receiver group".</summary>
        ReceiverGroup = 2,
        /// <summary>(3) Receivers caching options</summary>
        CacheOption = 3,
        /// <summary>(4) ID of client's asset</summary>
        AssetID = 4,
        /// <summary>(5) Identity ID of an synchronized transformation</summary>
        IdentityID = 5,
        /// <summary>(6) Position of an synchronized transformation</summary>
        Position = 6,
        /// <summary>(7) Velocity of an synchronized transformation</summary>
        Velocity = 7,
        /// <summary>(8) Rotation of an synchronized transformation</summary>
        Rotation = 8,
        /// <summary>(9) Angular velocity of an synchronized transformation</summary>
        AngularVelocity = 9,
        /// <summary>(10) Generic payload of most operations (different meaning depending on context)</summary>
        Data = 10,
        /// <summary>
        /// Code 11 is a time value. It travels as a byte key in the same message table as the other
        /// parameters, so its number must stay unique in this enum.
        /// </summary>
        Time = 11,
        /// <summary>
        /// Code 12 is the room type. Room setup parameters are sent beside each other under
        /// distinct keys, so this value must not be reused.
        /// </summary>
        RoomType = 12,
        /// <summary>(13) Max players of room</summary>
        MaxPlayer = 13,
        /// <summary>(14) Room's open state</summary>
        Reopen = 14,
        /// <summary>(15) Room's listed state (true or false)</summary>
        Visibility = 15,
        /// <summary>(16) Room's auto cache deleting option</summary>
        DeleteCacheOnLeave = 16,
        /// <summary>(17) Player's nickname</summary>
        Nickname = 17,
        /// <summary>(18) Player's properties</summary>
        PlayerProperties = 18,
        /// <summary>(19) Room's room ID</summary>
        RoomID = 19,
        /// <summary>(20) Error code</summary>
        ErrorCode = 20,
        /// <summary>(21) Message to client</summary>
        Message = 21,
        /// <summary>(22) Target player's number as a receiver</summary>
        TargetPlayerNr = 22,
        /// <summary>(23) Master flag of a client that is master</summary>
        IsMaster = 23,
        /// <summary>(24) Client's player number in the room</summary>
        PlayerNr = 24,
        /// <summary>(25) Properties of players in the room</summary>
        PlayersProperties = 25,
        /// <summary>(26) Properties of the room</summary>
        RoomProperties = 26,
        /// <summary>(27) Player's number of master client</summary>
        MasterPlayerNr = 27,
        /// <summary>(28) Method name of RPC</summary>
        MethodName = 28,
        /// <summary>(29) Parameters of RPC</summary>
        RPCParameters = 29,
        /// <summary>(30) Scale of an synchronized transformation</summary>
        Scale = 30,
        /// <summary>(31) Owner of the first asset to be removed</summary>
        Owner = 31,
        /// <summary>
        /// Code 32 lists the player numbers that receive a message. It sits beside ReceiverGroup
        /// and TargetPlayerNr, and each needs its own key so the three do not overwrite each other
        /// in one message.
        /// </summary>
        ReceiverPlayers = 32,
        /// <summary>
        /// Code 33 is a general properties table. It is a separate key from PlayerProperties (18),
        /// PlayersProperties (25) and RoomProperties (26), so renumbering any of them would make
        /// one be read as another.
        /// </summary>
        Properties = 33,
        /// <summary>(34) Success flag off an operation</summary>
        IsSuccess = 34,
        /// <summary>(35) Network behaviour ID</summary>
        NetworkBehaviourID = 35,
        /// <summary>(36) Custom data replacing properties of the first asset to be removed</summary>
        CustomData = 36,
        /// <summary>
        /// Code 37 marks whether an object belongs to the master client. The enum is byte-backed,
        /// so new codes must stay at 255 or below and must not repeat an existing number.
        /// </summary>
        IsMasterObject = 37,
    }
}
