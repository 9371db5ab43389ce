/*
 * Wraps a Connection built on Typemock fakes so tests can begin, abort and answer message
 * exchanges and fire the retry timer by hand. The Connection is built lazily, so MaxPendingCount
 * must be set beforehand, and a FakeTimer's Timer swap is put in place just before it is
 * constructed. Bytes written to the fake channel's Output land in a MemoryStream, diagnostic
 * events are collected in a list, and CommunicationFailed sets an event that
 * AssertCommunicationFailure waits on. FakeMessageExchange stands in for one exchange: it records
 * Send and Resend calls and answers TimedOut, RetryLimitExceeded, StoreReply and IsPending from
 * state the test controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using NUnit.Framework;
using TypeMock.ArrangeActAssert;
using Obtanix.Utility;
using Timer = System.Timers.Timer;

namespace Obtanix.Servlink.Serial
{
    class ConnectionTestHarness : IDisposable
    {
        Connection _connection;
        FakeTimer _retryTimer;
        readonly List<DiagnosticEventEnum> _diagnosticEvents = new List<DiagnosticEventEnum>();
        readonly MemoryStream _output = new MemoryStream();
        /// <summary>
        /// Manual reset, so once CommunicationFailed sets it, it stays set and any later
        /// AssertCommunicationFailure in the same test passes at once.
        /// </summary>
        readonly ManualResetEvent _communicationFailed = new ManualResetEvent(false);

        public ConnectionTestHarness()
        {
            // Default of one exchange in flight; tests override it before the Connection exists.
            MaxPendingCount = 1;
        }

        public void Dispose()
        {
            // The Connection exists only if some call went through the Connection property, so a
            // test that never touched it leaves nothing to dispose.
            if (_connection != null)
            {
                _connection.Dispose();
            }
            _communicationFailed.Close();
            _output.Dispose();
        }

        public MemoryStream Output { get { return _output; } }

        public int MaxPendingCount { get; set; }

        public void AssertCommunicationFailure()
        {
            // Waits up to 10 seconds instead of checking once, so the failure may be signalled
            // some time after the triggering call.
            if (!_communicationFailed.WaitOne(TimeSpan.FromSeconds(10)))
            {
                Assert.Fail("Timed out waiting for communication failure");
            }
        }

        public void BeginMessageExchange(MessageExchange msgExchg)
        {
            Connection.BeginMessageExchange(msgExchg);
        }

        public void AbortMessageExchanges(ICollection<MessageExchange> msgExchgs)
        {
            Connection.AbortMessageExchanges(msgExchgs);
        }

        public void ReceiveReply(int sequenceNumber, byte[] serviceData)
        {
            // The reply goes straight into AcceptMessage, with no bytes passing through the
            // channel.
            Connection.AcceptMessage(sequenceNumber, serviceData);
        }

        public int ReportedResendCount
        {
            get
            {
                return _diagnosticEvents
                    .Count(e => e == DiagnosticEventEnum.Resend);
            }
        }

        public void RetryTimerElapsed()
        {
            // Valid only after the Connection has been created, since _retryTimer is assigned
            // there and is null until then.
            _retryTimer.Elapsed();
        }

        Connection Connection
        {
            get
            {
                if (_connection == null)
                {
                    var channel = Isolate.Fake.Instance<IChannel>();
                    var sessionStatus = Isolate.Fake.Instance<SessionStatusDispatcher>();
                    // Typemock ignores the argument values written in WhenCalled, so every
                    // IndicateDiagnosticEvent call is routed to DiagnosticEventOccurred.
                    Isolate.WhenCalled(() => sessionStatus.IndicateDiagnosticEvent(DiagnosticEventEnum.Debugging, null))
                        .DoInstead(DiagnosticEventOccurred);
                    Stream realOutput = new SimulationStream();
                    // The fake channel hands out the harness's MemoryStream, so whatever the
                    // Connection writes can be read back through Output.
                    Isolate.WhenCalled(() => channel.Output).WillReturn(Output);
                    // Must come before the Connection constructor, because FakeTimer swaps the
                    // next Timer instance created, which is expected to be the Connection's retry
                    // timer.
                    _retryTimer = new FakeTimer();

                    // MaxPendingCount is narrowed to a byte, so only values 0 to 255 pass through
                    // unchanged; 256 would become 0.
                    _connection = new Connection(channel, (byte)MaxPendingCount, 256, 256, sessionStatus);
                    _connection.CommunicationFailed += CommunicationFailed;
                }

                return _connection;
            }
        }

        void DiagnosticEventOccurred(MethodCallContext ctxt)
        {
            var diagnosticEvent = (DiagnosticEventEnum)ctxt.Parameters[0];
            var extendedInfo = (string)ctxt.Parameters[1];
            // Only the event kind is kept; ReportedResendCount counts the Resend entries.
            _diagnosticEvents.Add(diagnosticEvent);
        }

        void CommunicationFailed()
        {
            _communicationFailed.Set();
            // The failed Connection is disposed right away, after the waiting event has been set.
            _connection.Dispose();
        }
    }

    /// <remarks>
    /// This class mocks the System.Timers.Timer class in such a way that it may be used by
    /// the Connection class.
    /// </remarks>
    class FakeTimer
    {
        readonly Timer _timer;
        ElapsedEventHandler _elapsed;

        public FakeTimer()
        {
            // Subscribing to Elapsed on the fake timer is intercepted, so the handler the
            // Connection attaches is captured instead of being scheduled.
            _timer = Isolate.Fake.Instance<Timer>();
            Isolate
                .WhenCalled(() => _timer.Elapsed += null)
                .DoInstead(Elapsed_Add);
            ReplaceNextInstance();
        }

        public void Elapsed()
        {
            // Calls the captured handler directly with a null sender and null event args; if
            // nothing has subscribed yet, _elapsed is null and this throws NullReferenceException.
            _elapsed.Invoke(null, null);
        }

        void ReplaceNextInstance()
        {
            Isolate.Swap.NextInstance<Timer>().With(_timer);
        }

        void Elapsed_Add(MethodCallContext call)
        {
            // Keeps only the latest handler, so a second subscription replaces the first.
            _elapsed = (ElapsedEventHandler)(call.Parameters[0]);
        }
    }

    class FakeMessageExchange
    {
        byte[] _reply;

        public FakeMessageExchange()
        {
            SendResendCalls = new List<MessageExchangeCalls>();

            Actual = Isolate.Fake.Instance<MessageExchange>();
            // The arguments in these WhenCalled calls are placeholders. Each stub reads its
            // test-controlled property when it is called, so changing the property later affects
            // the very next call.
            Isolate.WhenCalled(() => Actual.TimedOut(DateTime.MinValue)).DoInstead(call => TimedOut);
            Isolate.WhenCalled(() => Actual.RetryLimitExceeded).DoInstead(call => RetryLimitExceeded);
            Isolate.WhenCalled(() => Actual.Send(null, 0)).DoInstead(call => SendResendCalls.Add(MessageExchangeCalls.Send));
            Isolate.WhenCalled(() => Actual.Resend(null)).DoInstead(call => SendResendCalls.Add(MessageExchangeCalls.Resend));
            Isolate.WhenCalled(() => Actual.Abort()).DoInstead(call => Aborted = true);
            Isolate.WhenCalled(() => Actual.Aborted).DoInstead(call => Aborted);
            // The payload is recorded whether or not it is accepted, and AcceptReply is returned
            // as the result; the sequence number is ignored.
            Isolate.WhenCalled(() => Actual.StoreReply(0, null))
                .DoInstead(call =>
                    {
                        _reply = (byte[])(call.Parameters[1]);
                        return AcceptReply;
                    });
            // Pending means sent at least once with no reply stored. A Resend alone does not
            // count, and any non-null reply, even one that was not accepted, ends it.
            Isolate.WhenCalled(() => Actual.IsPending).DoInstead(call => (SendCount > 0) && (_reply == null));
            Isolate.WhenCalled(() => Actual.DeliverReply())
                .DoInstead(call => DeliverReplyCount++);
        }

        public List<MessageExchangeCalls> SendResendCalls { get; private set; }

        public int SendCount
        {
            get
            {
                return SendResendCalls.Count(call => call == MessageExchangeCalls.Send);
            }
        }
        public int ResendCount
        {
            get
            {
                return SendResendCalls.Count(call => call == MessageExchangeCalls.Resend);
            }
        }
        public bool Aborted { get; private set; }

        public MessageExchange Actual { get; private set; }

        public bool AcceptReply { get; set; }

        public int DeliverReplyCount { get; private set; }

        public bool TimedOut { get; set; }

        public bool RetryLimitExceeded { get; set; }
    }
}
