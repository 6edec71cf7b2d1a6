namespace Cocoon
{
    /// <summary>State of a connection (Disconnected and RoomAssigned are the HUD's view).</summary>
    public enum NetStates
    {
        /// <summary>Not connected; Connect may be called.</summary>
        None,
        /// <summary>Handshake under way.</summary>
        Connecting,
        /// <summary>Handshake done, server time not yet known.</summary>
        Connected,
        /// <summary>Connected and the server time is known.</summary>
        Onsync,
        /// <summary>HUD view: no live connection.</summary>
        Disconnected,
        /// <summary>HUD view: in a room and on sync.</summary>
        RoomAssigned
    }
}
