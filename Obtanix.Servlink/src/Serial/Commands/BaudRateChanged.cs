/*
 * Command that reports a new baud rate as an int. The parameterless JSON constructor builds a
 * deserialized copy that has no callbacks.
 */
using Newtonsoft.Json;
using System;

namespace Obtanix.Servlink.Serial.Commands
{
    public class BaudRateChanged : CommandBase
    {
        [JsonConstructor] public BaudRateChanged() : base(CommandId.BaudRateChanged, null, null) { }

        public BaudRateChanged( int baudRate, Action<CommandBase> finished, Action<CommandBase, string> failed) : base( CommandId.BaudRateChanged,finished, failed)
        {
            BaudRate = baudRate;
        }

        public int BaudRate { get; set; }
    }
}
