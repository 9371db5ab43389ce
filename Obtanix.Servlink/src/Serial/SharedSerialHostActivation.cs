/*
 * Finds a running SharedSerialHost process, or starts it from the Program Files (x86) folder, and
 * then connects a SharedSerialClient to it. The synchronous entry returns the client, or null if
 * any step throws. The asynchronous entry does the same work on a thread pool thread and reports
 * through exactly one of two callbacks, posted to the given synchronization context when there is
 * one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Obtanix.Servlink.Serial
{
    public class SharedSerialHostActivation
    {
        /// <summary>
        /// Appended to the Program Files (x86) folder path, which is why it starts with a
        /// backslash.
        /// </summary>
        private const string HostProgramRelativePath = @"\Obtanix\Servlink Serial Service\SharedSerialHost.exe";
        private const int ProcessStartTimeout = 3000;
        /// <summary>
        /// Passed to SharedSerialClient as its connection timeout.
        /// </summary>
        private const int ConnectionTimeout = 3000;

        private readonly Action<SharedSerialClient> _hostActivated;
        private readonly Action _hostActivationFailed;
        private readonly SynchronizationContext _synchronizingObject;

        public static void ActivateHostAsync(SynchronizationContext synchronizingObject, Action<SharedSerialClient> hostActivated, Action hostActivationFailed)
        {
            var hostActivation = new SharedSerialHostActivation(synchronizingObject, hostActivated, hostActivationFailed);
            hostActivation.ActivateHostAsync();
        }

        public static SharedSerialClient ActivateHostSync(SynchronizationContext synchronizingObject)
        {
            var hostActivation = new SharedSerialHostActivation(synchronizingObject);
            return hostActivation.ActivateHost();
        }

        private SharedSerialHostActivation(SynchronizationContext synchronizingObject)
        {
            this._synchronizingObject = synchronizingObject;
        }

        private SharedSerialHostActivation(SynchronizationContext synchronizingObject, Action<SharedSerialClient> hostActivated, Action hostActivationFailed) : this( synchronizingObject)
        {
            this._hostActivated = hostActivated;
            this._hostActivationFailed = hostActivationFailed;
        }

        private void ActivateHostAsync()
        {
            // ActivateHost catches every exception, so the callback receives either a client or
            // null.
            Task.Run(() => ActivationCallback(ActivateHost(), _synchronizingObject));
        }

        private void ActivationCallback(SharedSerialClient client, SynchronizationContext synchronizingObject)
        {
            // On the first call, on the pool thread, this re-posts itself with a null context so
            // that the callbacks run on the context's thread. With no context, the callbacks run
            // right here on the pool thread.
            if (synchronizingObject != null)
            {
                synchronizingObject.Post(state => ActivationCallback(client, null), null);
                return;
            }
            if(client != null)
            {
                _hostActivated(client);
                return;
            }
            _hostActivationFailed();
        }

        private SharedSerialClient ActivateHost()
        {
            try
            {
                // The same context is handed to the client, which posts its CommandFailed events
                // to it.
                return new SharedSerialClient(EnsureHostIsRunning(), ConnectionTimeout, _synchronizingObject);
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
                return null;
            }
        }

        private Process EnsureHostIsRunning()
        {
            var hostProcess = GetHostProcess();
            return hostProcess ?? StartHost();
        }

        private static Process GetHostProcess()
        {
            var hostProcesses = Process.GetProcessesByName("SharedSerialHost");

            // Only the first process of each name is checked. The .vshost name is tried when no
            // live SharedSerialHost is found.
            if (hostProcesses.Length == 0 || hostProcesses[0].HasExited)
            {
                hostProcesses = Process.GetProcessesByName("SharedSerialHost.vshost");
            }
            if (hostProcesses.Length == 0 || hostProcesses[0].HasExited) { return null; }
            return hostProcesses[0];
        }

        private static Process StartHost()
        {
            var serviceFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + HostProgramRelativePath;
            if( !File.Exists(serviceFilePath))
            {
                throw new Exception(serviceFilePath + " doesn't exist.");
            }
            Trace.WriteLine("Starting " + serviceFilePath, "Servlink Serial Host Activation");
            var process = Process.Start(serviceFilePath);
            // Waits up to 3000 ms for the new process to become idle. On a timeout it throws, and
            // ActivateHost turns that into a null client.
            if(!process.WaitForInputIdle(ProcessStartTimeout ))
            {
                throw new Exception("Timed out waiting for " + serviceFilePath + " to start.");
            }
            return process;
        }
    }
}
