/*
 * An in-memory pipe for simulations: one thread writes bytes and another reads them, each through
 * its own cursor over a single MemoryStream buffer. Every cursor move happens under one lock.
 * Writers pulse that lock, and readers wait on it when no bytes are unread. Close wakes all
 * waiting readers so they fail instead of blocking. Length reports unread bytes, and Flush can
 * rewind both cursors.
 */
using System.IO;
using System.Threading;

namespace Obtanix.Utility
{
    public class SimulationStream : MemoryStream
    {
        /// <summary>
        /// Writer and reader cursors. The base Position is set to one of them before each base call
        /// and copied back after it, so reads and writes never move each other's place.
        /// </summary>
        private long _writePosition;
        private long _readPosition;
        private readonly string _name;
        private object _positionLock = new object();
        private readonly bool _emptyOnFlush = true;
        private bool _closed = false;

        public SimulationStream( string name, bool emptyOnFlush )
        {
            _name = name;
            _emptyOnFlush = emptyOnFlush;
        }

        public SimulationStream() : this( "", true )
        {
        }

        public SimulationStream( bool emptyOnFlush ) : this( "", emptyOnFlush )
        {
        }

        public override void Close()
        {
            _closed = true;
            lock( _positionLock )
            {
                Monitor.PulseAll( _positionLock );
            }
            base.Close();
        }

        public bool IsClosed { get { return _closed ; } }

        public void Write( byte[] values )
        {
            Write( values, 0, values.Length );
        }

        public override void WriteByte( byte byteValue )
        {
            lock ( _positionLock )
            {
                Position = _writePosition;
                base.WriteByte( byteValue );
                _writePosition = Position;
                Monitor.Pulse( _positionLock );
            }
        }

        public override void Write( byte[] buffer, int offset, int count )
        {
            lock ( _positionLock )
            {
                Position = _writePosition;
                base.Write( buffer, offset, count );
                _writePosition = Position;
                Monitor.Pulse( _positionLock );
            }
        }

        public override int ReadByte()
        {
            lock ( _positionLock )
            {
                // Blocks while no unread bytes exist. Monitor.Wait inside it releases the lock so
                // a writer can enter.
                WaitForData();
                Position = _readPosition;
                int data = base.ReadByte();
                _readPosition = Position;
                return data;
            }
        }

        public override int Read( byte[] buffer, int offset, int count )
        {
            lock ( _positionLock )
            {
                WaitForData();
                Position = _readPosition;
                int bytesRead = base.Read( buffer, offset, count );
                _readPosition = Position;
                return bytesRead;
            }
        }

        public void WaitUntilEmpty()
        {
            // Polls every 100 ms until a reader has consumed all written bytes or Flush has
            // rewound the cursors.
            while ( Length > 0 )
            {
                Thread.Sleep( 100 );
            }
        }

        private void WaitForData()
        {
            if ( _writePosition > _readPosition )
            {
                return;
            }
 
            if ( !_closed )
            {
                Monitor.Wait( _positionLock );
            }

            if ( _closed )
            {
                throw new IOException( "Stream closed" );
            }
        }

        public override long Length
        {
            get
            {
                lock ( _positionLock )
                {
                    // Unread byte count, not the size of the underlying buffer: 10 bytes written
                    // and 4 read gives 6.
                    return _writePosition - _readPosition;
                }
            }
        }

        public override void Flush()
        {
            lock ( _positionLock )
            {
                // Rewinding both cursors discards any unread bytes. With emptyOnFlush false, Flush
                // does nothing.
                if ( _emptyOnFlush )
                {
                    Position = 0;
                    _writePosition = 0;
                    _readPosition = 0;
                }
            }
        }
    }
}
