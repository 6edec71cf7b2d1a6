/*
 * Integration tests that run a real Server, built with port 0 and reached at its Port on loopback,
 * and drive a NetworkConnection against it. xUnit builds a new instance for each test, so each
 * test gets its own pair. The constructor starts the server and records every StatusChanged code,
 * and Dispose disconnects and stops. The client moves on only when a test calls NetworkUpdate,
 * through Pump or Update, so callbacks and status changes appear on the test thread. Relay sits
 * between client and server to read, alter or drop datagrams, and Broker receives for a bare
 * UdpSocket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Cocoon;
using Cocoon.Data;
using Cocoon.Network;
using GameServer;
using Xunit;

public class CocoonConnectionTests : IDisposable
{
    /// <summary>
    /// Log is replaced with a no-op so server logging stays out of the test output.
    /// </summary>
    private readonly Server _server = new Server(0) { Log = _ => { } };
    private readonly NetworkConnection _connection = new NetworkConnection();
    /// <summary>
    /// Filled by the StatusChanged handler set in the constructor; tests compare it with exact
    /// sequences, so every status since construction counts.
    /// </summary>
    private readonly List<StatusCode> _statuses = new List<StatusCode>();

    public CocoonConnectionTests()
    {
        _server.Start();
        _connection.StatusChanged += (code, message) => _statuses.Add(code);
    }

    public void Dispose()
    {
        _connection.Disconnect();
        _server.Stop();
    }

    [Fact]
    public void DatagramOfUdpSocketReachesServerAndAnswerReachesBroker()
    {
        var broker = new Broker { RemoteEndPoint = Local(_server.Port) };
        using (var socket = new UdpSocket())
        {
            socket.SetBroker(broker, SocketState.CONNECTING);
            Assert.True(socket.Prepare());
            byte[] ping = Protocol.Datagram(Protocol.Ping, 0, 0, new byte[0], 0);
            // A ping stamped with sequence 4321 must come back as a Pong carrying the same
            // sequence.
            Protocol.Stamp(ping, 4321, false);
            Assert.True(socket.Send(ping));
            // Blocks up to 2 seconds for what the broker's OnRecv collects.
            Assert.True(broker.Received.TryTake(out byte[] answer, 2000));
            Assert.Equal(Protocol.Pong, answer[0]);
            Assert.Equal(4321u, Protocol.Sequence(answer));
        }
    }

    [Fact]
    public void DatagramOutOfLengthRangeIsDroppedAndUdpSocketGoesOnReceiving()
    {
        using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        using (var socket = new UdpSocket())
        {
            var broker = new Broker { RemoteEndPoint = (IPEndPoint)peer.Client.LocalEndPoint };
            socket.SetBroker(broker, SocketState.CONNECTING);
            Assert.True(socket.Prepare());
            // The peer has no address to answer until the socket sends first; this datagram hands
            // it one through from.
            Assert.True(socket.Send(new byte[UdpPeer.MTU_HEADER_LENGTH]));
            peer.Client.ReceiveTimeout = 2000;
            var from = new IPEndPoint(IPAddress.Any, 0);
            peer.Receive(ref from);
            // The peer sends datagrams of 3, MTU+1 and MTU_HEADER_LENGTH+1 bytes. The first one
            // the broker gets must be the third, so the first two are dropped and receiving goes
            // on after them.
            peer.Send(new byte[3], 3, from);
            peer.Send(new byte[UdpPeer.MTU + 1], UdpPeer.MTU + 1, from);
            peer.Send(new byte[UdpPeer.MTU_HEADER_LENGTH + 1], UdpPeer.MTU_HEADER_LENGTH + 1, from);
            Assert.True(broker.Received.TryTake(out byte[] kept, 2000));
            Assert.Equal(UdpPeer.MTU_HEADER_LENGTH + 1, kept.Length);
        }
    }

    [Fact]
    public void ConnectGoesConnectedThenOnsyncWithServerTime()
    {
        Connect();
        // Exactly two statuses: the connect itself, then the server time once Onsync is reached.
        Assert.Equal(new[] { StatusCode.Connected, StatusCode.ServerTimeAvailable }, _statuses);
        // The client's server time must lie within 500 of the server's own Time.
        Assert.InRange((long)_connection.ServerTime, (long)_server.Time - 500, (long)_server.Time + 500);
        // A further fetch adds a third ServerTimeAvailable, seen only after Pump has run
        // NetworkUpdate.
        _connection.FetchServerTimestamp();
        Assert.True(Pump(() => _statuses.Count == 3));
        Assert.Equal(StatusCode.ServerTimeAvailable, _statuses[2]);
    }

    [Fact]
    public void RequestsAreOrderedAndAnsweredByResponseAndEventInsideNetworkUpdate()
    {
        var order = new ConcurrentQueue<int>();
        // For each request the server records the value at key 1, answers with a response and
        // sends event 77 unreliably on channel 1.
        _server.OperationRequest += (peer, code, data, parameters) =>
        {
            order.Enqueue(data.GetValue<int>(1));
            _server.SendResponse(peer, code, data);
            _server.SendEvent(peer, 77, data, new SendParameters { Channel = 1, QoS = QosType.Unreliable });
        };
        Connect();
        bool inside = false;
        // Handlers note whether they ran inside Update and on this test thread; the expected
        // response strings require both.
        int thread = Environment.CurrentManagedThreadId;
        var seen = new List<string>();
        _connection.OperationResponseReceived += r => seen.Add($"r{r.Code}:{r.Data.GetValue<int>(1)}:{inside && thread == Environment.CurrentManagedThreadId}");
        _connection.OperationEventReceived += e => seen.Add($"e{e.Code}:{inside}");
        for (int i = 0; i < 5; i++)
        {
            // Five reliable requests on channel 1 are queued before any update, and the server
            // must see them in the order 0 to 4.
            Assert.True(_connection.SendOperationRequest(5, Values(i), new SendParameters { Channel = 1 }));
        }

        Update(ref inside);
        Assert.True(SpinWait.SpinUntil(() => order.Count == 5, 3000));
        Thread.Sleep(100);
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order);
        // The 100 ms pause gives the answers time to arrive. Seen must still be empty, so the test
        // requires callbacks to be raised only within NetworkUpdate, and only one update has run.
        Assert.Empty(seen);
        var watch = Stopwatch.StartNew();
        // Updates run until five responses and five events are seen and no reliable command awaits
        // an acknowledgement, or until 3 seconds pass.
        while ((seen.Count < 10 || _connection.AckWaitQueueCount > 0) && watch.ElapsedMilliseconds < 3000)
        {
            Update(ref inside);
            Thread.Sleep(5);
        }

        Assert.Equal(Enumerable.Range(0, 5).Select(i => $"r5:{i}:True"), seen.Where(s => s[0] == 'r'));
        // Only one event is required, since events are sent unreliably.
        Assert.Contains("e77:True", seen);
        Assert.Equal(0, _connection.AckWaitQueueCount);
    }

    [Fact]
    public void UnacknowledgedReliableIsResentUpToAllowanceThenTimeoutDisconnect()
    {
        Connect();
        // With the server stopped, nothing is acknowledged, so the request can only be repeated
        // until the connection gives up.
        _server.Stop();
        Assert.True(_connection.SendOperationRequest(1, Values(1), new SendParameters()));
        Assert.True(Pump(() => _connection.NetStatus == NetStates.None));
        // The test pins two repeats for the SentCountAllowance of 3 set in Connect.
        Assert.Equal(2, _connection.NetStatistics.ReliableCommandsRepeated);
        // Skip(2) passes over Connected and ServerTimeAvailable from Connect.
        Assert.Equal(new[] { StatusCode.TimeoutDisconnect, StatusCode.Disconnected }, _statuses.Skip(2));
    }

    [Fact]
    public void CorruptedDatagramIsDroppedAndCountedWithCrc()
    {
        _server.OperationRequest += (peer, code, data, parameters) => _server.SendResponse(peer, code, data);
        int corrupted = 0;
        using (var relay = new Relay(_server.Port))
        {
            relay.Filter = (d, toServer) =>
            {
                // Only the first server-to-client datagram whose first byte is Protocol.Reliable
                // is damaged; Interlocked.Exchange lets exactly one datagram into this branch.
                if (!toServer && d[0] == Protocol.Reliable && Interlocked.Exchange(ref corrupted, 1) == 0)
                {
                    // XOR with 0x5A changes the last byte, so the CRC no longer matches.
                    d[d.Length - 1] ^= 0x5A;
                }

                return d;
            };
            Connect(relay.EndPoint, crc: true);
            int responses = 0;
            _connection.OperationResponseReceived += r => responses++;
            _connection.SendOperationRequest(3, Values(3), new SendParameters());
            // The response must still arrive exactly once, and the damaged datagram must count as
            // exactly one CRC error.
            Assert.True(Pump(() => responses == 1));
            Assert.Equal(1, _connection.NetStatistics.CRCErrorCount);
        }
    }

    [Fact]
    public void EncryptedPayloadIsNotReadableOnTheWireYetReadByServer()
    {
        var read = new ConcurrentQueue<string>();
        _server.OperationRequest += (peer, code, data, parameters) => read.Enqueue(data.GetValue<string>(2) + parameters.Encrypted);
        var wire = new ConcurrentQueue<string>();
        using (var relay = new Relay(_server.Port))
        {
            relay.Filter = (d, toServer) =>
            {
                // Every datagram in both directions is kept as UTF-8 text so it can be searched
                // for the marker.
                wire.Enqueue(Encoding.UTF8.GetString(d));
                return d;
            };
            Connect(relay.EndPoint);
            var secret = new DataObject();
            secret.SetString(2, "hidden-marker");
            _connection.SendOperationRequest(9, secret, new SendParameters { Encrypted = true });
            Assert.True(Pump(() => read.Count == 1));
            // The server appends parameters.Encrypted, so True shows it both read the string and
            // saw the flag.
            Assert.Equal("hidden-markerTrue", read.Single());
            Assert.DoesNotContain(wire, w => w.Contains("hidden-marker"));
            // Sending the same object unencrypted must put the marker on the wire, which shows the
            // search above would have found plaintext.
            _connection.SendOperationRequest(9, secret, new SendParameters());
            Assert.True(Pump(() => read.Count == 2));
            Assert.Contains(wire, w => w.Contains("hidden-marker"));
        }
    }

    [Fact]
    public void SendPastMtuIsRefusedAndFullQueueWarns()
    {
        var big = new DataObject();
        big.SetBytes(1, new byte[300]);
        // Refused before any Connect.
        Assert.False(_connection.SendOperationRequest(1, big, new SendParameters()));
        Connect(mtu: 300);
        // Still refused once connected with MTUSize 300.
        Assert.False(_connection.SendOperationRequest(1, big, new SendParameters()));
        // Refused with the ChannelCount of 2 set in Connect.
        Assert.False(_connection.SendOperationRequest(1, Values(1), new SendParameters { Channel = 2 }));
        for (int i = 0; i < 3; i++)
        {
            Assert.True(_connection.SendOperationRequest(1, Values(i), new SendParameters()));
        }

        // Three queued reliable sends meet WarningQueueSize 3, and the warning status appears
        // after the next NetworkUpdate.
        _connection.NetworkUpdate();
        Assert.Contains(StatusCode.SendReliableQueueLimitReached, _statuses);
    }

    [Fact]
    public void DisconnectGoesBackToNoneAndConnectingAgainWorks()
    {
        var left = new ConcurrentQueue<Peer>();
        _server.PeerDisconnected += left.Enqueue;
        Connect();
        _connection.Disconnect();
        // Disconnect reaches None at once, but the Disconnected status waits for the next
        // NetworkUpdate.
        Assert.Equal(NetStates.None, _connection.NetStatus);
        _connection.NetworkUpdate();
        Assert.Equal(StatusCode.Disconnected, _statuses.Last());
        Assert.True(Pump(() => left.Count == 1));
        Connect();
        // A single peer after reconnecting shows the server dropped the old one.
        Assert.Single(_server.Peers);
        _server.Disconnect(_server.Peers[0]);
        Assert.True(Pump(() => _connection.NetStatus == NetStates.None));
        // A disconnect started by the server is reported as DisconnectByServerLogic.
        Assert.Equal(StatusCode.DisconnectByServerLogic, _statuses.Last());
    }

    [Fact]
    public void ConnectFailsForOtherProtocolAndSilentServer()
    {
        // With Tcp, Connect returns false, and ConnectFailed is raised on the next update.
        Assert.False(_connection.Connect(Local(_server.Port), "app", new Version(1, 0), ProtocolType.Tcp));
        _connection.NetworkUpdate();
        Assert.Equal(new[] { StatusCode.ConnectFailed }, _statuses);
        using (var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // A DisconnectionTimeout of 300 lets the attempt to a socket that never answers fail
            // within Pump's 3 seconds.
            _connection.Configure(new ConnectionConfig { DisconnectionTimeout = 300 });
            Assert.True(_connection.Connect((IPEndPoint)silent.Client.LocalEndPoint, "app", new Version(1, 0), ProtocolType.Udp));
            Assert.Equal(NetStates.Connecting, _connection.NetStatus);
            Assert.True(Pump(() => _connection.NetStatus == NetStates.None));
            Assert.Equal(new[] { StatusCode.ConnectFailed, StatusCode.ConnectFailed }, _statuses);
        }
    }

    private static IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);

    /// <summary>
    /// Puts the value at key 1, where the server handlers read it.
    /// </summary>
    private static DataObject Values(int value)
    {
        var data = new DataObject();
        data.SetInt32(1, value);
        return data;
    }

    /// <summary>
    /// Configures, connects and pumps until Onsync, failing the test if that takes over 3 seconds.
    /// SentCountAllowance 3, WarningQueueSize 3, ChannelCount 2 and the mtu are what other tests
    /// check against.
    /// </summary>
    private void Connect(IPEndPoint endPoint = null, bool crc = false, int mtu = 1200)
    {
        _connection.Configure(new ConnectionConfig
        {
            ChannelCount = 2, DisconnectionTimeout = 3000, PingInterval = 100, SentCountAllowance = 3,
            WarningQueueSize = 3, MTUSize = mtu, IsCrcEnabled = crc
        });
        Assert.True(_connection.Connect(endPoint ?? Local(_server.Port), "app", new Version(1, 0), ProtocolType.Udp));
        Assert.True(Pump(() => _connection.NetStatus == NetStates.Onsync));
    }

    /// <summary>
    /// Sets inside around one NetworkUpdate so handlers can tell whether they ran during it; ref
    /// makes the change reach the caller's local.
    /// </summary>
    private void Update(ref bool inside)
    {
        inside = true;
        _connection.NetworkUpdate();
        inside = false;
    }

    /// <summary>
    /// Runs NetworkUpdate about every 5 ms until the condition holds. It returns false if the time
    /// runs out, so the caller's assert fails.
    /// </summary>
    private bool Pump(Func<bool> until, int milliseconds = 3000)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < milliseconds)
        {
            _connection.NetworkUpdate();
            if (until())
            {
                return true;
            }

            Thread.Sleep(5);
        }

        return false;
    }

    private class Broker : INetworkBroker
    {
        /// <summary>
        /// A blocking collection, so tests can wait with a timeout for what OnRecv gets.
        /// </summary>
        public readonly BlockingCollection<byte[]> Received = new BlockingCollection<byte[]>();

        public IPEndPoint RemoteEndPoint { get; set; }

        public void Debug(LogFilter.FilterLevel level, string text)
        {
        }

        /// <summary>
        /// ToArray copies the whole stream whatever its Position.
        /// </summary>
        public void OnRecv(MemoryStream stream) => Received.Add(stream.ToArray());
    }

    /// <summary>Forwards datagrams between one client and the server through a filter (null drops).</summary>
    private sealed class Relay : IDisposable
    {
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly IPEndPoint _server;
        private IPEndPoint _client;

        public Relay(int serverPort)
        {
            _server = Local(serverPort);
            new Thread(Run) { IsBackground = true }.Start();
        }

        public Func<byte[], bool, byte[]> Filter { get; set; } = (d, toServer) => d;

        public IPEndPoint EndPoint => (IPEndPoint)_udp.Client.LocalEndPoint;

        public void Dispose() => _udp.Close();

        /// <summary>
        /// Any datagram not from the server is taken as the client's, and its sender is kept as the
        /// reply address. The filter may change the bytes or return null to drop them. Dispose
        /// closes the socket, so Receive throws and the empty catch ends the loop.
        /// </summary>
        private void Run()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    byte[] data = _udp.Receive(ref from);
                    bool toServer = !from.Equals(_server);
                    _client = toServer ? from : _client;
                    data = Filter(data, toServer);
                    if (data != null)
                    {
                        _udp.Send(data, data.Length, toServer ? _server : _client);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
