/*
 * Wraps System.Timers.Timer as a one-shot timer that runs a given action on the synchronizing
 * object and sends exceptions from that action to a separate handler. Start refuses to run without
 * a synchronizing object. A stopped flag drops elapsed events that arrive after Stop.
 */
using System;
using System.ComponentModel;
using System.Timers;

namespace Obtanix.Utility
{
    public class Timer : IDisposable
    {
        private System.Timers.Timer _timer;
        private Action _elapsedAction;
        private readonly Action< Exception > _exceptionAction;
        private bool _timerStopped;

        public Timer( Action elapsedAction, Action< Exception > exceptionAction )
        {
            _elapsedAction = elapsedAction;
            _timer = new System.Timers.Timer();
            _timer.Elapsed += TimerElapsed;
            // With AutoReset false, each Start raises Elapsed at most once; Start must be called
            // again for another tick.
            _timer.AutoReset = false;
            _exceptionAction = exceptionAction;
        }

        public void Dispose()
        {
            // A second Dispose finds _timer null and does nothing.
            if ( _timer != null )
            {
                Stop();

                _timer.Elapsed -= TimerElapsed;
                _timer.Dispose();

                _timer = null;
                _elapsedAction = null;
            }
        }

        public bool IsDisposed { get { return ( _timer == null ); } }

        public bool Enabled { get { return !_timerStopped && _timer.Enabled; } }

        public ISynchronizeInvoke SynchronizingObject
        {
            get { return _timer.SynchronizingObject; }
            set { _timer.SynchronizingObject = value; }
        }

        public double Interval { set { _timer.Interval = value; } }

        public void Start()
        {
            if ( _timer.SynchronizingObject == null )
            {
                throw new Exception( "Synchronizing object cannot be null" );
            }

            _timer.Start();
            _timerStopped = false;
        }

        public void Stop()
        {
            _timer.Stop();
            _timerStopped = true;
        }

        private void TimerElapsed( object sender, ElapsedEventArgs e )
        {
            // Elapsed can still be raised after Stop, for example when it is already queued on the
            // synchronizing object, so this flag drops it.
            if ( _timerStopped )
            {
                return;
            }

            try
            {
                _elapsedAction();
            }
            catch ( Exception ex )
            {
                if ( _exceptionAction == null )
                {
                    // Without an exception handler, the exception propagates out of the Elapsed
                    // handler unchanged.
                    throw;
                }

                _exceptionAction( ex );
            }
        }
    }
}
