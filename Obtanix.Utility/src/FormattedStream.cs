/*
 * Wraps a readable stream and reads up to two bytes from it at construction to decide between gzip
 * and plain. It keeps those bytes, so Read hands them out first and then reads straight through.
 * It owns the wrapped stream and disposes of it along with itself; Write, Seek, SetLength, Length
 * and Position throw NotSupportedException.
 */
using System;
using System.IO;

namespace Obtanix.Utility
{
    /// <summary>
    /// A readable stream that looks at the first bytes of another stream to tell its format
    /// (gzip starts with 1F 8B) and then hands on every byte, those first ones included.
    /// </summary>
    public class FormattedStream : Stream
    {
        public enum EncodingFormatType
        {
            Plain,
            GZip
        }

        private static readonly byte[] GZipMagic = { 0x1F, 0x8B };

        private readonly Stream _stream;
        private readonly byte[] _header = new byte[ GZipMagic.Length ];
        private readonly int _headerCount;
        private int _headerPosition;

        public FormattedStream( Stream stream )
        {
            _stream = stream;
            int count;
            // Read may return fewer bytes than asked, so this loops until two are held or the
            // stream ends; a stream of one byte or none counts as Plain.
            while ( _headerCount < _header.Length
                && ( count = _stream.Read( _header, _headerCount, _header.Length - _headerCount ) ) > 0 )
            {
                _headerCount += count;
            }
            FormatType = ( _headerCount == GZipMagic.Length && _header[ 0 ] == GZipMagic[ 0 ] && _header[ 1 ] == GZipMagic[ 1 ] )
                ? EncodingFormatType.GZip
                : EncodingFormatType.Plain;
        }

        public EncodingFormatType FormatType { get; private set; }

        public override int Read( byte[] buffer, int offset, int count )
        {
            if ( _headerPosition < _headerCount )
            {
                // A read never mixes header and stream bytes: with both header bytes left and
                // count 10, it returns just 2, and the next call reads the wrapped stream.
                int replayed = Math.Min( count, _headerCount - _headerPosition );
                Array.Copy( _header, _headerPosition, buffer, offset, replayed );
                _headerPosition += replayed;
                return replayed;
            }
            return _stream.Read( buffer, offset, count );
        }

        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                _stream.Dispose();
            }
            base.Dispose( disposing );
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        /// <summary>
        /// Nothing is buffered for writing, so Flush has nothing to do.
        /// </summary>
        public override void Flush() { }
        public override long Seek( long offset, SeekOrigin origin ) { throw new NotSupportedException(); }
        public override void SetLength( long value ) { throw new NotSupportedException(); }
        public override void Write( byte[] buffer, int offset, int count ) { throw new NotSupportedException(); }
    }
}
