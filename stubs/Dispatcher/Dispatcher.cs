// Stand-in for the WPF dispatcher loop (System.Windows.Threading), which .NET on Linux lacks:
// only the members SharedSerialHost's Program uses. One loop per thread runs posted work in order
// until BeginInvokeShutdown.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Send
    }

    public delegate void DispatcherUnhandledExceptionEventHandler(object sender, DispatcherUnhandledExceptionEventArgs e);

    public class DispatcherUnhandledExceptionEventArgs : EventArgs
    {
        internal DispatcherUnhandledExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public sealed class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher _current;

        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public event DispatcherUnhandledExceptionEventHandler UnhandledException;

        private Dispatcher()
        {
        }

        public static Dispatcher CurrentDispatcher => _current ??= new Dispatcher();

        internal void BeginInvoke(Action work)
        {
            _queue.Add(work);
        }

        public void BeginInvokeShutdown(DispatcherPriority priority)
        {
            _queue.Add(null);
        }

        public static void Run()
        {
            var dispatcher = CurrentDispatcher;
            for (var work = dispatcher._queue.Take(); work != null; work = dispatcher._queue.Take())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    // Nothing here can mark the exception handled, so, as in WPF, it leaves Run.
                    dispatcher.UnhandledException?.Invoke(dispatcher, new DispatcherUnhandledExceptionEventArgs(e));
                    throw;
                }
            }
        }
    }

    public class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _dispatcher.BeginInvoke(() => d(state));
        }
    }
}
