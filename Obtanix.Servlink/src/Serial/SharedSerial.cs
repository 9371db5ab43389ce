using System.IO;
using System.ServiceModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Obtanix.Servlink.Serial
{
	/// <summary>
	/// Provides serial services to multiple clients
	/// </summary>
	/// <remarks>
	/// Serial communicators and other instances are single threaded and service is configured as such.
	/// Configuration applied may affect message processing throughput.  All communications
	/// are short in duration (less than 100 ms).  An initial response timeout is provided for
	/// corrective actions.
	/// </remarks>
	[ServiceBehavior( InstanceContextMode = InstanceContextMode.PerSession,
					  ConcurrencyMode = ConcurrencyMode.Single, AutomaticSessionShutdown = true,
					  UseSynchronizationContext = true, IncludeExceptionDetailInFaults = true )]
	public class SharedSerial : ISharedSerial, ISessionObserver
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SharedSerial"/> class.
		/// </summary>
		public SharedSerial()
		{
			_synchronizationContext = SynchronizationContext.Current;
			Trace.WriteLine( GetType().Name + " created" );
		}

		#region ISharedSerial Members

		/// <summary>
		/// Provides an operation for clients to periodically invoke to confirm that they're still on-line.
		/// </summary>
		/// <remarks>Sessions are terminated after one minute; clients SHOULD be more frequent than that.</remarks>
		public void HeartBeat()
		{
			// method intentionally left empty.
		}

		/// <summary>
		/// Opens a communication session with a physical serial port on the local device.
		/// </summary>
		/// <param name="portName">Identifies the physical serial port on a Windows device.</param>
		/// <param name="baudRates">
		/// Identifies a device's preferred communication rate.
		/// The session opens using the zero index baud rate on its first attempt to connect to the device.
		/// Should communications to a device fail, the next available baud rate is used until communications
		/// is restored and maintained.  IE: Once communications succeed with a baud rate, the session will
		/// remain with that baud rate value.  Reconnecting a session resumes with the first baud rate.
		/// </param>
		public void OpenSession(string portName, int[] baudRates)
		{
			try
			{
				CloseSession();
				_callback = OperationContext.Current.GetCallbackChannel<ISharedSerialCallback>();
				try
				{
					_session = _sharedSessions.AddSessionUser( portName, baudRates, out _isOwner, OwnershipAcquired );
				}
				catch ( IOException ioe )
				{
					throw new FaultException( ioe.Message );
				}
				catch ( ArgumentException ae )
				{
					throw new FaultException( ae.Message );
				}
				OperationContext.Current.Channel.Faulted += ChannelBecameUnusable;
				OperationContext.Current.Channel.Closed += ChannelBecameUnusable;
				_session.AddObserver( this );
			}
			catch
			{
				_callback = null;
				throw;
			}
		}

		/// <summary>
		/// Opens a communication session with a telephone line on the local device.
		/// </summary>
		/// <param name="lineName">Identifies the telephone line on a Windows device.</param>
		/// <param name="telephoneNumber">The number to be dialed for a wide-area connection.</param>
		public void OpenTelephoneSession(string lineName, string telephoneNumber)
		{
			try
			{
				CloseSession();
				_callback = OperationContext.Current.GetCallbackChannel<ISharedSerialCallback>();
				try
				{
					_session = _sharedSessions.AddSessionUser( lineName, telephoneNumber, out _isOwner, OwnershipAcquired );
				}
				catch ( IOException ioe )
				{
					throw new FaultException( ioe.Message );
				}
				catch ( ArgumentException ae )
				{
					throw new FaultException( ae.Message );
				}
				OperationContext.Current.Channel.Faulted += ChannelBecameUnusable;
				OperationContext.Current.Channel.Closed += ChannelBecameUnusable;
				_session.AddObserver( this );
			}
			catch
			{
				_callback = null;
				throw;
			}
		}

		/// <summary>
		/// Closes the current communications session
		/// </summary>
		public void CloseSession()
		{
			if ( _session == null )
				return;

			_session.RemoveObserver( this );
			_isOwner = false;
			_callback = null;
			_sharedSessions.RemoveSessionUser( _session, OwnershipAcquired );
			_session = null;
			_exchangesById.Clear();
		}

		/// <summary>
		/// Reconnects (or creates a new communications session to a device).
		/// </summary>
		/// <remarks>
		/// Session is assumed to already be Opened.  
		/// References the baud rates supplied when the session was originally opened.
		/// </remarks>
		public void ReconnectSession()
		{
			if ( _session == null )
				return;
			_session.Reconnect();
			_exchangesById.Clear();
		}

		/// <summary>
		/// Sends a request; the outcome is returned to the client through the callback subscription.
		/// </summary>
		/// <param name="exchangeId">
		/// An exchange identifier supplied by the invoker to interrelate exchanges.
		/// </param>
		/// <param name="requestMessage">The message to send.</param>
		/// <param name="maxResponseSeconds">
		/// The initial duration to wait for a response from the device.
		/// The value is doubled on each retry.
		/// </param>
		/// <param name="maxRetryCount">
		/// The number of times that the message can be retried if it isn't successfully exchanged.
		/// </param>
		/// <param name="priority">
		/// Nominal priority is zero.  The larger the value, the higher the priority.
		/// Priority determines the ordering of message exchanges to be performed.  The exchange status is returned
		/// to the client through the <see cref="ISharedSerialCallback"/> subscription.
		/// </param>
		public void ExchangeMessages( ushort exchangeId, byte[] requestMessage, float maxResponseSeconds,
							  byte maxRetryCount, ushort priority )
		{
			EnsureConnected();

			if ( _exchangesById.ContainsKey( exchangeId ) )
				throw new FaultException( "Invalid exchangeId value; value is associated with an existing pending exchange." );

			var exchange = new MessageExchange( exchangeId, requestMessage, TimeSpan.FromSeconds( maxResponseSeconds ),
											maxRetryCount, priority, MessagesExchanged );
			_session.BeginMessageExchange( exchange );
			_exchangesById.Add( exchangeId, exchange );
		}

		/// <summary>
		/// Aborts message exchanges.
		/// </summary>
		/// <param name="exchangeIds">
		/// Identifies the array of exchange identifiers of operations to abort.
		/// </param>
		public void AbortMessageExchanges( ushort[] exchangeIds )
		{
			if ( _session == null || !_session.IsConnected )
				return;

			var exchanges = new List<MessageExchange>();
			foreach ( var id in exchangeIds )
				if ( _exchangesById.ContainsKey( id ) )
				{
					exchanges.Add( _exchangesById[id] );
					_exchangesById.Remove( id );
				}
			_session.AbortMessageExchanges( exchanges );
		}

		#endregion

		/// <summary>
		/// Ensures that the current operation context is discarded when a channel becomes unusable.
		/// </summary>
		void ChannelBecameUnusable(object sender, EventArgs e)
		{
			_synchronizationContext.Post( s => CloseSession(), null );
		}

		/// <summary>
		/// Handler for session ownership event.
		/// </summary>
		void OwnershipAcquired()
		{
            _isOwner = true;
			InvokeCallbackAsynch( () => _callback.OwnershipAcquired() );
		}

		/// <summary>
		/// Handler for message exchanges event.
		/// </summary>
		void MessagesExchanged(ushort exchangeId, byte[] replyMessage, DateTime whenCompleted)
		{
			_exchangesById.Remove( exchangeId );
			InvokeCallbackAsynch(
				() => _callback.ExchangeMessagesCompleted( exchangeId, replyMessage, whenCompleted ) );
		}

		/// <summary>
		/// Ensures that the current communications session is connected.
		/// </summary>
		void EnsureConnected()
		{
			if ( _session == null )
				throw new FaultException( "A session must be opened prior to invoking this operation." );

			if ( !_session.IsConnected )
				throw new FaultException( "The session must be connected when invoking this operation; session is connecting." );
		}



		#region ISessionObserver Members

		void ISessionObserver.SessionConnected(Session session)
		{
            var maxExchgCount = session.MaxExchangeCount;
			var maxInByteCount = session.MaxDeviceInByteCount;
			var maxOutByteCount = session.MaxDeviceOutByteCount;
			InvokeCallbackAsynch(
				() => _callback.Connected( _isOwner, maxExchgCount, maxInByteCount, maxOutByteCount ) );
		}

		void ISessionObserver.SessionReconnecting(Session session)
		{
			_exchangesById.Clear();
			InvokeCallbackAsynch( () => _callback.Reconnecting() );
		}

		void ISessionObserver.DiagnosticEvent( Session session, DiagnosticEventEnum diagnosticEvent, string message )
		{
			InvokeCallbackAsynch( () => _callback.DiagnosticEvent( diagnosticEvent, message ) );
		}

		void ISessionObserver.BaudRateChanged( Session session, int baudRate )
		{
			InvokeCallbackAsynch( () => _callback.BaudRateChanged( baudRate ) );
		}

		void ISessionObserver.TelephoneCallStatusChanged( TelephoneCallStatus status )
		{
			InvokeCallbackAsynch( () => _callback.TelephoneCallStatusChanged( status ) );
		}

		#endregion

		/// <summary>
		/// Invokes the mesger callback functions on a background thread, one after another in order, to prevent blocking.
		/// </summary>
		void InvokeCallbackAsynch( Action action )
		{
			_callbacks = _callbacks.ContinueWith( previous =>
				{
					var callback = _callback;
					try
					{
						if ( callback == null )
							return;

						if ( ((ICommunicationObject)callback).State != CommunicationState.Opened )
							Interlocked.CompareExchange( ref _callback, null, callback );

						else
							action();
					}
					catch ( ObjectDisposedException )
					{
						Interlocked.CompareExchange( ref _callback, null, callback );
					}
					catch ( CommunicationException )
					{
						Interlocked.CompareExchange( ref _callback, null, callback );
					}
					catch ( Exception e )
					{
						Trace.WriteLine( e );
					}
				}, TaskScheduler.Default );
        }

		#region Fields

		ISharedSerialCallback _callback;
		Task _callbacks = Task.CompletedTask;
		bool _isOwner;
		Session _session;
		readonly SynchronizationContext _synchronizationContext;
		readonly Dictionary<ushort, MessageExchange> _exchangesById = new Dictionary<ushort, MessageExchange>(); 
		static SharedSessions _sharedSessions = new SharedSessions();

		#endregion
	}
}
