// Stands in for the realtime game server: the server side of the Cocoon UDP protocol on 127.0.0.1,
// built on the library's own classes (PeerSession, Protocol, DataObject: no second codec). It answers
// the handshake, acks and orders reliable commands, numbers its own, answers time requests, and hands
// every operation request to the room logic through OperationRequest.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Cocoon;
using Cocoon.Data;
using Cocoon.Network;

namespace GameServer
{
    /// <summary>The transport of the server stand-in. Handlers run on its threads under <see cref="SyncRoot"/>.</summary>
    public class Server
    {
        private readonly object _sync = new object();
        private readonly Dictionary<IPEndPoint, Peer> _peers = new Dictionary<IPEndPoint, Peer>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly int _port;
        private UdpClient _udp;
        private volatile bool _running;

        /// <summary>A server for 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
        public Server(int port)
        {
            _port = port;
        }

        /// <summary>A client finished the handshake.</summary>
        public event Action<Peer> PeerConnected;

        /// <summary>An operation request: peer, code, data, and how it came (channel, QoS, encrypted).</summary>
        public event Action<Peer, short, DataObject, SendParameters> OperationRequest;

        /// <summary>A client left, timed out or was disconnected.</summary>
        public event Action<Peer> PeerDisconnected;

        /// <summary>The bound port (known after Start).</summary>
        public int Port { get; private set; }

        /// <summary>Milliseconds of silence after which a peer is dropped.</summary>
        public int PeerTimeout { get; set; } = 10000;

        /// <summary>Sends of a reliable command before its peer is dropped.</summary>
        public int SentCountAllowance { get; set; } = 10;

        /// <summary>Where the server prints what it does.</summary>
        public Action<string> Log { get; set; } = Console.WriteLine;

        /// <summary>Lock held while handlers run; take it to act from another thread.</summary>
        public object SyncRoot => _sync;

        /// <summary>The server's clock in ms, sent as the server time.</summary>
        public uint Time => (uint)Now;

        /// <summary>The connected peers.</summary>
        public IList<Peer> Peers
        {
            get
            {
                lock (_sync)
                {
                    return _peers.Values.ToList();
                }
            }
        }

        private int Now => (int)_clock.ElapsedMilliseconds;

