/*
 * Sends service telemetry through the Application Insights SDK. The constructor installs a
 * disk-buffered server channel on the process-wide active configuration and builds a client tagged
 * with hashed user and device identifiers and host details from HostComputer. SharedConnectionUsed
 * then records an event, and UnhandledException records an exception with the current thread's
 * name. Dispose flushes and waits so queued items can leave before the process ends.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Obtanix.Servlink.Serial
{
    public class ApplicationInsightsTelemetry : ITelemetry
    {
        private readonly TelemetryClient _telemetryClient;

        public ApplicationInsightsTelemetry()
        {
            var serverTelemetryChannel = new ServerTelemetryChannel();
            // Buffered telemetry is kept under the common application data folder, which is shared
            // by all users of the machine.
            serverTelemetryChannel.StorageFolder = 
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + "\\Obtanix\\Servlink Serial Service";
    

            serverTelemetryChannel.Initialize(Microsoft.ApplicationInsights.Extensibility.TelemetryConfiguration.Active);
            if (System.Diagnostics.Debugger.IsAttached)
            {
                serverTelemetryChannel.DeveloperMode = true; // Set DeveloperMode to true to enable flushing
            }

            // Replacing the channel on the active configuration affects every TelemetryClient that
            // uses it, including the one created next with no arguments.
            Microsoft.ApplicationInsights.Extensibility.TelemetryConfiguration.Active.TelemetryChannel = serverTelemetryChannel;

            _telemetryClient = new TelemetryClient();

            // The user ID is the first four bytes of SHA-256 over "user.machine", read as an Int32
            // and written as hex without padding: 0x00000abc becomes "abc", and a negative value
            // gives eight digits.
            _telemetryClient.Context.User.Id = BitConverter.ToInt32(
                 System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.UserName + "." + Environment.MachineName)), 0).ToString("x");

            // A new GUID for each instance gives every service run its own session.
            _telemetryClient.Context.Session.Id = Guid.NewGuid().ToString();
            _telemetryClient.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
            _telemetryClient.Context.Device.Model = HostComputer.GetOemName() + " " + HostComputer.GetDeviceModel();
            _telemetryClient.Context.GlobalProperties.Add("Shared Serial Service Version", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());
            _telemetryClient.Context.GlobalProperties.Add("Language", System.Globalization.CultureInfo.InstalledUICulture.EnglishName);
            _telemetryClient.Context.GlobalProperties.Add("Screen Resolution", HostComputer.GetScreenResolution());
            _telemetryClient.Context.GlobalProperties.Add("DPI", HostComputer.GetDPI());
            _telemetryClient.Context.GlobalProperties.Add("Device ID", HostComputer.GetUniqueHardwareIDString(System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))));

            _telemetryClient.Flush();
        }


        public void Dispose()
        {
            _telemetryClient.Flush();
            Thread.Sleep(1000); // allow for first AI transmission
        }

        public void SharedConnectionUsed()
        {
            _telemetryClient.TrackEvent("Shared Connection Used");
        }

        public void UnhandledException(Exception e)
        {
            // Thread.Name can be null for unnamed threads, in which case the property carries no
            // name.
            _telemetryClient.TrackException(e, new Dictionary<string, string> { 
                { "Thread", Thread.CurrentThread.Name } 
            });
        }
  
    }
 
}
