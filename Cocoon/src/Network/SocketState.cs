namespace Cocoon.Network
{
    /// <summary>State of a <see cref="UdpSocket"/>; a new socket starts as DISCONNECTED.</summary>
    internal enum SocketState
    {
        /// <summary>Handed to a broker and ready to be prepared.</summary>
        CONNECTING = 1,
        /// <summary>Closing: receive errors are expected and not logged.</summary>
        DISCONNECTING = 3,
        /// <summary>Closed, or not yet started.</summary>
        DISCONNECTED = 4
    }
}
