/*
 * Runs each database scenario twice through xUnit theories: once in the test domain ("local") and
 * once inside the client domain Alice, which starts the server domain first and reaches it over
 * remoting. Each scenario returns a short string or value from inside In, so only plain data comes
 * back across the domain boundary, and the test then compares it with one expected string. Rows
 * are checked directly with SQL through Scalar. Customer names carry the running domain's
 * FriendlyName so that rows written by the two modes stay apart in the one shared database.
 */
using System;
using System.Configuration;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using cyteTra.Common;
using cyteTra.DataDef;
using cyteTra.DM;
using cyteTra.MiddleTier;
using Xunit;

namespace cyteTra.Tests
{
    // Entities against the SQL Server stand-in, with the server in-process ("local") and over
    // remoting ("remote", a client program of its own).
    public class DatabaseTests
    {
        public DatabaseTests()
        {
            // xUnit builds a new instance for every test, so this runs before each one, but
            // StartDatabase returns at once after its first call.
            Domains.StartDatabase();
        }

        static object In(string mode, Func<object> action)
        {
            // Any mode other than "local" sends the action to Alice, whose getter starts the
            // server before the first call. The action runs there and its result is passed back,
            // so actions return strings or numbers rather than entities.
            return mode == "local" ? action() : Domains.Alice.Run(action);
        }

