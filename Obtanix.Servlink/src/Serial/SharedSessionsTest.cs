/*
 * Tests SharedSessions, which hands one Session per port name to several users and tracks which
 * user owns it. Each test swaps the next Session the class constructs for a Typemock fake, so
 * AddSessionUser returns that fake and the test can stub PortName or verify Dispose on it. The
 * cases cover a first user becoming owner through both the baud-rate and phone-number overloads,
 * and a second user getting the same session without ownership. They also cover the session being
 * disposed when its only user leaves, and ownership passing to the remaining user when the owner
 * is removed.
 */
using NUnit.Framework;
using TypeMock.ArrangeActAssert;

namespace Obtanix.Servlink.Serial
{
    /// <summary>
    /// Typemock clears NextInstance swaps after each test, so a swap left unused cannot hand a fake
    /// to the next test.
    /// </summary>
    [TestFixture]
    [Isolated]
    public sealed class SharedSessionsTest
    {
        SharedSessions _sharedSessions;

        [SetUp]
        public void Setup()
        {
            _sharedSessions = new SharedSessions();
        }

        [TearDown]
        public void TearDown()
        {
            _sharedSessions = null;
        }

        [Test]
        public void TestAddSessionUserSerialPort()
        {
            var isOwner = false;

            var fakeSession = Isolate.Fake.Instance<Session>();
            // The swap covers only the next Session constructed, which is the one AddSessionUser
            // creates for this new port.
            Isolate.Swap.NextInstance<Session>().With(fakeSession);

            // Add is the owner
            var actual = _sharedSessions.AddSessionUser("Port", new int[]{}, out isOwner, () => { });

            Assert.NotNull(actual, "Session was null");
            Assert.IsTrue(isOwner, "IsOwner was not changed");
        }

        [Test]
        public void TestAddSessionUserModem()
        {
            var isOwner = false;

            // The phone-number overload is held to the same rule as the baud-rate one: the first
            // user of a line becomes its owner.
            var fakeSession = Isolate.Fake.Instance<Session>();
            Isolate.Swap.NextInstance<Session>().With(fakeSession);

            // Add is the owner
            var actual = _sharedSessions.AddSessionUser("Line", "555-0100", out isOwner, () => { });

            Assert.NotNull(actual, "Session was null");
            Assert.IsTrue(isOwner, "IsOwner was not changed");
        }

        [Test]
        public void TestAddUserExistingSession()
        {
            const string portName = "Port";
            var baudRates = new int[] { };
            var isOwner = false;

            var fakeSession = Isolate.Fake.Instance<Session>();
            Isolate.Swap.NextInstance<Session>().With(fakeSession);

            // Add is the owner
            var actual = _sharedSessions.AddSessionUser(portName, baudRates, out isOwner, () => { });

            Assert.NotNull(actual, "Session was null");
            Assert.IsTrue(isOwner, "IsOwner was not changed");

            // Add isn't the owner
            Assert.AreEqual(actual, _sharedSessions.AddSessionUser(portName, baudRates, out isOwner, () => { }));
            // The second call overwrote isOwner, so false here describes the second user only.
            Assert.IsFalse(isOwner, "IsOwner was not changed");
        }

        [Test]
        public void TestRemoveSessionUser()
        {
            const string portName = "Port";
            var isOwner = false;

            var session = Isolate.Fake.Instance<Session>();
            Isolate.Swap.NextInstance<Session>().With(session);
            // Stubbing PortName makes the fake report the same name the session is added under.
            Isolate.WhenCalled(() => session.PortName).DoInstead(
                c =>
                {
                    return portName;
                });

            // Add an owner so remove will dispose.
            var actual = _sharedSessions.AddSessionUser(portName, new int[] { }, out isOwner, OwnershipAcquired);
            // The same OwnershipAcquired method group is passed to add and remove; delegates
            // compare equal when target and method match, so both calls name the same user.
            _sharedSessions.RemoveSessionUser(actual, OwnershipAcquired);

            // With the only user gone, the session must be disposed.
            Isolate.Verify.WasCalledWithExactArguments(() => session.Dispose());
        }

