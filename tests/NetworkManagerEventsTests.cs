/*
 * Tests the game events between a NetworkManager in the stepped scene and a second player played
 * by a plain connection. The events cover spawning, transform state, RPCs, ownership requests,
 * destroys, events cached for a later joiner, and the master handover when a player leaves. Probe
 * sits on the master-owned ball and records the room callbacks and the Hit RPC as strings the
 * tests compare. The helpers build the argument objects the remote raises: Args carries ID and
 * owner, Spawn adds the asset ID and pose, Destroy adds a destroy time, and Position reads a
 * position back out of a state update. Each test joins through Join, adds players with Other and
 * waits with Run, all from NetworkScene.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Cocoon.Data;
using TOAST.RealTime;
using UnityEngine;
using Xunit;

/// <summary>A network behaviour that records the room's comings and goings and the RPCs it gets.</summary>
public class Probe : NetworkBehaviour
{
    public readonly List<string> Seen = new List<string>();

    public override void OnJoinedRoom(byte playerNr) => Seen.Add("joined " + playerNr);

    public override void OnLeavedRoom(byte playerNr, byte newMasterNr) => Seen.Add($"left {playerNr}, master {newMasterNr}");

    /// <summary>
    /// Reached only through an RPC whose behaviour ID string is "Hit"; it records the int under key
    /// 1, so the test's value 42 shows as "Hit 42".
    /// </summary>
    void Hit(DataObject parameters) => Seen.Add("Hit " + parameters.GetValue<int>(1));
}

public class NetworkManagerEventsTests : NetworkScene
{
    [Fact]
    public void MasterAndSecondPlayerExchangeSpawnStateRpcOwnershipAndDestroy()
    {
        // The ball exists before Join, so it is already in the scene when the manager goes online.
        GameObject ball = Ball();
        NetworkManager manager = Join("alice", Cube());
        NetworkIdentity ballIdentity = ball.GetComponent<NetworkIdentity>();
        Probe probe = ball.GetComponent<Probe>();
        Remote bob = Other("bob");
        // Bob joins after alice and so gets player number 2, which the first recorded callback
        // must name.
        Run(() => probe.Seen.Count == 1);
        Assert.Equal("joined 2", probe.Seen[0]);
        Assert.Equal(new byte[] { 1, 2 }, manager._roomInfo.Players.Keys.OrderBy(k => k));

        ball.transform.position = new Vector3(1, 2, 3);
        // This spawn is cached, carries ID 2000001 and owner 2, and its asset ID "cube" matches
        // the prefab given to Join. The wait covers both the spawn and the ball's position (1,2,3)
        // reaching bob through Serialize.
        bob.Raise(EventCode.Instantiation, Spawn(2000001, 2, new Vector3(4, 0, 0)), cache: CacheOperation.Add);
        Run(() => NetworkIdentityManager.Contains(2000001) && bob.Got(EventCode.Serialize).Any(s => Position(s) == new Vector3(1, 2, 3)));
        NetworkIdentity cube = NetworkIdentityManager.Networkidentities[2000001];
        Assert.Equal("Cube(Clone)", cube.name);
        Assert.Equal(2, cube.OwnerPlayerNr);
        Assert.Equal(new Vector3(4, 0, 0), cube.transform.position);

        var state = new DataObject();
        // Key 6 holds the position floats, the same key Position reads from updates.
        state.SetFloats(6, new Vector3(5, 6, 7).ToArray());
        DataObject update = Args(2000001, 2);
        update.SetInt32((byte)EventParameterKey.NETWORK_BEHAVIOUR_ID, 0);
        update.SetDataObject((byte)EventParameterKey.NETWORK_BEHAVIOUR_DATA, state);
        bob.Raise(EventCode.Serialize, update);
        Run(() => cube.transform.position == new Vector3(5, 6, 7));
        // Alice never sends state for the cube bob owns; every Serialize bob got carries the
        // ball's ID.
        Assert.All(bob.Got(EventCode.Serialize), s => Assert.Equal(ballIdentity.ID, s.GetValue<int>((byte)EventParameterKey.NETWORK_ID)));

        var parameters = new DataObject();
        parameters.SetInt32(1, 42);
        DataObject rpc = Args(ballIdentity.ID, 2);
        rpc.SetString((byte)EventParameterKey.NETWORK_BEHAVIOURID, "Hit");
        rpc.SetDataObject((byte)EventParameterKey.DATA, parameters);
        bob.Raise(EventCode.RPC, rpc);
        Run(() => probe.Seen.Contains("Hit 42"));

        DataObject request = Args(ballIdentity.ID, 2);
        request.SetByte((byte)ParameterKey.USER_NUMBER, 2);
        // Only the master receives this request, and USER_NUMBER 2 asks for ownership to go to
        // bob.
        bob.Raise(EventCode.RequestOwnership, request, ReceiverGroup.MasterClient);
        Run(() => ballIdentity.OwnerPlayerNr == 2 && bob.Got(EventCode.TransferOwnership).Any());
        Assert.Equal(2, bob.Got(EventCode.TransferOwnership).Single().GetValue<byte>((byte)EventParameterKey.OWNER));
        ball.transform.position = new Vector3(9, 9, 9);
        var clock = Stopwatch.StartNew();
        // Half a second of real time for any further Serialize to arrive; once authority has
        // passed, the new position (9,9,9) must not be sent.
        Run(() => clock.ElapsedMilliseconds > 500);
        Assert.DoesNotContain(bob.Got(EventCode.Serialize), s => Position(s) == new Vector3(9, 9, 9));
        Assert.False(ball.GetComponent<NetworkTransform>().hasAuthority);

        // Owner 1 does not match the cube's owner 2, so the destroy is logged as invalid and the
        // cube survives.
        bob.Raise(EventCode.Destroy, Destroy(2000001, 1));
        Run(() => Output.Contains("Invalid network destroy"));
        Assert.True(cube);
        bob.Raise(EventCode.Destroy, Destroy(2000001, 2));
        // A destroyed Unity object compares as false, so this waits for the real destroy sent with
        // the matching owner.
        Run(() => !cube);
        Assert.False(NetworkIdentityManager.Contains(2000001));
    }

    [Fact]
    public void LaterJoinerSpawnsCachedObjectsAndTakesOverWhenTheMasterLeaves()
    {
        Remote bob = Other("bob");
        // Raised before alice joins, so only the server's cache carries these spawns to her.
        bob.Raise(EventCode.Instantiation, Spawn(1000001, 1, new Vector3(1, 1, 1)), cache: CacheOperation.Add);
        bob.Raise(EventCode.Instantiation, Spawn(1000002, 1, new Vector3(1, 1, 1)), cache: CacheOperation.Add);
        // Removing the destroy from the cache drops the cached spawn of 1000002 as well, so alice
        // builds only 1000001.
        bob.Raise(EventCode.Destroy, Destroy(1000002, 1), cache: CacheOperation.Remove);
        GameObject ball = Ball();
        NetworkManager manager = Join("alice", Cube());
        Assert.False(manager.IsMaster);
        // Bob was first in the room and is master as player 1, so alice is player 2.
        Assert.Equal(2, manager.LocalPlayer.PlayerNr);
        Assert.Equal("bob", manager._roomInfo.Players[1].NickName);
        Run(() => NetworkIdentityManager.Contains(1000001));
        NetworkIdentity cube = NetworkIdentityManager.Networkidentities[1000001];
        Assert.Equal(new Vector3(1, 1, 1), cube.transform.position);
        Assert.False(NetworkIdentityManager.Contains(1000002));

        NetworkIdentity ballIdentity = ball.GetComponent<NetworkIdentity>();
        // Sent with CacheOperation.Update and to all players, giving the ball to bob.
        bob.Raise(EventCode.TransferOwnership, Args(ballIdentity.ID, 1), ReceiverGroup.All, CacheOperation.Update);
        Run(() => ballIdentity.OwnerPlayerNr == 1);

        // When bob leaves, alice becomes master, bob's cube goes away, the ball returns to the
        // master number and Probe records "left 1, master 2".
        bob.Connection.Disconnect();
        Run(() => manager.IsMaster);
        Assert.False(cube);
        Assert.Equal(Player.MasterNr, ballIdentity.OwnerPlayerNr);
        Assert.Equal("left 1, master 2", ball.GetComponent<Probe>().Seen.Last());
        Assert.Equal(new byte[] { 2 }, manager._roomInfo.Players.Keys);
        Run(() => Output.Contains("Receive TransferOwnership"));
        // The wait for the logged TransferOwnership comes before the authority check.
        Assert.True(ball.GetComponent<NetworkTransform>().hasAuthority);
    }

    [Fact]
    public void RemoveRpcLeavesTheObjectsOtherCachedRpcsForALaterJoiner()
    {
        GameObject ball = Ball();
        NetworkManager manager = Join("alice");
        NetworkIdentity ballIdentity = ball.GetComponent<NetworkIdentity>();
        manager.RPC(ballIdentity, "Mark", new DataObject(), CacheOperation.Add);
        manager.RPC(ballIdentity, "Keep", new DataObject(), CacheOperation.Add);
        manager.RemoveRPC(ballIdentity, "Mark");
        // Waits for the removal to be raised before bob joins, so the cache has already dropped
        // "Mark" when he arrives.
        Run(() => Output.Contains("raised event RemoveRPC"));
        Remote bob = Other("bob");
        Run(() => bob.Got(EventCode.RPC).Any());
        // Single also fails if "Mark" was replayed along with "Keep".
        Assert.Equal("Keep", bob.Got(EventCode.RPC).Single().GetValue<string>((byte)EventParameterKey.NETWORK_BEHAVIOURID));
    }

    private static GameObject Ball()
    {
        var ball = new GameObject("Ball");
        // Marked as belonging to the master, as the ownership and handover tests expect.
        ball.AddComponent<NetworkIdentity>().BelongToMaster = true;
        ball.AddComponent<NetworkTransform>().transformSyncMode = NetworkTransform.TransformSyncMode.SyncTransform;
        ball.AddComponent<Probe>();
        return ball;
    }

    private static GameObject Cube()
    {
        // The components go onto the loaded prefab itself; AssetID "cube" is the name Spawn sends.
        GameObject cube = Resources.Load<GameObject>("Cube");
        cube.AddComponent<NetworkIdentity>().AssetID = "cube";
        NetworkTransform sync = cube.AddComponent<NetworkTransform>();
        sync.transformSyncMode = NetworkTransform.TransformSyncMode.SyncTransform;
        // Rotation is not synced, only position.
        sync.syncRotationAxis = NetworkTransform.AxisSyncMode.None;
        return cube;
    }

    private static DataObject Args(int id, byte owner)
    {
        var args = new DataObject();
        args.SetInt32((byte)EventParameterKey.NETWORK_ID, id);
        args.SetByte((byte)EventParameterKey.OWNER, owner);
        return args;
    }

    private static DataObject Spawn(int id, byte owner, Vector3 at)
    {
        DataObject args = Args(id, owner);
        args.SetString((byte)EventParameterKey.NETWORK_ASSETID, "cube");
        args.SetFloats((byte)EventParameterKey.POSITION, at.ToArray());
        args.SetFloats((byte)EventParameterKey.ROTATION, Quaternion.identity.ToArray());
        return args;
    }

    private static DataObject Destroy(int id, byte owner)
    {
        DataObject args = Args(id, owner);
        args.SetInt32((byte)EventParameterKey.DESTROY_TIME, 0);
        return args;
    }

    private static Vector3 Position(DataObject state)
    {
        // Unwraps the behaviour data and turns the float array at key 6 back into a Vector3.
        return state.GetValue<DataObject>((byte)EventParameterKey.NETWORK_BEHAVIOUR_DATA).GetValue<float[]>(6).ToVector3();
    }
}
