/*
 * Describes the shop's order, customer and payment entities as DataSets whose attributes give each
 * entity's name, main table and parameter dataset, plus the order's reference and external
 * children. OrderDS holds two tables joined by the Orders_OrderLines DataRelation, so lines travel
 * inside the order's dataset. The customer and the payments are separate entities, tied to the
 * order by CustomerID and OrderID through the Reference and ChildEntity attributes. Each entity's
 * parameter dataset has a Parameters table whose columns are the values a lookup can filter on.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using cyteTra.MiddleTier;

namespace Shop
{
    // A shop's entities: orders with their lines (a DataRelation), the customer an order references,
    // and the payments of an order (another entity, as external children).
    public class ShopModuleManager : AbstractMTModuleManager
    {
    }

    /// <summary>
    /// The entity name, main table and relation names here are the strings clients look up, such as
    /// MTServices.Instance["Order"] and References["Customer"], so they must stay in step.
    /// </summary>
    [EntityName("Order"), MainDataTable("Orders"), Parameters(typeof(OrderParamDS))]
    [Reference("Customer", "Customer", "CustomerID", "Order", "CustomerID")]
    [ChildEntity("Payments", "Payment", "OrderID", "Order", "OrderID")]
    [Serializable]
    public class OrderDS : DataSet
    {
        public OrderDS()
        {
            DataTable orders = Tables.Add("Orders");
            DataColumn id = orders.Columns.Add("OrderID", typeof(int));
            // With the default seed and step of a DataTable, new rows are numbered 0, 1, 2 and so
            // on in memory.
            id.AutoIncrement = true;
            orders.PrimaryKey = new DataColumn[] { id };
            orders.Columns.Add("CustomerID", typeof(int));
            orders.Columns.Add("OrderDate", typeof(DateTime));
            DataTable lines = Tables.Add("OrderLines");
            DataColumn lineID = lines.Columns.Add("LineID", typeof(int));
            lineID.AutoIncrement = true;
            lines.PrimaryKey = new DataColumn[] { lineID };
            lines.Columns.Add("OrderID", typeof(int));
            lines.Columns.Add("Product", typeof(string));
            lines.Columns.Add("Quantity", typeof(int));
            lines.Columns.Add("Price", typeof(decimal));
            // Adding the relation also creates a foreign key from OrderLines.OrderID to
            // Orders.OrderID whose default rules cascade, so changing or deleting an order row
            // changes or deletes its lines in this dataset.
            Relations.Add("Orders_OrderLines", id, lines.Columns["OrderID"]);
        }

        /// <summary>
        /// Deserialization calls this constructor; without it, a serialized OrderDS cannot be
        /// rebuilt.
        /// </summary>
        protected OrderDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class OrderParamDS : DataSet
    {
        public OrderParamDS()
        {
            // The client fills OrderID to load one order in full and CustomerID to list a
            // customer's orders.
            DataTable parameters = Tables.Add("Parameters");
            parameters.Columns.Add("OrderID", typeof(int));
            parameters.Columns.Add("CustomerID", typeof(int));
        }

        protected OrderParamDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [EntityName("Customer"), MainDataTable("Customers"), Parameters(typeof(CustomerParamDS))]
    [Serializable]
    public class CustomerDS : DataSet
    {
        public CustomerDS()
        {
            DataTable customers = Tables.Add("Customers");
            DataColumn id = customers.Columns.Add("CustomerID", typeof(int));
            id.AutoIncrement = true;
            customers.PrimaryKey = new DataColumn[] { id };
            customers.Columns.Add("Name", typeof(string));
            customers.Columns.Add("City", typeof(string));
        }

        protected CustomerDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class CustomerParamDS : DataSet
    {
        public CustomerParamDS()
        {
            // Customers can be looked up only by CustomerID.
            Tables.Add("Parameters").Columns.Add("CustomerID", typeof(int));
        }

        protected CustomerParamDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [EntityName("Payment"), MainDataTable("Payments"), Parameters(typeof(PaymentParamDS))]
    [Serializable]
    public class PaymentDS : DataSet
    {
        public PaymentDS()
        {
            DataTable payments = Tables.Add("Payments");
            DataColumn id = payments.Columns.Add("PaymentID", typeof(int));
            id.AutoIncrement = true;
            payments.PrimaryKey = new DataColumn[] { id };
            // OrderID names the owning order, matching the ChildEntity attribute on OrderDS.
            payments.Columns.Add("OrderID", typeof(int));
            payments.Columns.Add("Amount", typeof(decimal));
        }

        protected PaymentDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class PaymentParamDS : DataSet
    {
        public PaymentParamDS()
        {
            // Payments are looked up by the order they belong to.
            Tables.Add("Parameters").Columns.Add("OrderID", typeof(int));
        }

        protected PaymentParamDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
