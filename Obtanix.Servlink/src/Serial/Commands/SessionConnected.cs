using System;
using System.Linq;
using Newtonsoft.Json;

namespace Obtanix.Servlink.Serial.Commands
{
    /// <summary>
    /// Command to return from OpenSession, indicating that the session with the device
    /// has successfully started.
    /// </summary>
    public class SessionConnected : CommandBase
    {
        [JsonConstructor]
        public SessionConnected() : base(CommandId.SessionConnected, null, null)
        {
        }

        public SessionConnected(bool isOwner, byte maxExchgCount, ushort maxInByteCount, ushort maxOutByteCount,
           Action<CommandBase> finished, Action<CommandBase, string> failed) :
            base(CommandId.SessionConnected, finished, failed)
        {
            IsOwner = isOwner;
            MaxExchangeCount = maxExchgCount;
            MaxInByteCount = maxInByteCount;
            MaxOutByteCount = maxOutByteCount;
        }

        /// <summary>
        /// Indicates that the session is owned by this observer.
        /// </summary>
        public bool IsOwner { get; set; }

        /// <summary>
        /// The maximum number of consecutive exchanges to be attempted by the
        /// API. In the protocol, the number of exchanges to be sent to the
        /// device is indicated by the Flow Control Code
        /// field in the connect reply message, which is limited to a range of
        /// 0-7. Therefore this value can range between
        /// zero and seven.
        /// </summary>
        public byte MaxExchangeCount { get; set; }

        /// <summary>
        /// The maximum size of an incoming message from the device, which is
        /// returned as a result of a queued request sent to the device.
        /// </summary>
        public ushort MaxInByteCount { get; set; }

        /// <summary>
        /// The maximum size of an outgoing message from the device, which is
        /// sent as a result of a queued request sent to the device.
        /// </summary>
        public ushort MaxOutByteCount { get; set; }

        public override void ProcessResponse(CommandBase command)
        {
            var response = command as SessionConnected;
            IsOwner = response.IsOwner;
            MaxExchangeCount = response.MaxExchangeCount;
            MaxInByteCount = response.MaxInByteCount;
            MaxOutByteCount = response.MaxOutByteCount;
            base.ProcessResponse(command);
        }
    }
}
