/*
 * Checks that FormattedStream reports whether its input is plain or gzip, and that in both cases
 * the bytes it inspects to decide are still passed on to the reader. Plain input reads back
 * unchanged; gzip input stays compressed, so the test decompresses it itself.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using NUnit.Framework;

namespace Obtanix.Utility
{
    [ TestFixture ]
    public sealed class FormattedStreamTest
    {
        /// <summary>
        /// Empty and one-byte inputs must survive format detection without losing bytes or failing.
        /// </summary>
        [ TestCase( "" ) ]
        [ TestCase( "<" ) ]
        [ TestCase( "<?xml version=\"1.0\"?>" ) ]
        public void PlainInputIsHandedOnWhole( string text )
        {
            var stream = new FormattedStream( new MemoryStream( Encoding.ASCII.GetBytes( text ) ) );

            Assert.AreEqual( FormattedStream.EncodingFormatType.Plain, stream.FormatType );
            Assert.AreEqual( text, new StreamReader( stream ).ReadToEnd() );
        }

        [ Test ]
        public void GZipInputIsDetectedAndDecompresses()
        {
            var compressed = new MemoryStream();
            using ( var gzip = new GZipStream( compressed, CompressionMode.Compress, true ) )
            {
                gzip.Write( Encoding.ASCII.GetBytes( "<Sid/>" ), 0, 6 );
            }
            // Rewound so FormattedStream sees the gzip header from the first byte.
            compressed.Position = 0;

            var stream = new FormattedStream( compressed );

            Assert.AreEqual( FormattedStream.EncodingFormatType.GZip, stream.FormatType );
            Assert.AreEqual( "<Sid/>", new StreamReader( new GZipStream( stream, CompressionMode.Decompress ) ).ReadToEnd() );
        }
    }
}
