/*
 * Unit tests for ConnectionBuilder, run under TypeMock isolation, that stand in fakes for the
 * channel builder, status dispatcher, channel, connect timer and the static
 * Connection.CreateConnection factory. Each test starts the builder with CreateConnection and
 * captures the callbacks it hands to CreateChannel. It then calls those callbacks directly to
 * finish or fail channel creation, and drives the connect reply through AcceptConnect. Results are
 * judged by the bytes the builder writes to the channel's output stream, compared by length with a
 * reference connect packet built in SetUp. It also checks the connection delivered to the
 * completion callback, timer Stop and Start calls, diagnostic events, and whether Reconfigure ran.
 */
using System;
using System.IO;
using System.Threading;
using NUnit.Framework;
using TypeMock.ArrangeActAssert;
using Obtanix.Servlink.Serial.Encoding;
using Obtanix.Utility;

namespace Obtanix.Servlink.Serial
{
	/// <summary>
	/// Test class.
	/// </summary>
	[TestFixture]
    [Isolated]
	public sealed class ConnectionBuilderTest
	{
        #region fields, constructors, and destructors

        /// <summary>
        /// Gets or sets a test connection object.
        /// </summary>
        /// <value>The connection.</value>
        internal Connection _connection;

        /// <summary>
        ///  Expected connect message
        /// </summary>
        private MemoryStream expectedConnectStream = new MemoryStream();

		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="ConnectionBuilderTest"/> class. 
		/// </summary>
		public ConnectionBuilderTest()
			{
			}

        #endregion Construction

        #endregion fields, constructors, and destructors

		#region Test support methods

		/// <summary>
		/// Sets up the test.
		/// </summary>
		[SetUp]
		public void SetUp()
		{
            // NUnit reuses one fixture instance for every test, so the reference stream is emptied
            // first; otherwise each SetUp would append another packet and the length comparisons
            // would grow wrong.
            expectedConnectStream.SetLength(0);
            // The tests compare only lengths against this packet, so a builder that writes one
            // connect packet per attempt gives one multiple of this length per attempt.
            Packet connectPacket = Packet.CreateConnect(4095);
            connectPacket.WriteTo(expectedConnectStream);

            // Every test runs with this context installed as the thread's current
            // SynchronizationContext.
            SynchronizationContext.SetSynchronizationContext(new TestSynchContext());
		}
        
        /// <summary>
		/// Tears down the test.
		/// </summary>
		[TearDown]
		public void TearDown()
		    {
                // Clearing the context and the stored connection keeps state from leaking into
                // later tests on the same thread or fixture instance.
                SynchronizationContext.SetSynchronizationContext(null);
			    this._connection = null;
	        }

        #endregion  Test support methods

        #region Tests

        /// <summary>
        /// Test a connection creation.
        /// </summary>
        [Test]
        [Isolated]
        public void TestCreateConnection()
        {
            // Arrange
            IChannelBuilder channelBuilder = Isolate.Fake.Instance<SerialPortBuilder>();
            Action<IChannel> createChannelFinished = null;
            // The arguments in the lambda only pick the method; the handler stores the first
            // argument, the success callback, so the test can later complete channel creation
            // synchronously at a moment it chooses.
            Isolate.WhenCalled(() => channelBuilder.CreateChannel(null, null)).DoInstead(callContexnt => createChannelFinished = callContexnt.Parameters[0] as Action<IChannel>);

            SessionStatusDispatcher statusDispatcher = Isolate.Fake.Instance<SessionStatusDispatcher>();
            
            var connectTimer = Isolate.Fake.Instance<System.Timers.Timer>();
            // The next System.Timers.Timer constructed after this point is replaced by the fake,
            // which lets the test observe Stop instead of relying on real elapsed time.
            Isolate.Swap.NextInstance<System.Timers.Timer>().With(connectTimer);

            bool connectTimerStopped = false;
            Isolate.WhenCalled(() => connectTimer.Stop()).DoInstead(callContext => connectTimerStopped = true);

            var connection = Isolate.Fake.Instance<Connection>();
            // The static factory is faked so AcceptConnect yields this known instance, which is
            // later checked by reference.
            Isolate.WhenCalled(() => Connection.CreateConnection(null, null, null)).WillReturn(connection); 
            
            var channel = Isolate.Fake.Instance<IChannel>();
            MemoryStream channelStream = new MemoryStream();
            // Output returns an in-memory stream so the test can measure exactly how many bytes
            // the builder wrote.
            Isolate.WhenCalled(() => channel.Output).WillReturn(channelStream);

            var builder = new TestConnectionBuilder(channelBuilder, statusDispatcher); 
            // The completion callback stores whatever connection the builder delivers into the
            // field that the assertions read.
            builder.CreateConnection(returnedConnection => _connection = returnedConnection);

            // Act
            createChannelFinished(channel);

            // Assert
            Assert.AreEqual(expectedConnectStream.Length, channelStream.Length, "Output stream is not correct.");
            // An empty reply is enough here because the real connection factory is faked and never
            // parses it.
            builder.AcceptConnect(new byte[0]);

            // Assert
            Assert.IsTrue(connectTimerStopped, "connectTimerStopped");
            Assert.IsNotNull(this._connection);
            // The same instance must come back, proving the builder passes on the factory's result
            // rather than wrapping or replacing it.
            Assert.AreSame(this._connection, connection);
            Isolate.Verify.WasCalledWithAnyArguments(() => channelBuilder.CreateChannel(null, null));
            Isolate.Verify.WasCalledWithAnyArguments(() => Connection.CreateConnection(null, null, null));
        }

