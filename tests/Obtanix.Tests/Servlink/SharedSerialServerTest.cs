/*
 * Holds helpers that the serial tests share, plus tests of the server's pipe protocol.
 * DispatcherThread runs a WPF dispatcher loop on a background thread, and Invoke marshals work
 * onto it and blocks for the result. PipeClients retries a client construction that hangs.
 * CountingTelemetry counts shared connection uses. The fixture builds the server on one
 * DispatcherThread and clients on another. It talks to the server either through
 * SharedSerialClient, whose CommandFailed messages are queued, or through single raw commands sent
 * with Ask.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NUnit.Framework;
using Obtanix.Servlink.Serial;
using Obtanix.Servlink.Serial.Commands;

namespace Obtanix.Tests.Servlink
{
    /// <summary>
    /// A dispatcher loop on its own thread, as SharedSerialHost runs the server.
    /// </summary>
    internal sealed class DispatcherThread : IDisposable
    {
        readonly Thread _thread;
        Dispatcher _dispatcher;

        public DispatcherThread()
        {
            // The constructor waits on this event, so Context is set before any caller can post to
            // it.
            var started = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                _dispatcher = Dispatcher.CurrentDispatcher;
                Context = new DispatcherSynchronizationContext(_dispatcher);
                SynchronizationContext.SetSynchronizationContext(Context);
                started.Set();
                for (var running = true; running; )
                {
                    // Run leaves on an exception from posted work: note it and go on
                    try { Dispatcher.Run(); running = false; }
                    catch (Exception e) { Unhandled = e; }
                }
            }) { IsBackground = true };
            _thread.Start();
            started.Wait();
        }

        public SynchronizationContext Context { get; private set; }

        /// <summary>
        /// The last exception that posted work threw, which leaves the dispatcher loop in the host.
        /// </summary>
        public Exception Unhandled { get; private set; }

        public T Invoke<T>(Func<T> work)
        {
            // The completion source carries either the result or the exception back to the calling
            // thread.
            var done = new TaskCompletionSource<T>();
            Context.Post(state =>
            {
                try { done.SetResult(work()); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            // Blocks until the work has run, and wraps an exception in an AggregateException;
            // called from the dispatcher thread itself, this would wait forever, because the
            // posted work could never start.
            return done.Task.Result;
        }

        /// <summary>
        /// Whether the condition, checked on the dispatcher thread, holds within five seconds.
        /// </summary>
        public bool WaitFor(Func<bool> condition)
        {
            // Checks every 50 ms until the condition holds or five seconds pass; the last check
            // gives the answer at the deadline.
            var deadline = DateTime.Now.AddSeconds(5);
            while (!Invoke(condition) && DateTime.Now < deadline)
            {
                Thread.Sleep(50);
            }
            return Invoke(condition);
        }

        public void Dispose()
        {
            // Send priority stops the loop ahead of other queued work; Join then waits for the
            // thread to end.
            _dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
            _thread.Join();
            // Fails the test if any posted work threw while the loop ran.
            Assert.IsNull(Unhandled, "posted work threw");
        }
    }

    internal static class PipeClients
    {
        /// <summary>
        /// Makes a client again when its Initialize finds no answer within ten seconds: seen rarely
        /// on Linux, where a listener of a server that an earlier test disposed can still take the
        /// connection.
        /// </summary>
        public static T Connect<T>(Func<T> create)
        {
            // Two attempts, each given ten seconds on a pool thread; an attempt that times out is
            // left running.
            for (var attempt = 0; attempt < 2; ++attempt)
            {
                var creating = Task.Run(create);
                if (creating.Wait(10000))
                {
                    return creating.Result;
                }
            }
            // The third attempt runs on the caller with no time limit.
            return create();
        }
    }

    internal sealed class CountingTelemetry : ITelemetry
    {
        public int SharedConnectionCount;

        public void Dispose()
        {
        }

        public void SharedConnectionUsed()
        {
            // A plain increment; tests read the field through the server thread's Invoke.
            SharedConnectionCount++;
        }

        public void UnhandledException(Exception e)
        {
        }
    }

    [TestFixture]
    public class SharedSerialServerTest
    {
        DispatcherThread _serverThread;
        DispatcherThread _clientThread;
        SharedSerialServer _server;
        /// <summary>
        /// One collection serves every test in the fixture, so SetUp empties it before each test.
        /// </summary>
        readonly BlockingCollection<string> _failures = new BlockingCollection<string>();

        [SetUp]
        public void SetUp()
        {
            _serverThread = new DispatcherThread();
            _clientThread = new DispatcherThread();
            _server = _serverThread.Invoke(() => new SharedSerialServer(() => new CountingTelemetry()));
            while (_failures.TryTake(out _)) { }
        }

        [TearDown]
        public void TearDown()
        {
            _serverThread.Invoke(() => { _server.Dispose(); return 0; });
            _serverThread.Dispose();
            _clientThread.Dispose();
        }

        SharedSerialClient Client(Process host)
        {
            // Every CommandFailed message from this client is queued for NextFailure.
            var client = PipeClients.Connect(() => new SharedSerialClient(host, 3000, _clientThread.Context));
            client.CommandFailed += _failures.Add;
            return client;
        }

        /// <summary>
        /// Opens a fresh pipe connection for one command, sends it and parses the single reply line
        /// with CommandFactory; the using block closes the pipe afterwards.
        /// </summary>
        static CommandBase Ask(CommandBase command)
        {
            using (var pipe = new NamedPipeClientStream(".", NamedPipeBase.PipeName, PipeDirection.InOut))
            {
                pipe.Connect(3000);
                command.Send(new StreamWriter(pipe));
                return new CommandFactory().CreateCommand(new StreamReader(pipe).ReadLine());
            }
        }

        string NextFailure()
        {
            // Waits up to five seconds for a CommandFailed message.
            Assert.IsTrue(_failures.TryTake(out var message, 5000), "no CommandFailed");
            return message;
        }

        [Test]
        public void InitializeAcceptsVersionOneAndRefusesAnother()
        {
            // A non-null client means Initialize with the supported API version succeeded.
            var client = PipeClients.Connect(() => NamedPipeClient.Create(Process.GetCurrentProcess(), 3000, _clientThread.Context));
            Assert.IsNotNull(client);
            client.Dispose();

            // Version 2 still gets a Successful result, but the reply marks the API version as
            // unsupported.
            var reply = (Initialize)Ask(new Initialize(2, null, null));
            Assert.AreEqual(ResultCode.Successful, reply.Result);
            Assert.IsFalse(reply.IsApiVersionSupported);
        }

        [Test]
        public void CreateOnTheThreadOfItsContextReturnsTheClient()
        {
            var uiThread = new DispatcherThread();
            // Create runs on the very thread whose context it is given, so anything it waits for
            // on that context cannot run until it returns; the 30-second bound turns such a
            // deadlock into a failure.
            var creating = Task.Run(() => PipeClients.Connect(() => uiThread.Invoke(() => NamedPipeClient.Create(Process.GetCurrentProcess(), 3000, uiThread.Context))));
            Assert.IsTrue(creating.Wait(30000), "Create waits for the thread it blocks");
            Assert.IsNotNull(creating.Result);
            creating.Result.Dispose();
            uiThread.Dispose();
        }

        [Test]
        public void UnsupportedCommandIsAnsweredCommandNotSupported()
        {
            // Reconnecting is a command the server does not accept from a client, so it is
            // answered with CommandNotSupported.
            Assert.AreEqual(ResultCode.CommandNotSupported, Ask(new Reconnecting(null, null)).Result);
        }

        [Test]
        public void ExchangeMessagesWithoutSessionReachesCommandFailed()
        {
            var client = Client(Process.GetCurrentProcess());
            // No session has been opened, so the exchange is refused.
            client.ExchangeMessages(1, new byte[] { 1 }, 1, 0, 250).Wait();
            StringAssert.Contains("Session has been closed", NextFailure());
            client.Close();
        }

        [Test]
        public void ClientThatLeavesIsSeenLeaving()
        {
            var client = Client(Process.GetCurrentProcess());
            Assert.IsFalse(_serverThread.Invoke(() => _server.AllClientsDisconnected));
            client.Close();
            // Leaving is noticed asynchronously, so the test polls instead of checking once.
            Assert.IsTrue(_serverThread.WaitFor(() => _server.AllClientsDisconnected));
        }

        [Test]
        public void ServerOrHostGoingAwayReachesCommandFailed()
        {
            var client = Client(Process.GetCurrentProcess());
            // Disposing the server under a connected client reports a lost connection.
            _serverThread.Invoke(() => { _server.Dispose(); return 0; });
            StringAssert.Contains("lost", NextFailure());
            client.Close();

            _server = _serverThread.Invoke(() => new SharedSerialServer(() => new CountingTelemetry()));
            // The host given is a process that exits after two seconds; the client then reports
            // the loss of its host.
            client = Client(Process.Start("sleep", "2"));
            StringAssert.Contains("lost", NextFailure());
            client.Close();
        }
    }
}
