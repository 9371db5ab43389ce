using System;
using Newtonsoft.Json;

namespace Obtanix.Servlink.Serial.Commands
{
    /// <summary>
    /// Command to indicate to Servlink.Serial to open a reserved outgoing connection
    /// to a remote device.
    /// </summary>
    public class OpenSession : CommandBase
    {
        [JsonConstructor]
        public OpenSession() : base(CommandId.OpenSession, null, null)
        {
        }

        public OpenSession(string portName, int[] baudRates,
            Action<CommandBase> finished, Action<CommandBase, string> failed) :
            base(CommandId.OpenSession, finished, failed)
        {
            PortName = portName;
            BaudRates = baudRates;
        }

        /// <summary>
        /// The name of the communication channel to open, in form of /dev/ttyS0
        /// or /dev/ttyUSB0. Not needed for Windows, where the ReservedPort
        /// setting is used instead.
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// An array of potential baud rates with which to communicate with the device,
        /// ordered with the most likely connection rate listed first.
        /// </summary>
        public int[] BaudRates { get; set; }

        public override void ProcessResponse(CommandBase command)
        {
            var response = command as OpenSession;
            PortName = response.PortName;
            BaudRates = response.BaudRates;
            base.ProcessResponse(command);
        }
    }
}
