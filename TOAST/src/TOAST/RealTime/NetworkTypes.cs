using System;
using UnityEngine;

namespace TOAST.RealTime
{
    /// <summary>
    /// Version of this SDK, sent when connecting.
    /// </summary>
    public static class SDKVersion
    {
        /// <summary>The SDK version</summary>
        public static readonly Version Version = new Version(1, 0, 0);
    }

    /// <summary>
    /// One serialized behaviour state waiting to be sent.
    /// </summary>
    public class UpdateEvent
    {
        /// <summary>The RaiseEvent request data</summary>
        public Cocoon.Data.DataObject Payload { get; set; }

        /// <summary>Channel to send on</summary>
        public byte Channel { get; set; }

        /// <summary>Delivery of the send</summary>
        public Cocoon.QosType Qos { get; set; }
    }

    /// <summary>
    /// Connection statistics shown by the HUD.
    /// </summary>
    public class NetworkStats
    {
        /// <summary>Timestamp of the last datagram received</summary>
        public int TimeOfLastReceive { get; set; }

        /// <summary>Server time of the last datagram the server sent</summary>
        public int LastServerSentTime { get; set; }

        /// <summary>Timestamp of the last acknowledgement received</summary>
        public int TimeOfLastAck { get; set; }

        /// <summary>Round trip time in milliseconds</summary>
        public int RoundTripTime { get; set; }

        /// <summary>Datagrams dropped for a bad CRC</summary>
        public int CRCErrorCount { get; set; }

        /// <summary>Reliable commands sent again</summary>
        public int ReliableCommandsRepeated { get; set; }

        /// <summary>Reliable commands waiting for their acknowledgement</summary>
        public int AckWaitQueueCount { get; set; }
    }

    /// <summary>
    /// Conversions between vectors and the float arrays they travel as.
    /// </summary>
    public static class VectorExtensions
    {
        /// <summary>(x, y)</summary>
        public static Vector2 ToVector2(this float[] values)
        {
            return new Vector2(values[0], values[1]);
        }

        /// <summary>(x, y, z)</summary>
        public static Vector3 ToVector3(this float[] values)
        {
            return new Vector3(values[0], values[1], values[2]);
        }

        /// <summary>(x, y, z, w)</summary>
        public static Quaternion ToQuaternion(this float[] values)
        {
            return new Quaternion(values[0], values[1], values[2], values[3]);
        }

        /// <summary>{ x, y }</summary>
        public static float[] ToArray(this Vector2 v)
        {
            return new float[] { v.x, v.y };
        }

        /// <summary>{ x, y, z }</summary>
        public static float[] ToArray(this Vector3 v)
        {
            return new float[] { v.x, v.y, v.z };
        }

        /// <summary>{ x, y, z, w }</summary>
        public static float[] ToArray(this Quaternion q)
        {
            return new float[] { q.x, q.y, q.z, q.w };
        }
    }
}