        /// <summary>Binds the port and starts the receive and resend threads.</summary>
        public void Start()
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port));
            Port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            _running = true;
            new Thread(ReceiveLoop) { IsBackground = true, Name = "server receive" }.Start();
            new Thread(TimerLoop) { IsBackground = true, Name = "server timer" }.Start();
            Log($"game server listening on 127.0.0.1:{Port} (udp)");
        }

        /// <summary>Closes the socket without telling the peers.</summary>
        public void Stop()
        {
            _running = false;
            _udp?.Close();
            Log("game server stopped");
        }

        /// <summary>Sends an operation response (reliable on channel 0 unless told otherwise).</summary>
        public bool SendResponse(Peer peer, short code, DataObject data, SendParameters parameters = null)
            => SendMessage(peer, Protocol.Response, code, data, parameters);

        /// <summary>Sends an event (reliable on channel 0 unless told otherwise).</summary>
        public bool SendEvent(Peer peer, short code, DataObject data, SendParameters parameters = null)
            => SendMessage(peer, Protocol.Event, code, data, parameters);

        /// <summary>Tells the peer it is disconnected by the server's logic and drops it.</summary>
        public void Disconnect(Peer peer)
        {
            lock (_sync)
            {
                if (peer.IsConnected)
                {
                    Transmit(peer, Protocol.Datagram(Protocol.Disconnect, 0, 0, new[] { Protocol.ReasonLogic }, 0));
                    Remove(peer, "disconnected by the server");
                }
            }
        }

        private bool SendMessage(Peer peer, byte kind, short code, DataObject data, SendParameters parameters)
        {
            parameters = parameters ?? new SendParameters();
            lock (_sync)
            {
                byte[] message = Protocol.EncodeMessage(kind, code, data);
                bool encrypt = parameters.Encrypted && peer.Session.Key != null;
                if (!peer.IsConnected || parameters.Channel >= peer.Session.Channels
                    || UdpPeer.MTU_HEADER_LENGTH + Protocol.SealedLength(message.Length, encrypt) > UdpPeer.MTU)
                {
                    Log($"peer {peer}: message {code} not sent (gone, channel or size)");
                    return false;
                }

                bool reliable = parameters.QoS == QosType.Reliable;
                byte[] datagram = peer.Session.Build(reliable ? Protocol.Reliable : Protocol.Unreliable, parameters.Channel, message, encrypt);
                return reliable ? peer.Session.SendReliable(datagram, Now, d => Raw(peer.EndPoint, d))
                    : Transmit(peer, datagram);
            }
        }

        private void ReceiveLoop()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                byte[] data;
                try
                {
                    data = _udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                lock (_sync)
                {
                    try
                    {
                        Handle(from, data);
                    }
                    catch (Exception ex)
                    {
                        Log($"datagram from {from} dropped: {ex.Message}");
                    }
                }
            }
        }

        private void TimerLoop()
        {
            while (_running)
            {
                Thread.Sleep(20);
                lock (_sync)
                {
                    foreach (Peer peer in _peers.Values.ToList())
                    {
                        if (Now - peer.LastReceive > PeerTimeout)
                        {
                            Remove(peer, "timed out");
                        }
                        else if (peer.Session.Resend(Now, 100, SentCountAllowance, d => Raw(peer.EndPoint, d)) < 0)
                        {
                            Remove(peer, "reliable command not acknowledged");
                        }
                    }
                }
            }
        }

        private void Handle(IPEndPoint from, byte[] data)
        {
            if (data.Length < UdpPeer.MTU_HEADER_LENGTH)
            {
                return;
            }

            _peers.TryGetValue(from, out Peer peer);
            bool crc = peer?.Session.Crc ?? (data[2] & Protocol.FlagCrc) != 0;
            if (crc && !Protocol.CheckCrc(data))
            {
                Log($"datagram from {from} dropped: bad CRC");
                return;
            }

            byte command = data[0], channel = data[1];
            uint sequence = Protocol.Sequence(data);
            if (peer != null)
            {
                peer.LastReceive = Now;
            }

            if (command == Protocol.Ping)
            {
                // The time service needs no session: the ping's time comes back as the sequence number.
                Raw(from, Protocol.Datagram(Protocol.Pong, 0, (uint)Protocol.Time(data), new byte[0], 0), crc);
                return;
            }

            if (peer == null)
            {
                if (command == Protocol.Connect)
                {
                    Accept(from, data, crc);
                }

                return;
            }

            if (channel >= peer.Session.Channels)
            {
                return;
            }

            switch (command)
            {
                case Protocol.Connect:
                    Transmit(peer, peer.VerifyCommand);
                    break;
                case Protocol.Ack:
                    peer.Session.Acknowledge(channel, sequence);
                    break;
                case Protocol.Reliable:
                    Transmit(peer, peer.Session.AckFor(channel, sequence));
                    foreach (byte[] message in peer.Session.Receive(channel, sequence, peer.Session.Open(data)))
                    {
                        Request(peer, message, channel, QosType.Reliable, data);
                    }

                    break;
                case Protocol.Unreliable:
                    if (peer.Session.ReceiveUnreliable(channel, sequence))
                    {
                        Request(peer, peer.Session.Open(data), channel, QosType.Unreliable, data);
                    }

                    break;
                case Protocol.Disconnect:
                    Remove(peer, "left");
                    break;
            }
        }

        private void Accept(IPEndPoint from, byte[] data, bool crc)
        {
            DataObject hello = DataObject.FromBytes(data, UdpPeer.MTU_HEADER_LENGTH);
            var session = new PeerSession(Math.Max((int)hello.GetValue<byte>(3), 1), crc);
            var answer = new DataObject();
            using (ECDiffieHellman ecdh = ECDiffieHellman.Create())
            {
                session.Key = Protocol.DeriveKey(ecdh, hello.GetValue<byte[]>(0));
                answer.SetBytes(0, ecdh.PublicKey.ExportSubjectPublicKeyInfo());
            }

            var peer = new Peer(from, session, hello.GetValue<string>(1), hello.GetValue<string>(2))
            {
                VerifyCommand = session.Build(Protocol.VerifyConnect, 0, answer.ToBytes(), false),
                LastReceive = Now
            };
            _peers[from] = peer;
            Transmit(peer, peer.VerifyCommand);
            Log($"peer {from} connected (app key '{peer.AppKey}', version {peer.Version}, {session.Channels} channels, crc {crc})");
            PeerConnected?.Invoke(peer);
        }

        private void Request(Peer peer, byte[] message, byte channel, QosType qos, byte[] datagram)
        {
            DataObject data = Protocol.DecodeMessage(message, out byte kind, out short code);
            if (kind == Protocol.Request)
            {
                bool encrypted = (datagram[2] & Protocol.FlagEncrypted) != 0;
                OperationRequest?.Invoke(peer, code, data, new SendParameters { Channel = channel, QoS = qos, Encrypted = encrypted });
            }
        }

        private void Remove(Peer peer, string reason)
        {
            if (_peers.Remove(peer.EndPoint))
            {
                peer.IsConnected = false;
                Log($"peer {peer} disconnected ({reason})");
                PeerDisconnected?.Invoke(peer);
            }
        }

        private bool Transmit(Peer peer, byte[] datagram) => Raw(peer.EndPoint, datagram, peer.Session.Crc);

        private bool Raw(IPEndPoint to, byte[] datagram) => Raw(to, datagram, _peers.TryGetValue(to, out Peer p) && p.Session.Crc);

        private bool Raw(IPEndPoint to, byte[] datagram, bool crc)
        {
            Protocol.Stamp(datagram, Now, crc);
            try
            {
                return _udp.Send(datagram, datagram.Length, to) == datagram.Length;
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
