/*
 * Keeps the service alive only while it is in use. A one-minute timer runs whenever no client is
 * connected, and when it expires the host disposes itself. Dispose tears down the server and
 * raises Disposed, which the program uses to shut down.
 */
using System;

namespace Obtanix.Servlink.Serial
{
    public class SharedSerialHost : IDisposable
    {
        private readonly TimeSpan FirstUseTimeout = TimeSpan.FromMinutes(1);
        private readonly System.Timers.Timer _firstUseTimer;
        private SharedSerialServer _sharedSerialApi;

        public event Action Disposed;

        public SharedSerialHost(Func<ITelemetry> getTelemetry)
        {

            _sharedSerialApi = new SharedSerialServer(getTelemetry);
            _sharedSerialApi.ClientConnectionsChanged += ApiClientConnectionsChanged;

            _firstUseTimer = new System.Timers.Timer(FirstUseTimeout.TotalMilliseconds);
            _firstUseTimer.Elapsed += _firstUseTimer_Elapsed;
            _firstUseTimer.Start();
        }

        public void Dispose()
        {
            _firstUseTimer.Dispose();
            if (_sharedSerialApi != null)
            {
                _sharedSerialApi.ClientConnectionsChanged -= ApiClientConnectionsChanged;
                _sharedSerialApi.Dispose();
                _sharedSerialApi = null;
            }

            Disposed?.Invoke();
        }

        private void ApiClientConnectionsChanged()
        {
            if (_sharedSerialApi.AllClientsDisconnected)
            {
                // Start after Stop begins a full new interval, so each idle period gets the whole
                // minute.
                _firstUseTimer.Start();
            }
            else
            {
                _firstUseTimer.Stop();
            }
        }


        private void _firstUseTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A tick that arrives after Stop, for example after a client has connected, is ignored
            // here.
            if (!_firstUseTimer.Enabled)
            {
                return;
            }
            _firstUseTimer.Stop();
            Dispose();
        }

    }
}
