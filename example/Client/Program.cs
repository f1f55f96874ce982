/*
 * Runs one order through its whole life against the entity managers: it signs in a DMClient
 * session, builds a customer and an order with two lines and a payment, and saves the order. It
 * then locks the order, reloads it through its parameters, changes a line, adds another and saves
 * again, before listing the customer's orders. Last, it deletes the order, releases the lock and
 * signs out. AddLine and Print both walk the Orders_OrderLines relation that OrderDS declares, so
 * renaming that DataRelation breaks both.
 */
using System;
using cyteTra.DM;
using cyteTra.MiddleTier;

namespace Shop.Client
{
    // Signs in to the server program that DefaultServer names, then creates, loads, edits, saves and
    // deletes an order with its lines, its customer and a payment.
    public static class Program
    {
        public static void Main(string[] args)
        {
            DMClient session = new DMClient();
            // The first two arguments give the user name and password; any that are missing fall
            // back to built-in values.
            session.Login(args.Length > 0 ? args[0] : "alice", args.Length > 1 ? args[1] : "alice-secret");
            Console.WriteLine("Signed in as " + session.UserName);

            IEntityBase customer = MTServices.Instance["Customer"].CreateNew();
            customer.Fields["Name"].Value = "Tea House";
            customer.Fields["City"].Value = "Leeds";
            IEntityBase order = MTServices.Instance["Order"].CreateNew();
            order.Fields["OrderDate"].Value = DateTime.Today;
            order.References["Customer"].Entity = customer;
            AddLine(order, "Green tea", 2, 3.50m);
            AddLine(order, "Scone", 1, 2.25m);
            // Payments are a separate entity declared as a child of Order, yet they are reached
            // through Relations just like the lines in the order's own dataset.
            order.Relations["Payments"].Entities.AddNew().Fields["Amount"].Value = 9.25m;
            order.Save();
            // OrderID is an AutoIncrement key, so it is read only after Save; every later lookup
            // and the final check use this value.
            object orderID = order.Fields["OrderID"].Value;
            Console.WriteLine("Created order " + orderID + " for customer " + customer.Fields["CustomerID"].Value);

            // The order is locked before it is reloaded and edited, and unlocked only after the
            // delete; the same order.ID pairs LockDoc with UnlockDoc.
            session.LockDoc("Order", order.ID);
            IEntityManager orders = MTServices.Instance["Order"];
            IEntityBase parameters = orders.Parameters;
            // The parameter row follows OrderParamDS, whose columns are OrderID and CustomerID;
            // here only OrderID is set, to load this one order.
            parameters.Fields["OrderID"].Value = orderID;
            IEntityBase loaded = orders.GetEntityFull(parameters);
            Print(loaded);

            IEntityCollection lines = loaded.Relations["Orders_OrderLines"].Entities;
            // Indexing position 0 needs the reloaded order to have at least one line, or this
            // throws.
            lines[0].Fields["Quantity"].Value = 3;
            AddLine(loaded, "Lemon cake", 1, 2.75m);
            loaded.Save();
            Console.WriteLine("Edited and saved");
            Print(orders.GetEntityByID(orderID));

            parameters = orders.Parameters;
            parameters.Fields["CustomerID"].Value = customer.Fields["CustomerID"].Value;
            Console.WriteLine("Orders of the customer: " + orders.GetEntities(parameters).ChildList.Count);

            loaded.Delete();
            session.UnlockDoc("Order", order.ID);
            // Prints True only if the deleted order can still be found by its ID.
            Console.WriteLine("Deleted order " + orderID + "; found again: " + (orders.GetEntityByID(orderID) != null));
            session.Logout();
        }

        /// <summary>
        /// Adds a new line to the order's Orders_OrderLines collection; it is only in memory until
        /// the order is saved, as Main does after each batch of AddLine calls.
        /// </summary>
        static void AddLine(IEntityBase order, string product, int quantity, decimal price)
        {
            IEntityBase line = order.Relations["Orders_OrderLines"].Entities.AddNew();
            line.Fields["Product"].Value = product;
            line.Fields["Quantity"].Value = quantity;
            line.Fields["Price"].Value = price;
        }

        static void Print(IEntityBase order)
        {
            // The customer is read through the reference, so the order must have its Customer
            // reference set or this throws a null dereference.
            Console.WriteLine("Order " + order.Fields["OrderID"].Value + " of " + order.References["Customer"].Entity.Fields["Name"].Value);
            foreach (IEntityBase line in order.Relations["Orders_OrderLines"].Entities)
                Console.WriteLine("  " + line.Fields["Quantity"].Value + " x " + line.Fields["Product"].Value + " at " + line.Fields["Price"].Value);
            foreach (IEntityBase payment in order.Relations["Payments"].Entities)
                Console.WriteLine("  paid " + payment.Fields["Amount"].Value);
        }
    }
}
