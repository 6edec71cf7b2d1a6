namespace Cocoon.Data
{
    /// <summary>One typed value of a <see cref="DataObject"/>.</summary>
    public class DataValue
    {
        internal DataValue(object value)
        {
            Value = value;
        }

        /// <summary>The value (byte, bool, short, int, float, string, byte[], short[], float[] or DataObject).</summary>
        public object Value { get; }
    }
}