        /// <summary>
        /// Test a connection exception.
        /// </summary>
        [Test]
        [Isolated]
        public void TestCreateConnectionException()
        {
            // Arrange
            IChannelBuilder channelBuilder = Isolate.Fake.Instance<SerialPortBuilder>();
            Action<IChannel> createChannelFinished = null;
            Isolate.WhenCalled(() => channelBuilder.CreateChannel(null, null)).DoInstead(callContexnt => createChannelFinished = callContexnt.Parameters[0] as Action<IChannel>);

            SessionStatusDispatcher statusDispatcher = Isolate.Fake.Instance<SessionStatusDispatcher>();
            // Starts at a value other than Debugging, so the later assertion shows the dispatcher
            // was actually called with Debugging.
            var eventType = DiagnosticEventEnum.FramingError;
            // The handler records the real first argument of whatever diagnostic call the builder
            // makes, whatever arguments appear in the lambda.
            Isolate.WhenCalled(() => statusDispatcher.IndicateDiagnosticEvent(DiagnosticEventEnum.Debugging, null)).DoInstead(callContext => eventType = (DiagnosticEventEnum)callContext.Parameters[0]);
            
            var connectTimer = Isolate.Fake.Instance<System.Timers.Timer>();
            Isolate.Swap.NextInstance<System.Timers.Timer>().With(connectTimer);

            bool connectTimerStopped = false;
            Isolate.WhenCalled(() => connectTimer.Stop()).DoInstead(callContext => connectTimerStopped = true);

            bool connectTimerRestarted = false;
            Isolate.WhenCalled(() => connectTimer.Start()).DoInstead(callContext => connectTimerRestarted = true);

            var connection = Isolate.Fake.Instance<Connection>();
            // Forcing the factory to throw simulates a reply that cannot be turned into a
            // connection.
            Isolate.WhenCalled(() => Connection.CreateConnection(null, null, null)).WillThrow(new FormatException());

            var channel = Isolate.Fake.Instance<IChannel>();
            MemoryStream channelStream = new MemoryStream();
            Isolate.WhenCalled(() => channel.Output).WillReturn(channelStream);

            var builder = new TestConnectionBuilder(channelBuilder, statusDispatcher); 
            builder.CreateConnection(returnedConnection => _connection = returnedConnection);

            // Act
            createChannelFinished(channel);

            // Assert
            Assert.AreEqual(expectedConnectStream.Length, channelStream.Length, "Output stream is not correct.");
            // Clearing the flag here means the later assertion counts only a Start made while
            // handling the failed AcceptConnect, not one made when the first connect packet was
            // sent.
            connectTimerRestarted = false;
            builder.AcceptConnect(new byte[0]);

            // Assert
            Assert.IsTrue(connectTimerStopped, "connect Timer Not Stopped");
            Assert.IsTrue(connectTimerRestarted, "connect Timer Not Restarted");
            Assert.AreEqual(DiagnosticEventEnum.Debugging, eventType, "diagnostic event indicated");
            // When the factory throws, no connection may reach the completion callback.
            Assert.IsNull(this._connection);
            Isolate.Verify.WasCalledWithAnyArguments(() => channelBuilder.CreateChannel(null, null));
            Isolate.Verify.WasCalledWithAnyArguments(() => Connection.CreateConnection(null, null, null));
        }

