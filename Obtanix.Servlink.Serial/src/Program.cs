/*
 * Runs the service on a WPF dispatcher loop on the STA main thread. The host receives a lazy
 * telemetry factory. When the host disposes itself, its Disposed event calls Close, which shuts
 * down the dispatcher and disposes telemetry. Dispatcher.Run then returns and Run cleans up.
 */
using System;
using System.Windows.Threading;

namespace Obtanix.Servlink.Serial
{
    class Program
    {
        private Dispatcher _dispatcher;

        private ITelemetry _telemetry;

        [STAThread]
        public static void Main()
        {
            var self = new Program();
            self.Run();
        }

        private void Run()
        {
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // Installing the dispatcher's synchronization context lets awaits started on this
            // thread resume on the dispatcher loop.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(_dispatcher));

              
            using (var sharedSerialHost = new SharedSerialHost(GetTelemetry))
            {
                try
                {
                    sharedSerialHost.Disposed += HostDisposed;


                    _dispatcher.UnhandledException += UnhandledException;
                    Dispatcher.Run();

                    // Unsubscribing first stops this later Dispose from calling Close again after
                    // the loop has ended.
                    sharedSerialHost.Disposed -= HostDisposed;
                    sharedSerialHost.Dispose();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e);
                    sharedSerialHost.Dispose();
                }
            }
        }

        private ITelemetry GetTelemetry()
        {
            // Created on first request and cached; when a debugger is attached, a no-op
            // implementation is used, so debug runs send nothing.
            if (_telemetry == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    _telemetry = new NullTelemetry();
                }
                else
                {
                    _telemetry = new ApplicationInsightsTelemetry();
                }
            }
            return _telemetry;
        }
       
        private void UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            // args.Handled stays false, so the dispatcher still treats the exception as unhandled
            // after it is reported.
            _telemetry.UnhandledException(args.Exception);
            System.Diagnostics.Trace.WriteLine($"Unhandled exception: {args.Exception}");
        }

        public void Close()
        {
            _dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
            _telemetry?.Dispose();
        }

        private void HostDisposed()
        {
            Close();
        }
    }
}
