/*
 * Builds two packets as byte arrays, prints them in hex along with a copy that has one bit
 * flipped, and passes all three through a Reader one byte at a time. The Reader reports what it
 * recognises to a listener that prints each call with its sequence number and unstuffed bytes. A
 * synchronization context that runs callbacks at once is installed first, so every listener call
 * runs before Main returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Obtanix.Servlink.Serial.Encoding;

namespace EncodingExample
{
    /// <summary>
    /// Encodes a Connect and a Message packet, then decodes them and a
    /// corrupted copy of the message with a Reader.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var connect = Encode(Packet.CreateConnect(4095));
            var message = Encode(Packet.CreateMessage(5, new byte[] {0x48, 0x10, 0x69}));
            // Cloning a byte array gives a separate array, so flipping a bit in corrupt leaves
            // message unchanged for the first decode.
            var corrupt = (byte[]) message.Clone();
            // XOR with 0x04 flips bit 2 of the third byte; for example 0x10 would become 0x14 and
            // 0x14 would become 0x10.
            corrupt[2] ^= 0x04;
            Console.WriteLine("Connect:   " + Hex(connect));
            Console.WriteLine("Message:   " + Hex(message));
            Console.WriteLine("Corrupted: " + Hex(corrupt));

            // The reader delivers through the synchronization context current when it is made.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            var reader = new Reader(new PrintingListener());
            // The three packets are joined into one continuous byte sequence, so the Reader has to
            // find the packet boundaries on its own.
            foreach (var b in connect.Concat(message).Concat(corrupt))
                reader.AcceptByte(b);
        }

        /// <summary>
        /// A growable MemoryStream takes whatever length WriteTo produces, and ToArray returns only
        /// the bytes that were written.
        /// </summary>
        private static byte[] Encode(Packet packet)
        {
            var ms = new MemoryStream();
            packet.WriteTo(ms);
            return ms.ToArray();
        }

        private static string Hex(byte[] bytes)
        {
            // BitConverter.ToString gives "48-10-69" for { 0x48, 0x10, 0x69 }, and the Replace
            // turns it into "48 10 69".
            return BitConverter.ToString(bytes).Replace('-', ' ');
        }

        private sealed class InlineContext : SynchronizationContext
        {
            /// <summary>
            /// Runs the callback on the posting thread instead of queueing it, so each listener
            /// call prints inside the AcceptByte call that caused it.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                callback(state);
            }
        }

        /// <summary>
        /// Every callback of Reader.IListener is implemented, so any kind of result shows up in the
        /// output.
        /// </summary>
        private sealed class PrintingListener : Reader.IListener
        {
            public void AcceptConnect(byte[] unstuffedData)
            {
                Console.WriteLine("AcceptConnect(" + Hex(unstuffedData) + ")");
            }

            public void AcceptCorrupt(int sequenceNumber, byte[] unstuffedData)
            {
                Console.WriteLine("AcceptCorrupt(" + sequenceNumber + ", " + Hex(unstuffedData) + ")");
            }

            public void AcceptFramingError()
            {
                Console.WriteLine("AcceptFramingError()");
            }

            public void AcceptGoBackN(int sequenceNumber, byte[] unstuffedData)
            {
                Console.WriteLine("AcceptGoBackN(" + sequenceNumber + ", " + Hex(unstuffedData) + ")");
            }

            public void AcceptMessage(int sequenceNumber, byte[] unstuffedData)
            {
                Console.WriteLine("AcceptMessage(" + sequenceNumber + ", " + Hex(unstuffedData) + ")");
            }

            public void AcceptSelectiveRepeat(int sequenceNumber, byte[] unstuffedData)
            {
                Console.WriteLine("AcceptSelectiveRepeat(" + sequenceNumber + ", " + Hex(unstuffedData) + ")");
            }
        }
    }
}
