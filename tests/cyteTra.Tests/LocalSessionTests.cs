/*
 * Runs the session server inside the test process and drives it both directly and through
 * DMClient, covering sign-in, refused passwords, duplicate sessions, locks and sign-out. Each
 * direct server call acts for the session whose number Use has stored as ContextData in the call
 * context. Age rewrites a session's last-activity time in the server's private static user table,
 * so timeouts can be tested without waiting. Because that table is static, all tests share it, and
 * Dispose signs out two of the users and frees the context slot after each test.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Threading.Tasks;
using cyteTra.Common;
using cyteTra.DM;
using cyteTra.MiddleTier;
using Xunit;

namespace cyteTra.Tests
{
    // The session server in-process (DefaultServer local): the client program's own path, and the
    // rules of sessions and locks with two sessions side by side.
    public class LocalSessionTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own server object, but the sessions live in static state.
        /// </summary>
        readonly DMServer server = new DMServer();

        static ID Document(int number)
        {
            // A document key is built from a one-column Order row holding only the number, so
            // equal numbers give equal IDs.
            return new ID(new OrderDS().Tables[0].Rows.Add(number));
        }

        static void Use(int sessionID)
        {
            CallContext.SetData("ContextData", new ContextData(sessionID));
        }

        // Moves a session's last sign of life past the document timeout.
        static void Age(int sessionID)
        {
            Hashtable users = (Hashtable)typeof(DMServer).GetField("hInt2UserInfo", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            object user = users[sessionID];
            // The time is set DMServer.TIMEOUTDOC plus five seconds in the past, which puts the
            // session just beyond the timeout.
            user.GetType().GetField("tTime").SetValue(user, DateTime.Now.AddSeconds(-DMServer.TIMEOUTDOC - 5));
        }

        public void Dispose()
        {
            server.Logout("alice");
            server.Logout("bob");
            CallContext.FreeNamedDataSlot("ContextData");
        }

        [Fact]
        public void InProcessClientSignsInLocksAndAsksTheServer()
        {
            DMClient client = new DMClient();
            Thread ping = null;
            ManualResetEvent pinged = new ManualResetEvent(false);
            // The handler records the thread that raises the status change; the test joins that
            // thread later to see the ping end.
            client.ConnectionStatusChanged += (s, args) => { ping = Thread.CurrentThread; pinged.Set(); };
            client.Login("carol", "carol-secret");
            Assert.True(pinged.WaitOne(10000));
            Assert.Equal("carol", client.UserName);
            client.LockDoc("Order", Document(3));
            // GetInfo lists each lock as the entity name and the key, separated by a tab.
            Assert.Contains("Order\t3", server.GetInfo());
            Assert.True(client.CheckPermission("Orders.Edit"));
            Assert.Equal("Sales", server.UserOU);
            // Three users come back from the directory.
            Assert.Equal(3, client.GetAllUsers().Length);
            client.Logout();
            Assert.DoesNotContain("carol", server.GetInfo());
            // The client keeps the answer it had; the server now refuses the ended session.
            Assert.True(client.CheckPermission("Orders.Edit"));
            Assert.False(server.CheckPermission("Orders.Edit"));
            // The ping thread ends with the session, and another user can sign in.
            Assert.True(ping.Join(5000));
            client.Login("bob", "bob-secret");
            Assert.Equal("bob", client.UserName);
            Assert.Contains("bob\t", server.GetInfo());
            client.Logout();
        }

        [Fact]
        public void UsersSignInAndOutAtTheSameTime()
        {
            // Each user signs in and out 500 times while the others do the same, so concurrent
            // changes to the shared session table must finish without an exception.
            Action<string> churn = user => { for (int i = 0; i < 500; i++) { server.Login(user, user + "-secret"); server.Logout(user); } };
            Parallel.Invoke(() => churn("alice"), () => churn("bob"), () => churn("carol"));
        }

        [Fact]
        public void WrongPasswordAndUnknownUserAreRefused()
        {
            Assert.Contains("Invalid username or password", Assert.Throws<Exception>(() => server.Login("alice", "alice")).Message);
            // Sign-in with a Hashtable of credentials also refuses an unknown user.
            Assert.Throws<Exception>(() => server.Login(new Hashtable { { "UserName", "dave" }, { "Password", "x" } }));
        }

        [Fact]
        public void LiveUserIsRefusedASecondSessionUntilTheFirstTimesOut()
        {
            int first = server.Login("alice", "alice-secret");
            Assert.Contains("already logged in", Assert.Throws<Exception>(() => server.Login("alice", "alice-secret")).Message);
            Age(first);
            // Once the first session is aged it no longer blocks, and the second sign-in gets a
            // different session number.
            int second = server.Login("alice", "alice-secret");
            Assert.NotEqual(first, second);
            Use(first);
            // The aged first session now counts as ended.
            Assert.False(server.IsLoggedIn);
        }

        [Fact]
        public void LockOfAnotherSessionHoldsUntilThatSessionTimesOut()
        {
            int alice = server.Login("alice", "alice-secret");
            int bob = server.Login("bob", "bob-secret");
            Use(alice);
            server.LockDoc("Order", Document(5));
            Use(bob);
            Assert.Throws<DocumentLockedException>(() => server.LockDoc("Order", Document(5)));
            // The unlock with the only-mine flag is ignored, because the lock belongs to the other
            // session.
            server.UnlockDoc("Order", Document(5), true);
            Assert.Throws<DocumentLockedException>(() => server.LockDoc("Order", Document(5)));
            Age(alice);
            // After its holder has timed out, the lock can be taken over.
            server.LockDoc("Order", Document(5));
            Use(alice);
            server.Ping();
            // Ping refreshes the first session, but the lock now belongs to the second, so the
            // first is refused.
            Assert.Throws<DocumentLockedException>(() => server.LockDoc("Order", Document(5)));
            // Without the only-mine flag another session's lock is released.
            server.UnlockDoc("Order", Document(5), false);
            server.LockDoc("Order", Document(5));
        }
    }
}
