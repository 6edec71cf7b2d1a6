/*
 * Checks that NetworkTransform state reaches a second object intact. Each test builds a sender and
 * a receiver with the same settings, has the sender write into a DataObject, turns that into bytes
 * and back, and lets the receiver read it. The constructor and Dispose reset the engine and
 * identity registry around every test. Make sets interpolation to zero so received values can be
 * checked at once. The last test instead turns rotation interpolation on for the receiver and
 * steps the engine to watch the rotation close in on its target.
 */
using System;
using Cocoon.Data;
using TOAST.RealTime;
using UnityEngine;
using Xunit;
using Axis = TOAST.RealTime.NetworkTransform.AxisSyncMode;
using Compression = TOAST.RealTime.NetworkTransform.CompressionSyncMode;
using Mode = TOAST.RealTime.NetworkTransform.TransformSyncMode;

/// <summary>
/// NetworkTransform state written by one object (OnSerialize), sent through the wire encoding,
/// and read by another (OnDeserialize) lands on the receiver.
/// </summary>
public class NetworkTransformTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test.
    /// </summary>
    public NetworkTransformTests()
    {
        Engine.Reset();
        NetworkIdentityManager.Clear();
        Engine.Step(); // OnDeserialize stamps Time.time, and FixedUpdate waits for a stamp above 0
    }

    public void Dispose()
    {
        Engine.Reset();
        NetworkIdentityManager.Clear();
    }

    /// <summary>
    /// Adds the body the mode moves through before adding NetworkTransform. The spin tests reach
    /// that body through rigidbody3D and rigidbody2D.
    /// </summary>
    private static NetworkTransform Make(Mode mode, Axis axis = Axis.None, Compression compression = Compression.None, bool spin = false)
    {
        GameObject go = new GameObject("synced");
        if (mode == Mode.SyncRigidbody2D) go.AddComponent<Rigidbody2D>();
        if (mode == Mode.SyncRigidbody3D) go.AddComponent<Rigidbody>();
        if (mode == Mode.SyncCharacterController) go.AddComponent<CharacterController>();
        NetworkTransform nt = go.AddComponent<NetworkTransform>();
        nt.transformSyncMode = mode;
        nt.syncRotationAxis = axis;
        nt.rotationSyncCompression = compression;
        nt.syncSpin = spin;
        nt.interpolateMovement = 0; // apply at once
        nt.interpolateRotation = 0;
        return nt;
    }

    /// <summary>
    /// The bytes round trip tests the wire encoding and not just the in-memory object. The assert
    /// requires OnSerialize to report that it wrote something. The same initialState goes to both
    /// sides.
    /// </summary>
    private static void Sync(NetworkTransform from, NetworkTransform to, bool initialState = false)
    {
        DataObject data = new DataObject();
        Assert.True(from.OnSerialize(data, initialState));
        to.OnDeserialize(DataObject.FromBytes(data.ToBytes()), initialState);
    }

    /// <summary>
    /// Euclidean distance, so the default 0.001 bounds the whole vector error and not each
    /// component.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    /// <summary>
    /// Gives the angle between two rotations in degrees from their 4D dot product. Abs makes q and
    /// -q, the same rotation, count as 0. Min stops rounding above 1 from making Acos NaN. Example:
    /// identity against 90 degrees about z gives dot cos 45° ≈ 0.707, Acos 45°, doubled to 90.
    /// </summary>
    private static float Angle(Quaternion a, Quaternion b) =>
        2 * MathF.Acos(Math.Min(1f, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * 180 / MathF.PI;

    [Theory]
    [InlineData(Mode.SyncTransform)]
    [InlineData(Mode.SyncRigidbody2D)]
    [InlineData(Mode.SyncRigidbody3D)]
    [InlineData(Mode.SyncCharacterController)]
    public void PositionLandsOnReceiver(Mode mode)
    {
        NetworkTransform from = Make(mode), to = Make(mode);
        // A 2D body moves in the XY plane, so its expected z is 0.
        Vector3 pos = mode == Mode.SyncRigidbody2D ? new Vector3(1.5f, -2f, 0) : new Vector3(1.5f, -2f, 3f);
        from.transform.position = pos;

        Sync(from, to);

        Near(pos, to.transform.position);
    }

    [Theory]
    [InlineData(Axis.AxisX, Compression.None)]
    [InlineData(Axis.AxisY, Compression.None)]
    [InlineData(Axis.AxisZ, Compression.None)]
    [InlineData(Axis.AxisXY, Compression.None)]
    [InlineData(Axis.AxisXZ, Compression.None)]
    [InlineData(Axis.AxisYZ, Compression.None)]
    [InlineData(Axis.AxisXYZ, Compression.None)]
    [InlineData(Axis.AxisX, Compression.Low)]
    [InlineData(Axis.AxisZ, Compression.High)]
    [InlineData(Axis.AxisXYZ, Compression.Low)]
    [InlineData(Axis.AxisYZ, Compression.High)]
    public void RotationOfTheSyncedAxesLandsOnReceiver(Axis axis, Compression compression)
    {
        NetworkTransform from = Make(Mode.SyncTransform, axis, compression), to = Make(Mode.SyncTransform, axis, compression);
        Vector3 euler = new Vector3(20.4f, 40.4f, 60.4f);
        from.transform.rotation = Quaternion.Euler(euler.x, euler.y, euler.z);

        Sync(from, to);

        string name = axis.ToString();
        // Keeps only the Euler components whose letter is in the axis name. For example, AxisXZ
        // expects (20.4, 0, 60.4).
        Vector3 expected = new Vector3(name.Contains('X') ? euler.x : 0, name.Contains('Y') ? euler.y : 0, name.Contains('Z') ? euler.z : 0);
        float tolerance = compression == Compression.None ? 0.05f : 1.5f; // compression keeps whole degrees
        // Compares quaternions rather than read-back Euler angles, since one rotation can have
        // several Euler triples.
        float angle = Angle(Quaternion.Euler(expected.x, expected.y, expected.z), to.transform.rotation);
        Assert.True(angle < tolerance, $"{axis}/{compression}: {angle} degrees off");
    }

    [Theory]
    [InlineData(Axis.AxisX)]
    [InlineData(Axis.AxisZ)]
    [InlineData(Axis.AxisXZ)]
    [InlineData(Axis.AxisXYZ)]
    public void Spin3DLandsOnReceiverBesideTheRotation(Axis axis)
    {
        NetworkTransform from = Make(Mode.SyncRigidbody3D, axis, Compression.Low, spin: true);
        NetworkTransform to = Make(Mode.SyncRigidbody3D, axis, Compression.Low, spin: true);
        from.rigidbody3D.rotation = Quaternion.Euler(30, 50, 70);
        from.rigidbody3D.angularVelocity = new Vector3(1.25f, -2.5f, 3.75f);

        Sync(from, to);

        string name = axis.ToString();
        // As for rotation, only the synced axes' spin is expected. AxisXZ expects (1.25, 0, 3.75).
        Vector3 w = from.rigidbody3D.angularVelocity;
        Near(new Vector3(name.Contains('X') ? w.x : 0, name.Contains('Y') ? w.y : 0, name.Contains('Z') ? w.z : 0), to.rigidbody3D.angularVelocity);
    }

    [Fact]
    public void Spin2DLandsOnReceiverBesideTheRotation()
    {
        NetworkTransform from = Make(Mode.SyncRigidbody2D, Axis.AxisZ, Compression.High, spin: true);
        NetworkTransform to = Make(Mode.SyncRigidbody2D, Axis.AxisZ, Compression.High, spin: true);
        from.rigidbody2D.rotation = 45f;
        from.rigidbody2D.angularVelocity = 12.5f;

        Sync(from, to);

        // Spin is checked to 3 decimals, while rotation under High compression is checked only to
        // the whole degree.
        Assert.Equal(12.5f, to.rigidbody2D.angularVelocity, 3);
        Assert.Equal(45f, to.rigidbody2D.rotation, 0);
    }

    [Theory]
    [InlineData(Mode.SyncRigidbody2D)]
    [InlineData(Mode.SyncCharacterController)] // turning in place, with no movement to interpolate
    public void RotationConvergesUnderInterpolation(Mode mode)
    {
        NetworkTransform from = Make(mode, Axis.AxisZ);
        NetworkTransform to = Make(mode, Axis.AxisZ);
        // Only the receiver interpolates, so the sender's rotation stays fixed at the target.
        to.interpolateRotation = 1;
        Assert.True(NetworkIdentityManager.Register(to.gameObject, 2)); // a network object of another player
        from.transform.rotation = Quaternion.Euler(0, 0, 90f);

        Sync(from, to);
        Assert.Equal(0f, to.transform.rotation.eulerAngles.z, 3); // not snapped: it is interpolated

        // After 0.1 s the rotation must be partway, strictly between the start and the 90-degree
        // target.
        Engine.Step(0.1f);
        float early = to.transform.rotation.eulerAngles.z;
        Assert.InRange(early, 1f, 89f);
        Engine.Run(1f);

        // After a further second of engine time it must have reached 90 to the nearest degree.
        Assert.Equal(90f, to.transform.rotation.eulerAngles.z, 0);
    }
}
