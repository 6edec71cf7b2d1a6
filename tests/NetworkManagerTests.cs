/*
 * NetworkScene is the base fixture. Each test gets a fresh server, a Rooms registry on it, and a
 * lobby on a free loopback port. Console output goes to a synchronized writer, so the scene and
 * the server threads can log while tests read Output. NewManager sets up a manager through its
 * private inspector fields, with a Recorder listener feeding Calls; Join also connects it and
 * waits for a room. Other adds a Remote whose connection authenticates once connected and then
 * joins a random two-player "test" room. Run is the only waiting loop: it steps the engine and
 * pumps every remote's connection. Dispose tears everything down before asserting that the engine
 * saw no exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Cocoon;
using Cocoon.Data;
using GameServer;
using TOAST.RealTime;
using UnityEngine;
using Xunit;

/// <summary>
/// A scene with a NetworkManager, stepped by the engine stand-in, against the server stand-in and its
/// lobby started here; a plain NetworkConnection plays any other player.
/// </summary>
public abstract class NetworkScene : IDisposable
{
    /// <summary>
    /// Remotes connect and the HUD label reads the port back from Server.Port after Start.
    /// </summary>
    protected readonly Server Server = new Server(0);
    protected readonly Rooms Rooms;
    protected readonly List<string> Calls = new List<string>();
    private readonly Lobby _lobby;
    private readonly int _lobbyPort;
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _writer;
    private readonly List<Remote> _remotes = new List<Remote>();

    protected NetworkScene()
    {
        // The synchronized wrapper locks itself on each write, so Output's lock on _writer keeps a
        // read from overlapping a write from another thread.
        _writer = TextWriter.Synchronized(_log);
        Console.SetOut(_writer);
        // Clears the private static singleton so a manager left from an earlier test is gone
        // before this one builds its own.
        typeof(NetworkManager).GetField("singleton", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Engine.Reset();
        NetworkIdentityManager.Clear();
        Server.Start();
        Rooms = new Rooms(Server);
        // Binding port 0 on loopback lets the OS pick a free port; its number is kept and the
        // listener released so the lobby can listen there.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _lobbyPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _lobby = new Lobby(_lobbyPort, Server.Port, Rooms);
    }

    public void Dispose()
    {
        _remotes.ForEach(r => r.Connection.Disconnect());
        // The exceptions are copied before Engine.Reset and asserted only at the end, so the
        // server, lobby and console are restored even when the assertion fails.
        var exceptions = Engine.Exceptions.ToList();
        Engine.Reset();
        _lobby.Dispose();
        Server.Stop();
        Console.SetOut(_console);
        Assert.Empty(exceptions);
    }

    /// <summary>The lobby's URL, as the manager's inspector field takes it.</summary>
    protected string LobbyUrl => "http://127.0.0.1:" + _lobbyPort + "/";

    /// <summary>What the scene and the server printed.</summary>
    protected string Output
    {
        get
        {
            lock (_writer)
            {
                return _log.ToString();
            }
        }
    }

    /// <summary>The manager's object as the inspector sets it up, with a listener that records its callbacks.</summary>
    protected NetworkManager NewManager(string userID, bool hud = false, params GameObject[] prefabs)
    {
        var go = new GameObject("NetworkManager");
        NetworkManager manager = go.AddComponent<NetworkManager>();
        if (hud)
        {
            go.AddComponent<NetworkManagerHUD>();
        }

        var listener = new GameObject("Listener");
        listener.AddComponent<Recorder>().Calls = Calls;
        // Fills the private fields the inspector would set; the user ID also serves as the
        // nickname.
        Set(manager, "_url", LobbyUrl);
        Set(manager, "_appkey", "appkey");
        Set(manager, "_roomType", "test");
        Set(manager, "_userID", userID);
        Set(manager, "_nickName", userID);
        Set(manager, "_listener", listener);
        Set(manager, "_spawnPrefabs", prefabs.ToList());
        return manager;
    }

    /// <summary>A manager joined at random and online (its scene objects registered).</summary>
    protected NetworkManager Join(string userID, params GameObject[] prefabs)
    {
        NetworkManager manager = NewManager(userID, false, prefabs);
        Engine.Step();
        manager.Connect();
        Run(() => RealTimeNetwork.NetStatus == NetStates.RoomAssigned);
        // After the room is assigned, one more frame runs before returning, so the scene objects
        // are registered when Join returns.
        Engine.Step();
        return manager;
    }

    /// <summary>Another player: a plain connection that authenticates and joins at random.</summary>
    protected Remote Other(string userID)
    {
        var other = new Remote();
        _remotes.Add(other);
        NetworkConnection c = other.Connection;
        c.OperationEventReceived += other.Events.Add;
        // Authentication is sent as soon as the connection reports Connected, with the given user
        // ID.
        c.StatusChanged += (status, message) =>
        {
            if (status == StatusCode.Connected)
            {
                var auth = new DataObject();
                auth.SetString((byte)ParameterKey.USER_ID, userID);
                c.SendOperationRequest((short)OperationRequestCode.Authenticate, auth, new SendParameters());
            }
        };
        c.OperationResponseReceived += response =>
        {
            // Any response other than Authenticate's, error responses included, is stored as the
            // join answer that Other waits for.
            if (response.Code != (short)OperationRequestCode.Authenticate)
            {
                other.Joined = response;
                return;
            }

            var join = new DataObject();
            var info = new DataObject();
            info.SetString((byte)ParameterKey.NICK_NAME, userID);
            join.SetString((byte)ParameterKey.ROOM_TYPE, "test");
            // The room type "test" matches the type NewManager sets, and the limit is two players.
            join.SetInt32((byte)ParameterKey.MAX_PLAYER, 2);
            join.SetDataObject((byte)ParameterKey.USER_INFO, info);
            c.SendOperationRequest((short)OperationRequestCode.JoinRandomGame, join, new SendParameters());
        };
        // Other returns once any join response has arrived, not only a successful one.
        c.Connect(new IPEndPoint(IPAddress.Loopback, Server.Port), "appkey", SDKVersion.Version, ProtocolType.Udp);
        Run(() => other.Joined != null);
        return other;
    }

    /// <summary>Steps frames (and the other players' connections) until the condition holds.</summary>
    protected void Run(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Fails after 20 seconds of real time and prints everything logged so far.
            Assert.True(clock.ElapsedMilliseconds < 20000, "timed out; output:\n" + Output);
            Engine.Step();
            // Remote connections are pumped only here, so their events and responses arrive only
            // while a test runs this loop.
            _remotes.ForEach(r => r.Connection.NetworkUpdate());
            Thread.Sleep(1);
        }
    }

    protected static void Set(object target, string field, object value)
    {
        // Only non-public instance fields are looked up; any other name makes GetField return null
        // and the SetValue call throw.
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
    }

    protected sealed class Remote
    {
        public readonly NetworkConnection Connection = new NetworkConnection();
        public readonly List<OperationEvent> Events = new List<OperationEvent>();
        public OperationResponse Joined;

        /// <summary>Sends a game event as NetworkManager does.</summary>
        public void Raise(EventCode code, DataObject args, ReceiverGroup group = ReceiverGroup.Others, CacheOperation cache = CacheOperation.None)
        {
            var data = new DataObject();
            data.SetInt32((byte)ParameterKey.EVENT, (int)code);
            data.SetByte((byte)ParameterKey.RECIEVER_GROUP, (byte)group);
            data.SetByte((byte)ParameterKey.CACHE_OPERATION, (byte)cache);
            data.SetDataObject((byte)ParameterKey.EVENT_DATA, args);
            Connection.SendOperationRequest((short)OperationRequestCode.RaiseEvent, data, new SendParameters());
        }

        /// <summary>Game events received with that code.</summary>
        public IEnumerable<DataObject> Got(EventCode code)
        {
            // Evaluated lazily over Events, so each enumeration also sees events received since
            // the last call.
            return Events.Where(e => e.Code == (short)OperationEventCode.RaisedGameEvent
                && e.Data.GetValue<int>((byte)ParameterKey.EVENT) == (int)code)
                .Select(e => e.Data.GetValue<DataObject>((byte)ParameterKey.EVENT_DATA));
        }
    }
}

/// <summary>The manager's listener: records the callbacks it is sent.</summary>
public class Recorder : MonoBehaviour
{
    /// <summary>
    /// NewManager points this at the fixture's Calls list.
    /// </summary>
    public List<string> Calls;

    /// <summary>
    /// Each callback appends its own name, so Calls keeps the order the tests assert.
    /// </summary>
    void OnConnected() => Calls.Add("OnConnected");

    void OnFailedToConnect() => Calls.Add("OnFailedToConnect");

    void OnDisconnected() => Calls.Add("OnDisconnected");

    void OnJoinedGame() => Calls.Add("OnJoinedGame");
}

public class NetworkManagerTests : NetworkScene
{
    [Fact]
    public void HudConnectsThroughLobbyAsMasterDisconnectsAndConnectsAgainOnce()
    {
        // The placeholder user ID is replaced by the text typed into the HUD, which UserID must
        // then return.
        NetworkManager manager = NewManager("Unique userID is reqiured", hud: true);
        Run(() => Engine.GuiButtons.Contains("Connect"));
        Engine.TypeText("alice");
        Engine.PressButton("Connect");
        Run(() => RealTimeNetwork.NetStatus == NetStates.RoomAssigned);
        Engine.Step();
        Assert.Equal("alice", manager.UserID);
        Assert.Equal(1, manager.LocalPlayer.PlayerNr);
        // The first player in the room is player 1 and master, which the HUD shows along with the
        // server's address and port.
        Assert.Equal(new[] { "Status: Onsync", "IP: 127.0.0.1", "Port: " + Server.Port, "IsMaster: True" }, Engine.GuiLabels);
        Assert.Equal(new[] { "Disconnect" }, Engine.GuiButtons);

        Engine.PressButton("Disconnect");
        Run(() => Engine.GuiButtons.Contains("Connect"));
        Assert.Equal("Status: None", Engine.GuiLabels[0]);
        // Stats are turned on before reconnecting; the sleep and the frames run afterwards leave
        // time for the round-trip label to appear.
        manager.ShowNetworkStats = true;
        Engine.PressButton("Connect");
        Run(() => RealTimeNetwork.NetStatus == NetStates.RoomAssigned);
        Thread.Sleep(100);
        Engine.Run(0.2f);
        Assert.Contains(Engine.GuiLabels, label => label.StartsWith("Round Trip Time: "));
        Assert.True(manager.IsMaster);
        // One connect and one join per connection, with the disconnect between them, so a second
        // Connect press connects only once.
        Assert.Equal(new[] { "OnConnected", "OnJoinedGame", "OnDisconnected", "OnConnected", "OnJoinedGame" }, Calls);
    }

    [Fact]
    public void LobbyRefusesEmptyUserIDAndUnknownRoomIsAnErrorResponse()
    {
        NetworkManager manager = NewManager("");
        Engine.Step();
        manager.Connect();
        Run(() => Calls.Count > 0);
        // The lobby refuses an empty user ID: the listener hears only the failure and the manager
        // stays at None.
        Assert.Equal(new[] { "OnFailedToConnect" }, Calls);
        Assert.Equal(NetStates.None, manager.NetStatus);

        manager.UserID = "bob";
        // Asks to join an existing room rather than a random one; none exists, so the server logs
        // RoomNotExist and no local player is set.
        Set(manager, "_roomOperation", RoomOperation.Join);
        manager.Connect();
        Run(() => Output.Contains("Request[JoinGame] ErrorCode[RoomNotExist]"));
        Assert.Null(manager.LocalPlayer);
        Assert.NotEqual(NetStates.RoomAssigned, RealTimeNetwork.NetStatus);
    }

    [Fact]
    public void ShutdownWarningOfNoMinutesLeftDisconnects()
    {
        NetworkManager manager = Join("carol");
        // A shutdown warning with zero minutes left makes the manager disconnect, which the
        // listener reports.
        Rooms.Shutdown(0);
        Run(() => Calls.Contains("OnDisconnected"));
        Assert.Equal(NetStates.Disconnected, RealTimeNetwork.NetStatus);
    }
}
