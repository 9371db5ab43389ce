using System;
using Newtonsoft.Json;

namespace Obtanix.Servlink.Serial.Commands
{
    /// <summary>
    /// Command which must be sent first to establish the current API version.
    /// </summary>
    public class Initialize : CommandBase
    {
        [JsonConstructor]
        public Initialize() : base(CommandId.Initialize, null, null)
        {
        }

        public Initialize(int requestedApiVersion,
            Action<CommandBase> finished, Action<CommandBase, string> failed) :
            base(CommandId.Initialize, finished, failed)
        {
            RequestedApiVersion = requestedApiVersion;
        }

        /// <summary>
        /// If the API supports the API version requested in RequestedAPIVersion.
        /// </summary>
        public bool IsApiVersionSupported { get; set; }

        /// <summary>
        /// The version number of the API requested by the client.
        /// </summary>
        public int RequestedApiVersion { get; set; }

        public override void ProcessResponse(CommandBase command)
        {
            var response = command as Initialize;
            IsApiVersionSupported = response.IsApiVersionSupported;
            RequestedApiVersion = response.RequestedApiVersion;
            base.ProcessResponse(command);
        }
    }
}
