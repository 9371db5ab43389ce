/*
 * Keeps one device link alive for its observers. The constructor asks the builder for a
 * connection, and each connection handed back to ConnectionCreated is hooked to
 * CommunicationFailed and announced. A failed connection leads to Reconnect, which unhooks and
 * disposes it, reports reconnecting and asks the builder again. _status goes to Connected with
 * each new connection, back to Connecting on reconnect, and to Disposed for good.
 */
using System;
using Obtanix.Servlink.Serial;

namespace Obtanix.Servlink.Serial
{
    internal sealed class Session : IDisposable
    {
        public const int DefaultPriority = 250;
        private SessionStatus _status;
        private Connection _connection;
        private readonly ConnectionBuilder _connectionBuilder;
        private readonly string _portName;
        private SessionStatusDispatcher _statusDispatcher;

        public Session(string portName, int[] baudRates)
        {
            _statusDispatcher = new SessionStatusDispatcher(this);
            _connectionBuilder = new SerialConnectionBuilder(portName, baudRates, _statusDispatcher);
            _portName = portName;
            Connect();
        }

        public void Dispose()
        {
            if (IsDisposed) { return; }

            _status = SessionStatus.Disposed;
            _statusDispatcher = null;  
            _connectionBuilder.Dispose();
            CloseConnection();
        }

        public void AddObserver(ISessionObserver observer)
        {
            _statusDispatcher.Add(observer);
            // An observer added after the connect event is told at once, so it does not miss that
            // event.
            if (IsConnected) { observer.SessionConnected(this); }
        }

        public void RemoveObserver(ISessionObserver observer)
        {
            _statusDispatcher.Remove(observer);
        }

        public bool IsConnected { get { return _status == SessionStatus.Connected; } }
        private bool IsDisposed { get { return _status == SessionStatus.Disposed; } }

        public string PortName { get { return _portName; } }

        /// <summary>
        /// These three members and the exchange methods use _connection, which is null before the
        /// first connection arrives and after it is closed, so call them only while IsConnected.
        /// </summary>
        public byte MaxExchangeCount { get { return _connection.MaxExchangeCount; } }
        public ushort MaxDeviceInByteCount { get { return _connection.MaxDeviceInByteCount; } }
        public ushort MaxDeviceOutByteCount { get { return _connection.MaxDeviceOutByteCount; } }

        public void BeginMessageExchange(MessageExchange messageExchange)
        {
            _connection.BeginMessageExchange(messageExchange);
        }

        public void AbortMessageExchanges(System.Collections.Generic.ICollection<MessageExchange> exchanges)
        {
            _connection.AbortMessageExchanges(exchanges);
        }

        public void Reconnect()
        {
            // Only a connected session reconnects, so further failures while it is Connecting
            // start no second attempt.
            if(_status != SessionStatus.Connected) { return; }

            CloseConnection();
            IndicateReconnecting();
            try
            {
                Connect();
            }
            catch (Exception exception)
            {
                // A failure to start the new attempt is only reported, and the session stays
                // Connecting.
                _statusDispatcher.IndicateDiagnosticEvent(DiagnosticEventEnum.Error, "Servlink: " + exception);
            }
        }

        private void Connect()
        {
            _connectionBuilder.CreateConnection(ConnectionCreated);
        }

        private void ConnectionCreated(Connection connection)
        {
            // A connection that arrives after Dispose is ignored, and no event is raised for it.
            if (IsDisposed) { return; }
            try
            {
                _connection = connection;
                _connection.CommunicationFailed += CommunicationFailed;
                IndicateConnected();
            }
            catch (Exception exception)
            {
                _statusDispatcher.IndicateDiagnosticEvent(DiagnosticEventEnum.Error, "Session.ConnectionCreated( ): " + exception);
            }
        }

        private void CloseConnection()
        {
            if(_connection == null) { return; }
            // The handler is removed before disposing, so the old connection can no longer trigger
            // Reconnect.
            _connection.CommunicationFailed -= CommunicationFailed;
            _connection.Dispose();
            _connection = null;
        }

        private void CommunicationFailed()
        {
            Reconnect();
        }

        private void IndicateConnected()
        {
            _status = SessionStatus.Connected;
            _statusDispatcher.IndicateConnected(this);
        }

        private void IndicateReconnecting()
        {
            _status = SessionStatus.Connecting;
            _statusDispatcher.IndicateReconnecting(this);
        }
    }
}
