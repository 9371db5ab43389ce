using System;
using Newtonsoft.Json;

namespace Obtanix.Servlink.Serial.Commands
{
    /// <summary>
    /// This command is returned to the client in response to a successful ExchangeMessages
    /// command. You cannot send this command to Servlink.Serial.
    /// </summary>
    public class MessagesExchanged : CommandBase
    {
        [JsonConstructor]
        public MessagesExchanged() : base(CommandId.MessagesExchanged, null, null)
        {
        }

        public MessagesExchanged(ushort exchangeId, byte[] replyMessage, DateTime whenCompleted,
            Action<CommandBase> finished, Action<CommandBase, string> failed) :
            base(CommandId.MessagesExchanged, finished, failed)
        {
            ExchangeId = exchangeId;
            ReplyMessage = replyMessage;
            WhenCompleted = whenCompleted;
        }

        /// <summary>
        /// Returned from Servlink.Serial.
        /// </summary>
        public ushort ExchangeId { get; set; }

        /// <summary>
        /// The bytes of the reply message received from the device, which can be zero-length
        /// if only a reply-ack was received.
        /// </summary>
        public byte[] ReplyMessage { get; set; }

        /// <summary>
        /// The UTC time stamp indicating when this message was received and
        /// processed at the server end. This will be sent to client as a
        /// string in ISO 8601 format, facilitating time stamp comparison
        /// between the two processes.
        /// </summary>
        public DateTime WhenCompleted { get; set; }

        public override void ProcessResponse(CommandBase command)
        {
            var response = command as MessagesExchanged;
            ExchangeId = response.ExchangeId;
            ReplyMessage = response.ReplyMessage;
            WhenCompleted = response.WhenCompleted;
            base.ProcessResponse(command);
        }
    }
}
