namespace Cocoon.Data
{
    /// <summary>An event sent by the server.</summary>
    public class OperationEvent
    {
        /// <summary>The event's code.</summary>
        public short Code { get; set; }

        /// <summary>The event's values.</summary>
        public DataObject Data { get; set; }
    }
}
