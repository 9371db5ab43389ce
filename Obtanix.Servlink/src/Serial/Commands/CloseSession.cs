/*
 * Command with no payload beyond the base fields that asks the other side to end the pipe's serial
 * session.
 */
using Newtonsoft.Json;
using System;

namespace Obtanix.Servlink.Serial.Commands
{
    public class CloseSession : CommandBase
    {
        [JsonConstructor]
        public CloseSession() : base(CommandId.CloseSession, null, null)
        {
        }

        public CloseSession(Action<CommandBase> finished, Action<CommandBase, string> failed) : base(CommandId.CloseSession, finished, failed)
        {
        }
    }
}
