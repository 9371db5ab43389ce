using System;
using Newtonsoft.Json;

namespace Obtanix.Servlink.Serial.Commands
{
    /// <summary>
    /// Command indicating to observers of the session that they should close down
    ///  each channel because the most recent observer requested ownership of the session
    ///  over it.
    /// </summary>
    public class OwnershipAcquired : CommandBase
    {
        [JsonConstructor]
        public OwnershipAcquired()
            : base(CommandId.OwnershipAcquired, null, null)
        {
        }

        public OwnershipAcquired(Action<CommandBase> finished, Action<CommandBase, string> failed) :
            base(CommandId.OwnershipAcquired, finished, failed)
        {
        }
    }
}
