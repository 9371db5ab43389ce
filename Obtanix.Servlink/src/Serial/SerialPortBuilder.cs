/*
 * Opens a named serial port for the connection builder, retrying every second until creation
 * succeeds. The stream goes to the caller's callback on the synchronization context captured at
 * construction. Abort clears the stored callback and stops the retry timer, and both retry and
 * delivery check that callback, so an aborted request neither retries nor delivers. A stream
 * opened just before an abort is disposed instead. The failure callback passed to CreateChannel is
 * never stored or called; failures only schedule a retry.
 */
namespace Obtanix.Servlink.Serial
{
    using System;
    using System.Threading;
    using System.Timers;
    using Obtanix.SerialCommunication;

    internal sealed class SerialPortBuilder : IChannelBuilder, IDisposable
    {
        public SerialPortBuilder(string portName, int baudRate, SessionStatusDispatcher statusDispatcher)
        {
            // Null and empty port names are rejected at construction.
            if (string.IsNullOrEmpty(portName))
            {
                throw new ArgumentException("portName");
            }
            _baudRate = baudRate;
            // Both retries and delivery are posted to this context, whichever was current on the
            // constructing thread.
            _synchronizationContext = SynchronizationContext.Current;
            _portName = portName;
            _retryTimer = new System.Timers.Timer(RetryIntervalMilliseconds);
            _retryTimer.AutoReset = false;
            _retryTimer.Elapsed += RetryTimerElapsed;
        }


        public void Dispose()
        {
            Abort();
            _retryTimer.Dispose();
        }


        public void CreateChannel(Action<IChannel> created, Action<Exception> failed)
        {
            Abort();
            _channelCreated = created;
            CreateChannel();
        }


        public void Abort()
        {
            _retryTimer.Stop();
            _channelCreated = null;
        }


        public string ChannelName => _portName;


        #region Internals


        void CreateChannel()
        {
            if (null == _channelCreated)
            {
                return;
            }

            SerialPortStream serialStream = null;
            try
            {
                serialStream = SerialPortStream.CreateSerialPort(_portName);
                // If setting the rate throws, the stream is disposed below and a retry is
                // scheduled.
                serialStream.BaudRate = _baudRate;
            }
            catch
            {
                if (null != serialStream)
                {
                    serialStream.Dispose();
                    serialStream = null;
                }
                // One-shot timer; its handler posts CreateChannel back to the context.
                _retryTimer.Start();
                return;
            }

            // Delivery is always posted, so the callback runs on the context even when this runs
            // there already.
            _synchronizationContext.Post(
                delegate(object s)
                {
                    // Abort between opening and delivery leaves the callback null, so the stream
                    // is disposed instead.
                    if (null == _channelCreated)
                    {
                        serialStream.Dispose();
                        return;
                    }
                    _channelCreated(serialStream);
                },
                null);
        }


        /// <summary>
        /// The initializer runs before the constructor body, so the timer is created with 1000 ms.
        /// </summary>
        int RetryIntervalMilliseconds = 1000;

        void RetryTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _synchronizationContext.Post(
                delegate(object state)
                {
                    CreateChannel();
                },
                null);
        }

        #endregion
        #region Fields - construction


        readonly SynchronizationContext _synchronizationContext;
        readonly string _portName;
        readonly int _baudRate;
        readonly System.Timers.Timer _retryTimer;


        Action<IChannel> _channelCreated;

        #endregion
    }
}
