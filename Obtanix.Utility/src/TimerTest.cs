/*
 * Tests Timer with TypeMock Isolator. The next System.Timers.Timer created is faked, and the
 * handler that Timer attaches to its Elapsed event is captured, so each test fires a tick by
 * calling that handler directly. The elapsed and exception actions record themselves in
 * _timerEvent, which shows the test which one ran. A fake ISynchronizeInvoke runs BeginInvoke
 * calls synchronously.
 */
using NUnit.Framework;
using System;
using System.ComponentModel;
using System.Timers;
using TypeMock;
using TypeMock.ArrangeActAssert;

namespace Obtanix.Utility
{
    [ TestFixture ]
    [ Isolated ]
    public class TimerTest
    {
        private readonly Action _elapsedAction;
        private readonly Action< Exception > _exceptionAction;
        /// <summary>
        /// When set, the elapsed action throws it, which tests the exception route.
        /// </summary>
        private Exception _elapsedException;

        private Delegate _timerEvent;
        private ElapsedEventHandler _timerElapsed;
        private Timer _timer;

        public TimerTest()
        {
            _elapsedAction = () =>
            {
                if ( _elapsedException != null )
                {
                    throw _elapsedException;
                }

                _timerEvent = _elapsedAction;
            };

            _exceptionAction = ( exception ) =>
            {
                _timerEvent = _exceptionAction;
            };
        }

        [ SetUp ]
        public void SetUp()
        {
            _timerEvent = null;
            _elapsedException = null;

            var sysTimer = Isolate.Fake.NextInstance< System.Timers.Timer >();
            // Captures the handler passed to += on the fake timer instead of subscribing it, which
            // lets the tests raise Elapsed by hand later.
            Isolate.WhenCalled( () => sysTimer.Elapsed += null ).DoInstead( ( call ) =>
            {
                _timerElapsed = ( ElapsedEventHandler )( ( object[] )call.Parameters )[ 0 ];
            } );

            // Cleared before the Timer is built, because its constructor is what subscribes and
            // fills this field.
            _timerElapsed = null;
            _timer = new Timer( _elapsedAction, _exceptionAction ) { Interval = 1000, SynchronizingObject = FakeSynchronizeObject() };

            // Confirms that the wrapper passes SynchronizingObject through to the faked timer.
            Assert.That( sysTimer.SynchronizingObject, Is.EqualTo( _timer.SynchronizingObject ), "not using synchronizing object" );
        }

        [ TearDown ]
        public void TearDown()
        {
            _timer.Dispose();
        }

        [ Test ]
        public void TestElapsedAction()
        {
            _timer.Start();
            _timerElapsed( _timer, null );

            Assert.That( _timerEvent, Is.EqualTo( _elapsedAction ), "elapsed event not signaled" );
        }

        [ Test ]
        public void TestNoEventsAfterStop()
        {
            _timer.Start();
            _timer.Stop();

            // Calling the handler directly bypasses the timer, so only Timer's stopped flag can
            // keep the elapsed action from running.
            _timerElapsed( _timer, null );

            Assert.That( _timerEvent, Is.Null, "event signaled after Stop() was called" );
        }

        [ Test ]
        public void TestExceptionAction()
        {
            _elapsedException = new Exception( "exception in elapsed event handler" );

            _timer.Start();
            // The action throws, and because an exception handler was given, the exception reaches
            // _exceptionAction instead of leaving the call.
            _timerElapsed( _timer, null );

            Assert.That( _timerEvent, Is.EqualTo( _exceptionAction ), "wrong event signaled" );
        }

        private ISynchronizeInvoke FakeSynchronizeObject()
        {
            var fakeSynchronizeInvoke = Isolate.Fake.Instance< ISynchronizeInvoke >();

            Isolate.WhenCalled( () => fakeSynchronizeInvoke.InvokeRequired ).WillReturn( true );

            // BeginInvoke is replaced by a direct DynamicInvoke of its delegate with its argument
            // array, and it returns null instead of an IAsyncResult.
            Isolate.WhenCalled( () => fakeSynchronizeInvoke.BeginInvoke( null, null ) ).DoInstead( ( call ) =>
                                                                                                    {
                                                                                                        var action = ( Delegate )( ( object[] )call.Parameters )[ 0 ];
                                                                                                        action.DynamicInvoke( ( object[] ) ( ( ( object[] )call.Parameters )[ 1 ] ) );
                                                                                                        return null;
                                                                                                    } );

            return fakeSynchronizeInvoke;
        }
    }
}
