/*
 * Carries commands between a client process and a service over a local named pipe, as UTF-8 text
 * with one command per line, parsed by CommandFactory. NamedPipeBase pairs requests with
 * responses. SendCommand registers the command under its UniqueIdentifier in a pending table and a
 * waiter, writes it, and awaits the waiter. CommandFinished or CommandFailed then removes the
 * entry and completes the waiter. Incoming commands whose identifier is pending go to that
 * command's ProcessResponse; others raise CommandReceived. The pending table is a plain Dictionary
 * reached through the base's synchronization context, by posting when called from elsewhere.
 * NamedPipeClient connects and handshakes with Initialize, and NamedPipeService listens; each
 * reads on a background thread.
 */
namespace Obtanix.Servlink.Serial
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Obtanix.Servlink.Serial.Commands;

    public abstract class NamedPipeBase : IDisposable
    {
        public NamedPipeBase(SynchronizationContext synchronizationContext)
        {
            _synchronizationContext = synchronizationContext;
        }
        public virtual void Dispose()
        {
            // The waiters are copied first because clearing may run at once. Cancelling them makes
            // every awaiting SendCommand throw a cancellation exception instead of hanging.
            var waiters = new List<TaskCompletionSource<bool>>(_responseWaiters.Values);
            ClearPeningRequests();
            foreach (var waiter in waiters)
            {
                waiter.TrySetCanceled();
            }
        }
        public event Action<NamedPipeBase, CommandBase> CommandReceived;
        public event Action<string> CommandFailure;
        public void Reply(CommandBase command)
        {
            // Reply writes without registering or waiting, and is silently dropped when not
            // connected.
            if (!IsConnected)
            {
                return;
            }

            try
            {
                command.Send(StreamWriter);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Error in Shared Serial Service named pipe: {0}", e));
            }
        }
        protected async Task SendCommand(CommandBase command)
        {
            var waiter = new TaskCompletionSource<bool>();
            try
            {
                // Registration and the write run on the context so the pending table is touched
                // only there; the caller may await from any thread.
                if (_synchronizationContext != SynchronizationContext.Current)
                {
                    _synchronizationContext.Post(
                        (state) =>
                        {
                            SendCommand(command, waiter);
                        },
                        null);
                }
                else
                {
                    SendCommand(command, waiter);
                }
                // There is no timeout here: this ends only when the response path signals the
                // waiter or Dispose cancels it.
                await waiter.Task;
            }
            finally
            {
                // Runs whether the waiter completed or was cancelled, so no waiter outlives its
                // call.
                _responseWaiters.TryRemove(command.UniqueIdentifier, out _);
            }
        }
        private void SendCommand(CommandBase command, TaskCompletionSource<bool> waiter)
        {
            // Dictionary.Add throws if the same identifier is already pending.
            _pendingRequests.Add(command.UniqueIdentifier, command);
            // Both entries are registered before the write, so the response can find them.
            _responseWaiters.TryAdd(command.UniqueIdentifier, waiter);
            command.Send(StreamWriter);
        }
        protected void CommandFinished(CommandBase command)
        {
            RemovePendingRequest(command);
        }
        protected void CommandFailed(CommandBase command, string errorMessage)
        {
            RemovePendingRequest(command);
            // CommandFailure is raised on the calling thread, not posted.
            CommandFailure?.Invoke(errorMessage);
        }
        private void RemovePendingRequest(CommandBase command)
        {
            if (_synchronizationContext != SynchronizationContext.Current)
            {
                _synchronizationContext.Post(
                    (state) =>
                    {
                        _pendingRequests.Remove(command.UniqueIdentifier);
                        // Signalling completes the awaiting SendCommand, whose finally then drops
                        // the waiter.
                        SignalResponseWaiter(command.UniqueIdentifier);
                    },
                    null);
            }
            else
            {
                _pendingRequests.Remove(command.UniqueIdentifier);
                SignalResponseWaiter(command.UniqueIdentifier);
            }
        }
        private void ClearPeningRequests()
        {
            if (_synchronizationContext != SynchronizationContext.Current)
            {
                _synchronizationContext.Post(
                    (state) =>
                    {
                        _responseWaiters.Clear();
                        _pendingRequests.Clear();
                    },
                    null);
            }
            else
            {
                _responseWaiters.Clear();
                _pendingRequests.Clear();
            }
        }
        private void SignalResponseWaiter(Guid uniqueIdentifier)
        {
            if (_responseWaiters.TryGetValue(uniqueIdentifier, out var waiter))
            {
                // TrySetResult tolerates a waiter that is already completed or cancelled.
                waiter.TrySetResult(true);
            }
        }
        protected void ProcessCommand(CommandBase command)
        {
            // Always posted, even from the context itself, so the lookup and dispatch run there
            // after the current work.
            _synchronizationContext.Post(
                (state) =>
                {
                    if (_pendingRequests.ContainsKey(command.UniqueIdentifier))
                    {
                        // Each request command was built with CommandFinished and CommandFailed as
                        // callbacks, which is the route by which its waiter gets signalled.
                        _pendingRequests[command.UniqueIdentifier].ProcessResponse(command);
                    }
                    else
                    {
                        CommandReceived?.Invoke(this, command);
                    }
                },
                null);
        }
        public abstract bool IsConnected { get; }

        protected abstract StreamWriter StreamWriter { get; }

        #region Fields


        /// <summary>
        /// private protected so NamedPipeClient.Create can swap the context after the handshake.
        /// </summary>
        private protected SynchronizationContext _synchronizationContext;
        readonly Dictionary<Guid, CommandBase> _pendingRequests = new Dictionary<Guid, CommandBase>();
        /// <summary>
        /// Concurrent because SendCommand's finally can run off the context.
        /// </summary>
        readonly ConcurrentDictionary<Guid, TaskCompletionSource<bool>> _responseWaiters = new ConcurrentDictionary<Guid, TaskCompletionSource<bool>>();

        #endregion

        /// <summary>
        /// Sent in Initialize so the peer can report whether it supports this version.
        /// </summary>
        public const int CurrentApiVersion = 1;
        /// <summary>
        /// Both client and service open the pipe under this name.
        /// </summary>
        internal const string PipeName = "ServlinkSharedSerialService";
    }








    public class NamedPipeClient : NamedPipeBase
    {
        enum ConnectionState
        {
            Connecting,
            Connected,
            Disconnected
        }
        public NamedPipeClient(System.Diagnostics.Process process, int connectionTimout, SynchronizationContext synchronizationContext) : base(synchronizationContext)
        {
            _connectionTimeout = connectionTimout;
            _process = process;
            // Raising events is enabled so Exited fires, and the client then disposes itself when
            // that process ends.
            _process.EnableRaisingEvents = true;
            _process.Exited += ProcessExited;
        }
        public static NamedPipeClient Create(System.Diagnostics.Process process, int connectionTimeout, SynchronizationContext synchronizationContext)
        {
            // initialized on the thread pool: the thread of synchronizationContext may be the one waiting here
            var result = new NamedPipeClient(process, connectionTimeout, new SynchronizationContext());
            // Blocks, polling every 100 ms, until the reader thread either connects or gives up
            // after the timeout.
            result.Connect();
            if (result.IsConnected)
            {
                var initialized = false;
                // The handshake runs on the thread pool and is waited synchronously. The temporary
                // context posts to the pool, so completion never needs the caller's thread.
                Task.Run(async () =>
                {
                    initialized = await result.InitializeAsync();
                }).Wait();
                if (!initialized)
                {
                    result.Dispose();
                    return null;
                }
                // The caller's context is installed only after the handshake, so later posts go
                // there.
                result._synchronizationContext = synchronizationContext;
                return result;
            }
            result.Dispose();
            return null;
        }
        public override void Dispose()
        {
            // Pending waiters are cancelled first, then the streams close and Closed is raised.
            base.Dispose();
            Disconnect();
            _process.Exited -= ProcessExited;
        }
        public event Action Closed;
        public override bool IsConnected =>_connectionState == ConnectionState.Connected;

        #region API


        public async Task<bool> InitializeAsync()
        {
            var command = new Initialize(CurrentApiVersion, CommandFinished, CommandFailed);
            await SendCommand(command);
            // Read after the response has been processed by the command.
            return command.IsApiVersionSupported;
        }
        public async Task<(bool wasSuccessful, string errorMessage)> OpenSessionAsync(string portName, int[] baudRates)
        {
            var command = new OpenSession(portName, baudRates, CommandFinished, CommandFailed);
            await SendCommand(command);
            return (command.DidSucceed, command.ErrorMessage);
        }
        public async Task<(bool wasSuccessful, string errorMessage)> CloseSessionAsync()
        {
            var command = new CloseSession(CommandFinished, CommandFailed);
            await SendCommand(command);
            return (command.DidSucceed, command.ErrorMessage);
        }
        public async Task<(bool wasSuccessful, string errorMessage)> ReconnectSessionAsync()
        {
            var command = new ReconnectSession(CommandFinished, CommandFailed);
            await SendCommand(command);
            return (command.DidSucceed, command.ErrorMessage);
        }
        public async Task<ExchangeMessages> ExchangeMessagesAsync(UInt16 exchangeId, byte[] requestMessage, float maxResponseSeconds, byte maxRetryCount, ushort priority)
        {
            var command = new ExchangeMessages(exchangeId, requestMessage, maxResponseSeconds, maxRetryCount, priority, CommandFinished, CommandFailed);
            await SendCommand(command);
            // The whole command is returned so the caller can read its reply fields.
            return command;
        }
        public async Task<(bool wasSuccessful, string errorMessage)> AbortMessageExchangesAsync(ushort[] exchangeIds)
        {
            var command = new AbortMessageExchanges(exchangeIds, CommandFinished, CommandFailed);
            await SendCommand(command);
            return (command.DidSucceed, command.ErrorMessage);
        }

        #endregion
        #region Internal


        bool Connect()
        {
            // Run moves this to Connected once the streams exist, or to Disconnected through
            // Disconnect after a failure or timeout; the loop below waits for either.
            _connectionState = ConnectionState.Connecting;
            _serviceThread = new System.Threading.Thread(new ThreadStart(Run)) { Name = "NamedPipeService Run", IsBackground = true };
            _serviceThread.Start();
            while (_connectionState == ConnectionState.Connecting)
            {
                System.Threading.Thread.Sleep(100);
            }
            return IsConnected;
        }
        void Disconnect()
        {
            try
            {
                if (_clientStream is not null && _clientStream.IsConnected)
                {
                    // WaitForPipeDrain is only called on Windows.
                    if (OperatingSystem.IsWindows()) { _clientStream?.WaitForPipeDrain(); }
                    _clientStream?.Close();
                }
                _clientStream?.Dispose();
                _streamReader?.Dispose();
                _streamWriter?.Dispose();
            }
            catch
            {
                // do nothing
            }
            finally
            {
                _clientStream = default;
                // Clearing the thread ends Run's outer loop after this pass.
                _serviceThread = default;
                _streamWriter = default;
                _streamReader = default;
                // Set in finally so Connect's wait ends even if cleanup throws.
                _connectionState = ConnectionState.Disconnected;
                // Raised on every call, including the one from Dispose.
                Closed?.Invoke();
            }
        }


        void ProcessExited(object sender, EventArgs e)
        {
            Dispose();
        }

        protected override StreamWriter StreamWriter => _streamWriter;

        Thread _serviceThread;
        readonly int _connectionTimeout;
        readonly System.Diagnostics.Process _process;
        NamedPipeClientStream _clientStream;
        StreamReader _streamReader;
        StreamWriter _streamWriter;
        ConnectionState _connectionState = ConnectionState.Disconnected;
        readonly CommandFactory _commandFactory = new CommandFactory();
        /// <summary>
        /// The new thread has no synchronization context, so after the first incomplete await the
        /// loop continues on thread pool threads.
        /// </summary>
        private async void Run()
        {
            while(_serviceThread is object)
            {
                try
                {
                    _clientStream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // The timeout is in milliseconds; expiry throws TimeoutException, which is
                    // traced before Disconnect.
                    _clientStream.Connect(_connectionTimeout);
                    _streamReader = new StreamReader(_clientStream, System.Text.Encoding.UTF8);
                    _streamWriter = new StreamWriter(_clientStream, System.Text.Encoding.UTF8);
                   // Set only after the reader and writer exist, so Connect returns with
                   // StreamWriter ready.
                   _connectionState = ConnectionState.Connected;
                    while (_clientStream is not null && _clientStream.IsConnected)
                    {
                        try
                        {
                            var line = await _streamReader.ReadLineAsync();
                            // A null line means the server closed its end.
                            if (line is null)
                            {
                                break;
                            }
                            var command = _commandFactory.CreateCommand(line);
                            if (command is not null)
                            {
                                ProcessCommand(command);
                            }
                        }
                        catch (Exception e)
                        {
                            // A bad line is traced and reading continues.
                            System.Diagnostics.Trace.WriteLine(string.Format("Error in Shared Serial Service named pipe: {0}", e));
                        }
                    }
                }
                catch (TimeoutException e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Timeout in Shared Serial Service named pipe: {0}", e));
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Error in Shared Serial Service named pipe: {0}", e));
                }
                Disconnect();
            }
        }

        #endregion
    }








    public class NamedPipeService : NamedPipeBase
    {
        public NamedPipeService(SynchronizationContext synchronizationContext) : base(synchronizationContext)
        {
        }
        public override void Dispose()
        {
            base.Dispose();
            // Cleared so Run does not start listening again, then the streams are torn down and
            // Disposed is raised.
            _serviceThread = default;
            DisconnectAndDisposeStreams();
        }
        public event Action<NamedPipeService> Connected;
        public event Action<NamedPipeService> Disposed;
        public override bool IsConnected => null != _serverStream && _serverStream.IsConnected;

        #region API


        public void Start()
        {
            // Nothing listens until Start is called.
            _serviceThread = new System.Threading.Thread(new ThreadStart(Run)) { Name = "NamedPipeService Run", IsBackground = true };
            _serviceThread.Start();
        }
        public async Task<bool> OwnershipAquiredAsync()
        {
            var command = new OwnershipAcquired(CommandFinished, CommandFailed);
            await SendCommand(command);
            return command.DidSucceed;
        }
        public async Task<bool> SessionConnectedAsync(bool isOwner, byte maxExchgCount, ushort maxInByteCount, ushort maxOutByteCount)
        {
            var command = new SessionConnected(isOwner, maxExchgCount, maxInByteCount, maxOutByteCount, CommandFinished, CommandFailed);
            await SendCommand(command);
            return command.DidSucceed;
        }
        public async Task<bool> SessionReconnectingAsync()
        {
            var command = new Reconnecting(CommandFinished, CommandFailed);
            await SendCommand(command);
            return command.DidSucceed;
        }
        public async Task<bool> BaudRateChangedAsync(int baudRate)
        {
            var command = new BaudRateChanged(baudRate, CommandFinished, CommandFailed);
            await SendCommand(command);
            return command.DidSucceed;
        }
        public async Task<bool> DiagnosticEventAsync(DiagnosticEventEnum eventType, string message)
        {
            var command = new DiagnosticEvent(eventType, message, CommandFinished, CommandFailed);
            await SendCommand(command);
            return command.DidSucceed;
        }
        public async Task<bool> MessagesExchangedAsync(UInt16 exchangeId, byte[] replyMessage, DateTime whenCompleted)
        {
            var command = new MessagesExchanged(exchangeId, replyMessage, whenCompleted, CommandFinished, CommandFailed);
            await SendCommand(command);
            return command.DidSucceed;
        }
        #endregion
        #region Internal


        protected override StreamWriter StreamWriter => _streamWriter;


        Thread _serviceThread;
        NamedPipeServerStream _serverStream;
        StreamReader _streamReader;
        StreamWriter _streamWriter;
        readonly CommandFactory _commandFactory = new CommandFactory();
        private async void Run()
        {
            while(_serviceThread is object)
            {
                try
                {
                    // MaxAllowedServerInstances lets several server instances share the pipe name
                    // at once.
                    _serverStream = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await _serverStream.WaitForConnectionAsync();
                    // Raised directly from the listening loop, not posted to the context.
                    Connected?.Invoke(this);
                    _streamReader = new StreamReader(_serverStream, System.Text.Encoding.UTF8);
                    _streamWriter = new StreamWriter(_serverStream, System.Text.Encoding.UTF8);
                    while (_serverStream is not null && _serverStream.IsConnected)
                    {
                        var line = await _streamReader.ReadLineAsync();
                        // A null line means the client closed its end.
                        if (line is null) { break; }
                        if (line is not null)
                        {
                            var command = _commandFactory.CreateCommand(line);
                            if (command is not null)
                            {
                                ProcessCommand(command);
                            }
                        }
                    }
                }
                catch(ObjectDisposedException)
                {
                    // ignore
                }
                catch (Exception e)
                {
                    // Other failures are traced; ObjectDisposedException passes without tracing.
                    System.Diagnostics.Trace.WriteLine(string.Format("Error in Shared Serial Service named pipe: {0}", e));

                }
                finally
                {
                    // Clearing the thread makes the loop end after one connection, and teardown
                    // raises Disposed.
                    _serviceThread = default;
                    DisconnectAndDisposeStreams();
                }
            }
        }
        private void DisconnectAndDisposeStreams()
        {
            try
            {
                if (_serverStream != null)
                {
                    if (_serverStream.IsConnected)
                    {
                        // Disconnect is only attempted on a connected stream.
                        _serverStream.Disconnect();
                    }
                    _serverStream.Dispose();
                }
                _streamReader?.Dispose();
                _streamWriter?.Dispose();
            }
            catch
            {
                // do nothing
            }
            finally
            {
                _serverStream = default;
                _streamReader = default;
                _streamWriter = default;
                _serviceThread = default;
                // Raised in finally on every teardown, both from Dispose and at the end of Run.
                Disposed?.Invoke(this);
            }
        }
    }
        #endregion
}
