using System.Linq;
using System.Text;
using NUnit.Framework;

namespace Obtanix.Servlink.Serial.Encoding
{
    /// <summary>
    /// CRC production unit test for the Obtanix Services
    /// Link CRC implementation.
    /// </summary>
    [TestFixture]
    public sealed class CrcTest
    {
        private Crc _crc;

        /// <summary>
        /// One-Time setup code for all unit tests.
        /// </summary>
        [SetUp]
        public void SetUp()
        {
            _crc = new Crc();
        }

        /// <summary>
        /// Test a two value CRC (ppt instruction read from
        /// slave 1.
        /// </summary>
        [Test]
        public void TestDoubleValue1()
        {
            // Initial Value.
            _crc.Update(0xE5);
            Assert.AreEqual(0xCB7E, _crc.ToInteger());
            // Check
            _crc.Update(0x26);
            Assert.AreEqual(0xFACA, _crc.ToInteger());
        }

        /// <summary>
        /// Test a two value CRC (ppt instruction read from
        /// slave 2.
        /// </summary>
        [Test]
        public void TestDoubleValue2()
        {
            Assert.AreEqual(0xFFFF, _crc.ToInteger());
            // Slave Address
            _crc.Update(0x10);
            Assert.AreEqual(0x8CBE, _crc.ToInteger());
            // Check
            _crc.Update(0x21);
            Assert.AreEqual(0x68CC, _crc.ToInteger());
        }

        /// <summary>
        /// Test the initial value CRC
        /// </summary>
        [Test]
        public void TestInitialValue()
        {
            Assert.AreEqual(0xFFFF, _crc.ToInteger());
        }

        /// <summary>
        /// Test a four value CRC (ppt instruction read from
        /// slave 1.
        /// </summary>
        [Test]
        public void TestQuadValue()
        {
            Assert.AreEqual(0xFFFF, _crc.ToInteger());
            // Slave Address
            _crc.Update(0x10);
            Assert.AreEqual(0x8CBE, _crc.ToInteger());
            // Check
            _crc.Update(0x21);
            Assert.AreEqual(0x68CC, _crc.ToInteger());
            // ppt address
            _crc.Update(0x10);
            Assert.AreEqual(0x9969, _crc.ToInteger());
            // register
            _crc.Update(0x23);
            Assert.AreEqual(0xF718, _crc.ToInteger());
        }

        /// <summary>
        /// Test a single value CRC (ppt instruction read from
        /// slave 1).
        /// </summary>
        [Test]
        public void TestSingleValue1()
        {
            _crc.Update(0x26);
            Assert.AreEqual(0x9A3E, _crc.ToInteger());
        }

        /// <summary>
        /// Test a single value CRC (ppt instruction read from
        /// slave 2).
        /// </summary>
        [Test]
        public void TestSingleValue2()
        {
            _crc.Update(0xE5);
            Assert.AreEqual(0xCB7E, _crc.ToInteger());
        }
    }
}
