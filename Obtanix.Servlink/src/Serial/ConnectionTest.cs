/*
 * NUnit tests drive a Connection through ConnectionTestHarness, checking sequence numbering,
 * retries on timeout, the cap on exchanges in flight, flow control when replies arrive, and
 * aborting. Each test starts from a fresh harness built in SetUp. The harness creates its
 * Connection on first use, so MaxPendingCount has to be set before the first BeginMessageExchange.
 * Exchanges are Typemock fakes, mostly wrapped by FakeMessageExchange, and the test flips its
 * TimedOut, RetryLimitExceeded and AcceptReply flags between calls to steer what the Connection
 * sees. The retry timer never runs on its own: RetryTimerElapsed calls the captured Elapsed
 * handler directly, so each step's effect can be asserted right after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using TypeMock.ArrangeActAssert;
using Obtanix.Utility;
using System.Timers;

namespace Obtanix.Servlink.Serial
{
    /// <summary>
    /// [Isolated] makes Typemock undo fakes and instance swaps after every test, so the Timer swap
    /// set up by one harness cannot reach the next test.
    /// </summary>
    [TestFixture, Isolated]
    public sealed class ConnectionTest
    {
        #region TestFixture

        /// <summary>
        /// Recreated in SetUp for every test and disposed in TearDown, so no Connection, fake timer
        /// or queued exchange carries over between tests.
        /// </summary>
        ConnectionTestHarness _connectionHarness;

        [SetUp]
        public void SetUp()
        {
            // The context is made current before the harness exists, so it is already in place
            // when the harness first builds its Connection.
            SynchronizationContext.SetSynchronizationContext(new TestSynchContext());
            _connectionHarness = new ConnectionTestHarness();
        }

        [TearDown]
        public void TearDown()
        {
            // The finally block clears the thread's synchronization context even if disposing the
            // harness throws, so a failing test does not leave TestSynchContext installed.
            try
            {
                _connectionHarness.Dispose();
            }
            finally
            {
                _connectionHarness = null;
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }

        #endregion

        #region Ordering tests

        /// <summary>
        /// Zero-length reply payload; its content does not matter, because the fakes' StoreReply
        /// only records the array and returns AcceptReply.
        /// </summary>
        static readonly byte[] EmptyServiceData = new byte[0];

        [Test]
        [TestCase(1)]
        [TestCase(8)]
        public void Ordering(int pendingCountLimit)
        {
            _connectionHarness.MaxPendingCount = pendingCountLimit;

            // A bare Typemock fake is used instead of FakeMessageExchange because only the
            // arguments of Send matter here; the same instance is begun repeatedly.
            var msgExchg = Isolate.Fake.Instance<MessageExchange>();

            var sequenceNumbers = new List<int>();

            // Typemock ignores the placeholder arguments in WhenCalled, so every Send call lands
            // here; Parameters[1] is the second argument, which this test reads as the sequence
            // number.
            Isolate.WhenCalled(() => msgExchg.Send(null, 0))
                .DoInstead(c => sequenceNumbers.Add((int)c.Parameters[1]));

            // Exactly pendingCountLimit exchanges are begun, so none has to wait for a free slot
            // and every Send happens inside BeginMessageExchange.
            for (int ii = 0; ii < pendingCountLimit; ++ii)
            {
                _connectionHarness.BeginMessageExchange(msgExchg);
            }

            Assert.AreEqual(pendingCountLimit, sequenceNumbers.Count, "sequenceNumbers.Count");
            for (int ii = 0; ii < pendingCountLimit; ++ii)
            {
                // Numbering is expected to start at 1 and rise by one per send; with a limit of 8
                // the recorded list must be 1 through 8.
                Assert.AreEqual(ii + 1, sequenceNumbers[ii], "Sent packet's seq num");
            }
        }

        #endregion

        #region Retry tests

        [Test]
        public void TimeOut_Retry_CommunicationFailed()
        {
            // The default MaxPendingCount of 1 applies, so this exchange takes the only slot and
            // is sent at once.
            var firstMsgExchgFake = new FakeMessageExchange();
            _connectionHarness.BeginMessageExchange(firstMsgExchgFake.Actual);
            CollectionAssert.AreEqual(
                new MessageExchangeCalls[] { MessageExchangeCalls.Send },
                firstMsgExchgFake.SendResendCalls,
                "msgExchg.SendResendCalls; before retry");

            // With TimedOut set, the next tick must pick Resend rather than a fresh Send, giving
            // the call sequence Send, Resend.
            firstMsgExchgFake.TimedOut = true;
            _connectionHarness.RetryTimerElapsed();
            CollectionAssert.AreEqual(
                new MessageExchangeCalls[] { MessageExchangeCalls.Send, MessageExchangeCalls.Resend },
                firstMsgExchgFake.SendResendCalls,
                "msgExchg.SendResendCalls; after retry");

            // TimedOut is still true here, yet the expected calls stay Send, Resend: once the
            // retry limit is reported exceeded, the tick raises CommunicationFailed instead of
            // resending.
            firstMsgExchgFake.RetryLimitExceeded = true;
            _connectionHarness.RetryTimerElapsed();
            _connectionHarness.AssertCommunicationFailure();
            CollectionAssert.AreEqual(
                new MessageExchangeCalls[] { MessageExchangeCalls.Send, MessageExchangeCalls.Resend },
                firstMsgExchgFake.SendResendCalls,
                "msgExchg.SendResendCalls; after retry limit exceeded");
        }

        [Test]
        [Description("Verify that aborted exchanges are retried, just like non-aborted exchanges")]
        public void RetryAborted()
        {
            var msgExchgFake = new FakeMessageExchange();
            _connectionHarness.BeginMessageExchange(msgExchgFake.Actual);
            Assert.AreEqual(1, msgExchgFake.SendCount, "msgExchg.SendCount before abort");
            Assert.IsFalse(msgExchgFake.Aborted, "msgExchg.Aborted before abort");

            // Aborting an exchange that has already been sent marks it through Abort, but the test
            // then expects it to keep its retry behaviour.
            _connectionHarness.AbortMessageExchanges(new[] { msgExchgFake.Actual });

            Assert.IsTrue(msgExchgFake.Aborted, "msgExchg.Aborted after abort");
            Assert.AreEqual(0, msgExchgFake.ResendCount, "msgExchg.ResendCount before RetryTimerElapsed");

            // The tick resends only once TimedOut is set, so ResendCount goes from 0 to 1 even
            // though the exchange was aborted.
            msgExchgFake.TimedOut = true;
            _connectionHarness.RetryTimerElapsed();

            Assert.AreEqual(1, msgExchgFake.ResendCount, "msgExchg.ResendCount after RetryTimerElapsed");
        }

        [Test]
        [Description("Verify that packets are not sent when pendingCount >= maxPendingCount")]
        [TestCase(1)]
        [TestCase(8)]
        public void SuspendWithRetries(int maxPendingCount)
        {
            _connectionHarness.MaxPendingCount = maxPendingCount;
            var msgExchgs = new List<FakeMessageExchange>();

            // Fills every slot; each of these exchanges is expected to be sent as soon as it is
            // begun.
            for (int ii = 0; ii < maxPendingCount; ++ii)
            {
                var msgExchg = new FakeMessageExchange();
                msgExchgs.Add(msgExchg);
                _connectionHarness.BeginMessageExchange(msgExchg.Actual);
                Assert.AreEqual(1, msgExchg.SendCount, "msgExchg.SendCount");
            }

            // These five exchanges find no free slot, so they stay queued and unsent.
            for (int ii = 0; ii < 5; ++ii)
            {
                var queued = new FakeMessageExchange();
                msgExchgs.Add(queued);
                _connectionHarness.BeginMessageExchange(queued.Actual);
                Assert.AreEqual(0, queued.SendCount, "queued msgExchg.SendCount");
            }

            // Nothing has timed out yet, so this tick should change nothing; the counts checked
            // below show that no resend came from it.
            _connectionHarness.RetryTimerElapsed();

            msgExchgs[0].TimedOut = true;
            // Resending exchange 0 keeps it in its slot, so no room opens for the queued
            // exchanges, and the checks below expect them to remain unsent.
            _connectionHarness.RetryTimerElapsed();

            Assert.AreEqual(1, msgExchgs[0].SendCount, "msgExchg[0].SendCount after retry");
            Assert.AreEqual(1, msgExchgs[0].ResendCount, "msgExchg[0].ResendCount after retry");

            for (int ii = 1; ii < maxPendingCount; ++ii)
            {
                Assert.AreEqual(1, msgExchgs[ii].SendCount, "msgExchg[i].SendCount after retry; i < maxPendingCount");
            }
            for (var ii = maxPendingCount; ii < msgExchgs.Count - 1; ++ii)
            {
                Assert.AreEqual(0, msgExchgs[ii].SendCount, "msgExchg[i].SendCount after retry; i >= maxPendingCount && i < msgExchgs.Count - 1");
            }

            // A retry-limit breach on the oldest exchange ends the connection, which the harness
            // sees through CommunicationFailed.
            msgExchgs[0].RetryLimitExceeded = true;
            _connectionHarness.RetryTimerElapsed();
            _connectionHarness.AssertCommunicationFailure();
        }

        #endregion

        #region Flow control tests

        [Test]
        [TestCase(1)]
        [TestCase(8)]
        public void FlowControl(int pendingCountLimit)
        {
            _connectionHarness.MaxPendingCount = pendingCountLimit;
            var firstMsgExchgFake = new FakeMessageExchange();
            var otherMsgExchgFake = new FakeMessageExchange();
            _connectionHarness.BeginMessageExchange(firstMsgExchgFake.Actual);

            // The same fake is begun pendingCountLimit times and each begin counts separately.
            // With a limit of 8, the first exchange plus seven of these begins fill the slots and
            // the eighth waits.
            for (int ii = 0; ii < pendingCountLimit; ++ii)
            {
                _connectionHarness.BeginMessageExchange(otherMsgExchgFake.Actual);
            }

            Assert.AreEqual(1, firstMsgExchgFake.SendCount, "firstMsgExchg.SendCount before any replies");
            // Expected pendingCountLimit - 1 sends; for a limit of 1 that is 0, because the first
            // exchange holds the only slot.
            Assert.AreEqual(pendingCountLimit - 1, otherMsgExchgFake.SendCount, "otherMsgExchg.SendCount before any replies");

            // Only the first fake accepts the reply. Accepting it frees a slot, so the waiting
            // begin of the other fake is sent and its count reaches pendingCountLimit.
            firstMsgExchgFake.AcceptReply = true;
            _connectionHarness.ReceiveReply(0, EmptyServiceData);
            Assert.AreEqual(pendingCountLimit, otherMsgExchgFake.SendCount, "otherMsgExchg.SendCount after one reply");
        }

        #endregion

        #region Abort tests

        [Test]
        [TestCase(1)]
        [TestCase(8)]
        public void AbortPendingExchange(int pendingCountLimit)
        {
            _connectionHarness.MaxPendingCount = pendingCountLimit;
            var firstMsgExchgFake = new FakeMessageExchange();
            _connectionHarness.BeginMessageExchange(firstMsgExchgFake.Actual);
            // Plain fakes fill the remaining slots (none when the limit is 1), so the
            // FakeMessageExchange begun next has to queue.
            for (int ii = 0; ii < pendingCountLimit - 1; ++ii)
            {
                _connectionHarness.BeginMessageExchange(Isolate.Fake.Instance<MessageExchange>());
            }
            var queuedMsgExchgFake = new FakeMessageExchange();
            _connectionHarness.BeginMessageExchange(queuedMsgExchgFake.Actual);

            // Aborting an exchange that was already sent does not release its slot, so the queued
            // exchange must still be unsent afterwards.
            _connectionHarness.AbortMessageExchanges(new[] { firstMsgExchgFake.Actual });

            Assert.AreEqual(1, firstMsgExchgFake.SendCount, "firstExchg.SendCount after abort");
            Assert.IsTrue(firstMsgExchgFake.Aborted, "firstExchg.Aborted after abort");
            Assert.AreEqual(0, queuedMsgExchgFake.SendCount, "queuedExchg.SendCount after abort");

            // The reply for the aborted exchange is accepted but not delivered; only then does its
            // slot free and the queued exchange go out.
            firstMsgExchgFake.AcceptReply = true;
            _connectionHarness.ReceiveReply(0, EmptyServiceData);
            Assert.AreEqual(0, firstMsgExchgFake.DeliverReplyCount, "firstExchg.DeliverReplyCount after aborted exchange completes");
            Assert.AreEqual(1, queuedMsgExchgFake.SendCount, "queuedExchg.SendCount after aborted exchange completes");
        }

        [Test]
        [TestCase(1)]
        [TestCase(8)]
        public void AbortQueuedExchange(int pendingCountLimit)
        {
            _connectionHarness.MaxPendingCount = pendingCountLimit;
            var firstMsgExchgFake = new FakeMessageExchange();
            _connectionHarness.BeginMessageExchange(firstMsgExchgFake.Actual);
            for (int ii = 0; ii < pendingCountLimit - 1; ++ii)
            {
                _connectionHarness.BeginMessageExchange(Isolate.Fake.Instance<MessageExchange>());
            }
            var queuedMsgExchgFake = new FakeMessageExchange();
            _connectionHarness.BeginMessageExchange(queuedMsgExchgFake.Actual);

            // Aborting an exchange that is still queued means it is never sent, even after the
            // slot ahead of it frees.
            _connectionHarness.AbortMessageExchanges(new[] { queuedMsgExchgFake.Actual });

            Assert.AreEqual(1, firstMsgExchgFake.SendCount, "firstExchg.SendCount after abort");
            Assert.AreEqual(0, queuedMsgExchgFake.SendCount, "queuedExchg.SendCount after abort");

            firstMsgExchgFake.AcceptReply = true;
            _connectionHarness.ReceiveReply(0, EmptyServiceData);
            // The first exchange was not aborted, so its reply is delivered exactly once, unlike
            // in AbortPendingExchange.
            Assert.AreEqual(1, firstMsgExchgFake.DeliverReplyCount, "firstExchg.DeliverReplyCount after exchange completed");
            Assert.AreEqual(0, queuedMsgExchgFake.SendCount, "queuedExchg.SendCount after exchange completed");
        }

        [Test]
        public void AbortUnknownExchange()
        {
            // The exchange was never begun on this harness, whose Connection is first created by
            // the abort call itself; aborting it must not throw.
            var exchangeFake = new FakeMessageExchange();
            var unknownExchange = new[] { exchangeFake.Actual };
            Assert.DoesNotThrow(()=>_connectionHarness.AbortMessageExchanges(unknownExchange));
        }

        #endregion
    }
}
