/*
 * Opens a serial port and exposes it as a channel. Writes go straight to the port's base stream,
 * while each byte the port receives is raised through DataAvailable one at a time under a read
 * lock. Close detaches the port events and closes the port under that same lock, so closing never
 * happens in the middle of a read.
 */
namespace Obtanix.SerialCommunication
{
    using System;
    using System.IO;
    using System.IO.Ports;
    using Obtanix.Servlink.Serial;

    /// <summary>
    /// The channel over a serial port: each received byte is handed to DataAvailable, in order.
    /// </summary>
    public sealed class SerialPortStream : IChannel, IDisposable
    {
        public static SerialPortStream CreateSerialPort(string portName)
        {
            var port = new SerialPort(portName);
            port.Open();
            return new SerialPortStream(port);
        }


        SerialPortStream(SerialPort port)
        {
            _port = port;
            _port.DataReceived += PortDataReceived;
            _port.ErrorReceived += PortErrorReceived;
        }


        public void Dispose()
        {
            Close();
            _port.Dispose();
        }


        public event Action<int> DataAvailable;

        public event Action<string> DiagnosticEventOccurred;


        public int BaudRate
        {
            get { return _port.BaudRate; }
            set { _port.BaudRate = value; }
        }


        public Stream Output => _port.BaseStream;


        public void Close()
        {
            _port.DataReceived -= PortDataReceived;
            _port.ErrorReceived -= PortErrorReceived;
            lock (_readLock)
            {
                _port.Close();
            }
        }


        public void AbortPendingIo()
        {
            // Drops the bytes still buffered in both directions without closing the port.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        #region Internals


        void PortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // the port may raise this on several threads at once: read and hand on under one lock
            lock (_readLock)
            {
                // A receive event that was already waiting on the lock when Close ran finds the
                // port closed and returns.
                if (!_port.IsOpen)
                {
                    return;
                }
                // Read may return fewer bytes than were reported, so only the first count bytes
                // are handed on.
                var buffer = new byte[_port.BytesToRead];
                var count = _port.Read(buffer, 0, buffer.Length);
                for (var ii = 0; ii < count; ++ii)
                {
                    DataAvailable?.Invoke(buffer[ii]);
                }
            }
        }


        void PortErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Port errors are only reported as text, made of the port name and the error type.
            DiagnosticEventOccurred?.Invoke(_port.PortName + ": " + e.EventType);
        }

        #endregion
        #region Fields

        readonly SerialPort _port;
        readonly object _readLock = new object();

        #endregion
    }
}
