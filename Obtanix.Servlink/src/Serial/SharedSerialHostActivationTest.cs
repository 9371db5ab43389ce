/*
 * Tests SharedSerialHostActivation's synchronous and asynchronous paths in isolation by using
 * TypeMock to replace Process lookup and start, File.Exists, DateTime.Now and
 * SharedSerialClient.Create. FakeHostProcess makes the host look present, and FakeClientProxy
 * hands out a faked client whose Open either runs a supplied delegate or blocks until the test
 * releases it. Freezing or jumping the faked clock decides whether activation keeps retrying
 * failed opens or gives up. The async tests step the fake's Open handshake from the test thread
 * while activation runs elsewhere.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using NUnit.Framework;
using System.IO;
using TypeMock.ArrangeActAssert;

namespace Obtanix.Servlink.Serial {
   [TestFixture]
   [Isolated]
   [Timeout(35000)]
   public class SharedSerialHostActivationTest {
      [Test]
      public void ActivateHostSync_HostProgramDoesNotExist() {
         // No running host, no program file and a throwing Process.Start together leave activation
         // nothing to connect to, so it must return null without ever creating a client.
         Isolate.WhenCalled(() => Process.GetProcessesByName(string.Empty)).WillReturn(new Process[0]);
         Isolate.WhenCalled(() => File.Exists(string.Empty)).WillReturn(false);
         Isolate.WhenCalled(() => Process.Start(string.Empty)).WillThrow(new FileNotFoundException("Starting a non-existent program"));

         var clientCreateCalled = false;
         Isolate.WhenCalled(() => SharedSerialClient.Create(null, default(TimeSpan))).DoInstead(c => {
            clientCreateCalled = true;
            throw new Exception();
         });
         var result = SharedSerialHostActivation.ActivateHostSync(null);
         Assert.False(clientCreateCalled, "SharedSerialClient.Create called");
         Assert.That(result, Is.Null, "invalid return value");
      }

      [Test]
      public void ActivateHostSync() {
         FakeHostProcess();
         var now = DateTime.Now;
         // The clock is frozen, so the activation deadline cannot pass while opens are being
         // retried.
         Isolate.WhenCalled(() => DateTime.Now).DoInstead(c => now);
         
         var openCallCount = 0;
         var fakeClient = new FakeClientProxy(state => 
         {
            // Call 1 throws, call 2 throws and call 3 returns Opened, so activation succeeds only
            // if it retries after EndpointNotFoundException at least twice.
            if(++openCallCount < 3) {
               throw new EndpointNotFoundException();
            }
            return CommunicationState.Opened;
         });

         var activationResult = SharedSerialHostActivation.ActivateHostSync(null);
         // SameAs works because Create is faked to return the fake's Client instance.
         Assert.That(activationResult, Is.SameAs(fakeClient.Client), "Shared serial host not created.");
      }

      [Test]
      public void ActivateHostSync_Timeout() {
         FakeHostProcess();
         var now = DateTime.Now;
         Isolate.WhenCalled(() => DateTime.Now).DoInstead(c => now);

         var openCallCount = 0;
         var fakeClient = new FakeClientProxy(state => {
            // On the third Open the clock jumps to DateTime.MaxValue before the throw, so the next
            // deadline check sees the time as expired and activation returns null.
            if (++openCallCount > 2) {
               now = DateTime.MaxValue;
            }
            throw new EndpointNotFoundException();
         });

         var activationResult = SharedSerialHostActivation.ActivateHostSync(null);
         Assert.That(activationResult, Is.Null, "activation result.");
      }

      [Test]
      public void ActivateHostAsync() {
         // With the clock pinned at MinValue, one failed open is followed by a successful one, and
         // the success callback must receive the fake client.
         VerifyAsyncActivation(() => DateTime.MinValue,
            fakeClient => {
               fakeClient.AssertOpening();
               fakeClient.FailOpen();
               fakeClient.AssertOpening();
               fakeClient.FinishOpen();
            },
            (fakeClient, activationResult) => Assert.That(activationResult, Is.SameAs(fakeClient.Client), "activation result.")
         );
      }

      [Test]
      public void ActivateHostAsync_Fails() {
         var now = DateTime.MinValue;

         VerifyAsyncActivation(() => now,
            fakeClient => {
               fakeClient.AssertOpening();
               fakeClient.FailOpen();
               fakeClient.AssertOpening();
               // The clock is moved past any deadline before the second failure is released, so
               // activation stops retrying, aborts the proxy and reports failure.
               now = DateTime.MaxValue;
               fakeClient.FailOpen();
            },
            (fakeClient, activationResult) => {
               Assert.IsTrue(fakeClient.AbortCalled, "client proxy should get aborted");
               Assert.That(activationResult, Is.Null, "activation result.");
            }
         );
      }

      /// <summary>
      /// Starts async activation and lets simulate drive the fake client on the test thread. It
      /// then waits up to 10 seconds for either callback to set the event. activationResult stays
      /// null unless onSuccess ran.
      /// </summary>
      private void VerifyAsyncActivation(Func<DateTime> getNow, Action<FakeClientProxy> simulate, Action<FakeClientProxy, SharedSerialClient> assertOutcome) {
         FakeHostProcess();

         var fakeClient = new FakeClientProxy();

         // getNow is evaluated on every DateTime.Now call, so later changes to a captured
         // variable, such as now in ActivateHostAsync_Fails, take effect mid-test.
         Isolate.WhenCalled(() => DateTime.Now).DoInstead(call => getNow());

         var activationFinished = new ManualResetEventSlim();
         SharedSerialClient activationResult = null;
         Action<SharedSerialClient> onSuccess = client => {
            activationResult = client;
            activationFinished.Set();
         };
         Action activationOnFailure = () => activationFinished.Set();

         SharedSerialHostActivation.ActivateHostAsync(null, onSuccess, activationOnFailure);

         simulate(fakeClient);

         Assert.True(activationFinished.Wait(TimeSpan.FromSeconds(10)), "Activation did not finish");
         assertOutcome(fakeClient, activationResult);
      }

      /// <summary>
      /// Makes the host look installed and running: one process with HasExited false, an existing
      /// file, and a Process.Start that returns null instead of launching anything.
      /// </summary>
      private static void FakeHostProcess() {
         var process = Isolate.Fake.Instance<Process>();
         Isolate.WhenCalled(() => process.HasExited).WillReturn(false);
         Isolate.WhenCalled(() => Process.GetProcessesByName(string.Empty)).WillReturn(new[] { process });
         Isolate.WhenCalled(() => File.Exists(string.Empty)).WillReturn(true);
         Isolate.WhenCalled(() => Process.Start(string.Empty)).WillReturn(null);
      }

      /// <summary>
      /// Wraps a faked SharedSerialClient whose State reads from _clientState, whose Abort marks
      /// the state Faulted, and which Create is routed to return.
      /// </summary>
      class FakeClientProxy {
         public SharedSerialClient Client = Isolate.Fake.Instance<SharedSerialClient>();

         CommunicationState _clientState = CommunicationState.Created;
         /// <summary>
         /// clientOpenCalled and returnFromClientOpen form a handshake: Open signals the first,
         /// then blocks on the second until FinishOpen or FailOpen releases it.
         /// </summary>
         readonly ManualResetEventSlim clientOpenCalled = new ManualResetEventSlim();
         readonly ManualResetEventSlim returnFromClientOpen = new ManualResetEventSlim();

         public FakeClientProxy() {
            Isolate.WhenCalled(() => Client.State).DoInstead(c => _clientState);
            Isolate.WhenCalled(() => Client.Abort()).DoInstead(call => { 
               AbortCalled = true;
               _clientState = CommunicationState.Faulted;
            });
            // The state is set to Opening before signalling. After release, the reset rearms the
            // gate for the next Open, and a Faulted state set by FailOpen or Abort turns into
            // EndpointNotFoundException.
            Isolate.WhenCalled(() => Client.Open()).DoInstead(c => {
               _clientState = CommunicationState.Opening;
               clientOpenCalled.Set();
               returnFromClientOpen.Wait();
               returnFromClientOpen.Reset();
               if(_clientState == CommunicationState.Faulted) {
                  throw new EndpointNotFoundException();
               }
            });

            Isolate.WhenCalled(() => SharedSerialClient.Create(default(string), default(TimeSpan))).WillReturn(Client);
         }


         /// <summary>
         /// Non-blocking variant for the sync tests: onOpen gets the current state and returns the
         /// new one, or throws to simulate a failed open.
         /// </summary>
         public FakeClientProxy(Func<CommunicationState, CommunicationState> onOpen) {
            Isolate.WhenCalled(() => Client.State).DoInstead(c => _clientState);
            Isolate.WhenCalled(() => Client.Abort()).DoInstead(call => {
               AbortCalled = true;
               _clientState = CommunicationState.Faulted;
            });
            Isolate.WhenCalled(() => Client.Open())
                   .DoInstead(c => _clientState = onOpen(_clientState));
            Isolate.WhenCalled(() => SharedSerialClient.Create(default(string), default(TimeSpan))).WillReturn(Client);
         }

         public bool AbortCalled { get; private set; }

         /// <summary>
         /// Fails if Open is not entered within 10 seconds. The reset makes the next AssertOpening
         /// wait for a fresh Open call.
         /// </summary>
         public void AssertOpening() {
            Assert.True(clientOpenCalled.Wait(TimeSpan.FromSeconds(10)), "client proxy not opened");
            clientOpenCalled.Reset();
         }

         public void FinishOpen() {
            ReturnFromOpen(CommunicationState.Opened);
         }

         public void FailOpen() {
            ReturnFromOpen(CommunicationState.Faulted);
         }

         /// <summary>
         /// The state is written before Set so the blocked Open reads the new value when it wakes.
         /// </summary>
         void ReturnFromOpen(CommunicationState clientState) {
            _clientState = clientState;
            returnFromClientOpen.Set();
         }
      }
   }
}
