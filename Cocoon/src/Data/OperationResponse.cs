namespace Cocoon.Data
{
    /// <summary>The server's answer to an operation request.</summary>
    public class OperationResponse
    {
        /// <summary>The request's code.</summary>
        public short Code { get; set; }

        /// <summary>The answer's values.</summary>
        public DataObject Data { get; set; }
    }
}
