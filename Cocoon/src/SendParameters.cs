namespace Cocoon
{
    /// <summary>How an operation request is sent.</summary>
    public class SendParameters
    {
        /// <summary>Channel, below <see cref="ConnectionConfig.ChannelCount"/>.</summary>
        public byte Channel { get; set; }

        /// <summary>Encrypt the payload with the key agreed in the handshake.</summary>
        public bool Encrypted { get; set; }

        /// <summary>Reliable or unreliable.</summary>
        public QosType QoS { get; set; } = QosType.Reliable;
    }
}
