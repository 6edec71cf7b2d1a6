/*
 * Keeps typed values under byte keys and turns them into and out of a compact little-endian byte
 * form that Protocol puts into message payloads. The typed setters are the only way in, so every
 * stored value is one of the ten types that Write knows; GetValue casts back and throws on a wrong
 * type. ToBytes runs the recursive Write, and FromBytes runs the recursive Read, which rebuilds
 * nested objects the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Cocoon.Data
{
    /// <summary>Typed values under byte keys, with the binary encoding used on the wire.</summary>
    public class DataObject : IEnumerable<KeyValuePair<byte, DataValue>>
    {
        /// <summary>
        /// Each tag is written before its value and read back to pick the decoder, so both ends
        /// must share these numbers.
        /// </summary>
        private const byte TByte = 1, TBool = 2, TShort = 3, TInt = 4, TFloat = 5, TString = 6,
            TBytes = 7, TShorts = 8, TFloats = 9, TObject = 10;

        /// <summary>
        /// Keys are single bytes, so an object holds at most 256 values and its count always fits
        /// the ushort that Write puts first.
        /// </summary>
        private readonly Dictionary<byte, DataValue> _values = new Dictionary<byte, DataValue>();

        /// <summary>Number of values.</summary>
        public int Count => _values.Count;

        /// <summary>Sets a byte.</summary>
        public void SetByte(byte key, byte value) => _values[key] = new DataValue(value);

        /// <summary>Sets a bool.</summary>
        public void SetBoolean(byte key, bool value) => _values[key] = new DataValue(value);

        /// <summary>Sets a short.</summary>
        public void SetInt16(byte key, short value) => _values[key] = new DataValue(value);

        /// <summary>Sets an int.</summary>
        public void SetInt32(byte key, int value) => _values[key] = new DataValue(value);

        /// <summary>Sets a float.</summary>
        public void SetFloat(byte key, float value) => _values[key] = new DataValue(value);

        /// <summary>Sets a string (null is stored as empty).</summary>
        public void SetString(byte key, string value) => _values[key] = new DataValue(value ?? string.Empty);

        /// <summary>Sets a byte array.</summary>
        public void SetBytes(byte key, byte[] value) => _values[key] = new DataValue(value ?? new byte[0]);

        /// <summary>Sets a short array.</summary>
        public void SetInt16s(byte key, short[] value) => _values[key] = new DataValue(value ?? new short[0]);

        /// <summary>Sets a float array.</summary>
        public void SetFloats(byte key, float[] value) => _values[key] = new DataValue(value ?? new float[0]);

        /// <summary>Sets a nested object.</summary>
        public void SetDataObject(byte key, DataObject value) => _values[key] = new DataValue(value ?? new DataObject());

        /// <summary>Gets the value under a key (throws when it is missing or of another type).</summary>
        public T GetValue<T>(byte key) => (T)_values[key].Value;

        /// <summary>True when a value is stored under the key.</summary>
        public bool ContainsKey(byte key) => _values.ContainsKey(key);

        /// <summary>Enumerates the values in the order they were set.</summary>
        public IEnumerator<KeyValuePair<byte, DataValue>> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The writer is disposed before ToArray so that everything it buffered is in the stream;
        /// ToArray still works on a closed MemoryStream.
        /// </summary>
        internal byte[] ToBytes()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    Write(writer);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Decodes from offset to the end of the array; DecodeMessage passes 3 to skip the
        /// message's kind and code, and any bytes left after the object are ignored.
        /// </summary>
        internal static DataObject FromBytes(byte[] data, int offset = 0)
        {
            using (var reader = new BinaryReader(new MemoryStream(data, offset, data.Length - offset)))
            {
                return Read(reader);
            }
        }

        /// <summary>
        /// Layout is a ushort count, then for each value its key, its type tag and its data. For
        /// example, SetInt32(5, 7) alone encodes to the 8 bytes 01 00 05 04 07 00 00 00.
        /// </summary>
        private void Write(BinaryWriter w)
        {
            w.Write((ushort)_values.Count);
            foreach (var pair in _values)
            {
                w.Write(pair.Key);
                switch (pair.Value.Value)
                {
                    case byte v: w.Write(TByte); w.Write(v); break;
                    case bool v: w.Write(TBool); w.Write(v); break;
                    case short v: w.Write(TShort); w.Write(v); break;
                    case int v: w.Write(TInt); w.Write(v); break;
                    case float v: w.Write(TFloat); w.Write(v); break;
                    // BinaryWriter writes a string as a 7-bit-encoded byte length followed by
                    // UTF-8, which ReadString undoes.
                    case string v: w.Write(TString); w.Write(v); break;
                    // All three array types carry an Int32 element count before their elements, so
                    // an empty array costs just the tag and four zero bytes.
                    case byte[] v: w.Write(TBytes); w.Write(v.Length); w.Write(v); break;
                    case short[] v: w.Write(TShorts); w.Write(v.Length); foreach (short s in v) w.Write(s); break;
                    case float[] v: w.Write(TFloats); w.Write(v.Length); foreach (float f in v) w.Write(f); break;
                    // A nested object gets no length of its own; the reader only finds its end by
                    // decoding it recursively.
                    case DataObject v: w.Write(TObject); v.Write(w); break;
                }
            }
        }

        private static DataObject Read(BinaryReader r)
        {
            var result = new DataObject();
            int count = r.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                byte key = r.ReadByte();
                byte type = r.ReadByte();
                object value;
                switch (type)
                {
                    case TByte: value = r.ReadByte(); break;
                    case TBool: value = r.ReadBoolean(); break;
                    case TShort: value = r.ReadInt16(); break;
                    case TInt: value = r.ReadInt32(); break;
                    case TFloat: value = r.ReadSingle(); break;
                    case TString: value = r.ReadString(); break;
                    // ReadBytes returns fewer bytes than asked when the stream ends early instead
                    // of throwing.
                    case TBytes: value = r.ReadBytes(r.ReadInt32()); break;
                    case TShorts: value = ReadArray(r, r.ReadInt32(), x => x.ReadInt16()); break;
                    case TFloats: value = ReadArray(r, r.ReadInt32(), x => x.ReadSingle()); break;
                    case TObject: value = Read(r); break;
                    // One unknown tag fails the whole decode, nested levels included, because the
                    // reader cannot know how many bytes to skip.
                    default: throw new InvalidDataException("unknown value type " + type);
                }

                // If a key appears twice in the data, the later value replaces the earlier one.
                result._values[key] = new DataValue(value);
            }

            return result;
        }

        /// <summary>
        /// A negative length read from the data makes the array allocation throw an
        /// OverflowException.
        /// </summary>
        private static T[] ReadArray<T>(BinaryReader r, int length, Func<BinaryReader, T> read)
        {
            var result = new T[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = read(r);
            }

            return result;
        }
    }
}
