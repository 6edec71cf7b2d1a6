namespace RealtimeMultiplayer.Operations.Response
{
    /// <summary>
    /// ErrorCode is used in operation responses ande lists defined error codes.
    /// </summary>
    public enum ErrorCode : short
    {
        /// <summary>(-32768) Currently unknown error occurred.</summary>
        UnknownError = -32768,
        /// <summary>(-32767) The HTML GET syntax is wrong.</summary>
        InvalidRequest = -32767,
        /// <summary>(-32766) Fail to connect to CAB.</summary>
        FailToConnectToCAB = -32766,
        /// <summary>(-32765) Fail to autenticate.</summary>
        FailToAutenticate = -32765,
        /// <summary>(-32764) Fail to create room.</summary>
        FailToCreateRoom = -32764,
        /// <summary>(-32763) Fail to join room.</summary>
        FailToJoinRoom = -32763,
        /// <summary>(-32762) Joined room does not exist.</summary>
        RoomNotExist = -32762,
        /// <summary>(-32761) Peer already joined the room.</summary>
        PeerAlreadyJoined = -32761,
        /// <summary>(-32760) Specified receiver group is not supported.</summary>
        InvalidRecvGroup = -32760,
        /// <summary>(-32759) Fail to cache data.</summary>
        FailToCacheData = -32759,
        /// <summary>(-32758) Room is not joined, can't send message.</summary>
        RoomNotJoined = -32758,
        /// <summary>(-32757) Invalid actor number.</summary>
        InvalidActorNr = -32757,
        /// <summary>(-32756) Interanl error.</summary>
        InternalError = -32756
    }
}
