/*
 * Specializes the handshake for a serial port. The port opens at the first listed baud rate, and
 * each connect timeout steps to the next rate, wrapping around, and reports the change. For
 * example, with rates {115200, 57600, 9600}, successive timeouts move the index 0 to 1 to 2 to 0.
 */
namespace Obtanix.Servlink.Serial
{
    internal class SerialConnectionBuilder: ConnectionBuilder
    {
        /// <summary>
        /// baudRates must be non-empty because its first element is read before the body runs.
        /// </summary>
        public SerialConnectionBuilder(string portName, int[] baudRates, SessionStatusDispatcher statusDispatcher):
            base(ChannelBuilder(portName, baudRates[0], statusDispatcher), statusDispatcher)
        {
            _baudRates = baudRates;
            _statusDispatcher = statusDispatcher;
        }


        protected override void Reconfigure(IChannel channel)
        {
            // The index starts at 0, matching the rate the port was opened with, so the first
            // timeout moves to index 1. The cast relies on the channel being the SerialPortStream
            // that SerialPortBuilder delivers.
            _baudRateIndex = (_baudRateIndex + 1) % _baudRates.Length;
            ((Obtanix.SerialCommunication.SerialPortStream)channel).BaudRate = _baudRates[_baudRateIndex];
            _statusDispatcher.IndicateBaudRateChanged(_baudRates[_baudRateIndex]);
        }


        #region Internals

        static IChannelBuilder ChannelBuilder(string portName, int baudRate, SessionStatusDispatcher statusDispatcher)
        {
            return new SerialPortBuilder(portName, baudRate, statusDispatcher);
        }

        #endregion

        #region Fields

        readonly int[] _baudRates;
        int _baudRateIndex;
        /// <summary>
        /// A separate copy of the dispatcher, used to report rate changes.
        /// </summary>
        readonly SessionStatusDispatcher _statusDispatcher;

        #endregion
    }
}
