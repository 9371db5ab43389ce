/*
 * Drives a Reader one byte at a time with hand-built frames and checks which listener callbacks it
 * produces. MockListener implements Reader.IListener and appends a TestPacket to _packetList for
 * each callback, so the assertions read the kind, sequence number and unstuffed data in the order
 * the reader reported them. SetUp installs a TestSynchContext before each test, and each test
 * creates its Reader after a context is set; TestConsecutivePackets instead installs a
 * QueueSynchronizationContext that holds posted callbacks until ExecuteCallback runs them. In
 * these frames 0x01 opens a packet, a control byte follows, 0x03 ends the data, two CRC bytes come
 * next, and 0x10 escapes the byte after it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NUnit.Framework;
using NUnit.Framework.Constraints;
using Obtanix.Utility;

namespace Obtanix.Servlink.Serial.Encoding
{
    [TestFixture]
    public class ReaderTest
    {
        /// <summary>
        /// Records every reader callback instead of acting on it, so a test can check both the
        /// count of packets and their order.
        /// </summary>
        private class MockListener : Reader.IListener
        {
            /// <summary>
            /// One value per listener callback, so each recorded entry shows which callback fired.
            /// </summary>
            public enum PacketType
            {
                Connect,
                Message,
                GoBackN,
                SelectiveRepeat,
                Corrupt,
                BadFraming,
            }

            /// <summary>
            /// One recorded callback; fields are public so assertions can read them directly.
            /// </summary>
            internal class TestPacket
            {
                public MockListener.PacketType _packetType;
                public int _sequenceNumber;
                public byte[] _data;

                public TestPacket(MockListener.PacketType packetType, int sequenceNumber, byte[] data)
                {
                    _packetType = packetType;
                    _sequenceNumber = sequenceNumber;
                    _data = data;
                }
            }

            /// <summary>
            /// Entries are appended in callback order, so index 0 is the first packet the reader
            /// reported.
            /// </summary>
            public readonly List<TestPacket> _packetList = new List<TestPacket>();

            internal MockListener()
            {
            }

            /// <summary>
            /// A connect carries no sequence number here, so 0 is stored as a placeholder.
            /// </summary>
            public void AcceptConnect(byte[] unstuffedData)
            {
                _packetList.Add(new TestPacket(MockListener.PacketType.Connect, 0, unstuffedData));
            }

            public void AcceptCorrupt(int sequenceNumber, byte[] unstuffedData)
            {
                _packetList.Add(new TestPacket(MockListener.PacketType.Corrupt,
                    sequenceNumber, unstuffedData));
            }

            /// <summary>
            /// A framing error has no sequence number or data, so 0 and null are stored; tests must
            /// not read _data on these entries.
            /// </summary>
            public void AcceptFramingError()
            {
                _packetList.Add(new TestPacket(MockListener.PacketType.BadFraming, 0, null));
            }

            public void AcceptGoBackN(int sequenceNumber, byte[] unstuffedData)
            {
                _packetList.Add(new TestPacket(MockListener.PacketType.GoBackN,
                    sequenceNumber, unstuffedData));
            }

            public void AcceptMessage(int sequenceNumber, byte[] unstuffedData)
            {
                _packetList.Add(new TestPacket(MockListener.PacketType.Message,
                    sequenceNumber, unstuffedData));
            }

            public void AcceptSelectiveRepeat(int sequenceNumber, byte[] unstuffedData)
            {
                _packetList.Add(new TestPacket(MockListener.PacketType.SelectiveRepeat,
                    sequenceNumber, unstuffedData));
            }

            /// <summary>
            /// Diagnostics are dropped, so they never add entries to _packetList or change the
            /// counts asserted.
            /// </summary>
            public void DiagnosticEventOccurred(string message)
            {
            }

            /// <summary>
            /// Throws ArgumentOutOfRangeException if fewer packets were recorded than the index
            /// asks for, so the Count assertion comes first.
            /// </summary>
            internal TestPacket packet(int index)
            {
                return _packetList[index];
            }
        }

        [SetUp]
        public void SetUp()
        {
            // Runs before each test, ahead of the Reader being built in the test body.
            SynchronizationContext.SetSynchronizationContext(new TestSynchContext());
        }

        /// <summary>
        ///     Confirm: State of fifth bit in control byte is ignored.  Address packets, which
        ///     slaves cannot send, are recognized as framing errors.
        /// </summary>
        [Test]
        [Description("Confirm: State of fifth bit in control byte is ignored. Address packets, " +
                     "which slaves cannot send, are recognized as framing errors.")]
        public void TestInvalidControlByte()
        {
            // Two frames: control 0x00 (0x20 with that bit cleared) with CRC 0x40BF is still
            // reported as a Message; control 0x30 with one data byte 0x00 and CRC 0xB015 is
            // reported as a framing error.
            var bytes = new byte[]
            {0x01, 0x00, 0x03, 0x40, 0xBF, 0x01, 0x30, 0x00, 0x03, 0xB0, 0x15};
            var mockListener = new MockListener();
            var reader = new Reader(mockListener);

            this.SendBytes(reader, bytes);

            Assert.AreEqual(2, mockListener._packetList.Count, "wrong number of packets");
            Assert.AreEqual(MockListener.PacketType.Message, mockListener.packet(0)._packetType,
                "failed Reply");
            Assert.AreEqual(MockListener.PacketType.BadFraming,
                mockListener.packet(1)._packetType, "failed Framing Error");
        }

        /// <summary>
        ///     Confirm: Packet corruption is detected with CRC.
        /// </summary>
        [Test]
        [Description("Confirm: Packet corruption is detected with CRC.")]
        public void TestPacketCorruption()
        {
            // The first frame carries control 0x26 with CRC 0x9A3E; the second repeats the frame
            // with CRC 0x6666, which does not match, so it is reported Corrupt.
            byte[] bytes = {0x01, 0x26, 0x03, 0x9A, 0x3E, 0x01, 0x26, 0x03, 0x66, 0x66};
            var mockListener = new MockListener();
            var reader = new Reader(mockListener);

            this.SendBytes(reader, bytes);

            Assert.AreEqual(2, mockListener._packetList.Count);
            Assert.AreEqual(MockListener.PacketType.Message,
                mockListener.packet(0)._packetType);
            Assert.AreEqual(0, mockListener.packet(0)._data.Length);
            // Control byte 0x26 yields sequence number 6 in the listener call.
            Assert.AreEqual(6, mockListener.packet(0)._sequenceNumber);
            Assert.AreEqual(MockListener.PacketType.Corrupt,
                mockListener.packet(1)._packetType);
        }

        /// <summary>
        ///     Confirm: Each packet type is detected.
        /// </summary>
        [Test]
        [Description("Confirm: Each packet type is detected.")]
        public void TestPacketType()
        {
            // Four empty frames whose control bytes 0x20, 0x60, 0xE0 and 0xA0 should map to
            // Message, Connect, Go-Back-N and Selective Repeat in that order.
            byte[] bytes =
            {
                0x01, 0x20, 0x03, 0x98, 0xBE, 0x01, 0x60, 0x03, 0x68, 0xBF,
                0x01, 0xE0, 0x03, 0xC8, 0xBE, 0x01, 0xA0, 0x03, 0x38, 0xBF
            };
            var mockListener = new MockListener();
            var reader = new Reader(mockListener);

            this.SendBytes(reader, bytes);

            Assert.AreEqual(4, mockListener._packetList.Count, "wrong number of packets");
            Assert.AreEqual(MockListener.PacketType.Message, mockListener.packet(0)._packetType,
                "failed Reply");
            Assert.AreEqual(MockListener.PacketType.Connect, mockListener.packet(1)._packetType,
                "failed Connect");
            Assert.AreEqual(MockListener.PacketType.GoBackN, mockListener.packet(2)._packetType,
                "failed Go-Back-N");
            Assert.AreEqual(MockListener.PacketType.SelectiveRepeat,
                mockListener.packet(3)._packetType, "failed Selective Repeat");
        }

        /// <summary>
        ///     Confirm:  Encountering a start-of-packet value restarts parsing
        /// </summary>
        [Test]
        [Description("Confirm:  Encountering a start-of-packet value restarts parsing")]
        public void TestStartOfPacket()
        {
            // Splits into five starts: 01 21..25 is cut in the data, 01 26 03 9A is cut in the
            // CRC, 01 26 03 is cut right after the end byte, the lone 01 is cut before its control
            // byte, and only the last 01 26 03 9A 3E is complete.
            byte[] bytes =
            {
                0x01, 0x21, 0x22, 0x23, 0x24, 0x25, 0x01, 0x26, 0x03, 0x9A, 0x01,
                0x26, 0x03, 0x01, 0x01, 0x26, 0x03, 0x9A, 0x3E
            };
            var mockListener = new MockListener();
            var reader = new Reader(mockListener);

            this.SendBytes(reader, bytes);

            Assert.AreEqual(5, mockListener._packetList.Count, "wrong number of packets");
            Assert.AreEqual(MockListener.PacketType.BadFraming,
                mockListener.packet(0)._packetType, "failed START in Service Data");
            Assert.AreEqual(MockListener.PacketType.BadFraming,
                mockListener.packet(1)._packetType, "failed START in CRC");
            Assert.AreEqual(MockListener.PacketType.BadFraming,
                mockListener.packet(2)._packetType, "failed START after END");
            Assert.AreEqual(MockListener.PacketType.BadFraming,
                mockListener.packet(3)._packetType, "failed START in Control");
            Assert.AreEqual(MockListener.PacketType.Message, mockListener.packet(4)._packetType,
                "wrong packet type");
            Assert.AreEqual(6, mockListener.packet(4)._sequenceNumber, "wrong sequence number");
            Assert.AreEqual(0, mockListener.packet(4)._data.Length, "wrong data");
        }

        /// <summary>
        ///     Confirm:  A byte stream with all the stuffed sequences is successfully read.
        /// </summary>
        [Test]
        [Description("Confirm:  A byte stream with all the stuffed sequences is successfully read.")]
        public void TestUnstuffing()
        {
            // Each 0x10 pair stands for one data byte 0x20 lower: 0x21 gives 0x01, 0x23 gives
            // 0x03, 0x2D gives 0x0D, 0x30 gives 0x10, 0x31 gives 0x11 and 0x33 gives 0x13.
            byte[] bytes =
            {
                0x01, 0x26, 0x10, 0x21, 0x10, 0x23, 0x10, 0x2D, 0x10,
                0x30, 0x10, 0x31, 0x10, 0x33, 0x03, 0xE7, 0x57
            };
            var dataBytes = new byte[] {0x01, 0x03, 0x0D, 0x10, 0x11, 0x13};
            var mockListener = new MockListener();
            var reader = new Reader(mockListener);

            this.SendBytes(reader, bytes);

            Assert.AreEqual(1, mockListener._packetList.Count, "wrong number of packets");
            Assert.AreEqual(dataBytes, mockListener.packet(0)._data);
        }

        /// <summary>
        ///     Confirm:  A byte stream with all the stuffed sequences is successfully read.
        /// </summary>
        [Test]
        [Description("Confirm:  A byte stream with all the stuffed sequences is successfully read.")]
        public void TestUnstuffingCrc()
        {
            // The first frame escapes its CRC's high byte (0x10 0x30 reads as 0x10, giving CRC
            // 0x10D8) and must still be accepted; the second frame escapes 0x3E in the CRC of the
            // 0x26 frame, so the CRC read no longer equals 0x9A3E and the packet is reported
            // Corrupt.
            byte[] bytes =
            {
                0x01, 0x20, 0x81, 0x03, 0x10, 0x30, 0xD8, 0x01, 0x26, 0x03,
                0x9A, 0x10, 0x3E
            };
            var mockListener = new MockListener();
            var reader = new Reader(mockListener);

            this.SendBytes(reader, bytes);

            Assert.AreEqual(2, mockListener._packetList.Count, "wrong number of packets");
            Assert.AreEqual(MockListener.PacketType.Message,
                mockListener.packet(0)._packetType, "wrong packet type");
            Assert.AreEqual(MockListener.PacketType.Corrupt,
                mockListener.packet(1)._packetType, "wrong packet type");
        }

        /// <summary>
        /// Confirm: Packet data can be received before the preceding packet
        /// is delivered asynchronously.
        /// </summary>
        [Test]
        [Description("Confirm: Packet data can be received before the preceding packet" +
                     " is delivered asynchronously.")]
        public void TestConsecutivePackets()
        {
            // A complete frame, then a lone start byte that makes the reader begin a new packet
            // before the first one's callback has run.
            var bytes1 = new byte[] {0x01, 0x26, 0x03, 0x9A, 0x3E};
            var bytes2 = new byte[] {0x01};
            var mockListener = new MockListener();
            var syncContext = new QueueSynchronizationContext();
            // Must be set before the Reader is constructed so the reader posts through this queue
            // rather than the SetUp context.
            SynchronizationContext.SetSynchronizationContext(syncContext);
            Reader reader = new Reader(mockListener);

            SendBytes(reader, bytes1);
            SendBytes(reader, bytes2);
            // Runs only the first queued callback; ExecuteCallback throws if nothing was posted,
            // so the test also fails when no delivery was queued.
            syncContext.ExecuteCallback();

            // Exactly one Message shows the pending delivery survived the second start byte and
            // the partial packet produced no callback.
            Assert.AreEqual(1, mockListener._packetList.Count);
            Assert.AreEqual(MockListener.PacketType.Message,
                mockListener._packetList[0]._packetType);
        }

        /// <summary>
        /// Feeds bytes singly, in array order, as a serial port would deliver them.
        /// </summary>
        private void SendBytes(Reader reader, byte[] packetBytes)
        {
            foreach (byte packetByte in packetBytes)
                reader.AcceptByte(packetByte);
        }

        /// <summary>
        /// Only Post is overridden, so posted work waits in a FIFO queue until the test runs it;
        /// Send still runs at once through the base class.
        /// </summary>
        private class QueueSynchronizationContext : SynchronizationContext
        {
            /// <summary>
            /// Pairs each callback with the state object it must be called with.
            /// </summary>
            private readonly Queue<Tuple<SendOrPostCallback, Object>> _queue =
                new Queue<Tuple<SendOrPostCallback, Object>>();

            public override void Post(SendOrPostCallback callback, Object state)
            {
                _queue.Enqueue(new Tuple<SendOrPostCallback, Object>(callback, state));
            }

            public void ExecuteCallback()
            {
                // An empty queue is treated as a test error rather than a no-op.
                if (_queue.Count < 1)
                    throw new InvalidOperationException();
                
                var callbackState = _queue.Dequeue();
                callbackState.Item1(callbackState.Item2);
            }
        }
    }
}
