using System;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace Obtanix.Servlink.Serial
{
	/// <summary>
	/// Consistently provides appropriate <see cref="Binding"/>s for ServlinkSerial client and server introduction.
	/// </summary>
	public static class EndpointConfiguration
	{
		/// <summary>
		/// The WCF address defined in the ServlinkSerial service's app.config file.
		/// </summary>
		public const string AddressString = "net.pipe://localhost/ServlinkSerial";

		/// <summary>
		/// Centralizes the function to create appropriate named pipe <see cref="Binding"/> instances used to connect to the ServlinkSerial service.
		/// </summary>
		/// <param name="openTimeout">Indicates an appropriate open timeout at the calling end.</param>
		/// <returns>An appropriate <see cref="Binding"/> instance.</returns>
		public static Binding CreateBinding( TimeSpan openTimeout )
		{
			return new NetNamedPipeBinding
				{
					OpenTimeout = openTimeout, 
					SendTimeout = TimeSpan.MaxValue,
					ReceiveTimeout = TimeSpan.FromMinutes( 1 ),
					CloseTimeout = TimeSpan.FromMilliseconds( 100 )
				};
		}

		/// <summary>
		/// Creates appropriate named pipe <see cref="Binding"/> instances used to connect to the ServlinkSerial service with a default open timeout.
		/// </summary>
		/// <returns>An appropriate <see cref="Binding"/> instance.</returns>
		public static Binding CreateBinding() { return CreateBinding( TimeSpan.FromSeconds( 5 ) ); }
	}
}
