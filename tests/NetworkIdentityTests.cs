/*
 * Tests how the identity manager and the ID allocator hand out network IDs by owner number. Every
 * test starts from a reset engine, a cleared manager and a freshly initialised allocator, and
 * clears again on dispose. Registered builds a bare object with an identity and registers it under
 * an owner. The tests then check that the IDs differ, that only master-owned IDs test as master
 * IDs, and that unregistering by owner works. They also check that initialising the allocator
 * again reproduces the same IDs, which lets two clients agree on scene object IDs.
 */
using System;
using TOAST.RealTime;
using UnityEngine;
using Xunit;

/// <summary>
/// Network IDs are handed out in a range per owner: the master's IDs tell themselves apart, and
/// every client hands scene objects the same IDs.
/// </summary>
public class NetworkIdentityTests : IDisposable
{
    public NetworkIdentityTests()
    {
        Engine.Reset();
        NetworkIdentityManager.Clear();
        // Init runs after Clear, so allocation restarts for each test;
        // ClientsHandSceneObjectsTheSameIds repeats this pair to act as a second client.
        NetworkIdentityIDs.Init();
    }

    public void Dispose()
    {
        Engine.Reset();
        NetworkIdentityManager.Clear();
    }

    private static NetworkIdentity Registered(byte owner)
    {
        GameObject go = new GameObject("net");
        NetworkIdentity identity = go.AddComponent<NetworkIdentity>();
        // No ID is set beforehand, so the identity receives its ID during registration, which must
        // report success.
        Assert.True(NetworkIdentityManager.Register(go, owner));
        return identity;
    }

    [Fact]
    public void IdsAreUniquePerOwnerAndTellMasterObjects()
    {
        NetworkIdentity master1 = Registered(Player.MasterNr), master2 = Registered(Player.MasterNr);
        NetworkIdentity p1 = Registered(1), p2 = Registered(2), p2b = Registered(2);

        int[] ids = { master1.ID, master2.ID, p1.ID, p2.ID, p2b.ID };
        Assert.All(ids, id => Assert.True(id >= 0));
        // The set has five members only if all five IDs differ, both across owners and within one
        // owner.
        Assert.Equal(ids.Length, new System.Collections.Generic.HashSet<int>(ids).Count);
        Assert.True(master1.IsMasterObjectId && master2.IsMasterObjectId);
        Assert.False(p1.IsMasterObjectId || p2.IsMasterObjectId || p2b.IsMasterObjectId);
        Assert.Equal(2, p2b.OwnerPlayerNr);

        var left = NetworkIdentityManager.UnregisterByPlayerNr(2);
        // The sequence comparison is ordered, so it expects owner 2's identities back in the order
        // they were registered.
        Assert.Equal(new[] { p2, p2b }, left);
        Assert.True(NetworkIdentityManager.Contains(p1.ID) && !NetworkIdentityManager.Contains(p2.ID));
    }

    [Fact]
    public void ClientsHandSceneObjectsTheSameIds()
    {
        int[] first = { Registered(0).ID, Registered(0).ID, Registered(3).ID };

        NetworkIdentityManager.Clear();
        NetworkIdentityIDs.Init(); // the other client, connecting
        int[] second = { Registered(0).ID, Registered(0).ID, Registered(3).ID };

        // Two runs that register for the same owners in the same order must get identical IDs: 0,
        // 0, 3 both times.
        Assert.Equal(first, second);
    }

    [Fact]
    public void RegisteringCollectsBehavioursAndKeepsAnAssignedId()
    {
        GameObject go = new GameObject("net");
        NetworkIdentity identity = go.AddComponent<NetworkIdentity>();
        NetworkTransform a = go.AddComponent<NetworkTransform>(), b = go.AddComponent<NetworkTransform>();
        // The ID is taken from the allocator before registering, and Register must keep it rather
        // than allocate another.
        identity.ID = NetworkIdentityIDs.GetNetworkIdentityID(1);
        int id = identity.ID;

        Assert.True(NetworkIdentityManager.Register(go, 1));

        Assert.Equal(id, identity.ID);
        // Behaviours are keyed by their own IDs, and the two transforms on one object must get
        // different keys.
        Assert.Same(a, identity.Behaviors[a.ID]);
        Assert.Same(b, identity.Behaviors[b.ID]);
        Assert.NotEqual(a.ID, b.ID);
        Assert.True(a.isNetworkActive);
        // Unregistering by identity ID returns the game object and turns its behaviours' network
        // activity off.
        Assert.Same(go, NetworkIdentityManager.UnregisterByIdentityID(id));
        Assert.False(a.isNetworkActive);
    }
}
