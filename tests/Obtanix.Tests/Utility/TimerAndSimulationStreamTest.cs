/*
 * Covers two utilities that hand work between threads. Timer delivers each elapsed action through
 * an ISynchronizeInvoke and passes any exception from that action to a second callback.
 * SimulationStream is an in-memory pipe whose reads block until bytes are written or the stream is
 * closed. Waits are capped at about five seconds, so a hang fails the test instead of stalling the
 * run.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using NUnit.Framework;

namespace Obtanix.Utility
{
    [ TestFixture ]
    public sealed class TimerAndSimulationStreamTest
    {
        // Runs each elapsed call at once on the timer's thread and counts it.
        private sealed class CountingSynchronizer : ISynchronizeInvoke
        {
            public int Invoked;
            public bool InvokeRequired { get { return true; } }
            /// <summary>
            /// Invokes synchronously and returns no IAsyncResult, so the counter shows how many
            /// elapsed calls the timer routed through BeginInvoke.
            /// </summary>
            public IAsyncResult BeginInvoke( Delegate method, object[] args ) { Invoked++; method.DynamicInvoke( args ); return null; }
            public object EndInvoke( IAsyncResult result ) { return null; }
            public object Invoke( Delegate method, object[] args ) { return method.DynamicInvoke( args ); }
        }

        [ Test ]
        public void TimerRunsItsActionThroughTheSynchronizingObjectAndHandsOnExceptions()
        {
            var fired = new ManualResetEventSlim();
            var synchronizer = new CountingSynchronizer();
            using ( var timer = new Timer( fired.Set, null ) { Interval = 10, SynchronizingObject = synchronizer } )
            {
                timer.Start();
                Assert.IsTrue( fired.Wait( 5000 ), "elapsed action not run" );
                Assert.AreEqual( 1, synchronizer.Invoked );
            }

            Exception handed = null;
            var failed = new ManualResetEventSlim();
            // The same synchronizer is reused, so its count keeps growing here and is not checked
            // again.
            using ( var timer = new Timer( () => { throw new InvalidOperationException( "boom" ); }, ex => { handed = ex; failed.Set(); } ) { Interval = 10, SynchronizingObject = synchronizer } )
            {
                timer.Start();
                Assert.IsTrue( failed.Wait( 5000 ), "exception action not run" );
                Assert.AreEqual( "boom", handed.Message );
            }
        }

        [ Test ]
        public void TimerNeedsASynchronizingObjectAndStaysQuietWhenStopped()
        {
            var fired = false;
            using ( var timer = new Timer( () => fired = true, null ) { Interval = 10 } )
            {
                // Without a synchronizing object, Start refuses to run.
                Assert.Throws< Exception >( timer.Start );
                timer.SynchronizingObject = new CountingSynchronizer();
                timer.Start();
                // Stopped before the first 10 ms interval; the 100 ms sleep gives any stray
                // elapsed call ten intervals to show up.
                timer.Stop();
                Thread.Sleep( 100 );
                Assert.IsFalse( fired );
                Assert.IsFalse( timer.Enabled );
            }
        }

        [ Test ]
        public void SimulationStreamReadsWhatWasWrittenAndEmptiesOnFlush()
        {
            var stream = new SimulationStream();
            stream.Write( new byte[] { 1, 2, 3 } );
            Assert.AreEqual( 3, stream.Length );
            Assert.AreEqual( 1, stream.ReadByte() );
            var buffer = new byte[ 4 ];
            // Only two bytes are left, so Read returns 2 and leaves the last two buffer slots
            // untouched.
            Assert.AreEqual( 2, stream.Read( buffer, 0, 4 ) );
            CollectionAssert.AreEqual( new byte[] { 2, 3, 0, 0 }, buffer );

            stream.Write( new byte[] { 4 } );
            // The byte 4 was written but never read; Flush discards it and Length drops to 0.
            stream.Flush();
            Assert.AreEqual( 0, stream.Length );
        }

        [ Test ]
        public void SimulationStreamReaderWaitsForDataAndFailsWhenClosed()
        {
            var stream = new SimulationStream();
            int read = -1;
            var reader = new Thread( () => read = stream.ReadByte() );
            reader.Start();
            // The pause lets the reader block on the empty stream before the byte arrives, so the
            // test covers a waiting read rather than an immediate one.
            Thread.Sleep( 50 );
            stream.WriteByte( 7 );
            Assert.IsTrue( reader.Join( 5000 ) );
            Assert.AreEqual( 7, read );

            Exception failure = null;
            var waiting = new Thread( () => { try { stream.ReadByte(); } catch ( Exception ex ) { failure = ex; } } );
            waiting.Start();
            // closing again wakes the reader should it only have begun to wait after the first close
            for ( int attempt = 0; attempt < 50 && !waiting.Join( 100 ); ++attempt )
            {
                // Each join waits up to 100 ms, so fifty attempts cap the whole wait at about five
                // seconds.
                stream.Close();
            }
            Assert.IsFalse( waiting.IsAlive );
            Assert.IsInstanceOf< IOException >( failure );

            // a read that begins after Close, with nothing left to read, fails at once
            failure = null;
            // Made a background thread so a read that never returns cannot keep the test process
            // alive.
            var late = new Thread( () => { try { stream.ReadByte(); } catch ( Exception ex ) { failure = ex; } } ) { IsBackground = true };
            late.Start();
            Assert.IsTrue( late.Join( 5000 ), "read after Close waits forever" );
            Assert.IsInstanceOf< IOException >( failure );
        }
    }
}
