/*
 * Checks the server program over TCP remoting, with each client running in its own application
 * domain from Domains. The lambdas given to Run execute inside that domain and their results
 * return to the test. A fresh DMClient in a domain acts in the session signed in earlier there, so
 * a session belongs to the domain, not to the client object. Exceptions raised inside Run reach
 * the test with their type and message intact. Sessions opened in a test are signed out before it
 * ends.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using cyteTra.Common;
using cyteTra.DM;
using cyteTra.MiddleTier;
using Xunit;

namespace cyteTra.Tests
{
    // Sessions over remoting against the server program: alice and bob are two client programs.
    public class RemoteSessionTests
    {
        const string Url = "tcp://127.0.0.1:18086/DMServer";

        static ID Document(int number)
        {
            DataSet ds = new OrderDS();
            return new ID(ds.Tables[0].Rows.Add(number));
        }

        static IDMServer Server()
        {
            // Activator.GetObject only builds a proxy; the server is first contacted on the
            // proxy's first method call.
            return (IDMServer)Activator.GetObject(typeof(IDMServer), Url);
        }

        [Fact]
        public void ServerProgramListensAndPublishesDMServer()
        {
            Domains.StartServer();
            using (TcpClient client = new TcpClient())
                client.Connect("127.0.0.1", 18086);
            Assert.IsType<string>(Domains.Bob.Run(() => Server().GetInfo()));
        }

        [Fact]
        public void SignInHoldsASessionThatPingsUntilSignOut()
        {
            Assert.Equal("alice True", Domains.Alice.Run(() =>
            {
                DMClient client = new DMClient();
                ManualResetEvent pinged = new ManualResetEvent(false);
                bool connected = false;
                client.ConnectionStatusChanged += (s, args) => { connected = args.IsConnected; pinged.Set(); };
                client.Login("alice", "alice-secret");
                // This waits up to ten seconds for the first status change, so connected holds the
                // ping result; the result is built before Logout.
                pinged.WaitOne(10000);
                string result = client.UserName + " " + connected;
                client.Logout();
                return result;
            }));
            Assert.Equal("bob", Domains.Bob.Run(() =>
            {
                DMClient client = new DMClient();
                client.Login(new Hashtable { { "UserName", "bob" }, { "Password", "bob-secret" } });
                client.CheckPermission("Read");
                // A proxy made directly in the domain reports the same user name as the client's
                // session.
                string name = Server().UserName;
                client.Logout();
                return name;
            }));
            // A wrong password fails inside the domain, and the server's message reaches the test.
            Exception e = Assert.ThrowsAny<Exception>(() => Domains.Bob.Run(() => { new DMClient().Login("bob", "wrong"); return null; }));
            Assert.Contains("Invalid username or password", e.Message);
        }

        [Fact]
        public void LiveUserCannotSignInTwice()
        {
            Domains.Alice.Run(() => { new DMClient().Login("alice", "alice-secret"); return null; });
            // The first session is still open, so the second domain's sign-in for the same user is
            // refused.
            Exception e = Assert.ThrowsAny<Exception>(() => Domains.Bob.Run(() => { new DMClient().Login("alice", "alice-secret"); return null; }));
            Assert.Contains("already logged in", e.Message);
            // A fresh client in the first domain ends that domain's session.
            Domains.Alice.Run(() => { new DMClient().Logout(); return null; });
        }

        [Fact]
        public void LockedDocumentIsRefusedToAnotherSessionUntilUnlocked()
        {
            Domains.Alice.Run(() => { DMClient c = new DMClient(); c.Login("alice", "alice-secret"); c.LockDoc("Order", Document(7)); return null; });
            Domains.Bob.Run(() => { new DMClient().Login("bob", "bob-secret"); return null; });
            DocumentLockedException locked = Assert.Throws<DocumentLockedException>(() => Domains.Bob.Run(() => { new DMClient().LockDoc("Order", Document(7)); return null; }));
            Assert.Contains("alice", locked.Message);
            // Only the holder's unlock counts.
            Domains.Bob.Run(() => { DMClient c = new DMClient(); c.UnlockDoc("Order", Document(7)); c.LockDoc("Order", Document(8)); return null; });
            // The earlier unlock from the other session was ignored, so document 7 stays locked,
            // while document 8 is held separately.
            Assert.Throws<DocumentLockedException>(() => Domains.Bob.Run(() => { new DMClient().LockDoc("Order", Document(7)); return null; }));
            Domains.Alice.Run(() => { new DMClient().UnlockDoc("Order", Document(7)); return null; });
            Domains.Bob.Run(() => { new DMClient().LockDoc("Order", Document(7)); return null; });

            // Who is on: both users, bob with his two documents.
            string info = (string)Domains.Alice.Run(() => Server().GetInfo());
            Assert.Contains("alice\t", info);
            Assert.Contains("Order\t7", info);
            // The DataSet passed by ref already holds the Users and Docs tables, joined by a
            // relation on USER_NAME, and the server fills them with rows.
            DataSet users = (DataSet)Domains.Alice.Run(() =>
            {
                DataSet ds = new DataSet();
                DataTable dtUsers = ds.Tables.Add("Users");
                dtUsers.Columns.Add("USER_NAME", typeof(string));
                dtUsers.Columns.Add("LOGIN_TIME", typeof(DateTime));
                dtUsers.Columns.Add("OPEN_DOCS", typeof(int));
                DataTable dtDocs = ds.Tables.Add("Docs");
                dtDocs.Columns.Add("USER_NAME", typeof(string));
                dtDocs.Columns.Add("DOC_ENTITY_ID", typeof(string));
                dtDocs.Columns.Add("DOC_ID", typeof(string));
                ds.Relations.Add(dtUsers.Columns[0], dtDocs.Columns[0]);
                Server().FillUsersDataSet(ref ds);
                return ds;
            });
            DataRow bob = users.Tables[0].Select("USER_NAME = 'bob'").Single();
            // OPEN_DOCS counts the two documents, 7 and 8, held by the second user.
            Assert.Equal(2, bob["OPEN_DOCS"]);
            // Child rows are sorted before comparing because their order is not fixed.
            Assert.Equal(new[] { "7", "8" }, bob.GetChildRows(users.Relations[0]).Select(d => d["DOC_ID"].ToString()).OrderBy(d => d));
            Domains.Alice.Run(() => { new DMClient().Logout(); return null; });
            Domains.Bob.Run(() => { new DMClient().Logout(); return null; });
        }

        [Fact]
        public void PermissionIsAnsweredForTheSessionAndUsersAndRolesForTheDirectory()
        {
            string result = (string)Domains.Alice.Run(() =>
            {
                DMClient client = new DMClient();
                client.Login("alice", "alice-secret");
                bool permitted = client.CheckPermission("Orders.Edit");
                string ou = Server().UserOU;
                string users = string.Join(",", client.GetAllUsers().Select(u => u.UserName + ":" + u.OU));
                string roles = string.Join(",", client.GetAllRoles().Select(r => r.RoleName));
                client.Logout();
                return permitted + " " + ou + " " + users + " " + roles;
            });
            // The expected string is the permission result, the unit, each user with their unit,
            // and then the role names, as built in the lambda above.
            Assert.Equal("True Sales alice:Sales,bob:Support,carol:Sales Administrators,Clerks", result);
        }
    }
}
