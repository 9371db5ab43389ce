namespace Obtanix.Servlink.Serial.Encoding
{
    /// <summary>
    /// CRC-16 of the Obtanix Services Link: reflected polynomial 0xA001,
    /// initial value 0xFFFF, no final exclusive or.
    /// </summary>
    public sealed class Crc
    {
        private const int Polynomial = 0xA001;

        private int _value = 0xFFFF;

        /// <summary>
        /// Add one byte to the CRC.
        /// </summary>
        public void Update(int value)
        {
            _value ^= value & 0xFF;
            for (var bit = 0; bit < 8; bit++)
                _value = (_value & 1) != 0 ? (_value >> 1) ^ Polynomial : _value >> 1;
        }

        /// <summary>
        /// The CRC of the bytes added so far.
        /// </summary>
        public int ToInteger()
        {
            return _value;
        }
    }
}