        static object Scalar(string sql)
        {
            // The connection string comes from the configuration of whichever domain calls Scalar,
            // and each call opens and disposes its own connection. It therefore sees only
            // committed work, never rows inside another connection's open transaction.
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.AppSettings["Connection1"]))
            {
                connection.Open();
                // ExecuteScalar returns the first column of the first row as a boxed object, which
                // is why callers pass COUNT(*) results through Convert rather than casting them.
                return new SqlCommand(sql, connection).ExecuteScalar();
            }
        }

        // Established TCP connections to the stand-in's port 14331 (37FB).
        static int OpenConnections()
        {
            return File.ReadAllLines("/proc/net/tcp").Count(line => line.Contains(":37FB 01"));
        }

        /// <summary>
        /// Builds an unsaved order in memory with one line per product. "none" gets quantity 0 and
        /// every other product gets 2; the save-error test uses a zero quantity to make the
        /// database refuse the line.
        /// </summary>
        static IEntityBase NewOrder(string customer, params string[] products)
        {
            IEntityBase order = MTServices.Instance["Order"].CreateNew();
            order.Fields["Customer"].Value = customer;
            // The fixed 10:00 time is the value the date-offset test expects to see shifted.
            order.Fields["OrderDate"].Value = new DateTime(2026, 1, 1, 10, 0, 0);
            foreach (string product in products)
            {
                IEntityBase line = order.Relations["Orders_OrderLines"].Entities.AddNew();
                line.Fields["Product"].Value = product;
                line.Fields["Quantity"].Value = product == "none" ? 0 : 2;
            }
            return order;
        }

        static IEntityBase Find(object orderID)
        {
            // The edit test asserts that this returns null both for a deleted order and for an ID
            // of -1.
            return MTServices.Instance["Order"].GetEntityByID(orderID);
        }

        [Theory, InlineData("local"), InlineData("remote")]
        public void TransactionCommitKeepsAndRollbackDropsTheWork(string mode)
        {
            // The loop's first pass commits and its second rolls back, so the expected counts are
            // 1 and 0.
            Assert.Equal("1 0", In(mode, () =>
            {
                int[] counts = new int[2];
                for (int i = 0; i < 2; i++)
                {
                    ITransaction transaction = new DMClient().GetNewTransaction();
                    IDbCommand command = transaction.Connection.CreateCommand();
                    command.Transaction = transaction.DbTransaction;
                    // The FriendlyName and loop index make each row name unique. In Alice, for
                    // example, the second pass inserts 'tx alice1'.
                    command.CommandText = "INSERT INTO Customers (Name) VALUES ('tx " + AppDomain.CurrentDomain.FriendlyName + i + "')";
                    command.ExecuteNonQuery();
                    // Commit and Rollback are asserted to return null when they succeed.
                    Assert.Null(i == 0 ? transaction.Commit() : transaction.Rollback());
                    counts[i] = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM Customers WHERE Name = 'tx " + AppDomain.CurrentDomain.FriendlyName + i + "'"));
                }
                return counts[0] + " " + counts[1];
            }));
            // A transaction that cannot begin is an error, not a transaction: a program whose
            // ConnectionRef names no connection.
            if (mode != "local")
                return;
            // Path.Combine returns its second argument when that argument is absolute.
            // Domains.Create therefore uses this temp file as it is rather than looking for it in
            // the application folder.
            string config = Path.Combine(Path.GetTempPath(), "cytetra-tests-notx.config");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cyteTra.Tests.dll.config"))
                .Replace("\"ConnectionRef\" value=\"1\"", "\"ConnectionRef\" value=\"9\""));
            Assert.Throws<InvalidOperationException>(() => Domains.Create("notx", config).Run(() => new DMClient().GetNewTransaction()));
        }

        [Theory, InlineData("local"), InlineData("remote")]
        public void CreatedEntityIsInsertedWithItsChildrenAndValidationCancels(string mode)
        {
            // Only the new order's key leaves the domain; the row counts are then read here in the
            // test domain.
            object id = In(mode, () =>
            {
                IEntityBase order = NewOrder("Ann " + AppDomain.CurrentDomain.FriendlyName, "tea", "cake");
                order.Save();
                IEntityBase invalid = NewOrder(null, "tea");
                // Order.OnValidating cancels the save, and the cancellation surfaces as a plain
                // Exception carrying its message.
                Assert.Equal("An order needs a customer", Assert.Throws<Exception>(() => invalid.Save()).Message);
                return order.Fields["OrderID"].Value;
            });
            // The key is a positive int, which shows that the database's key replaced the
            // DataSet's temporary one.
            Assert.True((int)id > 0);
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM OrderLines WHERE OrderID = " + id)));
            // The cancelled save wrote nothing, so no order with a null customer exists.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM Orders WHERE Customer IS NULL")));
        }

        [Theory, InlineData("local"), InlineData("remote")]
        public void LoadedEntityIsEditedSavedAndDeletedWithItsChildren(string mode)
        {
            Assert.Equal("2 1 coffee 0 0", In(mode, () =>
            {
                IEntityBase order = NewOrder("Bea", "tea", "cake");
                order.Save();
                object id = order.Fields["OrderID"].Value;
                IEntityBase loaded = Find(id);
                IEntityCollection lines = loaded.Relations["Orders_OrderLines"].Entities;
                string count = lines.Count.ToString();
                lines[0].Fields["Product"].Value = "coffee";
                // Remove marks the line for deletion on the next save. The later Single() would
                // throw if more than one line were left.
                lines.Remove(lines[1]);
                loaded.Save();
                // A later save visits only the line edited since.
                OrderLine.Saved = 0;
                lines[0].Fields["Quantity"].Value = 3;
                loaded.Save();
                // Saved counts OnSaved calls in this domain, so 1 means only the line whose
                // quantity changed was saved again.
                count += " " + OrderLine.Saved;
                IEntityBase again = Find(id);
                string product = (string)again.Relations["Orders_OrderLines"].Entities.Single().Fields["Product"].Value;
                again.Delete();
                Assert.Null(Find(id));
                Assert.Null(Find(-1));
                return count + " " + product + " " + Scalar("SELECT COUNT(*) FROM OrderLines WHERE OrderID = " + id) + " " + Scalar("SELECT COUNT(*) FROM Orders WHERE OrderID = " + id);
            }));
            // This runs in the test domain for both modes. NoteParamDS names NoteID as its ID but
            // has no such column, so the lookup fails.
            Exception e = Assert.Throws<Exception>(() => MTServices.Instance["Note"].GetEntityByID(1));
            Assert.Contains("does not contain field NoteID", e.Message);
        }

        [Theory, InlineData("local"), InlineData("remote")]
        public void ListIsLoadedEditedAndSavedThroughItsWrapper(string mode)
        {
            // The expected values are: 2 orders found by customer name, the remaining order
            // renamed to Cid2, and 1 order found on reload.
            Assert.Equal("2 Cid2 1", In(mode, () =>
            {
                string name = "Cid " + AppDomain.CurrentDomain.FriendlyName;
                NewOrder(name, "tea").Save();
                NewOrder(name, "cake").Save();
                IEntityManager manager = MTServices.Instance["Order"];
                IEntityBase parameters = manager.Parameters;
                parameters.Fields["Customer"].Value = name;
                IEntityListWrapper list = manager.GetEntities(parameters);
                int count = list.ChildList.Count;
                // After the first order is removed, index 0 holds the other original order; that
                // is the one renamed below and read back after the save.
                list.ChildList.Remove(list.ChildList[0]);
                list.ChildList[0].Fields["Customer"].Value = "Cid2";
                IEntityBase added = list.ChildList.AddNew();
                added.Fields["Customer"].Value = name;
                list.Save();
                // The reload uses the same customer filter, so it finds only the added order: the
                // renamed order no longer matches and the removed one was deleted.
                IEntityListWrapper reloaded = manager.GetEntities(parameters);
                return count + " " + Find(list.ChildList[0].Fields["OrderID"].Value).Fields["Customer"].Value + " " + reloaded.ChildList.Count;
            }));
        }

        [Theory, InlineData("local"), InlineData("remote")]
        public void ExternalChildrenAndReferencesLoadInOneSessionAndCascade(string mode)
        {
            Assert.Equal("Dora Dan 2 Dora-Note 1 0", In(mode, () =>
            {
                IEntityBase customer = MTServices.Instance["Customer"].CreateNew();
                customer.Fields["Name"].Value = "Dora " + AppDomain.CurrentDomain.FriendlyName;
                IEntityBase order = NewOrder("Dora", "tea");
                // The referenced customer is new, so saving the order also inserts the customer
                // and copies its key into the order's CustomerID, as the next assertion checks.
                order.References["Customer"].Entity = customer;
                order.Save();
                object customerID = customer.Fields["CustomerID"].Value;
                Assert.Equal(customerID, order.Fields["CustomerID"].Value);

                IEntityBase author = MTServices.Instance["Customer"].CreateNew();
                author.Fields["Name"].Value = "Dan " + AppDomain.CurrentDomain.FriendlyName;
                IEntityCollection notes = order.Relations["Notes"].Entities;
                notes.AddNew().Fields["Text"].Value = "Dora-Note";
                // The second note gets no text but references a new author, so loaded[0] is the
                // note that carries "Dora-Note".
                notes.AddNew().References["Author"].Entity = author;
                order.Save();

                IEntityManager manager = MTServices.Instance["Order"];
                IEntityBase parameters = manager.Parameters;
                parameters.Fields["OrderID"].Value = order.Fields["OrderID"].Value;
                // GetEntityFull loads the references and the child notes with the order, which the
                // next lines read without further calls.
                IEntityBase full = manager.GetEntityFull(parameters);
                IEntityCollection loaded = full.Relations["Notes"].Entities;
                // Split(' ')[0] drops the domain suffix from each name, leaving "Dora" and "Dan".
                string result = ((string)full.References["Customer"].Entity.Fields["Name"].Value).Split(' ')[0] + " "
                    + ((string)loaded[1].References["Author"].Entity.Fields["Name"].Value).Split(' ')[0] + " "
                    + loaded.Count + " " + loaded[0].Fields["Text"].Value;
                object authorID = author.Fields["CustomerID"].Value;
                // After the delete the order's customer row remains (count 1) and the author row
                // is gone (count 0). This follows Note's Author reference, which is declared with
                // PersistenceOptions.All.
                full.Delete();
                return result + " " + Scalar("SELECT COUNT(*) FROM Customers WHERE CustomerID = " + customerID)
                    + " " + Scalar("SELECT COUNT(*) FROM Customers WHERE CustomerID = " + authorID);
            }));
        }

        [Theory, InlineData("local"), InlineData("remote")]
        public void BusinessClassesRunOnTheServer(string mode)
        {
            Assert.Equal("Acme A customer needs a name", In(mode, () =>
            {
                IEntityBase customer = MTServices.Instance["Customer"].CreateNew();
                customer.Fields["Name"].Value = "  Acme" + AppDomain.CurrentDomain.FriendlyName + "  ";
                customer.Save();
                // Reads the name back from the database, which holds it after CustomerBO trimmed
                // it while saving.
                string saved = (string)MTServices.Instance["Customer"].GetEntityByID(customer.Fields["CustomerID"].Value).Fields["Name"].Value;
                customer.Fields["Name"].Value = " ";
                string refused = Assert.Throws<Exception>(() => customer.Save()).Message;
                // The first four characters are "Acme" only because the leading spaces were
                // trimmed; untrimmed, they would be two spaces and "Ac".
                return saved.Substring(0, 4) + " " + refused;
            }));
        }

        [Theory, InlineData("local"), InlineData("remote")]
        public void DatesMoveByTheClientsOffsetFromTheServers(string mode)
        {
            // The order was saved with 10:00 at the server's offset. When the client offset is set
            // five hours ahead of it, the load returns 05:00 and the entity is not marked as
            // changed by that shift.
            Assert.Equal("05:00 True", In(mode, () =>
            {
                IEntityBase order = NewOrder("Eve");
                order.Save();
                TimeSpan server = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                // The server's current UTC offset plus five hours becomes the client offset that
                // the middle tier reads from this call-context slot.
                CallContext.SetData("ContextData", new ContextData(server.Add(TimeSpan.FromHours(5))));
                try
                {
                    IEntityManager manager = MTServices.Instance["Order"];
                    IEntityBase parameters = manager.Parameters;
                    parameters.Fields["OrderID"].Value = order.Fields["OrderID"].Value;
                    IEntityBase loaded = manager.GetEntity(parameters);
                    return ((DateTime)loaded.Fields["OrderDate"].Value).ToString("HH:mm") + " " + !loaded.IsChanged;
                }
                finally
                {
                    // Freeing the slot keeps later calls in the same domain from loading dates
                    // with the shifted offset.
                    CallContext.FreeNamedDataSlot("ContextData");
                }
            }));
        }

        [Theory, InlineData("local"), InlineData("remote")]
        public void SaveErrorsStopAtTheFirstOrComeTogether(string mode)
        {
            // The expected values are: the first error's first word, whether the order's key came
            // back, and the bulk error count with the first two words of the single distinct
            // message.
            Assert.Equal("CHECK True 3 FOREIGN KEY", In(mode, () =>
            {
                // The lines carry quantities 2, 0 and 0; only the first error is reported, because
                // this entity has no bulk error reporting.
                IEntityBase order = NewOrder("Fay", "tea", "none", "none");
                SqlException first = Assert.Throws<SqlException>(() => order.Save());
                // A failed save closes the connections it opened.
                int open = OpenConnections();
                for (int i = 0; i < 3; i++)
                    Assert.Throws<SqlException>(() => NewOrder("Fay", "none").Save());
                // The connection count taken after the first failure must be unchanged after three
                // more failing saves.
                Assert.Equal(open, OpenConnections());
                // Items come before their shipment by the save order, so each fails alone.
                IEntityBase shipment = MTServices.Instance["Shipment"].CreateNew();
                // ShipmentNo is the primary key and has no auto-increment. The name's length gives
                // each domain its own number, provided the names differ in length.
                shipment.Fields["ShipmentNo"].Value = AppDomain.CurrentDomain.FriendlyName.Length;
                shipment.Fields["Destination"].Value = "Oslo";
                for (int i = 0; i < 3; i++)
                    shipment.Relations["Shipments_Items"].Entities.AddNew().Fields["Quantity"].Value = 1;
                BulkErrorSqlException bulk = Assert.Throws<BulkErrorSqlException>(() => shipment.Save());
                // The order row was written before its line failed: its key came back.
                return first.Message.Split(' ')[0] + " " + ((int)order.Fields["OrderID"].Value > 0) + " "
                    + bulk.Errors.Count + " " + bulk.Errors.Distinct().Single().Split(' ')[0] + " " + bulk.Errors[0].Split(' ')[1];
            }));
        }
    }
}
