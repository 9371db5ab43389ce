/*
 * Turns the raw byte stream from a device back into packets with a three-state machine. Idle skips
 * bytes until START, Body gathers unstuffed control and data bytes until an unescaped END, and Crc
 * gathers two CRC bytes, high byte first. After the second CRC byte the body is checked, and one
 * listener call is queued to the captured context for it, chosen by the CRC result and the packet
 * kind.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Obtanix.Servlink.Serial.Encoding
{
    /// <summary>
    /// Decodes Obtanix Services Link packets one received byte at a time and
    /// reports each to the listener through the synchronization context that
    /// was current when the reader was made.
    /// </summary>
    public sealed class Reader
    {
        /// <summary>
        /// Receives the decoded packets.
        /// </summary>
        public interface IListener
        {
            void AcceptConnect(byte[] unstuffedData);
            void AcceptCorrupt(int sequenceNumber, byte[] unstuffedData);
            void AcceptFramingError();
            void AcceptGoBackN(int sequenceNumber, byte[] unstuffedData);
            void AcceptMessage(int sequenceNumber, byte[] unstuffedData);
            void AcceptSelectiveRepeat(int sequenceNumber, byte[] unstuffedData);
        }

        private enum State
        {
            Idle,
            Body,
            Crc,
        }

        private readonly SynchronizationContext _context;
        private State _state = State.Idle;
        private List<byte> _body;
        private bool _escaped;
        private int _receivedCrc;
        private int _crcByteCount;

        public Reader(IListener listener)
        {
            _context = SynchronizationContext.Current;
            Listener = listener;
        }

        public IListener Listener { get; set; }

        /// <summary>
        /// Take the next byte received from the device.
        /// </summary>
        public void AcceptByte(int value)
        {
            // A raw START always begins a new packet, even inside one, because stuffing keeps 0x01
            // from appearing unescaped; a partly read packet is dropped and reported as a framing
            // error.
            if (value == Packet.Start)
            {
                if (_state != State.Idle)
                    Post(listener => listener.AcceptFramingError());
                _state = State.Body;
                _body = new List<byte>();
                _escaped = false;
                _receivedCrc = 0;
                _crcByteCount = 0;
                return;
            }
            if (_state == State.Idle)
                return;
            // Only an unescaped END closes the body, so 0x10 0x23 unstuffs to a data byte 0x03.
            if (_state == State.Body && value == Packet.End && !_escaped)
            {
                _state = State.Crc;
                return;
            }
            if (value == Packet.Escape && !_escaped)
            {
                _escaped = true;
                return;
            }
            if (_escaped)
            {
                value ^= Packet.StuffMask;
                _escaped = false;
            }
            if (_state == State.Body)
            {
                _body.Add((byte) value);
                return;
            }
            // CRC bytes are unstuffed too; for example, 0xAB then 0xCD give 0xABCD.
            _receivedCrc = (_receivedCrc << 8) | value;
            if (++_crcByteCount == 2)
            {
                _state = State.Idle;
                Dispatch();
            }
        }

        private void Dispatch()
        {
            // An empty body (START, END and CRC only) has no control byte, and a body whose
            // control byte has the address bit set is not accepted; both are reported as framing
            // errors.
            if (_body.Count == 0 || (_body[0] & Packet.AddressBit) != 0)
            {
                Post(listener => listener.AcceptFramingError());
                return;
            }

            var crc = new Crc();
            _body.ForEach(b => crc.Update(b));
            int controlByte = _body[0];
            var sequenceNumber = controlByte & Packet.SequenceMask;
            // The control byte is left out of the data but kept in the CRC, as Packet computes it.
            // A corrupt packet still reports the sequence number from its unverified control byte.
            var data = _body.GetRange(1, _body.Count - 1).ToArray();

            if (crc.ToInteger() != _receivedCrc)
                Post(listener => listener.AcceptCorrupt(sequenceNumber, data));
            else if ((controlByte & Packet.TypeMask) == Packet.Message)
                Post(listener => listener.AcceptMessage(sequenceNumber, data));
            else if ((controlByte & Packet.TypeMask) == Packet.Connect)
                Post(listener => listener.AcceptConnect(data));
            else if ((controlByte & Packet.TypeMask) == Packet.SelectiveRepeat)
                Post(listener => listener.AcceptSelectiveRepeat(sequenceNumber, data));
            else
                Post(listener => listener.AcceptGoBackN(sequenceNumber, data));
        }

        private void Post(Action<IListener> call)
        {
            // Listener is read when the queued call runs, not when it is posted, so a listener set
            // in between receives calls that were already queued.
            _context.Post(state => call(Listener), null);
        }
    }
}
