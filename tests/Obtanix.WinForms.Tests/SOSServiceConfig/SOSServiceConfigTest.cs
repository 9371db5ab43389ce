/*
 * Drives the service configuration program against a private copy of a registry directory, through
 * its static ServiceConfig calls, its command-line entry point and its main form. SetUp copies the
 * directory and TearDown deletes it. Each Run points MONO_REGISTRY_PATH at the copy, executes a
 * delegate in a new AppDomain, and collects the space-joined string the delegate stored there.
 * Expected strings give the registration flag, start mode and service status in that order, as
 * State formats them.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using SOSServiceConfig;

namespace Obtanix.WinForms.Tests.SOSServiceConfig
{
   /// <summary>
   /// Mono reads MONO_REGISTRY_PATH once per AppDomain, so each run below is a fresh AppDomain over
   /// the test's own copy of stubs/registry: HKCR AppId without LocalService, service Start=3.
   /// </summary>
   [TestFixture]
   public class SOSServiceConfigTest
   {
      private string _registry;

      [SetUp]
      public void CopyRegistry()
      {
         _registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
         var source = Path.Combine(TestContext.CurrentContext.TestDirectory, "registry");
         foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
         {
            // Substring keeps the path below the source directory, leading separator included, so
            // appending it to the temp root rebuilds the same tree.
            var target = _registry + file.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
         }
      }

      [TearDown]
      public void DeleteRegistry()
      {
         Directory.Delete(_registry, true);
      }

      /// <summary>
      /// Runs body in a new AppDomain over the registry copy and returns the text it passed to Result.
      /// </summary>
      private string Run(CrossAppDomainDelegate body)
      {
         // Must be set before CreateDomain so the new domain picks up this test's copy and not an
         // earlier one.
         Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _registry);
         // Reusing the current setup information lets the new domain load the same test and
         // program assemblies.
         var domain = AppDomain.CreateDomain(_registry, null, AppDomain.CurrentDomain.SetupInformation);
         try
         {
            domain.DoCallBack(body);
            // Only a string crosses back: the delegate stores it under "result" in the child
            // domain, and it is read here before the domain is unloaded.
            return (string)domain.GetData("result");
         }
         finally
         {
            // Unloading in finally also runs when the body throws, so no domain outlives its run.
            AppDomain.Unload(domain);
         }
      }

      private static void Result(params object[] values)
      {
         AppDomain.CurrentDomain.SetData("result", string.Join(" ", values));
      }

      private static string State()
      {
         using (var serviceController = new ServiceController(ServiceConfig.SOS_SERVICE_NAME))
         {
            return $"{ServiceConfig.IsRegisteredAsService} {ServiceConfig.StartMode} {serviceController.Status}";
         }
      }

      private static void Execute(string argument)
      {
         // Runs the program's entry point inside the current per-run domain, with the single
         // switch as its only argument.
         AppDomain.CurrentDomain.ExecuteAssembly(typeof(ServiceConfig).Assembly.Location, new[] { argument });
      }

      [Test]
      public void RegisterThenUnregisterAsService()
      {
         Assert.AreEqual("False True False", Run(() =>
         {
            var before = ServiceConfig.IsRegisteredAsService;
            ServiceConfig.RegisterLocalService();
            var registered = ServiceConfig.IsRegisteredAsService;
            ServiceConfig.UnregisterLocalService();
            Result(before, registered, ServiceConfig.IsRegisteredAsService);
         }));
      }

      [Test]
      public void SetStartModeThenStartMode()
      {
         Assert.AreEqual("Manual Disabled", Run(() =>
         {
            var before = ServiceConfig.StartMode;
            ServiceConfig.SetStartMode(ServiceStartMode.Disabled);
            Result(before, ServiceConfig.StartMode);
         }));
      }

      [Test]
      public void StartServiceThenStopServiceSwitches()
      {
         // Each Run is a new domain over the same registry copy, so the second call sees the state
         // the first one left.
         Assert.AreEqual("True Automatic Running", Run(() => { Execute("/startService"); Result(State()); }));
         Assert.AreEqual("False Manual Stopped", Run(() => { Execute("/stopService"); Result(State()); }));
      }

      [Test]
      public void StopServiceOfAStoppedServiceStillSwitchesToDesktop()
      {
         // Registered with Automatic start but never started, /stopService must still unregister
         // the service and reset the mode to Manual.
         Assert.AreEqual("False Manual Stopped", Run(() =>
         {
            ServiceConfig.RegisterLocalService();
            ServiceConfig.SetStartMode(ServiceStartMode.Automatic);
            Execute("/stopService");
            Result(State());
         }));
      }

      private static void Tick()
      {
         // Pumps window messages for 0.7 s so the form's tick-driven refresh has time to run.
         var end = DateTime.Now.AddSeconds(0.7);
         while (DateTime.Now < end)
         {
            Application.DoEvents();
            Thread.Sleep(10);
         }
      }

      private static string Labels(Form form)
      {
         return string.Join(", ", form.Controls.OfType<Label>().Select(label => label.Text));
      }

      [Test]
      public void FormShowsStateOnTickAndButtonsChangeIt()
      {
         Assert.AreEqual("StartMode: Manual, Service status: Stopped, Registered for desktop | True Automatic Running | "
            + "StartMode: Automatic, Service status: Running, Registered as service", Run(() =>
         {
            using (var form = new MainForm())
            {
               form.Show();
               Tick();
               var before = Labels(form);
               // Keyed by button text, so two buttons with the same caption would make
               // ToDictionary throw.
               var buttons = form.Controls.OfType<Button>().ToDictionary(button => button.Text);
               buttons["Register as service"].PerformClick();
               form.Controls.OfType<ComboBox>().Single().SelectedItem = "Automatic";
               buttons["Set Start mode"].PerformClick();
               buttons["Start service"].PerformClick();
               // State is read right after the clicks, while the labels are read only after
               // another Tick has refreshed them.
               var state = State();
               Tick();
               Result(before, "|", state, "|", Labels(form));
            }
         }));
      }
   }
}
