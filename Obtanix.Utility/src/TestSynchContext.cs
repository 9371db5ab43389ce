/*
 * Runs each posted callback at once on the calling thread with this context as current. The
 * previous context is restored afterwards, even when the callback throws.
 */
using System.Threading;

namespace Obtanix.Utility
{
    public class TestSynchContext : SynchronizationContext
    {
        public override void Post( SendOrPostCallback callback, object state )
        {
            SynchronizationContext old = Current;
            SetSynchronizationContext( this );
            try
            {
                callback( state );
            }
            finally
            {
                SetSynchronizationContext( old );
            }
        }
    }
}
