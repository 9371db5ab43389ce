/*
 * Gives subclasses one place to turn device values into bytes and back on a wrapped stream. Every
 * integer, single, fixed-point, time and timer value passes through ReadUnsigned or WriteUnsigned,
 * which apply the byte order chosen at construction. Strings are encoded and read or written
 * directly.
 */
using System;
using System.IO;
using System.Text;

namespace Obtanix.Utility
{
    /// <summary>
    /// Reads and writes device values over a byte stream: integers of 8, 16 and 32 bits in the
    /// stream's byte order (most significant byte first unless told otherwise), IEEE singles,
    /// 16.16 signed fixed point, WgTime (UInt32 seconds then UInt32 milliseconds since 1970),
    /// timers (UInt32 count of increments) and strings ended by a null in the encoding's width.
    /// </summary>
    public abstract class DataStream
    {
        private const decimal Fixed16x16Scale = 65536m;

        private readonly Stream _stream;
        private readonly bool _leastSignificantByteFirst;

        protected DataStream( Stream stream, bool leastSignificantByteFirst )
        {
            _stream = stream;
            _leastSignificantByteFirst = leastSignificantByteFirst;
        }

        /// <summary>
        /// Signed reads reinterpret the low bits, so a byte 0xFF gives 255 from ReadUInt8 and -1
        /// from ReadInt8.
        /// </summary>
        public byte ReadUInt8() { return ( byte )ReadUnsigned( 1 ); }
        public sbyte ReadInt8() { return ( sbyte )ReadUnsigned( 1 ); }
        public ushort ReadUInt16() { return ( ushort )ReadUnsigned( 2 ); }
        public short ReadInt16() { return ( short )ReadUnsigned( 2 ); }
        public uint ReadUInt32() { return ( uint )ReadUnsigned( 4 ); }
        public int ReadInt32() { return ( int )ReadUnsigned( 4 ); }
        /// <summary>
        /// The four bytes are read as an integer in stream order, and their bits are reused as the
        /// IEEE single.
        /// </summary>
        public float ReadSingle() { return BitConverter.Int32BitsToSingle( ReadInt32() ); }
        public bool ReadBoolean8() { return ReadUInt8() != 0; }
        /// <summary>
        /// For example, 0x00018000 is 98304, and 98304 / 65536 is 1.5.
        /// </summary>
        public decimal ReadFixed16x16() { return ReadInt32() / Fixed16x16Scale; }

        public void WriteUInt8( byte value ) { WriteUnsigned( value, 1 ); }
        /// <summary>
        /// A negative value widens with all its high bits set, and WriteUnsigned keeps only the low
        /// bytes, so WriteInt16(-2) writes 0xFF 0xFE most significant first.
        /// </summary>
        public void WriteInt8( sbyte value ) { WriteUnsigned( ( ulong )value, 1 ); }
        public void WriteUInt16( ushort value ) { WriteUnsigned( value, 2 ); }
        public void WriteInt16( short value ) { WriteUnsigned( ( ulong )value, 2 ); }
        public void WriteUInt32( uint value ) { WriteUnsigned( value, 4 ); }
        public void WriteInt32( int value ) { WriteUnsigned( ( ulong )value, 4 ); }
        public void WriteSingle( float value ) { WriteInt32( BitConverter.SingleToInt32Bits( value ) ); }
        public void WriteBoolean8( bool value ) { WriteUInt8( ( byte )( value ? 1 : 0 ) ); }
        public void WriteFixed16x16( decimal value ) { WriteInt32( ( int )Math.Round( value * Fixed16x16Scale ) ); }

        public TimeSpan ReadWgTime()
        {
            long seconds = ReadUInt32();
            long milliseconds = ReadUInt32();
            return new TimeSpan( seconds * TimeSpan.TicksPerSecond + milliseconds * TimeSpan.TicksPerMillisecond );
        }

        public void WriteWgTime( TimeSpan value )
        {
            // Sub-millisecond ticks are dropped; 1.5 s gives 1500 ms, written as 1 then 500.
            long milliseconds = value.Ticks / TimeSpan.TicksPerMillisecond;
            WriteUInt32( ( uint )( milliseconds / 1000 ) );
            WriteUInt32( ( uint )( milliseconds % 1000 ) );
        }

        public TimeSpan ReadTimer( float incrementsPerSecond )
        {
            // For example, a count of 250 at 100 increments per second gives 2.5 s.
            return new TimeSpan( ( long )Math.Round( ReadUInt32() * ( double )TimeSpan.TicksPerSecond / incrementsPerSecond ) );
        }

        public void WriteTimer( TimeSpan value, float incrementsPerSecond )
        {
            WriteUInt32( ( uint )Math.Round( value.TotalSeconds * incrementsPerSecond ) );
        }

        /// <summary>
        /// Reads characters up to a null in the encoding's width, or up to the end of the stream.
        /// </summary>
        public string ReadString( Encoding encoding )
        {
            // The terminator width follows the encoding: one byte for ASCII and UTF-8, two for
            // UTF-16. UTF-16 text is therefore read in pairs, and a single zero byte inside a
            // character does not end it.
            int nullWidth = encoding.GetByteCount( "\0" );
            var bytes = new MemoryStream();
            var unit = new byte[ nullWidth ];
            while ( _stream.Read( unit, 0, nullWidth ) == nullWidth && Array.Exists( unit, b => b != 0 ) )
            {
                bytes.Write( unit, 0, nullWidth );
            }
            return encoding.GetString( bytes.ToArray() );
        }

        public void WriteString( string value, Encoding encoding )
        {
            // The null is encoded together with the text, so it takes the encoding's width.
            byte[] bytes = encoding.GetBytes( value + "\0" );
            _stream.Write( bytes, 0, bytes.Length );
        }

        /// <summary>
        /// Writes at most byteCount bytes: a string that fills them has no null after it.
        /// </summary>
        public void WriteBoundedString( string value, Encoding encoding, int byteCount )
        {
            byte[] bytes = encoding.GetBytes( value + "\0" );
            // For example, "ABC" in ASCII with byteCount 3 writes 41 42 43; with byteCount 5 it
            // writes those and the null, four bytes.
            _stream.Write( bytes, 0, Math.Min( bytes.Length, byteCount ) );
        }

        private ulong ReadUnsigned( int byteCount )
        {
            ulong value = 0;
            for ( int i = 0; i < byteCount; ++i )
            {
                int next = _stream.ReadByte();
                // Running out before byteCount bytes throws instead of returning a partial value.
                if ( next < 0 )
                {
                    throw new EndOfStreamException();
                }
                // Bytes 0x12 then 0x34 give 0x1234 most significant first and 0x3412 least
                // significant first.
                value = _leastSignificantByteFirst ? value | ( ( ulong )next << ( 8 * i ) ) : ( value << 8 ) | ( byte )next;
            }
            return value;
        }

        private void WriteUnsigned( ulong value, int byteCount )
        {
            for ( int i = 0; i < byteCount; ++i )
            {
                int shift = _leastSignificantByteFirst ? 8 * i : 8 * ( byteCount - 1 - i );
                _stream.WriteByte( ( byte )( value >> shift ) );
            }
        }
    }
}
