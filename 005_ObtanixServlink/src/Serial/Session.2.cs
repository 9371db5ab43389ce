namespace Obtanix.Servlink.Serial
{
    internal interface ISessionObserver
    {
        void SessionConnected(Session session);
        void SessionReconnecting(Session session);
        void DiagnosticEvent(DiagnosticEventEnum diagnosticEvent, string message);
        void BaudRateChanged(int baudRate);
    }

    enum SessionStatus
    {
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
