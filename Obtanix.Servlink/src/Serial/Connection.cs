/*
 * Runs the exchange window of one open link. Exchanges wait in a priority queue, and at most
 * maxPendingCount of them are sent and held in _pending, each under the next four-bit sequence
 * number; a matching reply frees a slot so SendQueued can send more. Device resend requests
 * (go-back-N or selective repeat) resend pending exchanges, and so does a 50 ms timer for those
 * that have timed out. When the timer finds one past its retry limit, the connection marks itself
 * failed and raises CommunicationFailed once.
 */
namespace Obtanix.Servlink.Serial
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Timers;
    using Obtanix.Servlink.Serial.Encoding;
    using Obtanix.Utility;

    internal sealed class Connection : Reader.IListener, IDisposable
    {
        /// <summary>
        /// Makes the connection from the service data of the device's Connect reply: the Flow Control Code
        /// (0-7; the device takes that many plus one outstanding exchanges), then the device's in and out
        /// byte counts. Throws when the data is short.
        /// </summary>
        public static Connection CreateConnection(IChannel channel, MemoryDataStream serviceData, SessionStatusDispatcher statusDispatcher)
        {
            // The fields are read in this order; with a code of 3, for example, maxPendingCount
            // becomes 4 and MaxExchangeCount reports 3 again.
            var flowControlCode = serviceData.ReadUInt8();
            var maxDeviceInByteCount = serviceData.ReadUInt16();
            var maxDeviceOutByteCount = serviceData.ReadUInt16();
            return new Connection(channel, (byte)(flowControlCode + 1), maxDeviceInByteCount, maxDeviceOutByteCount, statusDispatcher);
        }


        public Connection(IChannel channel, byte maxPendingCount, ushort maxDeviceInByteCount, ushort maxDeviceOutByteCount, SessionStatusDispatcher statusDispatcher)
        {
            _synchronizationContext = SynchronizationContext.Current;
            _channel = channel;
            // Stored as Flow Control Code plus one, which is how many exchanges may be in _pending
            // at once.
            _maxPendingCount = maxPendingCount;
            MaxDeviceInByteCount = maxDeviceInByteCount;
            MaxDeviceOutByteCount = maxDeviceOutByteCount;
            _statusDispatcher = statusDispatcher;

            // The timer starts at once and fires every RetryInterval (50) milliseconds on a thread
            // pool thread until Dispose stops it.
            _retryTimer = new System.Timers.Timer(RetryInterval);
            _retryTimer.Elapsed += RetryTimerElapsed;
            _retryTimer.Start();
        }


        public void Dispose()
        {
            _retryTimer.Stop();
            _retryTimer.Elapsed -= RetryTimerElapsed;
            _retryTimer.Dispose();
            _pending.Clear();
        }


        public event Action CommunicationFailed;


        /// <summary>
        /// The device's Flow Control Code (0-7).
        /// </summary>
        public byte MaxExchangeCount => (byte)(_maxPendingCount - 1);

        public ushort MaxDeviceInByteCount { get; private set; }

        public ushort MaxDeviceOutByteCount { get; private set; }

        #region Exchanges


        public void BeginMessageExchange(MessageExchange messageExchange)
        {
            // the queue hands out the lowest value first; a larger Priority goes first
            _queued.Enqueue(messageExchange, -messageExchange.Priority);
            SendQueued();
        }


        public void AbortMessageExchanges(ICollection<MessageExchange> messageExchanges)
        {
            foreach (var exchange in messageExchanges)
            {
                if (_pending.Exists(pending => pending.Exchange == exchange))
                {
                    // keeps its place until the device replies, but the reply is not delivered
                    exchange.Abort();
                }
                else
                {
                    // An exchange still waiting in the queue is removed before it is ever sent.
                    _queued.Remove(exchange);
                }
            }
        }


        void SendQueued()
        {
            // Fills the window: with maxPendingCount 4 and three exchanges pending, one more
            // queued exchange goes out.
            while (_pending.Count < _maxPendingCount && _queued.Count > 0)
            {
                var exchange = _queued.Dequeue();
                exchange.Send(_channel.Output, _sequenceNumber);
                _pending.Add(new PendingExchange { Exchange = exchange, SequenceNumber = _sequenceNumber });
                // Numbers run 1, 2, … 15, 0, 1, because (15 + 1) & 0x0F is 0.
                _sequenceNumber = (_sequenceNumber + 1) & SequenceNumberMask;
            }
        }


        void IndicateDiagnosticEvent(DiagnosticEventEnum diagnosticEvent, int sequenceNumber)
        {
            _statusDispatcher.IndicateDiagnosticEvent(diagnosticEvent, "Connection: sequence number " + sequenceNumber);
        }

        #endregion
        #region Timing


        void RetryTimerElapsed(object source, ElapsedEventArgs args)
        {
            // Elapsed runs on a thread pool thread; posting moves the check onto the context
            // captured in the constructor.
            _synchronizationContext.Post(delegate { RetryTimedOutExchanges(); }, null);
        }


        void RetryTimedOutExchanges()
        {
            // Once the connection has failed, later timer ticks do nothing.
            if (_failed)
            {
                return;
            }
            var now = DateTime.Now;
            foreach (var pending in _pending.ToArray())
            {
                if (!pending.Exchange.TimedOut(now))
                {
                    continue;
                }
                if (pending.Exchange.RetryLimitExceeded)
                {
                    _failed = true;
                    CommunicationFailed?.Invoke();
                    // Exchanges later in the list are neither checked nor resent on this tick.
                    return;
                }
                pending.Exchange.Resend(_channel.Output);
                IndicateDiagnosticEvent(DiagnosticEventEnum.Resend, pending.SequenceNumber);
            }
        }

        #endregion
        #region Reader.IListener


        public void AcceptConnect(byte[] serviceData)
        {
            // A connect reply on an open link is only reported, not handled.
            _statusDispatcher.IndicateDiagnosticEvent(DiagnosticEventEnum.UnexpectedMessage, "Connection: connect reply");
        }


        public void AcceptCorrupt(int sequenceNumber, byte[] unstuffedData)
        {
            IndicateDiagnosticEvent(DiagnosticEventEnum.CorruptMessage, sequenceNumber);
        }


        public void AcceptFramingError()
        {
            _statusDispatcher.IndicateDiagnosticEvent(DiagnosticEventEnum.FramingError, "Connection: framing error");
        }


        public void AcceptGoBackN(int sequenceNumber, byte[] serviceData)
        {
            IndicateDiagnosticEvent(DiagnosticEventEnum.DeviceInitiatedResend, sequenceNumber);
            // resend the exchange with that number and every one sent after it
            var index = _pending.FindIndex(pending => pending.SequenceNumber == sequenceNumber);
            // FindIndex gives -1 for an unknown number, so the loop does nothing. With pending
            // numbers 5, 6 and 7 and a request for 6, the exchanges numbered 6 and 7 are resent.
            for (var ii = index; ii >= 0 && ii < _pending.Count; ++ii)
            {
                _pending[ii].Exchange.ResendIf(_pending[ii].SequenceNumber, _channel.Output);
            }
        }


        public void AcceptMessage(int sequenceNumber, byte[] serviceData)
        {
            foreach (var pending in _pending)
            {
                if (pending.Exchange.StoreReply(sequenceNumber, serviceData))
                {
                    // The return right after Remove matters, because continuing this foreach over
                    // the changed list would throw.
                    _pending.Remove(pending);
                    if (!pending.Exchange.Aborted)
                    {
                        pending.Exchange.DeliverReply();
                    }
                    // The freed slot lets the next queued exchange go out, whether or not the
                    // reply was delivered.
                    SendQueued();
                    return;
                }
            }
            // Reached only when no pending exchange stored the reply.
            IndicateDiagnosticEvent(DiagnosticEventEnum.UnexpectedMessage, sequenceNumber);
        }


        public void AcceptSelectiveRepeat(int sequenceNumber, byte[] serviceData)
        {
            IndicateDiagnosticEvent(DiagnosticEventEnum.DeviceInitiatedResend, sequenceNumber);
            foreach (var pending in _pending)
            {
                // Stops at the first pending exchange that resends for this number.
                if (pending.Exchange.ResendIf(sequenceNumber, _channel.Output))
                {
                    return;
                }
            }
        }

        #endregion
        #region Constants

        const int RetryInterval = 50;
        const int SequenceNumberMask = 0x0F;

        #endregion
        #region Fields

        sealed class PendingExchange
        {
            public MessageExchange Exchange;
            public int SequenceNumber;
        }

        readonly SynchronizationContext _synchronizationContext;
        readonly IChannel _channel;
        readonly byte _maxPendingCount;
        readonly SessionStatusDispatcher _statusDispatcher;
        readonly System.Timers.Timer _retryTimer;
        readonly List<PendingExchange> _pending = new List<PendingExchange>();
        readonly PriorityQueue<MessageExchange> _queued = new PriorityQueue<MessageExchange>();
        /// <summary>
        /// Sequence numbers start at 1 for each new connection.
        /// </summary>
        int _sequenceNumber = 1;
        bool _failed;

        #endregion
    }
}
