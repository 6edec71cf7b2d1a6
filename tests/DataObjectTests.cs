/*
 * Checks that a DataObject holding one value of each supported type, including a nested
 * DataObject, comes back with the same values after ToBytes and FromBytes.
 */
using System.Linq;
using Cocoon.Data;
using Xunit;

public class DataObjectTests
{
    [Fact]
    public void EveryValueTypeSurvivesTheEncoding()
    {
        var nested = new DataObject();
        nested.SetString(1, "inner");
        var data = new DataObject();
        data.SetByte(1, 200);
        data.SetBoolean(2, true);
        data.SetInt16(3, -12345);
        data.SetInt32(4, int.MinValue);
        data.SetFloat(5, 1.5f);
        data.SetString(6, "héllo");
        data.SetBytes(7, new byte[] { 1, 2, 255 });
        data.SetInt16s(8, new short[] { -1, 300 });
        data.SetFloats(9, new[] { 0.25f, -8f });
        data.SetDataObject(10, nested);

        // Encodes and decodes in one step; every check below reads only the copy.
        DataObject copy = DataObject.FromBytes(data.ToBytes());

        Assert.Equal(10, copy.Count);
        Assert.Equal((byte)200, copy.GetValue<byte>(1));
        Assert.True(copy.GetValue<bool>(2));
        Assert.Equal((short)-12345, copy.GetValue<short>(3));
        Assert.Equal(int.MinValue, copy.GetValue<int>(4));
        Assert.Equal(1.5f, copy.GetValue<float>(5));
        Assert.Equal("héllo", copy.GetValue<string>(6));
        Assert.Equal(new byte[] { 1, 2, 255 }, copy.GetValue<byte[]>(7));
        Assert.Equal(new short[] { -1, 300 }, copy.GetValue<short[]>(8));
        Assert.Equal(new[] { 0.25f, -8f }, copy.GetValue<float[]>(9));
        Assert.Equal("inner", copy.GetValue<DataObject>(10).GetValue<string>(1));
        Assert.True(copy.ContainsKey(10));
        Assert.False(copy.ContainsKey(11));
        // Keys come back as 1 to 10 in ascending order, which is also the order they were set.
        Assert.Equal(Enumerable.Range(1, 10).Select(i => (byte)i), copy.Select(pair => pair.Key));
        // Each pair's Value wraps the stored value, which is read through its own Value.
        Assert.Equal((short)-12345, copy.First(pair => pair.Key == 3).Value.Value);
    }
}
