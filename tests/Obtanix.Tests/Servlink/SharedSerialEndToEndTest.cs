/*
 * Runs the shared serial stack end to end. socat makes a linked pty pair in a temporary directory,
 * and an external ServlinkDevice process serves one end. The in-process server opens the other
 * end, and SharedSerialClient sessions reach the server over its named pipe. The server and the
 * clients each run on their own DispatcherThread. Each client callback is turned into a string and
 * added to a BlockingCollection, which tests read in order with Next and Until. SetUp must finish
 * the pty links before starting the device and the server. TearDown waits for every client to
 * disconnect before it disposes the server, then kills the external processes and deletes the
 * directory.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using Obtanix.Servlink.Serial;

namespace Obtanix.Tests.Servlink
{
    /// <summary>
    /// socat's pty pair, the device stand-in on one end (answering only at 19200 baud), an in-process
    /// SharedSerialServer on the other end, and SharedSerialClient sessions through the named pipe.
    /// </summary>
    [TestFixture]
    public class SharedSerialEndToEndTest
    {
        /// <summary>
        /// The candidate rates every session is opened with; the device is started with --baud
        /// 19200, so only the second can get answers.
        /// </summary>
        static readonly int[] BaudRates = { 9600, 19200 };
        string _directory;
        /// <summary>
        /// Owns the main pty pair; its link files are HostPort and the "device" path beside it.
        /// </summary>
        Process _socat;
        Process _device;
        DispatcherThread _serverThread;
        DispatcherThread _clientThread;
        SharedSerialServer _server;
        CountingTelemetry _telemetry;
        /// <summary>
        /// The socat and device processes that OtherPort starts; TearDown kills them and empties
        /// the list so the next test starts clean.
        /// </summary>
        readonly List<Process> _otherProcesses = new List<Process>();

        /// <summary>
        /// The socat link that the server opens as its port name; OtherPort makes a second one
        /// named "otherhost".
        /// </summary>
        string HostPort => Path.Combine(_directory, "host");

        [SetUp]
        public void SetUp()
        {
            _directory = Directory.CreateTempSubdirectory("servlink").FullName;
            var devicePort = Path.Combine(_directory, "device");
            // raw and echo=0 keep the line free of terminal processing, so request and reply bytes
            // pass unchanged; link= makes the symlinks that both ends use by path.
            _socat = Start("socat", $"pty,raw,echo=0,link={HostPort}", $"pty,raw,echo=0,link={devicePort}");
            // Polls for both links up to 50 times at 100 ms, about five seconds; if they never
            // appear the loop just ends and the device or session fails later.
            for (var ii = 0; ii < 50 && !(File.Exists(HostPort) && File.Exists(devicePort)); ++ii)
            {
                Thread.Sleep(100);
            }
            StartDevice();
            _telemetry = new CountingTelemetry();
            _serverThread = new DispatcherThread();
            _clientThread = new DispatcherThread();
            // The server is built on its own dispatcher thread, and its telemetry factory always
            // returns the one CountingTelemetry so tests can read SharedConnectionCount.
            _server = _serverThread.Invoke(() => new SharedSerialServer(() => _telemetry));
        }

        [TearDown]
        public void TearDown()
        {
            // a server disposed under a client still connected cancels the commands it awaits
            _serverThread.WaitFor(() => _server.AllClientsDisconnected);
            // Dispose must run on the server's dispatcher thread, like every other server call
            // here.
            _serverThread.Invoke(() => { _server.Dispose(); return 0; });
            _serverThread.Dispose();
            _clientThread.Dispose();
            // Kill before WaitForExit, so the processes are gone before the directory holding
            // their links is deleted.
            _device.Kill();
            _socat.Kill();
            _device.WaitForExit();
            _socat.WaitForExit();
            _otherProcesses.ForEach(process => { process.Kill(); process.WaitForExit(); });
            _otherProcesses.Clear();
            // Recursive delete, which also removes the socat link files.
            Directory.Delete(_directory, true);
        }

        void StartDevice(params string[] switches)
        {
            // The device gets its pty end, a fixed 19200 baud and the host end as its peer; extra
            // switches such as --silent-after are appended after these.
            _device = Start(Path.Combine(TestContext.CurrentContext.TestDirectory, "ServlinkDevice"), new[] { Path.Combine(_directory, "device"), "--baud", "19200", "--peer", HostPort }.Concat(switches).ToArray());
        }

        /// <summary>
        /// A second pty pair with its own device stand-in, given the switches; gives its host end.
        /// </summary>
        string OtherPort(params string[] switches)
        {
            // Fixed names, so only one extra pair can exist per test.
            var host = Path.Combine(_directory, "otherhost");
            var device = Path.Combine(_directory, "otherdevice");
            _otherProcesses.Add(Start("socat", $"pty,raw,echo=0,link={host}", $"pty,raw,echo=0,link={device}"));
            // Same five-second wait for the links as in SetUp, before the device is started on its
            // end.
            for (var ii = 0; ii < 50 && !(File.Exists(host) && File.Exists(device)); ++ii)
            {
                Thread.Sleep(100);
            }
            _otherProcesses.Add(Start(Path.Combine(TestContext.CurrentContext.TestDirectory, "ServlinkDevice"), new[] { device, "--baud", "19200", "--peer", host }.Concat(switches).ToArray()));
            return host;
        }

        static Process Start(string program, params string[] arguments)
        {
            // Both output streams are redirected and read asynchronously, so the children's output
            // is drained instead of mixing into the test output.
            var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        SharedSerialClient OpenSession(BlockingCollection<string> events, string portName = null)
        {
            // PipeClients.Connect retries a construction that hangs; the client names this test
            // process as its host and raises its events on _clientThread's context.
            var client = PipeClients.Connect(() => new SharedSerialClient(Process.GetCurrentProcess(), 3000, _clientThread.Context));
            // Each handler records one line; MessagesExchanged formats the reply with
            // BitConverter, so a reply of 3, 2, 1 reads "MessagesExchanged 1 03-02-01".
            client.Connected += (isOwner, maxExchangeCount, maxInByteCount, maxOutByteCount) => events.Add($"Connected {isOwner} {maxExchangeCount} {maxInByteCount} {maxOutByteCount}");
            client.BaudRateChanged += baudRate => events.Add($"BaudRateChanged {baudRate}");
            client.MessagesExchanged += (exchangeId, reply, whenCompleted) => events.Add($"MessagesExchanged {exchangeId} {BitConverter.ToString(reply)}");
            client.OwnershipAcquired += () => events.Add("OwnershipAcquired");
            client.CommandFailed += message => events.Add("CommandFailed " + message);
            client.Reconnecting += () => events.Add("Reconnecting");
            client.DiagnosticEvent += (diagnosticEvent, message) => events.Add("DiagnosticEvent " + diagnosticEvent);
            // Waits only for the open command itself; BaudRateChanged and Connected arrive
            // afterwards through the collection.
            client.OpenSession(portName ?? HostPort, BaudRates).Wait();
            return client;
        }

        /// <summary>
        /// Restarts the device so that it answers one message, then stays silent for the seconds
        /// given, and opens a session on it.
        /// </summary>
        SharedSerialClient OpenSessionOnSilentDevice(BlockingCollection<string> events, string silentSeconds)
        {
            // The old device must exit before the new one opens the same pty end.
            _device.Kill();
            _device.WaitForExit();
            StartDevice("--silent-after", "1", "--silent-for", silentSeconds);
            var client = OpenSession(events);
            // Skips the BaudRateChanged that comes first.
            Until(events, "Connected True");
            return client;
        }

        static string Next(BlockingCollection<string> events)
        {
            // Waits up to ten seconds for the next event; "nothing" stands for a timeout, so a
            // missing event fails the assertion instead of hanging.
            return events.TryTake(out var next, 10000) ? next : "nothing";
        }

        /// <summary>
        /// The events up to and including the first that starts with prefix; fails if none comes.
        /// </summary>
        static string Until(BlockingCollection<string> events, string prefix)
        {
            // Keeps every event seen, so a failure message shows what came instead.
            var seen = new List<string>();
            do
            {
                seen.Add(Next(events));
            }
            while (!seen.Last().StartsWith(prefix) && seen.Last() != "nothing");
            StringAssert.StartsWith(prefix, seen.Last(), string.Join(", ", seen));
            // The joined list is returned so callers can check that some event did not come before
            // the match.
            return string.Join(", ", seen);
        }

        [Test]
        public void SessionFindsTheBaudRateAndExchangesMessages()
        {
            var events = new BlockingCollection<string>();
            var client = OpenSession(events);
            Assert.AreEqual("BaudRateChanged 19200", Next(events));
            // The handler's format: owner true, then the three limits the server reports for this
            // session, 3 exchanges and 1024 bytes in and 1024 out.
            Assert.AreEqual("Connected True 3 1024 1024", Next(events));

            // the device replies with the request's bytes reversed; 03 and 10 are stuffed on the wire
            client.ExchangeMessages(1, new byte[] { 0x01, 0x02, 0x03 }, 2, 3, 250).Wait();
            client.ExchangeMessages(2, new byte[] { 0x10, 0x20 }, 2, 3, 250).Wait();
            // AreEquivalent, because the two replies need not arrive in request order.
            CollectionAssert.AreEquivalent(new[] { "MessagesExchanged 1 03-02-01", "MessagesExchanged 2 20-10" }, new[] { Next(events), Next(events) });
            client.Close();
        }

        [Test]
        public void SecondClientSharesTheSessionAndTakesOwnershipWhenTheFirstLeaves()
        {
            var firstEvents = new BlockingCollection<string>();
            var first = OpenSession(firstEvents);
            Assert.AreEqual("BaudRateChanged 19200", Next(firstEvents));
            StringAssert.StartsWith("Connected True", Next(firstEvents));

            var secondEvents = new BlockingCollection<string>();
            var second = OpenSession(secondEvents);
            // The second session joins the open port without being its owner.
            StringAssert.StartsWith("Connected False", Next(secondEvents));
            // Joining an already open port counts as one shared connection use; the count is read
            // on the server thread.
            Assert.AreEqual(1, _serverThread.Invoke(() => _telemetry.SharedConnectionCount));

            first.Close();
            // Closing the owner hands ownership to the remaining session.
            Assert.AreEqual("OwnershipAcquired", Next(secondEvents));
            second.ExchangeMessages(1, new byte[] { 0x05, 0x06 }, 2, 3, 250).Wait();
            Assert.AreEqual("MessagesExchanged 1 06-05", Next(secondEvents));
            second.Close();
        }

        [Test]
        public void SessionReconnectsOnRequestAndAfterTheLinkFails()
        {
            var events = new BlockingCollection<string>();
            var client = OpenSessionOnSilentDevice(events, "2");

            // A reconnect on request gives Reconnecting and then a fresh Connected.
            client.ReconnectSession().Wait();
            Until(events, "Reconnecting");
            Until(events, "Connected True");

            // the device answers one message, then stays silent for two seconds: the next one is
            // resent, fails past its retry limit, and the session connects again
            client.ExchangeMessages(1, new byte[] { 0x01 }, 2, 3, 250).Wait();
            Until(events, "MessagesExchanged 1 01");
            client.ExchangeMessages(2, new byte[] { 0x02 }, 0.3f, 1, 250).Wait();
            // Until skips any events before the resend, so only their order is checked.
            Until(events, "DiagnosticEvent Resend");
            Until(events, "Reconnecting");
            Until(events, "Connected True");
            client.Close();
        }

        [Test]
        public void AbortedExchangeIsNotDeliveredAndClosedSessionTakesNoMore()
        {
            var events = new BlockingCollection<string>();
            var client = OpenSessionOnSilentDevice(events, "1");
            client.ExchangeMessages(1, new byte[] { 0x01 }, 2, 3, 250).Wait();
            Until(events, "MessagesExchanged 1 01");

            // both go out while the device is silent and are resent until it answers
            client.ExchangeMessages(2, new byte[] { 0x02 }, 0.4f, 8, 250).Wait();
            client.ExchangeMessages(3, new byte[] { 0x03 }, 0.4f, 8, 250).Wait();
            // Exchange 2 is aborted while it is still being resent.
            client.AbortMessageExchanges(new ushort[] { 2 }).Wait();
            // Until returns everything up to exchange 3's reply, so this checks that no reply to 2
            // came before it.
            StringAssert.DoesNotContain("MessagesExchanged 2", Until(events, "MessagesExchanged 3 03"));

            // Once the session is closed, the next exchange is refused with a CommandFailed
            // instead of being sent.
            client.CloseSession().Wait();
            client.ExchangeMessages(4, new byte[] { 0x04 }, 2, 3, 250).Wait();
            StringAssert.Contains("Session has been closed", Until(events, "CommandFailed"));
            client.Close();
        }

        [Test]
        public void SessionsOnOtherPortsKeepTheirEventsAndExchanges()
        {
            var otherEvents = new BlockingCollection<string>();
            // The other session uses its own pty pair and a device that falls silent after one
            // message.
            var other = OpenSession(otherEvents, OtherPort("--silent-after", "1", "--silent-for", "2"));
            Until(otherEvents, "Connected True");
            var events = new BlockingCollection<string>();
            var client = OpenSession(events);
            Until(events, "Connected True");

            // the other device answers one message, then stays silent while this session reconnects
            other.ExchangeMessages(1, new byte[] { 0x01 }, 2, 3, 250).Wait();
            var seen = Until(otherEvents, "MessagesExchanged 1 01");
            other.ExchangeMessages(2, new byte[] { 0x02 }, 0.4f, 8, 250).Wait();
            // This session reconnects while the other port has an exchange still being resent.
            client.ReconnectSession().Wait();
            Until(events, "Connected True");
            // seen joins all of the other session's events since its first reply.
            seen += ", " + Until(otherEvents, "MessagesExchanged 2 02");
            // Neither a non-owner Connected nor a Reconnecting may leak from this session's
            // reconnect into the other session.
            StringAssert.DoesNotContain("Connected False", seen);
            StringAssert.DoesNotContain("Reconnecting", seen);
            other.Close();
            client.Close();
        }

        [Test]
        public void ServerDisposedWhileANotificationAwaitsItsReplyKeepsItsDispatcher()
        {
            // a client that opens a session and answers nothing the server sends
            using (var pipe = new NamedPipeClientStream(".", NamedPipeBase.PipeName, PipeDirection.InOut))
            {
                pipe.Connect(3000);
                // The OpenSession command goes straight onto the pipe, without a
                // SharedSerialClient.
                new Obtanix.Servlink.Serial.Commands.OpenSession(HostPort, BaudRates, null, null).Send(new StreamWriter(pipe));
                var reader = new StreamReader(pipe);
                // Reads two lines on a pool thread, so a reply that never comes shows up as a
                // timeout instead of a hang.
                var lines = Task.Run(() => reader.ReadLine() + reader.ReadLine());
                Assert.IsTrue(lines.Wait(10000), "no BaudRateChanged");
                // The server sends its notifications as JSON lines, here one with a BaudRate
                // property.
                StringAssert.Contains("\"BaudRate\":", lines.Result);
                // The server is disposed while its notification is still waiting for the reply
                // this client never sends.
                _serverThread.Invoke(() => { _server.Dispose(); return 0; });
                // An empty round trip, so that any work queued by Dispose has run before Unhandled
                // is read.
                _serverThread.Invoke(() => 0);
                Assert.IsNull(_serverThread.Invoke(() => _serverThread.Unhandled));
            }
        }

        [Test]
        public void SessionDisposedRightAfterItIsMadeKeepsTheDispatcher()
        {
            // Opening and disposing a session at once must not throw from work left queued on the
            // dispatcher.
            _serverThread.Invoke(() => { new Session(HostPort, BaudRates).Dispose(); return 0; });
            Assert.IsNull(_serverThread.Invoke(() => _serverThread.Unhandled));
        }
    }
}
