/*
 * Declares the session observer callbacks, the session's life states and the kinds of diagnostic
 * event reported through them.
 */
namespace Obtanix.Servlink.Serial
{
    internal interface ISessionObserver
    {
        void SessionConnected(Session session);
        void SessionReconnecting(Session session);
        void DiagnosticEvent(Session session, DiagnosticEventEnum diagnosticEvent, string message);
        void BaudRateChanged(Session session, int baudRate);
    }

    enum SessionStatus
    {
        /// <summary>
        /// Connecting is the default value, so a new Session starts in it.
        /// </summary>
        Connecting,
        Connected,
        Disposed
    };

    public enum DiagnosticEventEnum
    {
        Resend,
        CorruptMessage,
        DeviceInitiatedResend,
        FramingError,
        UnexpectedMessage,
        Debugging,
        Warning,
        Error
    }
}
