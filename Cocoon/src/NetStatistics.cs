namespace Cocoon
{
    /// <summary>Statistics of a connection (timestamps are local milliseconds, Environment.TickCount).</summary>
    public class NetStatistics
    {
        /// <summary>When the last datagram arrived.</summary>
        public int TimestampOfLastReceive { get; internal set; }

        /// <summary>The server's timestamp in the last datagram.</summary>
        public int TimestampOfLastServerSentTime { get; internal set; }

        /// <summary>When the last acknowledgement arrived.</summary>
        public int TimestampOfLastAckReceived { get; internal set; }

        /// <summary>Last measured round trip time in milliseconds.</summary>
        public int RoundTripTime { get; internal set; }

        /// <summary>Datagrams dropped for a bad CRC.</summary>
        public int CRCErrorCount { get; internal set; }

        /// <summary>Reliable commands sent again.</summary>
        public int ReliableCommandsRepeated { get; internal set; }
    }
}
