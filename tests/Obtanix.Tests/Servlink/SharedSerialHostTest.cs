/*
 * Starts the real SharedSerialHost executable from the test directory and checks two behaviours
 * from outside the process: an idle host exits on its own, and a client can find the running host
 * and connect to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;
using Obtanix.Servlink.Serial;

namespace Obtanix.Tests.Servlink
{
    /// <summary>
    /// The SharedSerialHost program itself, started from its apphost beside the tests.
    /// </summary>
    [TestFixture]
    public class SharedSerialHostTest
    {
        static Process StartHost()
        {
            return Process.Start(Path.Combine(TestContext.CurrentContext.TestDirectory, "SharedSerialHost"));
        }

        [Test]
        public void HostThatNobodyUsesExitsAfterAMinute()
        {
            using (var host = StartHost())
            {
                try
                {
                    // Together with the next line, this requires the idle host to exit after 50
                    // seconds but within 80.
                    Assert.IsFalse(host.WaitForExit(50000), "exited too early");
                    Assert.IsTrue(host.WaitForExit(30000), "still running");
                }
                finally
                {
                    // Runs in finally, so a failed assertion does not leave the host process
                    // running.
                    host.Kill();
                }
            }
        }

        [Test]
        public void ActivationFindsTheRunningHostConnectsAndInitializes()
        {
            using (var host = StartHost())
            using (var clientThread = new DispatcherThread())
            {
                try
                {
                    // Returns null either when no host is found or when it refuses Initialize, as
                    // the assertion message says.
                    var client = SharedSerialHostActivation.ActivateHostSync(clientThread.Context);
                    Assert.IsNotNull(client, "host not found or Initialize refused");
                    client.Close();
                }
                finally
                {
                    host.Kill();
                }
            }
        }
    }
}
