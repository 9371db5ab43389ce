/*
 * Stand-in for the Windows service manager (System.ServiceProcess), which Mono does not implement:
 * only the members SOSServiceConfig calls. A service is installed when its key exists under
 * HKLM\SYSTEM\CurrentControlSet\Services, its start type is that key's Start value, and its status
 * is kept in the key's Status value (absent means Stopped), so a later run sees it too.
 */
using Microsoft.Win32;

namespace System.ServiceProcess
{
   public enum ServiceControllerStatus
   {
      Stopped = 1,
      StartPending = 2,
      Running = 4
   }

   public enum ServiceStartMode
   {
      Boot = 0,
      System = 1,
      Automatic = 2,
      Manual = 3,
      Disabled = 4
   }

   public class ServiceController : IDisposable
   {
      private const string STATUS = "Status";

      private readonly string _serviceName;
      private ServiceControllerStatus? _status;

      public ServiceController(string name)
      {
         _serviceName = name;
      }

      /// <summary>
      /// Read once and kept until Refresh, as the real controller does.
      /// </summary>
      public ServiceControllerStatus Status
      {
         get
         {
            if (_status == null)
            {
               using (var serviceKey = OpenServiceKey(false))
               {
                  _status = (ServiceControllerStatus)(int)serviceKey.GetValue(STATUS, (int)ServiceControllerStatus.Stopped);
               }
            }

            return _status.Value;
         }
      }

      public ServiceStartMode StartType
      {
         get
         {
            using (var serviceKey = OpenServiceKey(false))
            {
               return (ServiceStartMode)(int)serviceKey.GetValue("Start");
            }
         }
      }

      public void Start()
      {
         if (StartType == ServiceStartMode.Disabled)
         {
            throw new InvalidOperationException($"Cannot start service {_serviceName} on computer '.'. The service is disabled.");
         }

         SetStatus(ServiceControllerStatus.Running);
      }

      public void Stop()
      {
         Refresh();
         if (Status == ServiceControllerStatus.Stopped)
         {
            throw new InvalidOperationException($"Cannot stop {_serviceName} service on computer '.'. The service has not been started.");
         }

         SetStatus(ServiceControllerStatus.Stopped);
      }

      public void Refresh()
      {
         _status = null;
      }

      public void Dispose()
      {
      }

      private void SetStatus(ServiceControllerStatus status)
      {
         using (var serviceKey = OpenServiceKey(true))
         {
            serviceKey.SetValue(STATUS, (int)status);
         }
      }

      private RegistryKey OpenServiceKey(bool writable)
      {
         var serviceKey = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{_serviceName}", writable);
         if (serviceKey == null)
         {
            throw new InvalidOperationException($"Service {_serviceName} was not found on computer '.'.");
         }

         return serviceKey;
      }
   }
}
