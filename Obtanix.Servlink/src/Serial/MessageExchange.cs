/*
 * Tracks one request/reply exchange carried in sequence-numbered packets. Send frames the request
 * with a sequence number and writes it; the same packet can be rewritten when the peer asks for
 * that sequence number or when the caller sees a timeout. StoreReply accepts the first reply whose
 * sequence number matches. DeliverReply passes that reply to the completion delegate, together
 * with the named pipe and exchange id given at construction. Abort only drops the delegate, which
 * is what Aborted reports.
 */
namespace Obtanix.Servlink.Serial
{
    using System;
    using System.IO;
    using Obtanix.Servlink.Serial.Encoding;

    internal sealed class MessageExchange
    {
        #region Delegate

        public delegate void CompletedDelegate(NamedPipeService namedPipe, ushort exchangeId, byte[] serverMessage, DateTime whenCompleted);

        #endregion

        public MessageExchange(NamedPipeService namedPipe, ushort exchangeId, byte[] requestMessage, TimeSpan maxResponseTime, int maxRetryCount, int priority, CompletedDelegate messagesExchanged)
        {
            _namedPipe = namedPipe;
            _exchangeId = exchangeId;
            _requestMessage = requestMessage;
            _maxResponseTime = maxResponseTime;
            RetriesRemaining = maxRetryCount;
            Priority = priority;
            _completed = messagesExchanged;
        }


        public int Priority { get; private set; }


        /// <summary>
        /// Pending means the request was sent at least once and no reply is stored yet.
        /// </summary>
        public bool IsPending => null != _outPacket && null == _replyData;


        public void Abort()
        {
            _completed = null;
        }


        public bool Aborted => null == _completed;


        /// <summary>
        /// A negative count disables limiting. For example, -1 leaves RetryLimitExceeded false
        /// forever, 0 exceeds it at once, and 3 exceeds it after three Resend calls.
        /// </summary>
        int RetriesRemaining
        {
            set
            {
                _retryLimitingEnabled = value >= 0;
                _retriesRemaining = value;
            }
        }

        #region Actions


        public void Send(Stream output, int sequenceNumber)
        {
            // The packet is built once here and reused by every resend, so its sequence number
            // stays fixed until Send is called again.
            _outPacket = Packet.CreateMessage(sequenceNumber, _requestMessage);
            Send(output);
        }


        void Send(Stream output)
        {
            try
            {
                _outPacket.WriteTo(output);
                // The deadline is reset on every successful write, so each resend gets the full
                // response time.
                _timeoutTime = DateTime.Now.Add(_maxResponseTime);
            }
            catch (IOException e)
            {
                throw new IOException(GetType()?.ToString() + ".send( ) failure", e);
            }
        }


        public bool ResendIf(int sequenceNumber, Stream output)
        {
            // Only resends while the sequence number matches and no reply is stored; Send must
            // have been called first, since the packet is used.
            if (!_outPacket.HasSequenceNumber(sequenceNumber) || null != _replyData)
            {
                return false;
            }
            Send(output);
            return true;
        }


        public void Resend(Stream output)
        {
            Send(output);
            // The count stops at zero.
            if (_retriesRemaining > 0)
            {
                _retriesRemaining--;
            }
        }


        public bool TimedOut(DateTime now)
        {
            // Times out only once now is strictly past the deadline.
            return now.CompareTo(_timeoutTime) > 0;
        }


        public bool RetryLimitExceeded => _retryLimitingEnabled && !(_retriesRemaining > 0);


        public bool StoreReply(int sequenceNumber, byte[] replyData)
        {
            // Duplicate or mismatched replies are rejected, so the first matching reply wins.
            if (!_outPacket.HasSequenceNumber(sequenceNumber) || null != _replyData)
            {
                return false;
            }

            // The completion time is taken when the reply is stored, not when it is delivered.
            _completedTime = DateTime.Now;
            _replyData = replyData;
            return true;
        }


        public void DeliverReply()
        {
            // Nothing is delivered before a reply is stored.
            if (null == _replyData)
            {
                return;
            }
            _completed(_namedPipe, _exchangeId, _replyData, _completedTime);
        }

        #endregion
        #region Fields - construction


        readonly NamedPipeService _namedPipe;
        readonly ushort _exchangeId;
        readonly byte[] _requestMessage;
        readonly TimeSpan _maxResponseTime;
        CompletedDelegate _completed;

        #endregion
        #region Fields - exchange operation


        DateTime _timeoutTime;
        bool _retryLimitingEnabled;
        int _retriesRemaining;


        byte[] _replyData;

        #endregion
        #region Fields - output


        Packet _outPacket;
        DateTime _completedTime;

        #endregion
    }
}
