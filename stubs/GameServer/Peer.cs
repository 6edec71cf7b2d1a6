// Stands in for the realtime game server: one client as the server's transport sees it.
using System.Net;
using Cocoon.Network;

namespace GameServer
{
    /// <summary>A connected client of the server stand-in.</summary>
    public class Peer
    {
        internal Peer(IPEndPoint endPoint, PeerSession session, string appKey, string version)
        {
            EndPoint = endPoint;
            Session = session;
            AppKey = appKey;
            Version = version;
        }

        /// <summary>The client's address and port.</summary>
        public IPEndPoint EndPoint { get; }

        /// <summary>Application key sent in the handshake.</summary>
        public string AppKey { get; }

        /// <summary>Client version sent in the handshake.</summary>
        public string Version { get; }

        /// <summary>True until the peer leaves, times out or is disconnected.</summary>
        public bool IsConnected { get; internal set; } = true;

        /// <summary>Free slot for the room logic (its player, its room...).</summary>
        public object Tag { get; set; }

        internal PeerSession Session { get; }

        internal byte[] VerifyCommand { get; set; }

        internal int LastReceive { get; set; }

        /// <inheritdoc/>
        public override string ToString() => EndPoint.ToString();
    }
}