        [Test]
        public void TestRemoveSessionUserTransferOwner()
        {
            const string portName = "Port";
            var baudRates = new int[] { };
            var isOwner = false;

            var session = Isolate.Fake.Instance<Session>();
            Isolate.Swap.NextInstance<Session>().With(session);
            Isolate.WhenCalled(() => session.PortName).DoInstead(
                c =>
                {
                    return portName;
                });

            // Add an owner.
            var actual = _sharedSessions.AddSessionUser(portName, baudRates, out isOwner, OwnershipAcquired);
            Assert.IsTrue(isOwner, "IsOwner was not changed");

            bool ownershipAcquiredCalled = false;
            // The local function captures ownershipAcquiredCalled, so the test can see whether
            // SharedSessions invoked this user's callback.
            void OwnershipAcquired2()
            {
                ownershipAcquiredCalled = true;
            }
             
            // Add isn't the owner
            Assert.AreEqual(actual, _sharedSessions.AddSessionUser(portName, baudRates, out isOwner, OwnershipAcquired2));
            Assert.IsFalse(isOwner, "IsOwner was not changed");

            // Remove the owner and transfer ownership
            _sharedSessions.RemoveSessionUser(actual, OwnershipAcquired);
            // Removing the owner must invoke the callback of the remaining user,
            // OwnershipAcquired2.
            Assert.IsTrue(ownershipAcquiredCalled, "Ownership was not transferred");
        }

        [Test]
        public void TestRemoveSessionUserInvalidSession()
        {
            const string portName = "Port";
            var isOwner = false;

            var session = Isolate.Fake.Instance<Session>();
            Isolate.Swap.NextInstance<Session>().With(session);
            Isolate.WhenCalled(() => session.PortName).DoInstead(
                c =>
                {
                    // PortName differs from the name the session was added under, yet removing its
                    // only user is still expected to dispose it.
                    return "WrongPort";
                });

            // Add is an owner.
            var actual = _sharedSessions.AddSessionUser(portName, new int[] { }, out isOwner, OwnershipAcquired);
            _sharedSessions.RemoveSessionUser(actual, OwnershipAcquired);

            Isolate.Verify.WasCalledWithExactArguments(() => session.Dispose());
        }

        [Test]
        public void TestRemoveSessionUserDontTransferOwner()
        {
            const string portName = "Port";
            var baudRates = new int[] { };
            var isOwner = false;

            var session = Isolate.Fake.Instance<Session>();
            Isolate.Swap.NextInstance<Session>().With(session);
            Isolate.WhenCalled(() => session.PortName).DoInstead(
                c =>
                {
                    return portName;
                });

            // Add the owner.
            bool ownershipAcquiredCalled = false;
            void OwnershipAcquired2()
            {
                ownershipAcquiredCalled = true;
            }

            // The first user registers OwnershipAcquired2 and so becomes owner; the second user
            // registers OwnershipAcquired.
            var actual = _sharedSessions.AddSessionUser(portName, baudRates, out isOwner, OwnershipAcquired2);

            // Add isn't the owner
            Assert.AreEqual(actual, _sharedSessions.AddSessionUser(portName, baudRates, out isOwner, OwnershipAcquired));

            // Remove the owner, but don't transfer ownership
            _sharedSessions.RemoveSessionUser(actual, OwnershipAcquired);
            // The removal names OwnershipAcquired, the callback of the user that did not own the
            // session, so the owner's OwnershipAcquired2 must not be called.
            Assert.IsFalse(ownershipAcquiredCalled, "Ownership was transferred");
        }

        /// <summary>
        /// Empty callback shared by several tests; as a method group it converts to equal delegates
        /// each time, unlike the separate () =&gt; { } lambdas.
        /// </summary>
        void OwnershipAcquired()
        {
        }
    }
}
