namespace Cocoon
{
    /// <summary>Delivery of a command.</summary>
    public enum QosType
    {
        /// <summary>Acknowledged, resent until acknowledged, ordered per channel.</summary>
        Reliable,
        /// <summary>Sent once; older ones than the last received are dropped.</summary>
        Unreliable
    }
}
