/*
 * Builds the full byte image of one outgoing link packet when it is made, and later copies it to a
 * stream unchanged. The control byte and data go unstuffed into a CRC and are written stuffed
 * between START and END, followed by the two stuffed CRC bytes, high byte first. The factory
 * methods fix the control byte: its top two bits give the kind and its low four bits the sequence
 * number.
 */
using System.IO;

namespace Obtanix.Servlink.Serial.Encoding
{
    /// <summary>
    /// An encoded Obtanix Services Link packet:
    /// START, stuffed control byte and data, END, stuffed CRC (high byte first).
    /// </summary>
    public sealed class Packet
    {
        internal const int Start = 0x01;
        internal const int End = 0x03;
        internal const int Escape = 0x10;
        internal const int StuffMask = 0x20;

        /// <summary>
        /// The top two bits of the control byte give the packet kind; Reader compares them against
        /// the four values below.
        /// </summary>
        internal const int TypeMask = 0xC0;
        internal const int Message = 0x00;
        internal const int Connect = 0x40;
        internal const int SelectiveRepeat = 0x80;
        internal const int GoBackN = 0xC0;
        internal const int FixedBit = 0x20;
        internal const int AddressBit = 0x10;
        internal const int SequenceMask = 0x0F;

        private readonly int _controlByte;
        private readonly byte[] _encoded;

        private Packet(int controlByte, byte[] data)
        {
            _controlByte = controlByte;
            var crc = new Crc();
            var ms = new MemoryStream();

            ms.WriteByte(Start);
            // The CRC covers the raw control byte and data but not START, END or escape bytes, so
            // the receiver can recompute it after unstuffing.
            crc.Update(controlByte);
            WriteStuffed(ms, controlByte);
            foreach (var b in data)
            {
                crc.Update(b);
                WriteStuffed(ms, b);
            }
            ms.WriteByte(End);
            WriteStuffed(ms, crc.ToInteger() >> 8);
            WriteStuffed(ms, crc.ToInteger() & 0xFF);
            _encoded = ms.ToArray();
        }

        /// <summary>
        /// A connect request offering the largest reply the host accepts
        /// (16 bits, most significant byte first).
        /// </summary>
        public static Packet CreateConnect(int maximumReplySize)
        {
            // For example, 512 gives the data bytes 0x02 0x00 under the control byte 0x60.
            return new Packet(Connect | FixedBit,
                new byte[] {(byte) (maximumReplySize >> 8), (byte) maximumReplySize});
        }

        /// <summary>
        /// A message with the given 4-bit sequence number.
        /// </summary>
        public static Packet CreateMessage(int sequenceNumber, byte[] data)
        {
            // Only the low four bits of the number are kept, so 17 becomes 1 and gives the control
            // byte 0x21.
            return new Packet(Message | FixedBit | (sequenceNumber & SequenceMask), data);
        }

        public bool HasSequenceNumber(int sequenceNumber)
        {
            return (_controlByte & SequenceMask) == sequenceNumber;
        }

        public void WriteTo(Stream output)
        {
            output.Write(_encoded, 0, _encoded.Length);
        }

        private static bool IsStuffed(int value)
        {
            return value == Start || value == End || value == 0x0D ||
                   value == Escape || value == 0x11 || value == 0x13;
        }

        private static void WriteStuffed(Stream output, int value)
        {
            // For example, a data byte 0x03 goes out as 0x10 0x23.
            if (IsStuffed(value))
            {
                output.WriteByte(Escape);
                value ^= StuffMask;
            }
            output.WriteByte((byte) value);
        }
    }
}
