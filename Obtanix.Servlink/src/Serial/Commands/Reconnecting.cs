using System;
using Newtonsoft.Json;

namespace Obtanix.Servlink.Serial.Commands
{
    /// <summary>
    /// Command indicating to observers of the session that the session is intentionally
    /// changing channels by having its communication with its existing channel
    /// stop.
    /// </summary>
    public class Reconnecting : CommandBase
    {
        [JsonConstructor]
        public Reconnecting()
            : base(CommandId.Reconnecting, null, null)
        {
        }

        public Reconnecting(Action<CommandBase> finished, Action<CommandBase, string> failed) :
            base(CommandId.Reconnecting, finished, failed)
        {
        }
    }
}
