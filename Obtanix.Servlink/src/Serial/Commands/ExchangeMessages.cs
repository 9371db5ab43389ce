using System;
using Newtonsoft.Json;

namespace Obtanix.Servlink.Serial.Commands
{

    /// <summary>
    /// Command to send a binary message to the device, requesting a binary response message from
    /// the device. A corresponding MessagesExchanged command will be sent to the client upon
    /// successful exchange.
    /// </summary>
    public class ExchangeMessages : CommandBase
    {
        [JsonConstructor]
        public ExchangeMessages() : base(CommandId.ExchangeMessages, null, null)
        {
        }

        public ExchangeMessages(ushort exchangeId, byte[] requestMessage, float maxResponseSeconds,
            byte maxRetryCount, ushort priority,
            Action<CommandBase> finished, Action<CommandBase, string> failed) :
            base(CommandId.ExchangeMessages, finished, failed)
        {
            ExchangeId = exchangeId;
            RequestMessage = requestMessage;
            MaxResponseSeconds = maxResponseSeconds;
            MaxRetryCount = maxRetryCount;
            Priority = priority;
        }

        /// <summary>
        /// A unique identifier for the message exchange instance. Generally assigned by the
        ///  client, but will use one provided in the command if already set.
        ///  Required.
        /// </summary>
        public ushort ExchangeId { get; set; }

        /// <summary>
        /// The bytes of the request message to send to the device, which can all be zero if
        /// the message size in bytes is zero. Required.
        /// </summary>
        public byte[] RequestMessage { get; set; }

        /// <summary>
        /// The maximum amount of time to wait for a response before throwing an exception.
        /// Optional.
        /// </summary>
        public float MaxResponseSeconds { get; set; }

        /// <summary>
        /// The maximum number of times to retry the request message if the reply response message
        /// is not successfully received. Retries occur immediately upon a communications error.
        /// The default is zero retries. Optional.
        /// </summary>
        public byte MaxRetryCount { get; set; }

        /// <summary>
        /// The priority at which this message exchange will be performed relative to other,
        /// lower-priority message exchanges. The priority is a 16-bit integer. Optional.
        /// </summary>
        public ushort Priority { get; set; }

        public override void ProcessResponse(CommandBase command)
        {
            var response = command as ExchangeMessages;
            ExchangeId = response.ExchangeId;
            RequestMessage = response.RequestMessage;
            MaxResponseSeconds = response.MaxResponseSeconds;
            MaxRetryCount = response.MaxRetryCount;
            Priority = response.Priority;

            base.ProcessResponse(command);
        }
    }
}
