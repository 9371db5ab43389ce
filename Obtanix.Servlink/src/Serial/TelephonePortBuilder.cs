/*
 * Builds a serial channel by dialing a telephone number over a named TAPI line. CreateChannel
 * stores a success callback and a failure callback, opens the line in data-modem media mode, and
 * starts an asynchronous call. TAPI call-state events and call completion are reposted to the
 * synchronization context captured at construction and handled there. A Connected state wraps the
 * call's comm handle in a SerialPortStream and passes it to the success callback. Disconnected,
 * Idle or an exception closes the line and passes an error to the failure callback. Abort or any
 * delivered outcome clears both callbacks, and later outcomes are then dropped.
 */
using System;
using System.Threading;
using System.Diagnostics;
using Obtanix.SerialCommunication;
using s=Obtanix.Servlink.Serial;
using w=Obtanix.Servlink.Telephone;
using TapiMediaMode=Obtanix.Servlink.Telephone.MediaModes;

namespace Obtanix.Servlink.Serial
{
	/// <summary>
	/// Builds a <see cref="SerialPortStream"/> by means of dialing a telephone number on a TAPI line.
	/// </summary>
	sealed class TelephonePortBuilder
		: IChannelBuilder, IDisposable
	{
		#region Construction/destruction

		/// <summary>
		/// Rejects a null or empty number at once, and throws if the TAPI subsystem cannot be
		/// initialized, so a constructed builder always has a working manager.
		/// </summary>
		public TelephonePortBuilder( string lineName, string phoneNumber, SessionStatusDispatcher statusDispatcher )
		{
			if ( string.IsNullOrEmpty(phoneNumber) ) throw new ArgumentException( "Can't connect without a phone number" );
			_statusDispatcher = statusDispatcher;
			_lineName = lineName;
			_phoneNumber = phoneNumber;

			_tapi = new w.TapiManager( "Toolkit" );
			if ( !_tapi.Initialize() )
			{
				var message = "Unable to initialize the TAPI subsystem.";
				Trace.WriteLine( message, TraceCategory );
				throw new Exception( message );
			}
		}

		/// <summary>
		/// Ensures that all child disposable objects are disposed of.
		/// </summary>
		public void Dispose()
		{
			// Closes the line before shutting down TAPI, then sets _disposed so the finalizer
			// skips its cleanup.
			CloseLine();
			_tapi?.Shutdown();
			System.GC.SuppressFinalize(this);
			_disposed = true;
		}

		/// <summary>
		/// Terminate the <see cref="TelephonePortBuilder"/> instance, ensuring that resources are freed.
		/// </summary>
		~TelephonePortBuilder()
		{
			// Cleanup runs here only when Dispose was never called, and Debug.Fail flags that case
			// in debug builds.
			if ( !_disposed )
			{
				Dispose();
				Debug.Fail( GetType().ToString() + " disposed by GC; missing Close/Dispose call?" );
			}
		}

		#endregion
		#region CreateChannel

		/// <summary>
		/// Callbacks are stored before dialing because TAPI events can arrive after BeginMakeCall;
		/// a synchronous failure closes the line and rethrows instead of calling failed.
		/// </summary>
		public void CreateChannel( Action<IChannel> created, Action<Exception> failed )
		{
			_channelCreated = created;
			_createFailed = failed;
			try
			{
				OpenLine();
				OpenCall();
			}
			catch ( Exception error )
			{
				Trace.WriteLine(error, TraceCategory);
				CloseLine();
				throw;
			}
		}

		/// <summary>
		/// Aborts the asynchronous channel create.
		/// </summary>
		/// <remarks>
		/// Any pending call back invocations will be discarded.  
		/// Does nothing if the channel has already been created or an error occurred.  
		/// </remarks>
		public void Abort()
		{
			// Clearing both callbacks makes OpenSerialPort and OpenFailed return without reporting
			// if events still arrive later.
			CloseLine();
			_channelCreated = null;
			_createFailed = null;
		}

		/// <summary>
		/// Gets the name of the <see cref="SerialPortStream"/> that serves the channel.
		/// </summary>
		public string ChannelName { get { return _lineName; } }

		/// <summary>
		/// Tracks the TAPI manager's state, not _disposed; event handlers check it so events that
		/// arrive after shutdown are ignored.
		/// </summary>
		private bool IsDisposed { get { return _tapi.IsDisposed; } }

		#endregion
		#region Private members
		#region Line support

		private void OpenLine()
		{
			// A line that is already open is reused, so its event handlers are attached only once.
			if ( _line != null )
				return;

			_line = _tapi.GetLineByName( _lineName, false );
			if ( _line == null )
			{
				var message = string.Format( "Unable to access the TAPI Line named {0}.  Call cannot be placed.", _lineName );
				Trace.WriteLine( message, TraceCategory );
				throw new ApplicationException( message );
			}

			_line.CallStateChanged += CallStateChanged;
			_line.Changed += LineChanged;
			_line.Open( TapiMediaMode.DataModem );
		}

		#endregion
		#region Call support

		private void OpenCall()
		{
			// If an earlier call is still connected, dialing is skipped and the port opens
			// directly; otherwise the outcome arrives through MakeCallCompleted and
			// CallStateChanged.
			if ( _call != null && _call.CallState == w.CallState.Connected )
				OpenSerialPort();
			else
			{
				// translate the number so string conversion is done early.
				var number = _line.TranslateNumber( _phoneNumber, w.TranslationOptions.None ).DialableNumber;
				_line.BeginMakeCall( number, null, new w.MakeCallParams(), MakeCallCompleted );				
			}
		}

		private void MakeCallCompleted( w.TapiCall call )
		{
			// Called from another thread, this method reposts itself with the same argument onto
			// the captured context, then runs the body on the second pass.
			if ( SynchronizationContext.Current != _synchronizationContext )
				_synchronizationContext.Post( s => MakeCallCompleted(call), null );
			else
			{
				if ( IsDisposed )
					return;

				// A null call means TAPI could not place it, so the failure callback gets an
				// error.
				if ( call == null )
					OpenFailed( new ApplicationException( "Call could not be made." ) );
				_call = call;
			}
		}

		private void CallStateChanged( object sender, w.CallStateEventArgs args )
		{
			if ( SynchronizationContext.Current != _synchronizationContext )
				_synchronizationContext.Post( s => CallStateChanged(sender, args), null );
			else
			{
				if ( IsDisposed )
					return;

				var state = args.CallState;
				// Every state is sent as a debugging diagnostic first, then known states are
				// mapped to call statuses; unlisted states only produce that diagnostic.
				_statusDispatcher.IndicateDiagnosticEvent( DiagnosticEventEnum.Debugging, state.ToString() );
				switch ( state )
				{
					default:	// Unknown?
						break;
					case w.CallState.Dialtone:
						_statusDispatcher.IndicateTelephoneCallStatusChanged( TelephoneCallStatus.Dialtone );
						break;
					case w.CallState.Dialing:
						_statusDispatcher.IndicateTelephoneCallStatusChanged( TelephoneCallStatus.Dialing );
						break;
					case w.CallState.Proceeding:
						_statusDispatcher.IndicateTelephoneCallStatusChanged( TelephoneCallStatus.Proceeding );
						break;
					case w.CallState.Ringback:
						_statusDispatcher.IndicateTelephoneCallStatusChanged( TelephoneCallStatus.Ringback );
						break;
					case w.CallState.Busy:
						_statusDispatcher.IndicateTelephoneCallStatusChanged( TelephoneCallStatus.Busy );
						break;
					case w.CallState.Connected:
						_statusDispatcher.IndicateDiagnosticEvent( DiagnosticEventEnum.Debugging, "Telephone modems connected" );
						_statusDispatcher.IndicateTelephoneCallStatusChanged( TelephoneCallStatus.Connected );
						OpenSerialPort();
						break;
					case w.CallState.Disconnected:
						OpenFailed( new ApplicationException( "Call was disconnected." ) );
						break;
					case w.CallState.Idle:
						// Idle is treated as a failure and reported with a default exception with
						// no message.
						OpenFailed( new ApplicationException() );
						break;
				}
			}
		}

		/// <summary>
		/// Success delivers the stream and then clears both callbacks. If creating the port or the
		/// success callback throws, the error goes to OpenFailed.
		/// </summary>
		private void OpenSerialPort()
		{
			// if the build has been cancelled, these will be null
			if ( _channelCreated == null || _createFailed == null )
				return;

			try
			{
				var serialPort = new SerialPortStream( _call.GetCommHandle() );
				_channelCreated( serialPort );
				_createFailed = null;
				_channelCreated = null;
			}
			catch ( Exception exception )
			{
				OpenFailed( exception );
			}
		}

		private void OpenFailed( Exception e )
		{
			// The line is closed even when the build was cancelled, so a failed or dropped call
			// never keeps the line open.
			CloseLine();

			// if the build has been cancelled, these will be null
			if ( _channelCreated == null || _createFailed == null )
				return;

			_createFailed( e );
			_createFailed = null;
			_channelCreated = null;
		}

		/// <summary>
		/// Ensures that a call is not being made.
		/// </summary>
		private void CloseLine()
		{
			// Does nothing when no line is held, which lets Dispose, Abort and the failure paths
			// all call it, in any order and more than once.
			if ( _line == null )
				return;

			if ( _line.IsOpen )
				_line.Close();
			_line.Dispose();
			_line = null;
		}

		private void LineChanged( object sender, w.LineInfoChangeEventArgs args )
		{
		}

		#endregion
		#endregion
		#region Fields

		const string TraceCategory = "Servlink Telephone";

		/// <summary>
		/// Holds the context that was current when the builder was created; every TAPI callback is
		/// handled on it.
		/// </summary>
		readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;
		readonly string _lineName;
		readonly string _phoneNumber;
		readonly SessionStatusDispatcher _statusDispatcher;
		readonly w.TapiManager _tapi;
		w.TapiCall _call;
		w.TapiLine _line;
		Action<IChannel> _channelCreated;
		Action<Exception> _createFailed;
		bool _disposed;

		#endregion
	}
}
