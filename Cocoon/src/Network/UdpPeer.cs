/*
 * Runs the client side of one connection. The socket's receive thread only copies datagrams into a
 * concurrent queue; Service, called repeatedly on the caller's thread, drains it, then runs the
 * connect retry and timeout, the silence timeout, reliable resends and pings, and finally flushes
 * queued acks, new reliable commands and unreliable commands in that order. Connect sends an
 * unencrypted hello carrying an ECDH public key; the server's VerifyConnect returns its key, the
 * shared AES key is derived and the state becomes Connected, and the first Pong moves it to
 * Onsync. Close ends it all and can run only once per connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Cocoon.Data;

namespace Cocoon.Network
{
    /// <summary>
    /// The client end of the protocol for one connection: owns one <see cref="UdpSocket"/>, whose receive
    /// thread only queues datagrams; <see cref="Service"/> (called by NetworkUpdate) does all the rest.
    /// </summary>
    internal class UdpPeer : INetworkBroker
    {
        /// <summary>Largest datagram accepted.</summary>
        internal const int MTU = 1500;

        /// <summary>Header length, the smallest datagram accepted.</summary>
        internal const int MTU_HEADER_LENGTH = 16;

        /// <summary>
        /// While connecting, the Connect datagram is sent again every 250 ms until VerifyConnect
        /// arrives or DisconnectionTimeout passes, which at the default 10000 ms is about 40 sends.
        /// </summary>
        private const int ConnectRetryInterval = 250;

        private readonly NetworkConnection _connection;
        private readonly ConnectionConfig _config;
        private readonly NetStatistics _stats;
        private readonly UdpSocket _socket = new UdpSocket();
        private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create();
        private readonly PeerSession _session;
        /// <summary>
        /// Filled on the receive thread by OnRecv and emptied only by Service, which is what keeps
        /// every other field single-threaded.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> _received = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Reliable datagrams already numbered by Build but not yet sent; the next Service sends
        /// them and hands them to the session to wait for their ack.
        /// </summary>
        private readonly List<byte[]> _reliableOut = new List<byte[]>();
        private readonly Queue<byte[]> _unreliableOut = new Queue<byte[]>();
        /// <summary>
        /// Acks built while handling received reliable commands; the same Service call sends them
        /// after the timers run.
        /// </summary>
        private readonly List<byte[]> _acks = new List<byte[]>();
        private byte[] _connectCommand;
        /// <summary>
        /// _syncLocal is the local tick of the last Pong, and together with _syncServer it lets
        /// ServerTime extrapolate without another ping.
        /// </summary>
        private int _connectStart, _lastConnectSent, _lastPing, _syncLocal;
        private uint _syncServer;
        /// <summary>
        /// Set when the caller or the handshake asks for the server time, so the next Pong raises
        /// ServerTimeAvailable only once.
        /// </summary>
        private bool _fetchRequested;
        /// <summary>
        /// Each flag stays true while its count is at or above WarningQueueSize, so Warn raises
        /// once each time a count crosses the threshold upward.
        /// </summary>
        private bool _warnedReliable, _warnedAck, _warnedHeld;

        internal UdpPeer(NetworkConnection connection, ConnectionConfig config, NetStatistics stats, IPEndPoint endPoint)
        {
            _connection = connection;
            _config = config;
            _stats = stats;
            RemoteEndPoint = endPoint;
            // The channel travels in one header byte, so for example a configured 0 becomes 1 and
            // 300 becomes 255.
            _session = new PeerSession(Math.Clamp(config.ChannelCount, 1, 255), config.IsCrcEnabled);
        }

        public IPEndPoint RemoteEndPoint { get; }

        internal NetStates State { get; private set; } = NetStates.None;

        internal int AckWaitCount => _session.AckWaitCount;

        /// <summary>Server time in ms: the last synced time plus the local time gone since.</summary>
        internal uint ServerTime => State == NetStates.Onsync ? _syncServer + (uint)(Now - _syncLocal) : 0;

        /// <summary>
        /// TickCount wraps around after about 24.9 days; the "now - earlier" differences used here
        /// still come out right in the default unchecked arithmetic.
        /// </summary>
        private static int Now => Environment.TickCount;

        private bool Live => State == NetStates.Connected || State == NetStates.Onsync;

        /// <summary>
        /// Twice the round trip plus 30 ms, kept within 50..1000: an RTT of 40 gives 110 ms, 0
        /// gives 50 and 600 gives 1000.
        /// </summary>
        private int ResendInterval => Math.Clamp(_stats.RoundTripTime * 2 + 30, 50, 1000);

        public void Debug(LogFilter.FilterLevel level, string text) => _connection.Log(level, text);

        /// <summary>
        /// Runs on the receive thread, so it only copies the bytes and queues them.
        /// </summary>
        public void OnRecv(MemoryStream stream) => _received.Enqueue(stream.ToArray());

        /// <summary>
        /// Returns false without changing the state when the socket cannot be prepared. The hello
        /// holds the public key, app key, version (empty when null) and channel count under keys 0
        /// to 3.
        /// </summary>
        internal bool Connect(string appKey, Version version)
        {
            _socket.SetBroker(this, SocketState.CONNECTING);
            if (!_socket.Prepare())
            {
                return false;
            }

            var hello = new DataObject();
            hello.SetBytes(0, _ecdh.PublicKey.ExportSubjectPublicKeyInfo());
            hello.SetString(1, appKey);
            hello.SetString(2, version?.ToString());
            hello.SetByte(3, (byte)_session.Channels);
            // Connect gets sequence 0 and is never encrypted, since no key exists until the server
            // answers.
            _connectCommand = _session.Build(Protocol.Connect, 0, hello.ToBytes(), false);
            State = NetStates.Connecting;
            // Resetting TimestampOfLastReceive here means the silence timeout starts counting from
            // the connect and not from an earlier connection.
            _connectStart = _lastConnectSent = _stats.TimestampOfLastReceive = Now;
            Transmit(_connectCommand);
            Debug(LogFilter.FilterLevel.Debug, "connecting to " + RemoteEndPoint);
            return true;
        }

        /// <summary>
        /// Rejects the request when not live or when the channel is out of range, before Build, so
        /// a rejected request uses up no sequence number.
        /// </summary>
        internal bool Send(short code, DataObject data, SendParameters parameters)
        {
            if (!Live || parameters.Channel >= _session.Channels)
            {
                Debug(LogFilter.FilterLevel.Warn, $"cannot send {code}: state {State}, channel {parameters.Channel}");
                return false;
            }

            byte[] message = Protocol.EncodeMessage(Protocol.Request, code, data);
            // Uses the size after sealing; a 100-byte encrypted message becomes 16 + (100/16+1)*16
            // = 128 bytes, 144 with the header, checked against the smaller of MTUSize and 1500.
            int size = MTU_HEADER_LENGTH + Protocol.SealedLength(message.Length, parameters.Encrypted);
            if (size > Math.Min(_config.MTUSize, MTU))
            {
                Debug(LogFilter.FilterLevel.Error, $"request {code} of {size} bytes does not fit the MTU {_config.MTUSize}");
                return false;
            }

            bool reliable = parameters.QoS == QosType.Reliable;
            // Numbers are assigned here, so the order of Send calls is the order of delivery on a
            // channel.
            byte[] datagram = _session.Build(reliable ? Protocol.Reliable : Protocol.Unreliable, parameters.Channel, message, parameters.Encrypted);
            if (reliable)
            {
                _reliableOut.Add(datagram);
                // Counts both queued commands and those sent but not yet acknowledged.
                Warn(ref _warnedReliable, _reliableOut.Count + _session.AckWaitCount, StatusCode.SendReliableQueueLimitReached, "reliable commands waiting");
            }
            else
            {
                _unreliableOut.Enqueue(datagram);
                // With a cap of 3, enqueuing a fourth datagram drops the oldest; a cap of 0 leaves
                // the queue unbounded.
                if (_config.MaxUnreliableCommands > 0 && _unreliableOut.Count > _config.MaxUnreliableCommands)
                {
                    _unreliableOut.Dequeue();
                }
            }

            return true;
        }

        internal void FetchServerTimestamp()
        {
            if (Live)
            {
                _fetchRequested = true;
                SendPing();
            }
        }

        /// <summary>Handles what arrived, runs the timers and sends what is queued.</summary>
        internal void Service()
        {
            // Stops once a handled datagram closed the connection; the rest stay queued and are
            // never handled.
            while (State != NetStates.None && _received.TryDequeue(out byte[] datagram))
            {
                try
                {
                    // A malformed or undecryptable datagram is reported as ExceptionOnReceive and
                    // the loop goes on to the next.
                    Handle(datagram);
                }
                catch (Exception ex)
                {
                    _connection.Raise(StatusCode.ExceptionOnReceive, ex.Message);
                }
            }

            int now = Now;
            // While connecting only the retry and timeout run; no pings, resends or queued sends
            // go out.
            if (State == NetStates.Connecting)
            {
                if (now - _connectStart > _config.DisconnectionTimeout)
                {
                    Close(StatusCode.ConnectFailed, "no answer from " + RemoteEndPoint);
                }
                else if (now - _lastConnectSent >= ConnectRetryInterval)
                {
                    _lastConnectSent = now;
                    Transmit(_connectCommand);
                }

                return;
            }

            if (!Live)
            {
                return;
            }

            // Every accepted datagram, pongs included, refreshes TimestampOfLastReceive, so
            // regular pings keep a quiet server from timing out.
            if (now - _stats.TimestampOfLastReceive > _config.DisconnectionTimeout)
            {
                Close(StatusCode.TimeoutDisconnect, $"server silent for {_config.DisconnectionTimeout} ms");
                return;
            }

            // Runs before the new reliable commands join the ack wait, so they cannot be resent in
            // the same call. With an allowance of 5, a command sent five times and still
            // unacknowledged one interval later closes the connection.
            int repeated = _session.Resend(now, ResendInterval, _config.SentCountAllowance, Transmit);
            if (repeated < 0)
            {
                Close(StatusCode.TimeoutDisconnect, $"reliable command not acknowledged after {_config.SentCountAllowance} sends");
                return;
            }

            _stats.ReliableCommandsRepeated += repeated;
            if (now - _lastPing >= _config.PingInterval)
            {
                SendPing();
            }

            Warn(ref _warnedAck, _acks.Count, StatusCode.SendAckQueueLimitReached, "acks waiting");
            _acks.ForEach(ack => Transmit(ack));
            _acks.Clear();
            _reliableOut.ForEach(datagram => _session.SendReliable(datagram, now, Transmit));
            _reliableOut.Clear();
            while (_unreliableOut.Count > 0)
            {
                Transmit(_unreliableOut.Dequeue());
            }
        }

        /// <summary>Closes the socket, goes back to None and raises <paramref name="code"/>.</summary>
        internal void Close(StatusCode code, string message)
        {
            // A second Close, or one before Connect, does nothing and raises nothing.
            if (State == NetStates.None)
            {
                return;
            }

            // The server is told only when the local side disconnects a live connection; timeouts
            // and server-side closes send nothing.
            if (Live && code == StatusCode.Disconnected)
            {
                Transmit(Protocol.Datagram(Protocol.Disconnect, 0, 0, new byte[0], 0));
            }

            // Setting None first makes the Service loop stop handling datagrams, and Disconnecting
            // keeps the socket from logging the errors its close causes.
            State = NetStates.None;
            _socket.Disconnecting();
            _socket.Dispose();
            _ecdh.Dispose();
            Debug(LogFilter.FilterLevel.Info, $"{code}: {message}");
            _connection.Raise(code, message);
            // A timeout raises two codes: TimeoutDisconnect and then Disconnected.
            if (code == StatusCode.TimeoutDisconnect)
            {
                _connection.Raise(StatusCode.Disconnected, message);
            }
        }

        private void Handle(byte[] datagram)
        {
            // With CRC on, a datagram without the CRC flag fails the check and is dropped as well.
            if (_session.Crc && !Protocol.CheckCrc(datagram))
            {
                _stats.CRCErrorCount++;
                Debug(LogFilter.FilterLevel.Warn, "bad CRC: datagram dropped");
                return;
            }

            byte command = datagram[0], channel = datagram[1];
            uint sequence = Protocol.Sequence(datagram);
            // Only VerifyConnect is accepted while connecting and it is ignored afterwards, so
            // answers to repeated Connect sends are dropped. Dropped datagrams do not count as
            // received for the timeout.
            if ((State == NetStates.Connecting) != (command == Protocol.VerifyConnect) || channel >= _session.Channels)
            {
                return;
            }

            _stats.TimestampOfLastReceive = Now;
            _stats.TimestampOfLastServerSentTime = Protocol.Time(datagram);
            byte[] payload = _session.Open(datagram);
            switch (command)
            {
                case Protocol.VerifyConnect:
                    // The server's public key sits under key 0 of an unencrypted payload; if it is
                    // missing, the exception leaves the state at Connecting.
                    _session.Key = Protocol.DeriveKey(_ecdh, DataObject.FromBytes(payload).GetValue<byte[]>(0));
                    State = NetStates.Connected;
                    _connection.Raise(StatusCode.Connected, "connected to " + RemoteEndPoint);
                    _fetchRequested = true;
                    SendPing();
                    break;
                case Protocol.Pong:
                    OnPong(sequence, (uint)Protocol.Time(datagram));
                    break;
                case Protocol.Ack:
                    if (_session.Acknowledge(channel, sequence))
                    {
                        _stats.TimestampOfLastAckReceived = Now;
                    }

                    break;
                case Protocol.Reliable:
                    // An ack is queued even for duplicates, so a command the server resent after a
                    // lost ack is acknowledged again.
                    _acks.Add(_session.AckFor(channel, sequence));
                    // With 3 expected, a 5 is held; then 3 is delivered alone, and 4 delivers 4
                    // and 5 together.
                    _session.Receive(channel, sequence, payload).ForEach(Dispatch);
                    Warn(ref _warnedHeld, _session.HeldCount, StatusCode.ReceivedReliableQueueLimitReached, "received commands held for order");
                    break;
                case Protocol.Unreliable:
                    // After 7 on a channel, a late 6 is dropped and 9 is delivered.
                    if (_session.ReceiveUnreliable(channel, sequence))
                    {
                        Dispatch(payload);
                    }

                    break;
                case Protocol.Disconnect:
                    bool logic = payload.Length > 0 && payload[0] == Protocol.ReasonLogic;
                    Close(logic ? StatusCode.DisconnectByServerLogic : StatusCode.DisconnectByServerReasonUnknown, "disconnected by the server");
                    break;
            }
        }

        /// <summary>
        /// The Pong echoes the time the Ping was stamped with. A ping sent at local 1000 answered
        /// at 1080 with server time 50000 gives RTT 80 and a synced server time of 50040.
        /// </summary>
        private void OnPong(uint echoedTime, uint serverTime)
        {
            int now = Now;
            _stats.RoundTripTime = Math.Max(0, now - (int)echoedTime);
            _syncServer = serverTime + (uint)(_stats.RoundTripTime / 2);
            _syncLocal = now;
            if (State == NetStates.Connected)
            {
                State = NetStates.Onsync;
            }

            if (_fetchRequested)
            {
                _fetchRequested = false;
                _connection.Raise(StatusCode.ServerTimeAvailable, "server time " + ServerTime);
            }
        }

        /// <summary>
        /// Kinds other than Response and Event are ignored.
        /// </summary>
        private void Dispatch(byte[] message)
        {
            DataObject data = Protocol.DecodeMessage(message, out byte kind, out short code);
            if (kind == Protocol.Response)
            {
                _connection.Raise(new OperationResponse { Code = code, Data = data });
            }
            else if (kind == Protocol.Event)
            {
                _connection.Raise(new OperationEvent { Code = code, Data = data });
            }
        }

        private void SendPing()
        {
            _lastPing = Now;
            Transmit(Protocol.Datagram(Protocol.Ping, 0, 0, new byte[0], 0));
        }

        /// <summary>
        /// Every send, resends included, is stamped again, so the time and CRC are always current.
        /// A failed send raises ExceptionOnSend but does not close.
        /// </summary>
        private bool Transmit(byte[] datagram)
        {
            Protocol.Stamp(datagram, Now, _session.Crc);
            if (_socket.Send(datagram))
            {
                return true;
            }

            _connection.Raise(StatusCode.ExceptionOnSend, $"{datagram.Length} bytes not sent to {RemoteEndPoint}");
            return false;
        }

        /// <summary>
        /// With WarningQueueSize 100, a count of 100 raises once; 150 afterwards raises nothing,
        /// dropping to 40 re-arms it, and reaching 100 again raises again.
        /// </summary>
        private void Warn(ref bool warned, int count, StatusCode code, string what)
        {
            if (count >= _config.WarningQueueSize && !warned)
            {
                _connection.Raise(code, $"{count} {what}");
            }

            warned = count >= _config.WarningQueueSize;
        }
    }
}
