/*
 * Runs a connect handshake over a byte channel and hands back a Connection once the peer answers.
 * CreateConnection asks the channel builder for a channel. When the channel arrives, a Reader is
 * attached to its DataAvailable event with this object as listener, a connect packet is written
 * and a one-shot timer starts. If the timer fires before AcceptConnect runs, the subclass's
 * Reconfigure is applied to the channel and the request is resent; if that throws, channel
 * creation starts over. On a connect reply the reader's listener moves to the new Connection and
 * the stored callback receives it.
 */
namespace Obtanix.Servlink.Serial
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Timers;
    using Obtanix.Servlink.Serial.Encoding;
    using Obtanix.Utility;

    /// <summary>
    /// Acts as the Reader's listener only during the handshake; only the connect reply is acted on,
    /// and every other frame kind is dropped.
    /// </summary>
    internal abstract class ConnectionBuilder: Reader.IListener, IDisposable
    {
        public ConnectionBuilder(IChannelBuilder channelBuilder, SessionStatusDispatcher statusDispatcher)
        {
            // ConnectTimerElapsed posts all of its work to this context, which is whatever was
            // current on the constructing thread.
            _synchronizationContext = SynchronizationContext.Current;
            _channelBuilder = channelBuilder;
            _statusDispatcher = statusDispatcher;

            _connectTimer = new System.Timers.Timer(ConnectRetryInterval);
            // One-shot timer: ConnectTimerElapsed restarts it explicitly, so attempts repeat every
            // 500 ms only while no reply has arrived and a callback is still set.
            _connectTimer.AutoReset = false;
            _connectTimer.Elapsed += ConnectTimerElapsed;
        }


        public void Dispose()
        {
            // Abort stops the timer, unhooks the reader and closes the channel before the timer
            // and builder are released.
            Abort();
            _connectTimer.Elapsed -= ConnectTimerElapsed;
            _connectTimer.Dispose();
            _connectionEstablished = null;
            _channelBuilder.Dispose();
        }

        #region Busy state


        public void CreateConnection(Action<Connection> finished)
        {
            // Abort clears the previous callback, but the argument has already been captured, so
            // the restart in ConnectTimerElapsed can pass the current callback back in safely.
            Abort();
            _connectionEstablished = finished;
            // The result arrives later through ChannelCreated or ChannelCreateFailed; a failure is
            // only reported as a diagnostic event, and no retry is started from here.
            _channelBuilder.CreateChannel(ChannelCreated, ChannelCreateFailed);
        }


        void TryConnecting()
        {
            // Reset so that a timer firing after a failed AcceptConnect keeps retrying instead of
            // being treated as already connected.
            _connectionCreated = false;
            _connectTimer.Start();
            SendConnectRequest();
        }


        public void Abort()
        {
            _connectTimer.Stop();
            _connectionEstablished = null;
            CloseReader();
            CloseChannel();
        }


        #endregion
        #region Network


        void CloseReader()
        {
            if (null != _reader)
            {
                if (null != _channel)
                {
                    // Unsubscribing needs the channel, which is why Abort calls CloseReader before
                    // CloseChannel nulls it.
                    _channel.DataAvailable -= _reader.AcceptByte;
                }
                _reader = null;
            }
        }


        void CloseChannel()
        {
            if (null != _channel)
            {
                Trace.WriteLine("closing channel");
                _channel.Close();
                _channel = null;
            }
        }

        #endregion
        #region Internals


        void ChannelCreated(IChannel channel)
        {
            _channel = channel;
            // Bytes from the channel feed the Reader, which calls back into the Accept methods
            // below.
            _reader = new Encoding.Reader(this);
            _channel.DataAvailable += _reader.AcceptByte;
            _channel.DiagnosticEventOccurred += ChannelDiagnosticEventOccurred;
            TryConnecting();
        }


        void ChannelCreateFailed(Exception e)
        {
            _statusDispatcher.IndicateDiagnosticEvent(DiagnosticEventEnum.Debugging, e.ToString());
        }


        void ChannelDiagnosticEventOccurred(string message)
        {
            _statusDispatcher.IndicateDiagnosticEvent(DiagnosticEventEnum.Debugging, message);
        }

        #endregion
        #region Operational states

        public void AcceptConnect(byte[] serviceData)
        {
            try
            {
                // Set before the timer stops, so a timer callback already queued returns without
                // resending.
                _connectionCreated = true;
                _connectTimer.Stop();
                var connection = Connection.CreateConnection(_channel, new MemoryDataStream(serviceData, false, false), _statusDispatcher);
                // Later frames go to the connection instead of this builder.
                _reader.Listener = connection;
                _connectionEstablished(connection);
            }
            catch (Exception e)
            {
                // Any failure while building the connection or inside the callback is logged. The
                // listener is then restored so the next connect reply lands here again, and the
                // handshake restarts.
                _statusDispatcher.IndicateDiagnosticEvent(DiagnosticEventEnum.Warning, "ConnectionBuilder.AcceptConnect( ): " + e);
                _reader.Listener = this;
                TryConnecting();
            }
        }


        public void AcceptCorrupt(int sequenceNumber, byte[] unstuffedData)
        {
            // intentionally left blank
        }


        public void AcceptFramingError()
        {
            // intentionally left blank
        }


        public void AcceptGoBackN(int sequenceNumber, byte[] serviceData)
        {
            // intentionally left blank
        }


        public void AcceptMessage(int sequenceNumber, byte[] serviceData)
        {
            // intentionally left blank
        }


        public void AcceptSelectiveRepeat(int sequenceNumber, byte[] serviceData)
        {
            // intentionally left blank
        }

        #endregion
        #region Internals


        void SendConnectRequest()
        {
            var packet = Packet.CreateConnect(MaximumReplySize);
            try
            {
                // Write errors are swallowed; the timer path resends after the next interval.
                packet.WriteTo(_channel.Output);
            }
            catch (IOException){}
        }

        #endregion
        #region Constants

        /// <summary>
        /// Sent in the connect packet as the largest reply size this side accepts.
        /// </summary>
        const int MaximumReplySize = 4095;
        const int ConnectRetryInterval = 500;

        #endregion
        #region Fields

        readonly System.Timers.Timer _connectTimer;

        #endregion
        #region Timing

        void ConnectTimerElapsed(object source, ElapsedEventArgs args)
        {
            _synchronizationContext.Post(
                delegate
                {
                    // A reply already arrived, so this is a stale firing.
                    if (_connectionCreated)
                    {
                        Trace.WriteLine("Connect timer elapsed after connected");
                        return;
                    }
                    // Null after Abort or Dispose, meaning the attempt was cancelled.
                    if (null == _connectionEstablished)
                    {
                        return;
                    }
                    try
                    {
                        // Reconfigure runs before each resend, so each timeout tries the channel
                        // in its next configuration.
                        Reconfigure(_channel);
                        SendConnectRequest();
                        _connectTimer.Start();
                    }
                    catch (Exception)
                    {
                        // A failure to reconfigure or send rebuilds the channel from scratch with
                        // the same callback.
                        CreateConnection(_connectionEstablished);
                    }
                }, null);
        }


        readonly SynchronizationContext _synchronizationContext;
        Action<Connection> _connectionEstablished;

        protected abstract void Reconfigure(IChannel channel);

        #endregion
        #region Fields

        Reader _reader;
        readonly IChannelBuilder _channelBuilder;
        IChannel _channel;
        readonly SessionStatusDispatcher _statusDispatcher;
        bool _connectionCreated;

        #endregion
    }
}
