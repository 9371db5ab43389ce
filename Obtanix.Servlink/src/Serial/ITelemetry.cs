/*
 * Disposable sink for reporting unhandled exceptions and shared-connection use.
 */
using System;

namespace Obtanix.Servlink.Serial
{
    public interface ITelemetry : IDisposable
    {
        void UnhandledException(Exception e);

        void SharedConnectionUsed();
    }
}
