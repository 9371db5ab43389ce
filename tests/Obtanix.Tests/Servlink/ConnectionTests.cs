using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using Obtanix.Utility;

namespace Obtanix.Servlink.Serial
{
    [TestFixture]
    public sealed class ConnectionTests
    {
        #region TestFixture

        sealed class MemoryChannel : IChannel
        {
            public event Action<int> DataAvailable { add { } remove { } }
            public event Action<string> DiagnosticEventOccurred { add { } remove { } }
            public MemoryStream Memory { get; } = new MemoryStream();
            public Stream Output => Memory;
            public void Close() { }
            public void AbortPendingIo() { }
        }

        sealed class Observer : ISessionObserver
        {
            public readonly List<DiagnosticEventEnum> Events = new List<DiagnosticEventEnum>();
            public void SessionConnected(Session session) { }
            public void SessionReconnecting(Session session) { }
            public void DiagnosticEvent(Session session, DiagnosticEventEnum diagnosticEvent, string message) { Events.Add(diagnosticEvent); }
            public void BaudRateChanged(Session session, int baudRate) { }
        }

        /// <remarks>Holds what is posted (the retry timer's ticks) until the test runs it.</remarks>
        sealed class QueueContext : SynchronizationContext
        {
            readonly BlockingCollection<Action> _posted = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                _posted.Add(() => callback(state));
            }

            public bool RunOne(int milliseconds)
            {
                Action posted;
                if (!_posted.TryTake(out posted, milliseconds))
                {
                    return false;
                }
                posted();
                return true;
            }
        }

        QueueContext _context;
        MemoryChannel _channel;
        Observer _observer;
        SessionStatusDispatcher _dispatcher;
        Connection _connection;
        List<string> _delivered;

        [SetUp]
        public void SetUp()
        {
            _context = new QueueContext();
            SynchronizationContext.SetSynchronizationContext(_context);
            _channel = new MemoryChannel();
            _observer = new Observer();
            _dispatcher = new SessionStatusDispatcher(null);
            _dispatcher.Add(_observer);
            _delivered = new List<string>();
        }

        [TearDown]
        public void TearDown()
        {
            _connection?.Dispose();
            SynchronizationContext.SetSynchronizationContext(null);
        }

        void Connect(int maxPendingCount)
        {
            _connection = new Connection(_channel, (byte)maxPendingCount, 256, 256, _dispatcher);
        }

        MessageExchange Begin(byte id, int priority = 0, double maxResponseSeconds = 3600, int maxRetryCount = 0)
        {
            var exchange = new MessageExchange(null, id, new[] { id }, TimeSpan.FromSeconds(maxResponseSeconds), maxRetryCount, priority,
                (namedPipe, exchangeId, reply, whenCompleted) => _delivered.Add(exchangeId + ":" + BitConverter.ToString(reply)));
            _connection.BeginMessageExchange(exchange);
            return exchange;
        }

        /// <summary>Each packet written so far as "sequence number:first data byte"; then forgets them.</summary>
        List<string> TakeSent()
        {
            var bytes = _channel.Memory.ToArray();
            _channel.Memory.SetLength(0);
            var sent = new List<string>();
            for (var ii = 0; ii < bytes.Length; ++ii)
            {
                if (bytes[ii] == 0x01)
                {
                    sent.Add((bytes[ii + 1] & 0x0F) + ":" + (char)bytes[ii + 2]);
                }
            }
            return sent;
        }

