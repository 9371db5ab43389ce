using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Obtanix.Utility;

namespace UtilityExample
{
    /// <summary>
    /// Runs each part of Obtanix.Utility once and prints what it computed.
    /// </summary>
    public static class Program
    {
        [ UnmanagedFunctionPointer( CallingConvention.Cdecl ) ]
        private delegate double MathFunction( double x );

        public static void Main()
        {
            // PriorityQueue: lowest priority value first, equal values in arrival order
            var queue = new PriorityQueue< string >();
            queue.Enqueue( "low", 500 );
            queue.Enqueue( "high", 100 );
            queue.Enqueue( "medium", 200 );
            queue.Enqueue( "high too", 100 );
            queue.Remove( "medium" );
            Console.Write( "PriorityQueue order:" );
            while ( queue.Count > 0 )
            {
                Console.Write( " " + queue.Dequeue() );
            }
            Console.WriteLine();

            // DataStream: write device values most significant byte first, then read them back
            var data = new byte[ 15 ];
            var writer = new MemoryDataStream( data, true, false );
            writer.WriteUInt16( 0x1234 );
            writer.WriteInt32( -5 );
            writer.WriteFixed16x16( 2.25m );
            writer.WriteString( "pump", Encoding.ASCII );
            Console.WriteLine( "DataStream bytes: " + BitConverter.ToString( data ) );
            var reader = new MemoryDataStream( data, false, false );
            Console.WriteLine( "DataStream read back: 0x{0:X4} {1} {2} \"{3}\"",
                reader.ReadUInt16(), reader.ReadInt32(), reader.ReadFixed16x16(), reader.ReadString( Encoding.ASCII ) );

            // FormattedStream: tells gzip data from plain data and hands on every byte
            var compressed = new MemoryStream();
            using ( var gzip = new GZipStream( compressed, CompressionMode.Compress, true ) )
            {
                byte[] text = Encoding.ASCII.GetBytes( "<ServiceInterfaceDefinition/>" );
                gzip.Write( text, 0, text.Length );
            }
            compressed.Position = 0;
            var formatted = new FormattedStream( compressed );
            Console.WriteLine( "FormattedStream format: {0}, content: {1}", formatted.FormatType,
                new StreamReader( new GZipStream( formatted, CompressionMode.Decompress ) ).ReadToEnd() );

            // Timer: fires its action once through the synchronizing object
            using ( var fired = new ManualResetEvent( false ) )
            using ( var timer = new Obtanix.Utility.Timer( () => fired.Set(), e => Console.WriteLine( e.Message ) ) )
            {
                timer.SynchronizingObject = new CallingThreadInvoker();
                timer.Interval = 50;
                timer.Start();
                Console.WriteLine( "Timer fired its action: " + fired.WaitOne( 5000 ) );
            }

            // SimulationStream: what one side writes the other side reads
            using ( var simulation = new SimulationStream( "example", true ) )
            {
                simulation.Write( new byte[] { 1, 2, 3 } );
                var buffer = new byte[ 3 ];
                int count = simulation.Read( buffer, 0, buffer.Length );
                Console.WriteLine( "SimulationStream read {0} bytes: {1}", count, BitConverter.ToString( buffer, 0, count ) );
            }

            // SerializationInfoExtensions: typed Get, and TryGet of a member that is absent
            var info = new SerializationInfo( typeof( Program ), new FormatterConverter() );
            info.AddValue( "Name", "pump 1" );
            int missing = -1;
            Console.WriteLine( "SerializationInfo Get: {0}, TryGet of a missing member: {1} (value stays {2})",
                info.Get< string >( "Name" ), info.TryGet( "Speed", ref missing ), missing );

            // HiResTimer: times a loop three times over the performance counter (stubs/kernel32 here)
            var hiResTimer = new HiResTimer( "loop of 100000 square roots" );
            double sum = 0;
            for ( int sample = 0; sample < 3; ++sample )
            {
                hiResTimer.Start();
                for ( int i = 0; i < 100000; ++i )
                {
                    sum += Math.Sqrt( i );
                }
                hiResTimer.Stop();
            }
            Console.WriteLine( "HiResTimer (sum {0:F0}): {1}", sum, hiResTimer );

            // Win32LibraryHandle: load the C math library and call cos through a delegate
            using ( Win32LibraryHandle library = Win32LibraryHandle.LoadLibrary( "libm.so.6" ) )
            {
                var cos = library.GetFunction< MathFunction >( "cos" );
                Console.WriteLine( "Win32LibraryHandle: cos(0.5) = {0} (Math.Cos gives {1})", cos( 0.5 ), Math.Cos( 0.5 ) );
                Console.WriteLine( "FindFunction of a missing name returns null: " + ( library.FindFunction< MathFunction >( "no_such_function" ) == null ) );
                try
                {
                    library.GetFunction< MathFunction >( "no_such_function" );
                }
                catch ( Exception e )
                {
                    Console.WriteLine( "GetFunction of a missing name throws: " + e.Message );
                }
            }
        }

        /// <summary>
        /// Runs each call at once on the thread that makes it.
        /// </summary>
        private sealed class CallingThreadInvoker : ISynchronizeInvoke
        {
            public bool InvokeRequired { get { return false; } }

            public IAsyncResult BeginInvoke( Delegate method, object[] args )
            {
                method.DynamicInvoke( args );
                return System.Threading.Tasks.Task.CompletedTask;
            }

            public object EndInvoke( IAsyncResult result ) { return null; }

            public object Invoke( Delegate method, object[] args ) { return method.DynamicInvoke( args ); }
        }
    }
}
