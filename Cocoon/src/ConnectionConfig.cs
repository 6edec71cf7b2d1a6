namespace Cocoon
{
    /// <summary>Settings of a connection, applied by <see cref="NetworkConnection.Configure"/>.</summary>
    public class ConnectionConfig
    {
        /// <summary>Number of channels (1..255).</summary>
        public int ChannelCount { get; set; } = 2;

        /// <summary>Milliseconds of silence (or of an unanswered connect) before giving up.</summary>
        public int DisconnectionTimeout { get; set; } = 10000;

        /// <summary>Add and check a CRC32 on every datagram.</summary>
        public bool IsCrcEnabled { get; set; }

        /// <summary>Cap of the unreliable queue (oldest dropped); 0 means no cap.</summary>
        public int MaxUnreliableCommands { get; set; }

        /// <summary>Largest datagram in bytes, header included.</summary>
        public int MTUSize { get; set; } = 1200;

        /// <summary>Milliseconds between pings.</summary>
        public int PingInterval { get; set; } = 1000;

        /// <summary>How many times a reliable command is sent before TimeoutDisconnect.</summary>
        public int SentCountAllowance { get; set; } = 5;

        /// <summary>Queue size at which a queue warning is raised.</summary>
        public int WarningQueueSize { get; set; } = 100;
    }
}
