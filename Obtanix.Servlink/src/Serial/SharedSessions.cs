/*
 * Registry of shared serial sessions keyed by port name, each paired with the list of client pipes
 * using it. The first pipe in a list is the session's owner. When the owner leaves, the next pipe
 * is promoted and told so; when the last pipe leaves, the session is removed and disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obtanix.Servlink.Serial
{
    internal class SharedSessions
    {
        /// <summary>
        /// Key of the pair is the session and Value is its user list; index 0 of the list is the
        /// owner.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<Session, List<NamedPipeService>>> _sessionUsersDictionary = new Dictionary<string, KeyValuePair<Session, List<NamedPipeService>>>();
        private Func<ITelemetry> _getTelemetry;

        public SharedSessions(Func<ITelemetry> getTelemetry)
        {
            _getTelemetry = getTelemetry;
        }

        public Session AddSessionUser(string portName, int[] baudRates, NamedPipeService namedPipeService)
        {
            // An existing session on the port is joined as it is; baudRates are used only when a
            // new session is created.
            var session = AddUserExistingSession(portName, namedPipeService);
            if (session == null)
            {
                session = new Session(portName, baudRates);
                _sessionUsersDictionary.Add(portName, new KeyValuePair<Session, List<NamedPipeService>>(session, new List<NamedPipeService> { namedPipeService }));
            }
            return session;
        }

        public bool IsOwner(Session session, NamedPipeService namedPipeService)
        {
            if(!_sessionUsersDictionary.ContainsKey(session.PortName)) { return false; }
            return _sessionUsersDictionary[session.PortName].Value[0].Equals(namedPipeService);
        }

        public NamedPipeService[] namedPipeServices(Session session)
        {
            // Returns a copy, so callers may iterate while users are added or removed.
            if(!_sessionUsersDictionary.ContainsKey(session.PortName)) { return new NamedPipeService[0]; }
            return _sessionUsersDictionary[session.PortName].Value.ToArray();
        }

        public Session GetSessionForUser(NamedPipeService namedPipe)
        {
            // Scans every port and returns the first session whose user list holds the pipe, or
            // null.
            foreach (var user in _sessionUsersDictionary)
            {
                if (user.Value.Value.Contains(namedPipe))
                {
                    return user.Value.Key;
                }
            }
            return null;
        }

        private Session AddUserExistingSession(string portName, NamedPipeService namedPipeService)
        {
            if (!_sessionUsersDictionary.ContainsKey(portName)) { return null; }

            var session = _sessionUsersDictionary[portName].Key;
            _sessionUsersDictionary[portName].Value.Add(namedPipeService);
            // The count includes the pipe just added, so telemetry fires whenever a second or
            // later user joins.
            if (_sessionUsersDictionary[portName].Value.Count > 1) 
            { 
                _getTelemetry().SharedConnectionUsed(); 
            }
            return session;
        }

        public void RemoveSessionUser(Session session, NamedPipeService namedPipeService)
        {
            if (!_sessionUsersDictionary.ContainsKey(session.PortName))
            {
                session.Dispose();
                return;
            }

            var sessionUsers = _sessionUsersDictionary[session.PortName].Value;
            var owner = sessionUsers[0];

            if (!owner.Equals(namedPipeService))
            {
                sessionUsers.Remove(namedPipeService);
                return;
            }

            // Example: with users A, B and C, when A leaves, B moves to index 0 and becomes owner.
            // B is then told on a thread pool task that is not awaited.
            sessionUsers.RemoveAt(0);
            if (sessionUsers.Count < 1)
            {
                _sessionUsersDictionary.Remove(session.PortName);
                session.Dispose();
                return;
            }

            Task.Run(async () => { await sessionUsers[0].OwnershipAquiredAsync(); });
        }
    }
}
