/*
 * Unit tests for Session that use Typemock Isolator fakes in place of the connection builders and
 * the connection. Each test swaps the next builder constructed for a fake and intercepts
 * CreateConnection to capture the completion callback that Session passes in. It then invokes that
 * callback with a fake Connection to simulate a finished connect. CreateSession packages this
 * sequence and stores the builder, connection and callback in fields that the later asserts and
 * the reconnect helper reuse. The tests check observer notifications, event subscriptions,
 * disposal, and forwarding of properties and exchanges.
 */
using System;
using NUnit.Framework;
using TypeMock.ArrangeActAssert;
using Assert = NUnit.Framework.Assert;

namespace Obtanix.Servlink.Serial
{
	/// <summary>
	/// This is a test class for SessionTest and is intended
	/// to contain all SessionTest Unit Tests
	/// </summary>
	[TestFixture, Isolated]
	public sealed class SessionTest
	{
		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[SetUp]
		public void Setup()
		{
		}

		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[TearDown]
		public void TearDown()
		{
			// Clears the captured callback so no delegate from one test remains in the field for
			// the next.
			_createConnectionFinished = null;
		}

		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[Test]
		public void TestSerialConstruction()
		{
			const string portName = "port";
			var connectionBuilder = Isolate.Fake.Instance<SerialConnectionBuilder>();
			// Makes the next SerialConnectionBuilder created, which the test expects to happen
			// inside the Session constructor, be this fake.
			Isolate.Swap.NextInstance<SerialConnectionBuilder>()
				.With( connectionBuilder );
			Action<Connection> connectionCreated = null;
			// Replaces CreateConnection with a stub that keeps its first argument, the completion
			// callback, so the test can see that Session started a connect.
			Isolate.WhenCalled( () => connectionBuilder.CreateConnection( null ) )
				.DoInstead( call => connectionCreated = call.Parameters[0] as Action<Connection> );

			// An empty baud-rate array selects the serial constructor overload.
			_session = new Session( portName, new int[0] );

			Assert.That( connectionCreated, Is.Not.Null, "session is not creating a connection" );
			Assert.AreEqual( portName, _session.PortName, "PortName was incorrect" );
		}

		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[Test]
		public void TestTelephoneConstruction()
		{
			const string lineName = "line";
			var connectionBuilder = Isolate.Fake.Instance<TelephoneConnectionBuilder>();
			Isolate.Swap.NextInstance<TelephoneConnectionBuilder>()
				.With( connectionBuilder );
			Action<Connection> connectionCreated = null;
			Isolate.WhenCalled( () => connectionBuilder.CreateConnection( null ) )
				.DoInstead( call => connectionCreated = call.Parameters[0] as Action<Connection> );

			// A line name plus a telephone number string selects the telephone overload, which
			// must go through TelephoneConnectionBuilder.
			_session = new Session( lineName, "867-5309" );

			Assert.That( connectionCreated, Is.Not.Null, "session is not creating a connection" );
			Assert.AreEqual( lineName, _session.PortName, "PortName was incorrect" );
		}

		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[Test]
		public void TestConnected()
		{
			CreateSession();
			// A fake SharedSerial serves as the observer because it implements ISessionObserver;
			// adding it to an already connected session must report SessionConnected straight
			// away.
			ISessionObserver observer = Isolate.Fake.Instance<SharedSerial>();
			_session.AddObserver( observer );
			Isolate.Verify.WasCalledWithExactArguments( () => observer.SessionConnected(_session) );
			Assert.IsTrue( _session.IsConnected, "IsConnected was incorrect" );
		}

		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[Test]
		public void TestReconnect()
		{
			VerifyReconnecting( () => _session.Reconnect() );
		}

		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[Test]
		public void TestReconnecting()
		{
			// Raising CommunicationFailed on the fake connection simulates a link failure, which
			// must follow the same path as an explicit Reconnect.
			VerifyReconnecting( () => Isolate.Invoke.Event( () => _connection.CommunicationFailed += null ) );
		}


