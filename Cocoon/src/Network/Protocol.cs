using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using Cocoon.Data;

namespace Cocoon.Network
{
    /// <summary>
    /// The wire format shared by client and server. A datagram is a header of
    /// <see cref="UdpPeer.MTU_HEADER_LENGTH"/> bytes and a payload. Header: [0] command, [1] channel,
    /// [2] flags, [3] reserved, [4..7] sequence number (for Ack the acknowledged one, for Pong the echoed
    /// ping time), [8..11] sender's time in ms, [12..15] CRC32 of the datagram with this field zeroed.
    /// A message payload is [kind][code: short][DataObject]; encrypted payloads are [IV 16][AES-CBC].
    /// </summary>
    internal static class Protocol
    {
        internal const byte Connect = 1, VerifyConnect = 2, Ack = 3, Reliable = 4, Unreliable = 5,
            Ping = 6, Pong = 7, Disconnect = 8;

        internal const byte FlagEncrypted = 1, FlagCrc = 2;

        internal const byte Request = 0, Response = 1, Event = 2;

        /// <summary>Reason byte of a Disconnect sent by the server's logic.</summary>
        internal const byte ReasonLogic = 1;

        private static readonly uint[] _crcTable = MakeCrcTable();

        internal static byte[] Datagram(byte command, byte channel, uint sequence, byte[] payload, byte flags)
        {
            var data = new byte[UdpPeer.MTU_HEADER_LENGTH + payload.Length];
            data[0] = command;
            data[1] = channel;
            data[2] = flags;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), sequence);
            payload.CopyTo(data, UdpPeer.MTU_HEADER_LENGTH);
            return data;
        }

        internal static uint Sequence(byte[] data) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));

        internal static int Time(byte[] data) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));

        /// <summary>Writes the send time and, when asked, the CRC.</summary>
        internal static void Stamp(byte[] data, int time, bool crc)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8), time);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), 0);
            if (crc)
            {
                data[2] |= FlagCrc;
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), Crc32(data));
            }
        }

        /// <summary>True when the datagram carries a CRC and it matches.</summary>
        internal static bool CheckCrc(byte[] data)
        {
            if ((data[2] & FlagCrc) == 0)
            {
                return false;
            }

            uint sent = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), 0);
            bool ok = Crc32(data) == sent;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), sent);
            return ok;
        }

        internal static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            return ~crc;
        }

        /// <summary>Size of a payload of this length once encrypted (IV and PKCS7 padding).</summary>
        internal static int SealedLength(int length, bool encrypted) => encrypted ? 16 + (length / 16 + 1) * 16 : length;

        internal static byte[] Encrypt(byte[] key, byte[] plain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                byte[] cipher = aes.EncryptCbc(plain, iv);
                var result = new byte[16 + cipher.Length];
                iv.CopyTo(result, 0);
                cipher.CopyTo(result, 16);
                return result;
            }
        }

        internal static byte[] Decrypt(byte[] key, byte[] sealedData)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                return aes.DecryptCbc(sealedData.AsSpan(16), sealedData.AsSpan(0, 16));
            }
        }

        /// <summary>The AES key both ends derive from their ECDH keys (SHA-256 of the shared secret).</summary>
        internal static byte[] DeriveKey(ECDiffieHellman own, byte[] otherPublicKey)
        {
            using (ECDiffieHellman other = ECDiffieHellman.Create())
            {
                other.ImportSubjectPublicKeyInfo(otherPublicKey, out _);
                return own.DeriveKeyMaterial(other.PublicKey);
            }
        }

        internal static byte[] EncodeMessage(byte kind, short code, DataObject data)
        {
            byte[] body = (data ?? new DataObject()).ToBytes();
            var result = new byte[3 + body.Length];
            result[0] = kind;
            BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(1), code);
            body.CopyTo(result, 3);
            return result;
        }

        internal static DataObject DecodeMessage(byte[] message, out byte kind, out short code)
        {
            if (message.Length < 3)
            {
                throw new InvalidDataException("message too short");
            }

            kind = message[0];
            code = BinaryPrimitives.ReadInt16LittleEndian(message.AsSpan(1));
            return DataObject.FromBytes(message, 3);
        }

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }

                table[i] = c;
            }

            return table;
        }
    }
}
