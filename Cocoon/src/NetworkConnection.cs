using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Cocoon.Data;
using Cocoon.Network;

namespace Cocoon
{
    /// <summary>
    /// A client connection to the game server over the library's UDP protocol. Every callback is
    /// raised inside <see cref="NetworkUpdate"/>, on the caller's thread.
    /// </summary>
    public class NetworkConnection
    {
        private readonly object _sync = new object();
        private readonly Queue<Action> _callbacks = new Queue<Action>();
        private ConnectionConfig _config = new ConnectionConfig();
        private UdpPeer _peer;

        /// <summary>A debug message of the library.</summary>
        public event Action<LogFilter.FilterLevel, string> DebugMessageReceived;

        /// <summary>A status change.</summary>
        public event Action<StatusCode, string> StatusChanged;

        /// <summary>The server answered an operation request.</summary>
        public event Action<OperationResponse> OperationResponseReceived;

        /// <summary>The server sent an event.</summary>
        public event Action<OperationEvent> OperationEventReceived;

        /// <summary>None, Connecting, Connected or Onsync.</summary>
        public NetStates NetStatus => _peer == null ? NetStates.None : _peer.State;

        /// <summary>The server's time in ms (0 until Onsync).</summary>
        public uint ServerTime => _peer == null ? 0 : _peer.ServerTime;

        /// <summary>Last round trip time in ms.</summary>
        public uint RoundTripTime => (uint)NetStatistics.RoundTripTime;

        /// <summary>Statistics of the current (or last) connection.</summary>
        public NetStatistics NetStatistics { get; private set; } = new NetStatistics();

        /// <summary>Reliable commands sent and not yet acknowledged.</summary>
        public int AckWaitQueueCount => _peer == null ? 0 : _peer.AckWaitCount;

        /// <summary>Sets the configuration used by the next Connect.</summary>
        public void Configure(ConnectionConfig config)
        {
            _config = config ?? new ConnectionConfig();
        }

        /// <summary>Starts the handshake; StatusChanged tells Connected or ConnectFailed.</summary>
        public bool Connect(IPEndPoint endPoint, string appKey, Version version, ProtocolType protocol)
        {
            if (NetStatus != NetStates.None)
            {
                Log(LogFilter.FilterLevel.Warn, "Connect called while " + NetStatus);
                return false;
            }

            if (protocol != ProtocolType.Udp)
            {
                Raise(StatusCode.ConnectFailed, $"protocol {protocol} is not supported, only Udp");
                return false;
            }

            NetStatistics = new NetStatistics();
            _peer = new UdpPeer(this, _config, NetStatistics, endPoint);
            if (_peer.Connect(appKey, version))
            {
                return true;
            }

            Raise(StatusCode.ConnectFailed, "the socket could not be prepared");
            return false;
        }

        /// <summary>Queues an operation request; false when not connected or it does not fit the MTU.</summary>
        public bool SendOperationRequest(short code, DataObject data, SendParameters sendParameters)
        {
            return _peer != null && _peer.Send(code, data, sendParameters ?? new SendParameters());
        }

        /// <summary>Handles received datagrams, timers and sends, then raises the callbacks.</summary>
        public void NetworkUpdate()
        {
            _peer?.Service();
            while (true)
            {
                Action callback;
                lock (_sync)
                {
                    if (_callbacks.Count == 0)
                    {
                        return;
                    }

                    callback = _callbacks.Dequeue();
                }

                callback();
            }
        }

        /// <summary>Disconnects; StatusChanged tells Disconnected on the next NetworkUpdate.</summary>
        public void Disconnect()
        {
            _peer?.Close(StatusCode.Disconnected, "disconnected by the client");
        }

        /// <summary>Asks the server's time again; StatusChanged tells ServerTimeAvailable.</summary>
        public void FetchServerTimestamp()
        {
            _peer?.FetchServerTimestamp();
        }

        internal void Log(LogFilter.FilterLevel level, string text)
        {
            if (LogFilter.current <= level)
            {
                Post(() => DebugMessageReceived?.Invoke(level, text));
            }
        }

        internal void Raise(StatusCode code, string message) => Post(() => StatusChanged?.Invoke(code, message));

        internal void Raise(OperationResponse response) => Post(() => OperationResponseReceived?.Invoke(response));

        internal void Raise(OperationEvent operationEvent) => Post(() => OperationEventReceived?.Invoke(operationEvent));

        private void Post(Action callback)
        {
            lock (_sync)
            {
                _callbacks.Enqueue(callback);
            }
        }
    }
}
