// The Obtanix.Servlink (005) client side: finds the running SharedSerialHost, opens a session on a serial port,
// exchanges messages of several priorities, aborts one, reconnects, and closes. A second instance on the same
// port shares the session and takes ownership when the first one closes.
//
//   dotnet run --project examples/ServlinkClient -- PORT [BAUDRATE...]
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Obtanix.Servlink.Serial;

namespace Obtanix.Servlink.Examples
{
    public static class Program
    {
        /// <summary>
        /// Both semaphores start at zero. Each Connected event adds one count, and Main waits on
        /// that count before going on. A release that arrives after a wait has timed out stays
        /// counted and satisfies the next wait.
        /// </summary>
        static readonly SemaphoreSlim Connected = new SemaphoreSlim(0);
        /// <summary>
        /// Gets one count per MessagesExchanged event, so Main can wait for a given number of
        /// replies.
        /// </summary>
        static readonly SemaphoreSlim Exchanged = new SemaphoreSlim(0);

        public static async Task<int> Main(string[] args)
        {
            var portName = args.Length > 0 ? args[0] : "/tmp/ttyServlinkHost";
            // Each argument after the port name is parsed as a baud rate with int.Parse, so a
            // value that is not a number throws a FormatException before anything connects.
            var baudRates = args.Length > 1 ? args.Skip(1).Select(int.Parse).ToArray() : new[] { 9600, 19200 };

            // the client's events and replies arrive through this context: a dispatcher loop on its own thread
            var context = StartDispatcher();
            // The client is handed the dispatcher context that StartDispatcher returns; a null
            // result means no host could be activated, and the program exits with code 1.
            var client = SharedSerialHostActivation.ActivateHostSync(context);
            if (client == null)
            {
                Console.WriteLine("No SharedSerialHost found: start it first.");
                return 1;
            }
            Console.WriteLine("Activated: connected to SharedSerialHost");
            // All handlers are attached before OpenSession is sent, so the Connected event that
            // follows it is counted on the semaphore.
            client.Connected += (isOwner, maxExchangeCount, maxInByteCount, maxOutByteCount) =>
            {
                Console.WriteLine("Connected: owner {0}, flow control code {1}, device in {2} bytes, out {3} bytes", isOwner, maxExchangeCount, maxInByteCount, maxOutByteCount);
                Connected.Release();
            };
            client.BaudRateChanged += baudRate => Console.WriteLine("BaudRateChanged: {0}", baudRate);
            client.MessagesExchanged += (exchangeId, reply, whenCompleted) =>
            {
                Console.WriteLine("MessagesExchanged: exchange {0} reply [{1}]", exchangeId, BitConverter.ToString(reply));
                Exchanged.Release();
            };
            client.Reconnecting += () => Console.WriteLine("Reconnecting");
            client.OwnershipAcquired += () => Console.WriteLine("OwnershipAcquired");
            client.DiagnosticEvent += (eventType, message) => Console.WriteLine("DiagnosticEvent: {0} {1}", eventType, message);
            client.CommandFailed += message => Console.WriteLine("CommandFailed: {0}", message);

            Console.WriteLine("ExchangeMessages before OpenSession:");
            // Awaited before any session is opened, so its outcome is reported before OpenSession
            // is sent.
            await client.ExchangeMessages(99, new byte[] { 0x99 }, 1, 3, 250);

            Console.WriteLine("OpenSession {0} at {1}", portName, string.Join(", ", baudRates));
            await client.OpenSession(portName, baudRates);
            // WaitAsync returns false when no Connected event arrives within 15 seconds; the
            // client is then closed and the exit code is 1.
            if (!await Connected.WaitAsync(TimeSpan.FromSeconds(15)))
            {
                Console.WriteLine("No device answered on {0}.", portName);
                client.Close();
                return 1;
            }

            // four fill the device's window (flow control code 3); the rest wait, the higher priority first
            var requests = new (ushort id, ushort priority, byte[] data)[]
            {
                (1, 100, new byte[] { 0x01, 0x02, 0x03 }),
                (2, 100, new byte[] { 0x04, 0x05 }),
                (3, 100, new byte[] { 0x06 }),
                (4, 100, new byte[] { 0x07, 0x08 }),
                (5, 10, new byte[] { 0x50, 0x51 }),
                (6, 500, new byte[] { 0x60, 0x61, 0x62 }),
                (7, 250, new byte[] { 0x70, 0x71 }),
            };
            // ToList runs the lazy Select at once, so all seven ExchangeMessages calls are sent in
            // array order before the abort. Without it, the calls would not be issued until the
            // sequence was enumerated.
            var sent = requests.Select(request =>
            {
                Console.WriteLine("ExchangeMessages: exchange {0} priority {1} request [{2}]", request.id, request.priority, BitConverter.ToString(request.data));
                return client.ExchangeMessages(request.id, request.data, 2, 3, request.priority);
            }).ToList();
            Console.WriteLine("AbortMessageExchanges: exchange 5");
            // The abort's task joins the same list, so WhenAll also waits for it.
            sent.Add(client.AbortMessageExchanges(new ushort[] { 5 }));
            // This awaits only the tasks returned by the calls; the replies are counted separately
            // through Exchanged.
            await Task.WhenAll(sent);
            // Waits for requests.Length - 1 = 6 replies, one for each exchange except the aborted
            // exchange 5. The result of each wait is ignored, so a missing reply costs up to 10
            // seconds but does not stop the run.
            for (var ii = 0; ii < requests.Length - 1; ++ii)
            {
                await Exchanged.WaitAsync(TimeSpan.FromSeconds(10));
            }

            Console.WriteLine("ReconnectSession");
            await client.ReconnectSession();
            // The result of this wait is ignored, so the program reaches the close prompt whether
            // or not the reconnect is confirmed.
            await Connected.WaitAsync(TimeSpan.FromSeconds(15));

            Console.WriteLine("Press Enter to close the session.");
            Console.ReadLine();
            Console.WriteLine("CloseSession");
            // The session is closed and awaited before Close is called on the client.
            await client.CloseSession();
            client.Close();
            Console.WriteLine("Closed");
            return 0;
        }

        /// <summary>
        /// Starts a background thread that runs a WPF dispatcher loop and returns that thread's
        /// synchronization context, so work posted to the context runs on the dispatcher thread.
        /// </summary>
        static SynchronizationContext StartDispatcher()
        {
            // Assigned on the new thread and read here only after started is set, so the returned
            // context is never null.
            SynchronizationContext context = null;
            var started = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // Dispatcher.CurrentDispatcher creates the dispatcher for the new thread, so the
                // context posts its work to that thread.
                context = new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher);
                SynchronizationContext.SetSynchronizationContext(context);
                started.Set();
                // Dispatcher.Run blocks here and processes posted work; since IsBackground is set,
                // this loop does not keep the process alive after Main returns.
                Dispatcher.Run();
            }) { IsBackground = true, Name = "Dispatcher" };
            thread.Start();
            // Blocks until the new thread has created its context.
            started.Wait();
            return context;
        }
    }
}
