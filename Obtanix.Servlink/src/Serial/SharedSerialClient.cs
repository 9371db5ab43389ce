/*
 * Client side of the shared serial service. It wraps a NamedPipeClient connected to the host
 * process, turns commands pushed by the host into .NET events, and exposes session and exchange
 * requests as awaitable methods. Every command from the host is answered with a reply whose Result
 * says whether it was handled. A failed request result and loss of the pipe are reported through
 * the CommandFailed event, posted to the synchronization context, rather than returned to the
 * caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Obtanix.Servlink.Serial.Commands;

namespace Obtanix.Servlink.Serial
{
    public class SharedSerialClient
    {
        /// <summary>
        /// Arguments are the owner flag, max exchange count, max inbound byte count and max
        /// outbound byte count, in the order SessionConnected supplies them.
        /// </summary>
        public event Action<bool, byte, ushort, ushort> Connected;
        /// <summary>
        /// Arguments are the exchange id, the reply bytes and the completion time.
        /// </summary>
        public event Action<ushort, byte[], DateTime> MessagesExchanged;
        public event Action Reconnecting;
        public event Action<DiagnosticEventEnum, string> DiagnosticEvent;
        public event Action<int> BaudRateChanged;
        public event Action OwnershipAcquired;
        public event Action<string> CommandFailed;

        private readonly SynchronizationContext _synchronizationContext;
        private NamedPipeClient _client;

        public SharedSerialClient(System.Diagnostics.Process process, int connectionTimout, SynchronizationContext synchronizationContext)
        {
            _synchronizationContext = synchronizationContext;
            _client = NamedPipeClient.Create(process, connectionTimout, synchronizationContext);
            _client.CommandReceived += CallbackCommandReceived;
            _client.CommandFailure += failure => NotifyCommandFailed(failure);
            _client.Closed += NamedPipeClosedUnexpectedly;
        }

        private void CallbackCommandReceived(NamedPipeBase namedPipe, CommandBase command)
        {
            try
            {
                // Assumed handled; the branches below overwrite it only for an unknown command or
                // a handler exception.
                command.Result = ResultCode.Successful;

                var sessionConnected = command as SessionConnected;
                var messagesExchanged = command as Commands.MessagesExchanged;
                var diagnosticEventCommand = command as Commands.DiagnosticEvent;
                var baudRateChanged = command as Commands.BaudRateChanged;
                // These events are raised on the thread that raises CommandReceived, not posted
                // like CommandFailed. An exception from a subscriber is caught below and returned
                // to the host as CommandFailed.
                if (sessionConnected != null)
                {
                    Connected?.Invoke(sessionConnected.IsOwner, sessionConnected.MaxExchangeCount, sessionConnected.MaxInByteCount, sessionConnected.MaxOutByteCount);
                }
                else if (messagesExchanged != null)
                { 
                    MessagesExchanged?.Invoke(messagesExchanged.ExchangeId, messagesExchanged.ReplyMessage, messagesExchanged.WhenCompleted);
                }
                else if (command is Commands.Reconnecting)
                {
                    Reconnecting?.Invoke();
                }
                else if (diagnosticEventCommand != null)
                {
                    DiagnosticEvent?.Invoke(diagnosticEventCommand.EventType, diagnosticEventCommand.Message);
                }
                else if (baudRateChanged != null)
                {
                    BaudRateChanged?.Invoke(baudRateChanged.BaudRate);
                }
                else if(command is Commands.OwnershipAcquired)
                {
                    OwnershipAcquired?.Invoke();
                }
                else
                {
                    command.Result = ResultCode.CommandNotSupported;
                    command.ErrorMessage = string.Format("Command {0} is not supported.", command.CommandIdentifier);
                    System.Diagnostics.Trace.WriteLine(string.Format("SharedSerialClient: Unhandled command {0}", command));
                }
            }
            catch (Exception exception)
            {
                command.Result = ResultCode.CommandFailed;
                command.ErrorMessage =  string.Format("Error executing command: {0}. {1}", command.CommandIdentifier, exception.Message);
            }
            // The reply is sent on every path, so the host always gets an answer with the
            // command's final Result and ErrorMessage.
            _client.Reply(command);
        }

        public void Close()
        {
            if (_client != null)
            {
                // Unsubscribed before Dispose, so any Closed raised while disposing the pipe is
                // not reported as a lost connection.
                _client.Closed -= NamedPipeClosedUnexpectedly;
                _client.Dispose();
            }
        }

        public async Task OpenSession(string portName, int[] baudRates)
        {
            var openSessionResult = await _client.OpenSessionAsync(portName, baudRates);
            // Item1 is the success flag and Item2 the error text.
            if (openSessionResult.Item1) { return; }
            NotifyCommandFailed( openSessionResult.Item2);
        }

        public async Task CloseSession()
        {
            var closeSessionResult = await _client.CloseSessionAsync();
            if (closeSessionResult.Item1) { return; }
            NotifyCommandFailed(closeSessionResult.Item2);
        }

        public async Task ReconnectSession()
        {
            var reconnectSessionResult = await _client.ReconnectSessionAsync();
            if (reconnectSessionResult.Item1) { return; }
            NotifyCommandFailed(reconnectSessionResult.Item2);
        }

        public async Task ExchangeMessages(ushort exchangeId, byte[] requestMessage, float maxResponseSeconds, byte maxRetryCount, ushort priority)
        {
            var exchangeMessages = await _client.ExchangeMessagesAsync(exchangeId, requestMessage, maxResponseSeconds, maxRetryCount, priority);
            if(exchangeMessages.Result == ResultCode.Successful) { return; }
            NotifyCommandFailed(exchangeMessages.ErrorMessage);
        }

        public async Task AbortMessageExchanges(ushort[] exchangeIds)
        {
            // An empty id array sends nothing, and nothing is reported for the outcome of an
            // abort.
            if(exchangeIds.Length < 1) { return; }
            await _client.AbortMessageExchangesAsync(exchangeIds);
        }

        private void NotifyCommandFailed(string message)
        {
            // Posted so that CommandFailed subscribers run on the client's synchronization
            // context.
            _synchronizationContext.Post(state => CommandFailed?.Invoke(message), null);
        }

        private void NamedPipeClosedUnexpectedly()
        {
            // Raised for the pipe's Closed event and reuses CommandFailed with a fixed message.
            _synchronizationContext.Post(state => CommandFailed?.Invoke("Connection to Shared Serial Service lost."), null);
        }
    }
}