		/// /////////////////////////////////////////////////////////////////////////////////////////////
		void VerifyReconnecting( Action initiateReconnect )
		{
			// After the trigger, the session must unhook CommunicationFailed, dispose the old
			// connection, notify observers, report not connected and request a new connection;
			// completing that request must make it connected again.
			CreateSession();
			ISessionObserver observer = Isolate.Fake.Instance<SharedSerial>();
			_session.AddObserver( observer );

			initiateReconnect();

			Isolate.Verify.WasCalledWithAnyArguments( () => _connection.CommunicationFailed -= null );
			Isolate.Verify.WasCalledWithExactArguments( () => _connection.Dispose() );
			Isolate.Verify.WasCalledWithExactArguments( () => observer.SessionReconnecting(_session) );
			Assert.IsFalse( _session.IsConnected, "IsConnected while reconnecting" );
			// The test requires BeginMessageExchange to throw NullReferenceException while no
			// connection is attached.
			Assert.Throws<NullReferenceException>( 
				() => _session.BeginMessageExchange(MessageExchange), "Send() while reconnecting" );

			Isolate.Verify.WasCalledWithAnyArguments( () => _connectionBuilder.CreateConnection( null ) );

			// Completes the pending connect by reusing the same fake as the new connection.
			_createConnectionFinished( _connection );
			Assert.IsTrue( _session.IsConnected, "IsConnected after re-connected" );
		}


		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[Test]
		public void TestConnectionProperties()
		{
			CreateSession();

			Assert.AreEqual( _connection.MaxExchangeCount, _session.MaxExchangeCount, "MaxExchangeCount incorrect" );
			Assert.AreEqual( _connection.MaxDeviceInByteCount, _session.MaxDeviceInByteCount, "MaxDeviceInByteCount incorrect" );
			Assert.AreEqual( _connection.MaxDeviceOutByteCount, _session.MaxDeviceOutByteCount, "MaxDeviceOutByteCount incorrect" );

			// Confirms the session values were actually read from the connection rather than
			// matching by coincidence.
			Isolate.Verify.WasCalledWithExactArguments( () => _connection.MaxExchangeCount );
			Isolate.Verify.WasCalledWithExactArguments( () => _connection.MaxDeviceInByteCount );
			Isolate.Verify.WasCalledWithExactArguments( () => _connection.MaxDeviceOutByteCount );
		}


		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[Test]
		public void TestSend()
		{
			CreateSession();
			_session.BeginMessageExchange( MessageExchange );
			// The session must forward the exact MessageExchange instance to the connection.
			Isolate.Verify.WasCalledWithExactArguments( () => _connection.BeginMessageExchange( MessageExchange ) );
		}


		/// /////////////////////////////////////////////////////////////////////////////////////////////
		[Test]
		public void TestDispose()
		{
			CreateSession();
			_session.Dispose();
			// Dispose must unhook the failure event, leave the session disconnected, and dispose
			// both the connection and the builder it owns.
			Isolate.Verify.WasCalledWithAnyArguments( () => _connection.CommunicationFailed -= null );
			Assert.IsFalse( _session.IsConnected, "IsConnected was incorrect" );
			Isolate.Verify.WasCalledWithExactArguments( () => _connection.Dispose() );
			Isolate.Verify.WasCalledWithExactArguments( () => _connectionBuilder.Dispose() );
		}


		/// /////////////////////////////////////////////////////////////////////////////////////////////
		void CreateSession()
		{
			_connectionBuilder = Isolate.Fake.Instance<SerialConnectionBuilder>();
			Isolate.Swap.NextInstance<SerialConnectionBuilder>()
				.With( _connectionBuilder );
			_createConnectionFinished = null;
			Isolate.WhenCalled( () => _connectionBuilder.CreateConnection( null ) )
				.DoInstead( c => _createConnectionFinished = c.Parameters[0] as Action<Connection> );
			_connection = Isolate.Fake.Instance<Connection>();
			_session = new Session( "port", new int[0] );
			// Completes the connect synchronously, so each test starts from a connected session
			// that is subscribed to CommunicationFailed.
			_createConnectionFinished( _connection );
			Isolate.Verify.WasCalledWithAnyArguments( () => _connection.CommunicationFailed += null );
		}


		/// /////////////////////////////////////////////////////////////////////////////////////////////
		private
			Session _session;
		private SerialConnectionBuilder _connectionBuilder;
		private Connection _connection;
		private Action<Connection> _createConnectionFinished;
		/// <summary>
		/// A placeholder exchange with a zero id, no request, no callback and zero timeout, used
		/// only to check that the same instance is passed through.
		/// </summary>
		private static readonly MessageExchange MessageExchange = new MessageExchange( 0, null, TimeSpan.Zero, 0, 0, null );
	}
}
