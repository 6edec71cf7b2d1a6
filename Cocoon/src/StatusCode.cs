namespace Cocoon
{
    /// <summary>Status changes raised by <see cref="NetworkConnection.StatusChanged"/>.</summary>
    public enum StatusCode
    {
        /// <summary>The handshake is done.</summary>
        Connected,
        /// <summary>Connecting failed (protocol, socket, or no answer).</summary>
        ConnectFailed,
        /// <summary>The server time is known.</summary>
        ServerTimeAvailable,
        /// <summary>The client disconnected.</summary>
        Disconnected,
        /// <summary>The server disconnected without a reason.</summary>
        DisconnectByServerReasonUnknown,
        /// <summary>The server's logic disconnected the client.</summary>
        DisconnectByServerLogic,
        /// <summary>Reliable commands waiting reached the warning size.</summary>
        SendReliableQueueLimitReached,
        /// <summary>Acknowledgements to send reached the warning size.</summary>
        SendAckQueueLimitReached,
        /// <summary>Received reliable commands held for order reached the warning size.</summary>
        ReceivedReliableQueueLimitReached,
        /// <summary>A received datagram could not be handled.</summary>
        ExceptionOnReceive,
        /// <summary>A datagram could not be sent.</summary>
        ExceptionOnSend,
        /// <summary>The server was silent too long or a reliable command was never acknowledged.</summary>
        TimeoutDisconnect
    }
}