        void RunUntil(Func<bool> done)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!done())
            {
                Assert.IsTrue(DateTime.Now < deadline && _context.RunOne(1000), "timed out waiting for the retry timer");
            }
        }

        int EventCount(DiagnosticEventEnum diagnosticEvent)
        {
            return _observer.Events.Count(e => e == diagnosticEvent);
        }

        #endregion

        [Test]
        public void SequenceNumbersRunFromOneAndWrapWithinFourBits()
        {
            Connect(1);
            var sent = new List<string>();
            for (var ii = 0; ii < 17; ++ii)
            {
                Begin((byte)'A');
                sent.AddRange(TakeSent());
                _connection.AcceptMessage((ii + 1) & 0x0F, new byte[0]);
            }

            CollectionAssert.AreEqual(
                new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 0, 1 }.Select(n => n + ":A"), sent);
            Assert.AreEqual(17, _delivered.Count);
        }

        [Test]
        public void FlowControlLimitQueuesTheRestUntilAReply()
        {
            Connect(2);
            Begin((byte)'A');
            Begin((byte)'B');
            Begin((byte)'C');
            CollectionAssert.AreEqual(new[] { "1:A", "2:B" }, TakeSent());

            _connection.AcceptMessage(2, new byte[0]);
            CollectionAssert.AreEqual(new[] { "3:C" }, TakeSent());
        }

        [Test]
        public void QueuedExchangesGoLargestPriorityFirstThenInArrivalOrder()
        {
            Connect(1);
            Begin((byte)'A', 0);
            Begin((byte)'B', 1);
            Begin((byte)'C', 5);
            Begin((byte)'D', 5);
            Begin((byte)'E', 0);

            var sent = TakeSent();
            for (var seq = 1; seq <= 4; ++seq)
            {
                _connection.AcceptMessage(seq, new byte[0]);
                sent.AddRange(TakeSent());
            }
            CollectionAssert.AreEqual(new[] { "1:A", "2:C", "3:D", "4:B", "5:E" }, sent);
        }

        [Test]
        public void ReplyIsDeliveredToTheExchangeWithItsSequenceNumber()
        {
            Connect(2);
            Begin((byte)'A');
            Begin((byte)'B');

            _connection.AcceptMessage(2, new byte[] { 0xB0 });
            CollectionAssert.AreEqual(new[] { "66:B0" }, _delivered);

            _connection.AcceptMessage(5, new byte[] { 0x50 });
            Assert.AreEqual(1, EventCount(DiagnosticEventEnum.UnexpectedMessage));

            _connection.AcceptMessage(1, new byte[] { 0xA0 });
            CollectionAssert.AreEqual(new[] { "66:B0", "65:A0" }, _delivered);
        }

        [Test]
        public void TimedOutExchangeIsResentThenCommunicationFailsPastTheRetryLimit()
        {
            Connect(1);
            var failures = 0;
            _connection.CommunicationFailed += () =>
            {
                ++failures;
                _connection.Dispose();
            };
            Begin((byte)'A', maxResponseSeconds: 0, maxRetryCount: 1);
            Begin((byte)'B');
            CollectionAssert.AreEqual(new[] { "1:A" }, TakeSent());

            RunUntil(() => EventCount(DiagnosticEventEnum.Resend) == 1);
            CollectionAssert.AreEqual(new[] { "1:A" }, TakeSent(), "resent; the queued one waits");

            RunUntil(() => failures == 1);
            while (_context.RunOne(150))
            {
            }
            Assert.AreEqual(1, failures);
            Assert.AreEqual(1, EventCount(DiagnosticEventEnum.Resend));
            CollectionAssert.IsEmpty(TakeSent());
        }

        [Test]
        public void AbortedOutstandingExchangeKeepsItsSlotAndIsNotDelivered()
        {
            Connect(1);
            var outstanding = Begin((byte)'A');
            Begin((byte)'B');
            _connection.AbortMessageExchanges(new[] { outstanding });
            CollectionAssert.AreEqual(new[] { "1:A" }, TakeSent());

            _connection.AcceptMessage(1, new byte[] { 0xA0 });
            CollectionAssert.IsEmpty(_delivered);
            CollectionAssert.AreEqual(new[] { "2:B" }, TakeSent());
        }

        [Test]
        public void AbortedQueuedExchangeIsNeverSent()
        {
            Connect(1);
            Begin((byte)'A');
            var queued = Begin((byte)'B');
            var unknown = new MessageExchange(null, 9, new byte[0], TimeSpan.Zero, 0, 0, null);
            _connection.AbortMessageExchanges(new[] { queued, unknown });

            _connection.AcceptMessage(1, new byte[] { 0xA0 });
            CollectionAssert.AreEqual(new[] { "65:A0" }, _delivered);
            CollectionAssert.AreEqual(new[] { "1:A" }, TakeSent());
        }

        [Test]
        public void DeviceInitiatedResends()
        {
            Connect(3);
            Begin((byte)'A');
            Begin((byte)'B');
            Begin((byte)'C');
            TakeSent();

            _connection.AcceptSelectiveRepeat(2, new byte[0]);
            CollectionAssert.AreEqual(new[] { "2:B" }, TakeSent(), "SelectiveRepeat");

            _connection.AcceptGoBackN(2, new byte[0]);
            CollectionAssert.AreEqual(new[] { "2:B", "3:C" }, TakeSent(), "GoBackN");
            Assert.AreEqual(2, EventCount(DiagnosticEventEnum.DeviceInitiatedResend));
        }

        [Test]
        public void CreateConnectionReadsTheConnectReply()
        {
            _connection = Connection.CreateConnection(_channel, new MemoryDataStream(new byte[] { 1, 0x01, 0x02, 0x00, 0x80 }, false, false), _dispatcher);

            Assert.AreEqual(1, _connection.MaxExchangeCount);
            Assert.AreEqual(0x0102, _connection.MaxDeviceInByteCount);
            Assert.AreEqual(0x0080, _connection.MaxDeviceOutByteCount);
            Begin((byte)'A');
            Begin((byte)'B');
            Begin((byte)'C');
            Assert.AreEqual(2, TakeSent().Count, "Flow Control Code 1: two outstanding");

            Assert.Catch(() => Connection.CreateConnection(_channel, new MemoryDataStream(new byte[] { 1, 0x01, 0x02, 0x00 }, false, false), _dispatcher));
        }
    }
}
