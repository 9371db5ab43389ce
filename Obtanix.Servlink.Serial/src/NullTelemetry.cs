/*
 * ITelemetry implementation whose every member does nothing, discarding all events and exceptions.
 */
using System;

namespace Obtanix.Servlink.Serial
{
    public class NullTelemetry : ITelemetry
    {
        public void Dispose()
        {
        }

        public void SharedConnectionUsed()
        {
        }

        public void UnhandledException(Exception e)
        {
       
        }
    }
 
}
