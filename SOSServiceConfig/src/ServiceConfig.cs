/*
 * Reads and writes the two registry settings that decide how SOS runs. The first is the
 * LocalService value under its COM AppId in HKCR, which names a Windows service to host the
 * server. The second is that service's Start value under HKLM. A ServiceController is used only to
 * read status and start type. Every member catches its own exceptions, traces them and falls back
 * to false, "<unknown>" or doing nothing, so callers never see a failure.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

using Microsoft.Win32;

namespace SOSServiceConfig
{
   public static class ServiceConfig
   {
      public static readonly Guid GUID = new Guid("4C4417A9-291D-45fd-9562-34FF299FF0E3");
      public static readonly string SOS_SERVICE_NAME = "Obtanix SOS Service";

      /// <summary>
      /// The triple braces become literal braces around the GUID, giving
      /// AppId\{4c4417a9-291d-45fd-9562-34ff299ff0e3}, since Guid.ToString writes the hex in lower
      /// case.
      /// </summary>
      private static readonly string APPID_KEY_NAME = $@"AppId\{{{GUID}}}";
      /// <summary>
      /// This and HKLM_SERVICE_KEY_NAME are full paths used only in trace messages.
      /// </summary>
      private static readonly string HKCR_APPID_KEY_NAME = $@"{Registry.ClassesRoot.Name}\{APPID_KEY_NAME}";
      private static readonly string SERVICE_KEY_NAME = $@"SYSTEM\CurrentControlSet\Services\{SOS_SERVICE_NAME}";
      private static readonly string HKLM_SERVICE_KEY_NAME = $@"{Registry.LocalMachine.Name}\{SERVICE_KEY_NAME}";

      private const string LOCAL_SERVICE = "LocalService";
      private const string START = "Start";

      public const string SOS1 = "SOS";
      public const string SOS2 = "SOS2";
      public const string SOS = "SOS";

      /// <summary>
      /// StartPending sets runAsService and Running sets serviceInstanceAlreadyRunning. Any other
      /// status, or an exception such as the service not being installed, leaves both false.
      /// </summary>
      public static void EvaluateServiceContext(out bool runAsService, out bool serviceInstanceAlreadyRunning)
      {
         runAsService = false;
         serviceInstanceAlreadyRunning = false;
         try
         {
            using (var serviceController = new ServiceController(SOS_SERVICE_NAME))
            {
               if (serviceController.Status == ServiceControllerStatus.StartPending)
               {
                  runAsService = true;
               }
               if (serviceController.Status == ServiceControllerStatus.Running)
               {
                  serviceInstanceAlreadyRunning = true;
               }
            }
         }
         catch (Exception ex)
         {
            Trace.WriteLine($"EstablishServiceStartRequested exception: {ex.Message}");
         }
      }

      /// <summary>
      /// Provides the current configuration of SOS, stored in an HKCR key.
      /// </summary>
      public static bool IsRegisteredAsService
      {
         get
         {
            try
            {
               using (var appidKey = Registry.ClassesRoot.OpenSubKey(APPID_KEY_NAME))
               {
                  if (appidKey == null)
                  {
                     return false;
                  }

                  // Counts as registered only when the value is a string exactly equal to the
                  // service name; a missing value or any other name means desktop.
                  if ((appidKey.GetValue(LOCAL_SERVICE) as string) == SOS_SERVICE_NAME)
                  {
                     return true;
                  }
               }
            }
            catch (Exception ex)
            {
               Trace.WriteLine($"Failed to access registry value '{LOCAL_SERVICE}' in key '{HKCR_APPID_KEY_NAME}':\n{ex.Message}");
            }

            return false;
         }
      }

      /// <summary>
      /// Modifies the AppId key so that SOS is no longer run as a desktop application by UAC,
      /// but rather as a service.
      /// </summary>
      public static void RegisterLocalService()
      {
         try
         {
            // If the AppId key is absent or can't be opened for writing, the resulting exception
            // is traced and nothing changes.
            using (var appidKey = Registry.ClassesRoot.OpenSubKey(APPID_KEY_NAME, true))
            {
               appidKey.SetValue(LOCAL_SERVICE, SOS_SERVICE_NAME);
            }
         }
         catch (Exception ex)
         {
            Trace.WriteLine($"Failed to set registry value '{LOCAL_SERVICE}' in key '{HKCR_APPID_KEY_NAME}' for running as service:\n{ex}");
         }
      }

      /// <summary>
      /// Modifies the AppId key so that SOS is run as a desktop application by UAC.
      /// </summary>
      public static void UnregisterLocalService()
      {
         try
         {
            using (var appidKey = Registry.ClassesRoot.OpenSubKey(APPID_KEY_NAME, true))
            {
               // DeleteValue throws when the value is absent, so unregistering twice only traces an
               // error and leaves the key unchanged.
               appidKey.DeleteValue(LOCAL_SERVICE);
            }
         }
         catch (Exception ex)
         {
            Trace.WriteLine($"Failed to remove registry value '{LOCAL_SERVICE}' from key '{HKCR_APPID_KEY_NAME}' for running as desktop application:\n{ex.Message}\nTry running SOS as administrator");
         }
      }

      public static string StartMode
      {
         get
         {
            try
            {
               using (var serviceController = new ServiceController(SOS_SERVICE_NAME))
               {
                  // Returned as the enum name, e.g. "Automatic"; the form parses this text back
                  // into the enum.
                  return serviceController.StartType.ToString();
               }
            }
            catch (Exception ex)
            {
               Trace.WriteLine($"ServiceControllerStartType failed:\n{ex}");
            }

            return "<unknown>";
         }
      }

      public static void SetStartMode(ServiceStartMode startMode)
      {
         try
         {
            // Writes the Start DWORD in the registry rather than going through the service
            // manager. ServiceStartMode values match the registry's codes, so Automatic is written
            // as 2 and Manual as 3.
            using (var serviceKey = Registry.LocalMachine.OpenSubKey(SERVICE_KEY_NAME, true))
            {
               serviceKey.SetValue(START, (int)startMode);
            }
         }
         catch (Exception ex)
         {
            Trace.WriteLine($"Failed to set registry value '{START}' in key '{HKLM_SERVICE_KEY_NAME}' to '{startMode}':\n{ex}");
         }
      }
   }
}
