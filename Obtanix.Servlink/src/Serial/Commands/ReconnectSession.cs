using System;
using Newtonsoft.Json;

namespace Obtanix.Servlink.Serial.Commands
{
    /// <summary>
    /// Command to indicate to Servlink.Serial that the client would like to reconnect
    /// to the device.
    /// </summary>
    public class ReconnectSession : CommandBase
    {
        [JsonConstructor]
        public ReconnectSession() : base(CommandId.ReconnectSession, null, null)
        {
        }

        public ReconnectSession(Action<CommandBase> finished, Action<CommandBase, string> failed) :
            base(CommandId.ReconnectSession, finished, failed)
        {
        }
    }
}
