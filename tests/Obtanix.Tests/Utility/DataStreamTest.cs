/*
 * Writes one value of each fixed width into a byte array through MemoryDataStream and compares the
 * bytes with an expected layout. A second stream over the same array then reads the values back in
 * the same order. The writer and reader share only the array, so each test fixes the byte order
 * and layout that both sides must agree on: integers, IEEE singles, 16.16 fixed point, two-part
 * times, scaled timers, and null-terminated or bounded strings.
 */
using System;
using System.IO;
using System.Text;
using NUnit.Framework;

namespace Obtanix.Utility
{
    [ TestFixture ]
    public sealed class DataStreamTest
    {
        /// <summary>
        /// In the big-endian case 0x3456 is stored 34 56, -3 as FF FD, and 1.5f as its IEEE bits 3F
        /// C0 00 00. The true case reverses each multi-byte value, while the one-byte values 0x12,
        /// 0xFE (-2) and 0x01 stay where they are.
        /// </summary>
        [ TestCase( false, new byte[] { 0x12, 0xFE, 0x34, 0x56, 0xFF, 0xFD, 0x78, 0x9A, 0xBC, 0xDE, 0xFF, 0xFF, 0xFF, 0xFC, 0x3F, 0xC0, 0x00, 0x00, 0x01 } ) ]
        [ TestCase( true, new byte[] { 0x12, 0xFE, 0x56, 0x34, 0xFD, 0xFF, 0xDE, 0xBC, 0x9A, 0x78, 0xFC, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0xC0, 0x3F, 0x01 } ) ]
        public void EachWidthRoundTripsInByteOrder( bool leastSignificantByteFirst, byte[] expected )
        {
            var data = new byte[ expected.Length ];
            // The second argument picks writing and the third the byte order; the reader below
            // passes false and the same order over the same array.
            var writer = new MemoryDataStream( data, true, leastSignificantByteFirst );
            writer.WriteUInt8( 0x12 );
            writer.WriteInt8( -2 );
            writer.WriteUInt16( 0x3456 );
            writer.WriteInt16( -3 );
            writer.WriteUInt32( 0x789ABCDE );
            writer.WriteInt32( -4 );
            writer.WriteSingle( 1.5f );
            writer.WriteBoolean8( true );
            CollectionAssert.AreEqual( expected, data );

            var reader = new MemoryDataStream( data, false, leastSignificantByteFirst );
            Assert.AreEqual( 0x12, reader.ReadUInt8() );
            Assert.AreEqual( -2, reader.ReadInt8() );
            Assert.AreEqual( 0x3456, reader.ReadUInt16() );
            Assert.AreEqual( -3, reader.ReadInt16() );
            Assert.AreEqual( 0x789ABCDE, reader.ReadUInt32() );
            Assert.AreEqual( -4, reader.ReadInt32() );
            Assert.AreEqual( 1.5f, reader.ReadSingle() );
            Assert.IsTrue( reader.ReadBoolean8() );
            // Every byte has been consumed, so one more read must raise EndOfStreamException
            // rather than return a value.
            Assert.That( () => reader.ReadUInt8(), Throws.TypeOf< EndOfStreamException >() );
        }

        [ Test ]
        public void FixedWgTimeAndTimerRoundTrip()
        {
            var data = new byte[ 16 ];
            var writer = new MemoryDataStream( data, true, false );
            // -1.5 times 65536 is -98304, stored as FF FE 80 00. The 1.25 s time takes eight
            // bytes: whole seconds 1, then milliseconds 250 (0xFA). The timer at 10 per second
            // stores 2.5 s as 25.
            writer.WriteFixed16x16( -1.5m );
            writer.WriteWgTime( new TimeSpan( 0, 0, 0, 1, 250 ) );
            writer.WriteTimer( TimeSpan.FromSeconds( 2.5 ), 10 );
            CollectionAssert.AreEqual( new byte[] { 0xFF, 0xFE, 0x80, 0x00, 0, 0, 0, 1, 0, 0, 0, 0xFA, 0, 0, 0, 25 }, data );

            var reader = new MemoryDataStream( data, false, false );
            Assert.AreEqual( -1.5m, reader.ReadFixed16x16() );
            Assert.AreEqual( new TimeSpan( 0, 0, 0, 1, 250 ), reader.ReadWgTime() );
            Assert.AreEqual( TimeSpan.FromSeconds( 2.5 ), reader.ReadTimer( 10 ) );
        }

        [ Test ]
        public void StringsEndWithANullOfTheEncodingsWidthUnlessTheyFillTheirBound()
        {
            // Eleven bytes: six for "ab" in UTF-16 with its two-byte null, two for "a" with one
            // null because a bounded string shorter than its bound is not padded out, and three
            // for "xyz", which fills its bound and gets no null.
            var data = new byte[ 11 ];
            var writer = new MemoryDataStream( data, true, false );
            writer.WriteString( "ab", Encoding.Unicode );
            writer.WriteBoundedString( "a", Encoding.ASCII, 3 );
            writer.WriteBoundedString( "xyz", Encoding.ASCII, 3 );
            CollectionAssert.AreEqual( new byte[] { 0x61, 0, 0x62, 0, 0, 0, 0x61, 0, 0x78, 0x79, 0x7A }, data );

            var reader = new MemoryDataStream( data, false, false );
            Assert.AreEqual( "ab", reader.ReadString( Encoding.Unicode ) );
            Assert.AreEqual( "a", reader.ReadString( Encoding.ASCII ) );
            Assert.AreEqual( "xyz", reader.ReadString( Encoding.ASCII ), "reads up to the end when no null follows" );
        }
    }
}
