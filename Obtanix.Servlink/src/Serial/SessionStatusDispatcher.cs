/*
 * Fans each session event out to every registered observer, in the order they were added. Connect
 * and reconnect events pass the session given by the caller, while diagnostic and baud rate events
 * pass the session stored at construction.
 */
using System.Collections.Generic;

namespace Obtanix.Servlink.Serial
{
    internal class SessionStatusDispatcher
    {
        List<ISessionObserver> _observers = new List<ISessionObserver>();
        readonly Session _session;

        public SessionStatusDispatcher(Session session)
        {
            _session = session;
        }

        /// <summary>
        /// Duplicates are allowed and each copy is called, while Remove drops only the first match.
        /// List.ForEach throws if the list changes during a notification, so observers must not add
        /// or remove from inside a callback.
        /// </summary>
        public void Add(ISessionObserver observer)
        {
            _observers.Add(observer);
        }

        public void Remove(ISessionObserver observer)
        {
            _observers.Remove(observer);
        }

        public void IndicateConnected(Session session)
        {
            _observers.ForEach(observer => observer.SessionConnected(session));
        }

        public void IndicateReconnecting(Session session)
        {
            _observers.ForEach(observer => observer.SessionReconnecting(session));
        }

        public void IndicateDiagnosticEvent( DiagnosticEventEnum diagnosticEvent, string message )
        {
            _observers.ForEach(observer => observer.DiagnosticEvent(_session, diagnosticEvent, message));   
        }

        public void IndicateBaudRateChanged(int baudRate)
        {
            _observers.ForEach(observer => observer.BaudRateChanged(_session, baudRate));
        }
    }
}
