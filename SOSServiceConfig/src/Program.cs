/*
 * Entry point that runs only with administrator rights, then either opens the configuration window
 * or, given a switch, reconfigures the service unattended and exits. /startService waits for extra
 * SOS processes to end, registers the service, sets it to start automatically and starts it.
 * /stopService does the reverse in the opposite order. Failures on the unattended path are only
 * traced, so the process exits normally either way.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;

namespace SOSServiceConfig
{
   internal static class Program
   {
      public const string CAPTION = "SOSServiceConfig";

      /// <summary>
      /// True only when the current token holds the Administrators role; under UAC an unelevated
      /// admin account answers false.
      /// </summary>
      private static bool IsRunningAsAdministrator
      {
         get
         {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);

            return principal.IsInRole(WindowsBuiltInRole.Administrator);
         }
      }

      /// <summary>
      /// Counts running processes whose name, without extension, equals ServiceConfig.SOS, from a
      /// fresh snapshot on each read.
      /// </summary>
      private static int NumSOSProcesses
      {
         get
         {
            var processes = Process.GetProcesses();

            var ret = 0;
            foreach (var process in processes)
            {
               // Mono reads the name on demand and throws for a process that has exited since the
               // snapshot; such a process is not counted.
               try
               {
                  if (process.ProcessName == ServiceConfig.SOS)
                  {
                     ret++;
                  }
               }
               catch (InvalidOperationException)
               {
               }
            }

            return ret;
         }
      }

      /// <summary>
      /// The main entry point for the application.
      /// </summary>
      [STAThread]
      private static void Main(string[] arguments)
      {
         Application.EnableVisualStyles();
         // Mono's GDI text path draws nothing in the bordered AutoSize labels, so Mono keeps GDI+.
         Application.SetCompatibleTextRenderingDefault(Type.GetType("Mono.Runtime") != null);

         if (IsRunningAsAdministrator)
         {
            // With no switch the window opens; any switch goes to handleArguments, where an
            // unrecognised one does nothing.
            if (arguments.Length == 0)
            {
               Application.Run(new MainForm());
            }
            else
            {
               handleArguments(arguments);
            }
         }
         else
         {
            var msg = "SOS Service Configurator needs to be run as an administrator    \n\nAborting...";
            MessageBox.Show(msg, CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
         }
      }

      private static void handleArguments(string[] arguments)
      {
         // Only the first argument is examined; any others are ignored.
         switch (arguments[0])
         {
            case "/startService":
            {
               var numSecondsWaited = 0;

               // Waits, for at most 60 seconds, until no more than one SOS process is running
               // before starting as a service.
               do
               {
                  // Standard polling interval and timeout.
                  Thread.Sleep(1000);
                  // Sleeping before the check means at least one second always passes; after 60
                  // passes the setup goes ahead even if more than one process remains.
                  numSecondsWaited++;
               }
               while (numSecondsWaited < 60 && NumSOSProcesses > 1);

               // Start is still attempted if these registry writes fail, because they only trace
               // their errors.
               ServiceConfig.RegisterLocalService();
               ServiceConfig.SetStartMode(ServiceStartMode.Automatic);

               using (var serviceController = new ServiceController(ServiceConfig.SOS_SERVICE_NAME))
               {
                  try
                  {
                     serviceController.Start();
                  }
                  catch (Exception ex)
                  {
                     Trace.WriteLine($"startService Exception:\n{ex}");
                  }
               }

               break;
            }
            case "/stopService":
            {
               using (var serviceController = new ServiceController(ServiceConfig.SOS_SERVICE_NAME))
               {
                  try
                  {
                     // The service is stopped before it is unregistered. A stop failure, such as
                     // the service already being stopped, is traced, and the switch to desktop
                     // still goes ahead.
                     serviceController.Stop();
                  }
                  catch (Exception ex)
                  {
                     Trace.WriteLine($"stopService Exception:\n{ex}");
                  }
               }
               ServiceConfig.UnregisterLocalService(); // reenable UAC
               ServiceConfig.SetStartMode(ServiceStartMode.Manual);

               break;
            }
         }
      }
   }
}
