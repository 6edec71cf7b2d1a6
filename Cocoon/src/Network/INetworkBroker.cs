using System.IO;
using System.Net;

namespace Cocoon.Network
{
    /// <summary>The owner of a <see cref="UdpSocket"/>: its remote end, its log and its receiver.</summary>
    internal interface INetworkBroker
    {
        /// <summary>The end point every datagram is sent to.</summary>
        IPEndPoint RemoteEndPoint { get; }

        /// <summary>Logs a message of the socket (may be called on the receive thread).</summary>
        void Debug(LogFilter.FilterLevel level, string text);

        /// <summary>Takes one received datagram (called on the receive thread).</summary>
        void OnRecv(MemoryStream stream);
    }
}
