using System.IO;
using NUnit.Framework;

namespace Obtanix.Servlink.Serial.Encoding
{
    /// <summary>
    /// Unit test cases for the Obtanix Services Link
    /// Packet class.
    /// </summary>
    [TestFixture]
    public sealed class PacketTest
    {
        /// <summary>
        /// Checked encoding of a valid slave connect packet.
        /// </summary>
        [Test]
        public void TestConnect()
        {
            var expected = new byte[] {0x01, 0x60, 0x02, 0x00, 0x03, 0xBE, 0x70};
            var ms = new MemoryStream();

            var p = Packet.CreateConnect(512);
            p.WriteTo(ms);

            Assert.AreEqual(expected, ms.ToArray(), "incorrect packet type");
        }

        /// <summary>
        /// Checked encoding of an zero length packet
        /// with a communication control byte of zero.
        /// </summary>
        [Test]
        public void TestCrc()
        {
            byte controlByte = 0x00;
            var data = new byte[] {};
            var ms = new MemoryStream();
            var expected = new byte[] {0x01, 0x20, 0x03, 0x98, 0xBE};

            var p = Packet.CreateMessage(controlByte, data);
            p.WriteTo(ms);

            Assert.AreEqual(expected, ms.ToArray(), "wrong crc");
        }

        /// <summary>
        /// Test writing multiple packets to the same stream.
        /// </summary>
        [Test]
        public void TestRepeatedWrites()
        {
            var ms = new MemoryStream();
            var expected = new byte[]
            {
                0x01, 0x60, 0x02, 0x00, 0x03, 0xBE, 0x70, 0x01, 0x60,
                0x02, 0x00, 0x03, 0xBE, 0x70, 0x01, 0x60, 0x02, 0x00, 0x03, 0xBE, 0x70
            };

            var p = Packet.CreateConnect(512);
            p.WriteTo(ms);
            p.WriteTo(ms);
            p.WriteTo(ms);
            Assert.AreEqual(expected, ms.ToArray(), "failed repeated writes");
        }

        /// <summary>
        /// Test the data stuffing containing necessary and
        /// slightly unnecessary stuffed bytes.
        /// </summary>
        [Test]
        public void TestStuffing()
        {
            var data = new byte[] {0x01, 0x03, 0x0D, 0x10, 0x11, 0x13};
            var ms = new MemoryStream();
            var expected = new byte[]
            {
                0x01, 0x26, 0x10, 0x21, 0x10, 0x23,
                0x10, 0x2D, 0x10, 0x30, 0x10, 0x31, 0x10, 0x33, 0x03, 0xE7, 0x57
            };

            var p = Packet.CreateMessage(0x06, data);
            p.WriteTo(ms);
            Assert.AreEqual(expected, ms.ToArray());
        }
    }
}
