using System;
using System.Collections.Generic;

namespace Cocoon.Network
{
    /// <summary>
    /// Protocol state of one connection, the same on both ends: sequence numbers per channel,
    /// reliable commands waiting for their ack, received ones held until their turn, and the key.
    /// </summary>
    internal class PeerSession
    {
        private class Pending
        {
            internal byte[] Data;
            internal int SentAt;
            internal int SentCount;
        }

        private readonly uint[] _outReliable, _outUnreliable, _inNext, _inUnreliable;
        private readonly SortedDictionary<uint, byte[]>[] _held;
        private readonly List<Pending> _ackWait = new List<Pending>();

        internal PeerSession(int channels, bool crc)
        {
            _outReliable = new uint[channels];
            _outUnreliable = new uint[channels];
            _inNext = new uint[channels];
            _inUnreliable = new uint[channels];
            _held = new SortedDictionary<uint, byte[]>[channels];
            for (int i = 0; i < channels; i++)
            {
                _inNext[i] = 1;
                _held[i] = new SortedDictionary<uint, byte[]>();
            }

            Crc = crc;
        }

        /// <summary>AES key agreed in the handshake (null before).</summary>
        internal byte[] Key { get; set; }

        /// <summary>Add and require a CRC on every datagram.</summary>
        internal bool Crc { get; }

        internal int Channels => _inNext.Length;

        internal int AckWaitCount => _ackWait.Count;

        /// <summary>Received reliable commands held back because an earlier one is missing.</summary>
        internal int HeldCount { get; private set; }

        /// <summary>Builds a datagram; reliable and unreliable ones get the next number of their channel.</summary>
        internal byte[] Build(byte command, byte channel, byte[] payload, bool encrypt)
        {
            uint sequence = command == Protocol.Reliable ? ++_outReliable[channel]
                : command == Protocol.Unreliable ? ++_outUnreliable[channel] : 0;
            if (encrypt)
            {
                payload = Protocol.Encrypt(Key, payload);
            }

            return Protocol.Datagram(command, channel, sequence, payload, encrypt ? Protocol.FlagEncrypted : (byte)0);
        }

        /// <summary>Stamps and sends a datagram.</summary>
        internal bool Send(byte[] data, int now, Func<byte[], bool> send)
        {
            Protocol.Stamp(data, now, Crc);
            return send(data);
        }

        /// <summary>Sends a reliable datagram and keeps it until it is acknowledged.</summary>
        internal bool SendReliable(byte[] data, int now, Func<byte[], bool> send)
        {
            _ackWait.Add(new Pending { Data = data, SentAt = now, SentCount = 1 });
            return Send(data, now, send);
        }

        /// <summary>Removes the acknowledged command; false when none was waiting.</summary>
        internal bool Acknowledge(byte channel, uint sequence)
        {
            int index = _ackWait.FindIndex(p => p.Data[1] == channel && Protocol.Sequence(p.Data) == sequence);
            if (index < 0)
            {
                return false;
            }

            _ackWait.RemoveAt(index);
            return true;
        }

        /// <summary>Sends again what waited longer than the interval; -1 when one was already sent <paramref name="allowance"/> times.</summary>
        internal int Resend(int now, int interval, int allowance, Func<byte[], bool> send)
        {
            int count = 0;
            foreach (Pending pending in _ackWait)
            {
                if (now - pending.SentAt < interval)
                {
                    continue;
                }

                if (pending.SentCount >= allowance)
                {
                    return -1;
                }

                pending.SentCount++;
                pending.SentAt = now;
                Send(pending.Data, now, send);
                count++;
            }

            return count;
        }

        /// <summary>The payload of a datagram, decrypted when it is encrypted.</summary>
        internal byte[] Open(byte[] data)
        {
            byte[] payload = data.AsSpan(UdpPeer.MTU_HEADER_LENGTH).ToArray();
            return (data[2] & Protocol.FlagEncrypted) != 0 ? Protocol.Decrypt(Key, payload) : payload;
        }

        /// <summary>An ack for a received reliable command.</summary>
        internal byte[] AckFor(byte channel, uint sequence) => Protocol.Datagram(Protocol.Ack, channel, sequence, new byte[0], 0);

        /// <summary>Takes a reliable command and returns the payloads that are now due, in order.</summary>
        internal List<byte[]> Receive(byte channel, uint sequence, byte[] payload)
        {
            var due = new List<byte[]>();
            if (sequence < _inNext[channel] || _held[channel].ContainsKey(sequence))
            {
                return due;
            }

            _held[channel][sequence] = payload;
            while (_held[channel].Remove(_inNext[channel], out byte[] next))
            {
                due.Add(next);
                _inNext[channel]++;
            }

            HeldCount = 0;
            foreach (var held in _held)
            {
                HeldCount += held.Count;
            }

            return due;
        }

        /// <summary>True when an unreliable command is newer than the last one of its channel.</summary>
        internal bool ReceiveUnreliable(byte channel, uint sequence)
        {
            if (sequence <= _inUnreliable[channel])
            {
                return false;
            }

            _inUnreliable[channel] = sequence;
            return true;
        }
    }
}
