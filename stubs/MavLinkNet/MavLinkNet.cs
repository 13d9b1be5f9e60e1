// Stand-in for the MavLinkNet library, which no package registry here serves: the MAVLink 2 framing of the
// messages torsaFen and the stand-in autopilot exchange, and the enums torsaFen names.
using System;
using System.Collections.Generic;
using System.Text;

namespace MavLinkNet
{
    public enum MavCmd : ushort
    {
        REQUEST_MESSAGE = 512
    }

    public enum MavParamType : byte
    {
        UINT8 = 1, INT8 = 2, UINT16 = 3, INT16 = 4, UINT32 = 5, INT32 = 6, UINT64 = 7, INT64 = 8, REAL32 = 9, REAL64 = 10
    }

    /// <summary>
    /// One MAVLink 2 packet; the payload is always padded to the message's full length.
    /// </summary>
    public class MavLinkPacket
    {
        // Message id: crc_extra, full payload length.
        static readonly Dictionary<uint, byte[]> Messages = new Dictionary<uint, byte[]>
        {
            { 0, new byte[] { 50, 9 } }, { 1, new byte[] { 124, 31 } }, { 20, new byte[] { 214, 20 } },
            { 21, new byte[] { 159, 2 } }, { 22, new byte[] { 220, 25 } }, { 23, new byte[] { 168, 23 } },
            { 76, new byte[] { 152, 33 } }, { 110, new byte[] { 84, 254 } }, { 148, new byte[] { 178, 60 } },
            { 376, new byte[] { 199, 8 } }
        };

        public byte Sequence, SystemId, ComponentId;
        public uint MessageId;
        public byte[] Payload;

        public static byte[] NewPayload(uint messageId)
        {
            return new byte[Messages[messageId][1]];
        }

        public byte[] Encode()
        {
            int length = Payload.Length;
            while (length > 1 && Payload[length - 1] == 0)
                length--;
            var d = new byte[12 + length];
            d[0] = 0xFD;
            d[1] = (byte)length;
            d[4] = Sequence;
            d[5] = SystemId;
            d[6] = ComponentId;
            d[7] = (byte)MessageId;
            d[8] = (byte)(MessageId >> 8);
            d[9] = (byte)(MessageId >> 16);
            Array.Copy(Payload, 0, d, 10, length);
            ushort crc = Crc(d, 10 + length, Messages[MessageId][0]);
            d[10 + length] = (byte)crc;
            d[11 + length] = (byte)(crc >> 8);
            return d;
        }

        /// <summary>
        /// Null for anything that is not a whole MAVLink 2 packet of a known message with a matching checksum.
        /// </summary>
        public static MavLinkPacket Decode(byte[] d)
        {
            if (d.Length < 12 || d[0] != 0xFD || d.Length != 12 + d[1])
                return null;
            uint id = (uint)(d[7] | d[8] << 8 | d[9] << 16);
            byte[] message;
            if (!Messages.TryGetValue(id, out message) || d[1] > message[1])
                return null;
            ushort crc = Crc(d, 10 + d[1], message[0]);
            if (d[10 + d[1]] != (byte)crc || d[11 + d[1]] != (byte)(crc >> 8))
                return null;
            var p = new MavLinkPacket { Sequence = d[4], SystemId = d[5], ComponentId = d[6], MessageId = id, Payload = new byte[message[1]] };
            Array.Copy(d, 10, p.Payload, 0, d[1]);
            return p;
        }

        // CRC-16/MCRF4XX over d[1..end), then the crc_extra byte.
        static ushort Crc(byte[] d, int end, byte extra)
        {
            ushort crc = 0xFFFF;
            for (int i = 1; i <= end; i++)
            {
                byte b = i < end ? d[i] : extra;
                byte t = (byte)(b ^ (crc & 0xFF));
                t ^= (byte)(t << 4);
                crc = (ushort)((crc >> 8) ^ (t << 8) ^ (t << 3) ^ (t >> 4));
            }
            return crc;
        }

        /// <summary>
        /// A NUL-padded ASCII field such as param_id.
        /// </summary>
        public static string ReadString(byte[] payload, int offset, int length)
        {
            return Encoding.ASCII.GetString(payload, offset, length).TrimEnd('\0');
        }

        public static void WriteString(byte[] payload, int offset, string text)
        {
            Encoding.ASCII.GetBytes(text).CopyTo(payload, offset);
        }
    }
}
