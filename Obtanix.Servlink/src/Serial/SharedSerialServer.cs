/*
 * Host side of the shared serial service. It keeps a pool of named pipe services: one per
 * connected client plus one waiting for the next client. It routes each client command to a shared
 * serial session and tracks every client's pending message exchanges by exchange id. Sessions are
 * found and shared through SharedSessions, keyed by port, and this class observes each session it
 * opens so that status changes reach every connected client of that session. Session callbacks,
 * exchange completions and closes after a disconnect are posted to the synchronization context
 * captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obtanix.Servlink.Serial.Commands;

namespace Obtanix.Servlink.Serial
{
    public class SharedSerialServer : IDisposable, ISessionObserver
    {
        private readonly SynchronizationContext _synchronizationContext;
        /// <summary>
        /// A service is added at start and after each connect; its Disposed handler removes it.
        /// </summary>
        List<NamedPipeService> _namedPipeServices = new List<NamedPipeService>();
        private SharedSessions _sharedSessions;
        /// <summary>
        /// Set by Dispose so that ServiceDisposed stops replacing the last removed service.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// Holds each client pipe's pending exchanges by exchange id. Ids only need to be unique
        /// within one pipe, so two clients may use the same id. An entry is removed on completion,
        /// abort, close or reconnect.
        /// </summary>
        private readonly Dictionary<NamedPipeService, Dictionary<ushort, MessageExchange>> _exchangesByService = new Dictionary<NamedPipeService, Dictionary<ushort, MessageExchange>>();
        public event Action ClientConnectionsChanged;

        public SharedSerialServer(Func<ITelemetry> getTelemetry)
        {
            // Captured from the constructing thread and used by every Post here, so the server
            // must be built on a thread that has a synchronization context.
            _synchronizationContext = SynchronizationContext.Current;
            _sharedSessions = new SharedSessions(getTelemetry);
            AddNewService();
        }

        public void Dispose()
        {
            _disposing = true;
            // Iterates a copy because ServiceDisposed removes services from the list if it runs
            // during Dispose.
            foreach (var service in _namedPipeServices.ToArray()) { service.Dispose(); }
        }

        public bool AllClientsDisconnected 
        {
            get
            {
                // The listening service counts as disconnected, so this is true when no client is
                // attached, and posted callbacks then do nothing.
                return _namedPipeServices.Count == 0 || _namedPipeServices.TrueForAll(service => service == null || !service.IsConnected);
            }
        }

        private void ServiceDisposed(NamedPipeService service)
        {
            service.Connected -= ServiceConnected;
            service.Disposed -= ServiceDisposed;
            service.CommandReceived -= CommandReceived;
            // Closing the departed client's session runs later on the context, while the service
            // leaves the list at once.
            _synchronizationContext.Post(state => CloseSession(service), null);
            _namedPipeServices.Remove(service);
            // Keeps at least one listening service unless the server itself is being disposed.
            if(_namedPipeServices.Count == 0 && !_disposing)
            {
                AddNewService();
            }
            ClientConnectionsChanged?.Invoke();
        }

        private void ServiceConnected(NamedPipeService service)
        {
            // The connected service is now busy with its client, so a fresh service is started to
            // accept the next one.
            AddNewService();
            ClientConnectionsChanged?.Invoke();
        }

        private void AddNewService()
        {
            var newService = new NamedPipeService(_synchronizationContext);
            newService.Connected += ServiceConnected;
            newService.Disposed += ServiceDisposed;
            newService.CommandReceived += CommandReceived;
            newService.Start();
            _namedPipeServices.Add(newService);
        }

        private void CommandReceived(NamedPipeBase namedPipe, CommandBase command)
        {
            var service = namedPipe as NamedPipeService;
            try
            {
                // Assumed handled; only an unknown command or a thrown exception replaces it, and
                // the exception's message is what the client receives.
                command.Result = ResultCode.Successful;

                var initializeCommand = command as Initialize;
                var openSessionCommand = command as OpenSession;
                var exchangeMessages = command as ExchangeMessages;
                var abortExchanges = command as AbortMessageExchanges;
                if (initializeCommand != null)
                {
                    // The command still succeeds on a mismatch. The client reads
                    // IsApiVersionSupported, which is true only for an exact match with
                    // CurrentApiVersion.
                    initializeCommand.IsApiVersionSupported = initializeCommand.RequestedApiVersion == NamedPipeBase.CurrentApiVersion;
                }
                else if (openSessionCommand != null)
                {
                    OpenSession(service, openSessionCommand);
                }
                else if (command is CloseSession)
                {
                    CloseSession(service);
                }
                else if (command is ReconnectSession)
                {
                    ReconnectSession(service);
                }
                else if(exchangeMessages != null)
                {
                    ExchangeMessages(service, exchangeMessages);
                }
                else if(abortExchanges != null)
                {
                    AbortMessageExchanges(service, abortExchanges);
                }
                else
                {
                    command.Result = ResultCode.CommandNotSupported;
                    command.ErrorMessage = string.Format("Command {0} is not supported.", command.CommandIdentifier);
                }
            }
            catch (Exception exception)
            {
                command.Result = ResultCode.CommandFailed;
                command.ErrorMessage = string.Format("Error executing command: {0}. {1}", command.CommandIdentifier, exception.Message);
            }
            // A reply goes back for every command, including unsupported and failed ones.
            namedPipe.Reply(command);
        }

        private void OpenSession(NamedPipeService namedPipe, OpenSession command)
        {
            // A pipe belongs to at most one session, so reopening first releases any session it
            // already holds, even on the same port.
            CloseSession(namedPipe);
            var session = _sharedSessions.AddSessionUser(command.PortName, command.BaudRates, namedPipe);
            session.AddObserver(this);
        }

        private void CloseSession(NamedPipeService namedPipe)
        {
            var session = _sharedSessions.GetSessionForUser(namedPipe);
            if (session == null) { return; }
            session.RemoveObserver(this);
            _sharedSessions.RemoveSessionUser(session, namedPipe);
            _exchangesByService.Remove(namedPipe);
        }

        private void ReconnectSession(NamedPipeService namedPipe)
        {
            var session = _sharedSessions.GetSessionForUser(namedPipe);
            if (session == null) { return; }
            session.Reconnect();
            foreach (var user in _sharedSessions.namedPipeServices(session)) { _exchangesByService.Remove(user); } // All outstanding message exchanges of the session are effectively lost.
        }

        private void ExchangeMessages(NamedPipeService namedPipe, ExchangeMessages command)
        {
            var session = _sharedSessions.GetSessionForUser(namedPipe);
            // These throws become a CommandFailed reply carrying the message, through the catch in
            // CommandReceived.
            if (session == null) { throw new Exception("Cannot exchange messages.  Session has been closed."); }
            if (!session.IsConnected) { throw new Exception("The session must be connected when invoking this operation; session is connecting."); }
            if (!_exchangesByService.ContainsKey(namedPipe))
            {
                _exchangesByService.Add(namedPipe, new Dictionary<ushort, MessageExchange>());
            }
            var exchanges = _exchangesByService[namedPipe];
            // Example: a client that sends exchange id 7 again before the first id 7 completes
            // gets a failure. Once MessagesExchanged removes 7, the id may be reused.
            if (exchanges.ContainsKey(command.ExchangeId))
            {
                throw new Exception("Invalid exchangeId value; value is associated with an existing pending exchange.");
            }
            // MessagesExchanged is passed in as the completion callback that later forwards the
            // reply to this pipe.
            var messageExchange = new MessageExchange(
                namedPipe, 
                command.ExchangeId, 
                command.RequestMessage, 
                TimeSpan.FromSeconds(command.MaxResponseSeconds), 
                command.MaxRetryCount,
                command.Priority,
                MessagesExchanged
            );
            exchanges.Add(command.ExchangeId, messageExchange);
            session.BeginMessageExchange(messageExchange);
        }

        private void AbortMessageExchanges(NamedPipeService namedPipe, Commands.AbortMessageExchanges command)
        {
            var session = _sharedSessions.GetSessionForUser(namedPipe);
            if (session == null || !session.IsConnected) { return; } // Under such circumstances, exchanges for the server wouldn't exist.
           
            var exchanges = new List<MessageExchange>();

            // Ids with no pending exchange for this pipe are skipped. Found ones leave the table
            // before the session is asked to abort them.
            foreach (var exchangeId in command.ExchangeIds)
            {
                Dictionary<ushort, MessageExchange> exchangesById = _exchangesByService[namedPipe];
                if (exchangesById.ContainsKey(exchangeId))
                {
                    exchanges.Add(exchangesById[exchangeId]);
                    exchangesById.Remove(exchangeId);
                }
            }
            session.AbortMessageExchanges(exchanges);
        }

        private void MessagesExchanged(NamedPipeService namedPipe, ushort exchangeId, byte[] replyMessage, DateTime whenCompleted)
        {
            InvokeCallbackAsynch(async () =>
            {
                Dictionary<ushort, MessageExchange> exchanges;
                // No table means the pipe's exchanges were dropped by a close or reconnect, so the
                // reply is discarded.
                if(!_exchangesByService.TryGetValue(namedPipe, out exchanges) || exchanges == null) { return; }
                // Removing the id first frees it for reuse by the client.
                exchanges.Remove(exchangeId);
                await namedPipe.MessagesExchangedAsync(exchangeId, replyMessage, whenCompleted);
            });
        }

        void ISessionObserver.SessionConnected(Session session)
        {
            InvokeCallbackAsynch(async () =>
            {
                foreach (var service in _sharedSessions.namedPipeServices(session))
                {
                    if (service.IsConnected)
                    {
                        // Each client gets its own ownership flag, true only for the first user
                        // registered on the session's port.
                        await service.SessionConnectedAsync(_sharedSessions.IsOwner(session, service), session.MaxExchangeCount, session.MaxDeviceInByteCount, session.MaxDeviceOutByteCount);
                    }
                }
            });
        }

        void ISessionObserver.SessionReconnecting(Session session)
        {
            InvokeCallbackAsynch(async () =>
            {
                // Pending exchanges of every user are dropped before clients hear of the
                // reconnect, so late replies for them are discarded by MessagesExchanged.
                foreach (var user in _sharedSessions.namedPipeServices(session)) { _exchangesByService.Remove(user); }
                foreach (var service in _sharedSessions.namedPipeServices(session))
                {
                    if (service.IsConnected)
                    {
                        await service.SessionReconnectingAsync();
                    }
                }
            });
        }

        void ISessionObserver.DiagnosticEvent(Session session, DiagnosticEventEnum eventType, string message)
        {
            InvokeCallbackAsynch(async () =>
            {
                foreach (var service in _sharedSessions.namedPipeServices(session))
                {
                    if (service.IsConnected)
                    {
                        await service.DiagnosticEventAsync(eventType, message);
                    }
                }
            });
        }

        void ISessionObserver.BaudRateChanged(Session session, int baudRate)
        {
            InvokeCallbackAsynch(async () =>
            {
                foreach (var service in _sharedSessions.namedPipeServices(session))
                {
                    if (service.IsConnected)
                    {
                        await service.BaudRateChangedAsync(baudRate);
                    }
                }
            });
        }

        private void InvokeCallbackAsynch(Func<Task> action)
        {
            _synchronizationContext.Post(
                async state =>
                {
                    try
                    {
                        // Checked when the post runs, not when it is queued.
                        if(AllClientsDisconnected) { return; }
                        await action();
                    }
                    catch( Exception exception)
                    {
                        // Exceptions from forwarding to a client are only traced, since nothing
                        // awaits this async lambda.
                        System.Diagnostics.Trace.WriteLine(exception);
                    }
                },
                null);
        }
    }
}
