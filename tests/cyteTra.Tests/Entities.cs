/*
 * Declares, through attributes and DataSet constructors, the entities used by the database tests:
 * each constructor builds the tables, keys and relations, and the attributes name the entity, its
 * main table, its parameter DataSet, its client and business classes, and its references and child
 * entities. Order has lines, a Customer reference and Note children. Customer has a server
 * business class, Note has an Author reference, and Shipment saves its items first and collects
 * errors together. Country rows are served from memory by a persistence manager, and RushOrder
 * builds on Order through the shared OrderID key.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using cyteTra.Common;
using cyteTra.MiddleTier;

namespace cyteTra.Tests
{
    // The tests' business assembly: entity DataSets, their classes and the module manager that
    // App.config names.
    public class TestModuleManager : AbstractMTModuleManager
    {
    }

    /// <summary>
    /// The tests rely on the Customer reference copying a saved customer's key into
    /// Orders.CustomerID, and on Notes being loaded by OrderID.
    /// </summary>
    [EntityName("Order"), MainDataTable("Orders"), Parameters(typeof(OrderParamDS))]
    [COClass(typeof(Order)), COClass("OrderLines", typeof(OrderLine))]
    [Reference("Customer", "Customer", "CustomerID", "Order", "CustomerID")]
    [ChildEntity("Notes", "Note", "OrderID", "Order", "OrderID")]
    [Serializable]
    public class OrderDS : DataSet
    {
        public OrderDS()
        {
            DataTable orders = Tables.Add("Orders");
            DataColumn id = orders.Columns.Add("OrderID", typeof(int));
            // New rows get temporary keys counting up from the AutoIncrement seed, 0 by default;
            // after a save the tests find the positive key that the database assigned.
            id.AutoIncrement = true;
            orders.PrimaryKey = new DataColumn[] { id };
            orders.Columns.Add("Customer", typeof(string));
            orders.Columns.Add("OrderDate", typeof(DateTime));
            orders.Columns.Add("CustomerID", typeof(int));
            DataTable lines = Tables.Add("OrderLines");
            DataColumn lineID = lines.Columns.Add("LineID", typeof(int));
            lineID.AutoIncrement = true;
            lines.PrimaryKey = new DataColumn[] { lineID };
            lines.Columns.Add("OrderID", typeof(int));
            lines.Columns.Add("Product", typeof(string));
            lines.Columns.Add("Quantity", typeof(int));
            // DataSet relations add a foreign-key constraint that cascades key updates by default,
            // so lines follow their order when its temporary key is replaced. Tests reach it
            // through its name, "Orders_OrderLines".
            Relations.Add("Orders_OrderLines", id, lines.Columns["OrderID"]);
        }

        /// <summary>
        /// The serialization constructor rebuilds the DataSet from its serialized form, which
        /// Serializable needs when entities pass between domains.
        /// </summary>
        protected OrderDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class OrderParamDS : DataSet
    {
        public OrderParamDS()
        {
            // These columns are the filter fields that manager.Parameters exposes: the tests set
            // OrderID to load one order and Customer to load a list.
            DataTable parameters = Tables.Add("Parameters");
            parameters.Columns.Add("OrderID", typeof(int));
            parameters.Columns.Add("Customer", typeof(string));
        }

        protected OrderParamDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    public class Order : EntityBase
    {
        protected override void OnValidating(CancelMessageEventArgs cea)
        {
            // A test that sets the customer to null gets this message, so an unset customer
            // compares equal to DBNull.Value here.
            if (Fields["Customer"].Value == DBNull.Value)
            {
                cea.Cancel = true;
                cea.Message = "An order needs a customer";
            }
        }
    }

    public class OrderLine : EntityBase
    {
        /// <summary>
        /// The counter is static, so each application domain has its own. The edit test resets it
        /// and reads it back within one domain.
        /// </summary>
        public static int Saved;

        protected override void OnSaved()
        {
            Saved++;
        }
    }

    [EntityName("Customer"), MainDataTable("Customers"), Parameters(typeof(CustomerParamDS)), BOClass(typeof(CustomerBO))]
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
        }

        protected CustomerDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class CustomerParamDS : DataSet
    {
        public CustomerParamDS()
        {
            Tables.Add("Parameters").Columns.Add("CustomerID", typeof(int));
        }

        protected CustomerParamDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    // The server's business class of a customer: it runs where the server saves.
    public class CustomerBO : EntityBase
    {
        protected override void OnValidating(CancelMessageEventArgs cea)
        {
            // State is checked first because a deleted DataRow throws on access to its current
            // values. Deleted customers therefore skip the name check, as when a note's author is
            // deleted by cascade.
            if (State != EntityState.Deleted && ((string)Fields["Name"].Value).Trim() == "")
            {
                cea.Cancel = true;
                cea.Message = "A customer needs a name";
            }
        }

        protected override void OnSaving()
        {
            // For example, "  Acme…  " is stored as "Acme…", which is what the business-class test
            // reads back.
            if (State != EntityState.Deleted)
                Fields["Name"].Value = ((string)Fields["Name"].Value).Trim();
        }
    }

    /// <summary>
    /// With PersistenceOptions.All, deleting a note also deletes its author, which the cascade test
    /// checks as a count of 0.
    /// </summary>
    [EntityName("Note"), MainDataTable("Notes"), Parameters(typeof(NoteParamDS))]
    [Reference("Author", "Customer", "CustomerID", "CustomerID", "Note", "AuthorID", PersistenceOptions.All)]
    [Serializable]
    public class NoteDS : DataSet
    {
        public NoteDS()
        {
            DataTable notes = Tables.Add("Notes");
            DataColumn id = notes.Columns.Add("NoteID", typeof(int));
            id.AutoIncrement = true;
            notes.PrimaryKey = new DataColumn[] { id };
            notes.Columns.Add("OrderID", typeof(int));
            notes.Columns.Add("Text", typeof(string));
            notes.Columns.Add("AuthorID", typeof(int));
        }

        protected NoteDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The ID column is named NoteID here, yet the parameters table below has only OrderID, which
    /// is the failure the edit test expects.
    /// </summary>
    [IDName("NoteID")]
    [Serializable]
    public class NoteParamDS : DataSet
    {
        public NoteParamDS()
        {
            Tables.Add("Parameters").Columns.Add("OrderID", typeof(int));
        }

        protected NoteParamDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    // Saved in the order the attribute gives, every row tried and the errors reported together.
    [EntityName("Shipment"), MainDataTable("Shipments"), DataSetSaveOrder("ShipmentItems,Shipments"), BulkErrorReporting]
    [Serializable]
    public class ShipmentDS : DataSet
    {
        public ShipmentDS()
        {
            DataTable shipments = Tables.Add("Shipments");
            DataColumn id = shipments.Columns.Add("ShipmentNo", typeof(int));
            // The key defaults to 0 instead of counting up, so callers must set a distinct
            // ShipmentNo themselves.
            id.DefaultValue = 0;
            shipments.PrimaryKey = new DataColumn[] { id };
            shipments.Columns.Add("Destination", typeof(string));
            DataTable items = Tables.Add("ShipmentItems");
            DataColumn itemID = items.Columns.Add("ItemID", typeof(int));
            itemID.AutoIncrement = true;
            items.PrimaryKey = new DataColumn[] { itemID };
            items.Columns.Add("ShipmentNo", typeof(int));
            items.Columns.Add("Quantity", typeof(int));
            // Items are saved before shipments, so each item insert meets the foreign key while
            // its shipment row does not yet exist. That yields three identical errors, reported
            // together.
            Relations.Add("Shipments_Items", id, items.Columns["ShipmentNo"]);
        }

        protected ShipmentDS(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    // Read-only: the rows come from a client persistence manager.
    [EntityName("Country"), MainDataTable("Countries"), PersistenceManager(typeof(CountryList))]
    [Serializable]
    public class CountryDS : DataSet
    {
        public CountryDS()
        {
            DataTable countries = Tables.Add("Countries");
            // The country code string is the key column, and the rows come from CountryList rather
            // than from a database table.
            countries.PrimaryKey = new DataColumn[] { countries.Columns.Add("Code", typeof(string)) };
            countries.Columns.Add("Name", typeof(string));
        }
    }

    public class CountryList : ClientPersistenceManager
    {
        protected override DataSet OnGetData()
        {
            CountryDS ds = new CountryDS();
            ds.Tables[0].Rows.Add("DE", "Germany");
            ds.Tables[0].Rows.Add("FR", "France");
            // AcceptChanges marks both rows as unchanged, so they do not count as new rows waiting
            // to be inserted.
            ds.AcceptChanges();
            return ds;
        }
    }

    // Derived from Order.
    [EntityName("RushOrder"), MainDataTable("RushOrders"), BaseEntity("Order", "OrderID", "OrderID")]
    [Serializable]
    public class RushOrderDS : DataSet
    {
        public RushOrderDS()
        {
            DataTable rush = Tables.Add("RushOrders");
            // RushOrders uses OrderID, the key it shares with Order, as its own primary key,
            // matching the key pair in the BaseEntity attribute.
            rush.PrimaryKey = new DataColumn[] { rush.Columns.Add("OrderID", typeof(int)) };
            rush.Columns.Add("Deadline", typeof(DateTime));
        }
    }
}