        /// <summary>
        /// Test a connection exception has retry.
        /// </summary>
        [Test]
        [Isolated]
        public void TestCreateConnectionExceptionWithRetry()
        {
            // Arrange
            IChannelBuilder channelBuilder = Isolate.Fake.Instance<SerialPortBuilder>();
            Action<IChannel> createChannelFinished = null;
            Isolate.WhenCalled(() => channelBuilder.CreateChannel(null, null)).DoInstead(callContexnt => createChannelFinished = callContexnt.Parameters[0] as Action<IChannel>);

            SessionStatusDispatcher statusDispatcher = Isolate.Fake.Instance<SessionStatusDispatcher>();
            
            // No timer is faked in this test; the closure reads this variable on each call, so the
            // factory throws while it is null and succeeds once the test assigns a fake.
            Connection connection = null;
            Isolate.WhenCalled(() => Connection.CreateConnection(null, null, null)).DoInstead(callContext =>
            {
                if (connection == null)
                {
                    throw new FormatException();
            }

                return connection;
            });

            var channel = Isolate.Fake.Instance<IChannel>();
            MemoryStream channelStream = new MemoryStream();
            Isolate.WhenCalled(() => channel.Output).WillReturn(channelStream);

            var builder = new TestConnectionBuilder(channelBuilder, statusDispatcher); 
            builder.CreateConnection(returnedConnection => _connection = returnedConnection);

            // Act
            createChannelFinished(channel);

            // Assert
            Assert.AreEqual(expectedConnectStream.Length, channelStream.Length, "Output stream is not correct.");
            builder.AcceptConnect(new byte[0]);
            // The first accept hits the throwing factory, so nothing is delivered yet.
            Assert.IsNull(this._connection);

            // Retry
            connection = Isolate.Fake.Instance<Connection>();
            // The factory now returns the fake, so the same builder must succeed on its next
            // accept.
            builder.AcceptConnect(new byte[0]);

            // Assert
            Assert.IsNotNull(this._connection, "Connection was null.");
            // Two packets' worth of bytes are expected: the original connect and the one sent
            // again after the failed accept.
            Assert.AreEqual(expectedConnectStream.Length * 2, channelStream.Length, "Output stream is not correct on retry.");
            Assert.AreSame(this._connection, connection);
            Isolate.Verify.WasCalledWithAnyArguments(() => channelBuilder.CreateChannel(null, null));
            Isolate.Verify.WasCalledWithAnyArguments(() => Connection.CreateConnection(null, null, null));
        }

        /// <summary>
        /// Test a channel creation failure.
        /// </summary>
        [Test]
        [Isolated]
        public void TestCreateConnectionChannelFailure()
        {
            // Arrange
            IChannelBuilder channelBuilder = Isolate.Fake.Instance<SerialPortBuilder>();
            Action<Exception> createChannelFailed = null;
            // Here the second argument, the failure callback, is captured so the test can report a
            // channel creation error.
            Isolate.WhenCalled(() => channelBuilder.CreateChannel(null, null)).DoInstead(callContexnt => createChannelFailed = callContexnt.Parameters[1] as Action<Exception>);

            bool diagEventCalled = false;
            var eventEnum = DiagnosticEventEnum.Debugging;
            // These values only build the call expression; the handler sets the flag for any
            // diagnostic call made through the dispatcher.
            string msg = string.Empty;
            SessionStatusDispatcher statusDispatcher = Isolate.Fake.Instance<SessionStatusDispatcher>();
            Isolate.WhenCalled(() => statusDispatcher.IndicateDiagnosticEvent(eventEnum, msg)).DoInstead(callContext => diagEventCalled = true);

            var builder = new TestConnectionBuilder(channelBuilder, statusDispatcher); 
            builder.CreateConnection(returnedConnection => _connection = returnedConnection);

            // Act
            createChannelFailed(new Exception("Test exception"));

            // Assert
            Assert.IsNull(this._connection);
            // A channel failure must raise a diagnostic event and must not deliver a connection.
            Assert.IsTrue(diagEventCalled);
            Isolate.Verify.WasCalledWithAnyArguments(() => channelBuilder.CreateChannel(null, null));
        }

