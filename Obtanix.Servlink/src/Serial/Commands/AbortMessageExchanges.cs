/*
 * Command that carries the ids of message exchanges to cancel, sent between client and host over
 * the pipe.
 */
using Newtonsoft.Json;
using System;

namespace Obtanix.Servlink.Serial.Commands
{
    public class AbortMessageExchanges : CommandBase
    {
        [JsonConstructor]
        public AbortMessageExchanges() : base(CommandId.AbortMessageExchanges, null, null)
        {
        }

        public AbortMessageExchanges(ushort[] exchangeIds, Action<CommandBase> finished, Action<CommandBase, string> failed) : base(CommandId.AbortMessageExchanges, finished, failed)
        {
            ExchangeIds = exchangeIds;
        }

        public ushort[] ExchangeIds { get; set; }

        public override void ProcessResponse(CommandBase command)
        {
            var response = command as AbortMessageExchanges;
            // The ids from the reply are copied before base.ProcessResponse, so the Finished or
            // Failed callback already sees them.
            ExchangeIds = response.ExchangeIds;
            base.ProcessResponse(command);
        }
    }
}
