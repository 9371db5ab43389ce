/*
 * Base for every pipe command. A command is serialized to one line of JSON and written to a
 * StreamWriter. The reply is deserialized into a second instance and passed to ProcessResponse on
 * the original, which copies the result and raises Finished or Failed. Callbacks live only on the
 * sending instance. A timeout, a write error or a non-successful reply invokes Failed once and
 * then clears both callbacks, which leaves the command marked aborted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace Obtanix.Servlink.Serial.Commands
{
    public abstract class CommandBase
    {
        /// <summary>
        /// Shared by the write and the flush in Send, so together they must finish within 3000 ms.
        /// </summary>
        internal const int TimeoutMillisec = 3000;
        private readonly CommandId _commandId;

        private delegate void StateDelegate(string inValue);

        /// <summary>
        /// Numbers are assigned from 0 in declaration order, so inserting or reordering members
        /// changes the number of each command id.
        /// </summary>
        public enum CommandId
        {
            Initialize,
            OpenSession,
            CloseSession,
            ReconnectSession,
            ExchangeMessages,
            MessagesExchanged,
            AbortMessageExchanges,
            SessionConnected,
            Reconnecting,
            DiagnosticEvent,
            BaudRateChanged,
            OwnershipAcquired,
        }

        internal event Action<CommandBase> Finished;
        internal event Action<CommandBase, string> Failed;

        internal CommandBase(CommandId commandId, Action<CommandBase> finished, Action<CommandBase, string> failed)
        {
            _commandId = commandId;
            Finished += finished;
            Failed += failed;
            // Every command starts as NoResult with a fresh Guid. A reply that still carries
            // NoResult is treated as a failure by ProcessResponse.
            Result = ResultCode.NoResult;
            UniqueIdentifier = Guid.NewGuid();
        }

        public CommandId CommandIdentifier { get { return _commandId; } }
        public Guid UniqueIdentifier { get; set; }
        public ResultCode Result { get; set; }
        public string ErrorMessage { get; set; }
        [JsonIgnore] public bool DidSucceed { get { return (Result == ResultCode.Successful); } }
        [JsonIgnore] public bool IsSupported { get { return (Result != ResultCode.CommandNotSupported); } }
        /// <summary>
        /// True once Abort or a failure has cleared the callbacks, and also for any instance built
        /// without a Finished handler, such as a deserialized copy.
        /// </summary>
        [JsonIgnore] internal bool IsAborted { get { return Finished == null; } }

        public void Send(StreamWriter writer)
        {
            try
            {
                using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeoutMillisec))
                {
                    string outgoingMessage = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None);
                    writer.WriteLineAsync(outgoingMessage.AsMemory(), cancellationTokenSource.Token).GetAwaiter().GetResult();

                    // force the Stream to write the buffer. 
                    writer.FlushAsync(cancellationTokenSource.Token).GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException)
            {
                SignalError(_commandId + " operation timed out.");
            }
            catch (Exception ex)
            {
                SignalError(ex.Message);
            }
        }

        public virtual void ProcessResponse(CommandBase command)
        {
            Result = command.Result;
            ErrorMessage = command.ErrorMessage;

            // Only Successful raises Finished. Any other code, NoResult included, goes to
            // SignalError, which overwrites Result with CommandFailed.
            switch (Result)
            {
                case ResultCode.Successful:
                    SignalFinished();
                    return;
                default:
                    SignalError(ErrorMessage);
                    break;
            }
        }

        public void Abort()
        {
            // Finished = Failed = null maked the outgoing command as aborted; No callbacks on abort.
            Finished = null;
            Failed = null;
        }

        /// <summary>
        /// Invokes Failed at most once, because Abort clears both events afterwards. Later errors
        /// or replies for this command reach no callback.
        /// </summary>
        private void SignalError(string message)
        {
            Trace.WriteLine(this, message);
            Result = ResultCode.CommandFailed;
            ErrorMessage = message;
            Failed?.Invoke(this, message);
            Abort();
        }

        private void SignalFinished()
        {
            Finished?.Invoke(this);
        }

        public override string ToString()
        {
            // For example "CloseSession Result code: Successful".
            return _commandId.ToString() + " Result code: " + Result.ToString();
        }
    }
}