        /// <summary>
        /// Test that the channel is reconfigured when the connect is retried.
        /// </summary>
        [Test]
        [Isolated]
        public void TestCreateConnectionReconfigureChannel()
        {
            // Arrange
            IChannelBuilder channelBuilder = Isolate.Fake.Instance<SerialPortBuilder>();
            Action<IChannel> createChannelFinished = null;
            Isolate.WhenCalled(() => channelBuilder.CreateChannel(null, null)).DoInstead(callContexnt => createChannelFinished = callContexnt.Parameters[0] as Action<IChannel>);

            SessionStatusDispatcher statusDispatcher = Isolate.Fake.Instance<SessionStatusDispatcher>();
            var channel = Isolate.Fake.Instance<IChannel>();
            MemoryStream channelStream = new MemoryStream();
            Isolate.WhenCalled(() => channel.Output).WillReturn(channelStream);
            
            var builder = new TestConnectionBuilder(channelBuilder, statusDispatcher); 
            builder.CreateConnection(returnedConnection => _connection = returnedConnection);

            // Act
            createChannelFinished(channel);

            // Assert
            Assert.AreEqual(expectedConnectStream.Length, channelStream.Length, "Output stream is not correct.");
            // The timer is real in this test, so the test waits; it expects the builder to have
            // resent the connect packet within 600 ms when no reply arrives.
            Thread.Sleep(600);
            Assert.AreEqual(expectedConnectStream.Length * 2, channelStream.Length, "Output stream is not correct on retry.");
            // Abort ends the pending attempt before checking that no connection was ever
            // delivered.
            builder.Abort();
            Assert.IsNull(this._connection);
            Isolate.Verify.WasCalledWithAnyArguments(() => channelBuilder.CreateChannel(null, null));
            // A resend must be preceded by a call to the Reconfigure override below.
            Assert.IsTrue(builder.AssertReconfigureWasCalled());
        }

        /// <summary>
        /// Test a connection creation after a connect retry.
        /// </summary>
        [Test]
        [Isolated]
        public void TestCreateConnectionWithRetry()
        {
            // Arrange
            IChannelBuilder channelBuilder = Isolate.Fake.Instance<SerialPortBuilder>();
            Action<IChannel> createChannelFinished = null;
            Isolate.WhenCalled(() => channelBuilder.CreateChannel(null, null)).DoInstead(callContexnt => createChannelFinished = callContexnt.Parameters[0] as Action<IChannel>);

            SessionStatusDispatcher statusDispatcher = Isolate.Fake.Instance<SessionStatusDispatcher>();
            
            var connection = Isolate.Fake.Instance<Connection>();
            Isolate.WhenCalled(() => Connection.CreateConnection(null, null, null)).WillReturn(connection); 
            
            var channel = Isolate.Fake.Instance<IChannel>();
            MemoryStream channelStream = new MemoryStream();
            Isolate.WhenCalled(() => channel.Output).WillReturn(channelStream);

            var builder = new TestConnectionBuilder(channelBuilder, statusDispatcher); 
            builder.CreateConnection(returnedConnection => _connection = returnedConnection);

            // Act
            createChannelFinished(channel);

            // Assert
            Assert.AreEqual(expectedConnectStream.Length, channelStream.Length, "Output stream is not correct.");
            // The real timer drives one resend before the reply arrives; a late AcceptConnect must
            // still complete the connection.
            Thread.Sleep(600);
            Assert.AreEqual(expectedConnectStream.Length * 2, channelStream.Length, "Output stream is not correct on retry.");
            builder.AcceptConnect(new byte[0]);

            // Assert
            Assert.IsNotNull(this._connection);
            Assert.AreSame(this._connection, connection);
            Isolate.Verify.WasCalledWithAnyArguments(() => channelBuilder.CreateChannel(null, null));
            Isolate.Verify.WasCalledWithAnyArguments(() => Connection.CreateConnection(null, null, null));
        }
        #endregion Tests
	}

    #region Member classes and interfaces
    /// <summary>
    /// Test object.
    /// </summary>
    class TestConnectionBuilder : ConnectionBuilder
    {
        /// <summary>
        /// Set only by the Reconfigure override and read through AssertReconfigureWasCalled.
        /// </summary>
        bool _reconfigureWasCalled = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="TestConnectionBuilder"/> class. 
        /// </summary>
        /// <param name="channelBuilder">
        /// The channel builder.
        /// </param>
        /// <param name="statusDispatcher">
        /// The status dispatcher.
        /// </param>
        public TestConnectionBuilder(IChannelBuilder channelBuilder, SessionStatusDispatcher statusDispatcher)
            : base(channelBuilder, statusDispatcher)
        {
        }

        /// <summary>
        /// Replaces the base reconfiguration entirely, so the fake channel is never changed and the
        /// tests only observe that a call happened.
        /// </summary>
        protected override void Reconfigure(IChannel channel)
        {
           _reconfigureWasCalled = true;
        }

        /// <summary>
        /// Returns true once Reconfigure has run at least once on this builder; the flag is never
        /// reset.
        /// </summary>
        public bool AssertReconfigureWasCalled()
        {
            return _reconfigureWasCalled;
        }
    }
    #endregion Member classes and interfaces
}
