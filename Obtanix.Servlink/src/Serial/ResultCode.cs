namespace Obtanix.Servlink.Serial
{
    /// <summary>
    /// Result codes delivered to observers after a command was executed. Servlink.Serial
    /// does not send a failure code back to the client that it sends a command
    /// to (for example, if the client sends a connect command to Servlink.Serial
    /// and it fails, it will not send an Failure result to the client).
    /// </summary>
    public enum ResultCode
    {
        /// <summary>
        /// Command was executed without errors.
        /// </summary>
        Successful = 0,

        /// <summary>
        /// The command issued is not supported by Servlink.Serial. This could mean that
        /// the underlying serial port does not exist, or that the baud rate is
        /// not supported by that serial port.
        /// </summary>
        CommandNotSupported = 126,

        /// <summary>
        /// The command issued failed during execution, meaning a transient or serious
        /// error occurred, requiring the command to be re-issued or the application
        /// to be closed and restarted.
        /// </summary>
        CommandFailed = 127,

        /// <summary>
        /// The result of issuing this command was not determined. The associated command
        /// is still in transit (e.g. an ExchangeMessages is still being circulated) and
        /// a successful or failed response has not been determined.
        /// </summary>
        NoResult = 255
    }
}
