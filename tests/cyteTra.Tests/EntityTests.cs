/*
 * Exercises the in-memory entity layer through the registry in MTServices.Instance. Each test
 * looks up a manager by entity name, then creates or loads entities and checks metadata, field and
 * entity events, binding views, collection decorators, read-only loading, key identity and the
 * ordered dictionary. Handlers are always attached before the writes they observe, so the order of
 * subscribing and then changing decides the expected event lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using cyteTra.Common;
using cyteTra.MiddleTier;
using cyteTra.Persistence;
using Xunit;

namespace cyteTra.Tests
{
    // Entities in memory: managers found by name, events, binding, read-only and derived entities.
    public class EntityTests
    {
        /// <summary>
        /// Creates a fresh, unsaved Order for each caller, so no two tests share an entity.
        /// </summary>
        static IEntityBase NewOrder()
        {
            return MTServices.Instance["Order"].CreateNew();
        }

        [Fact]
        public void ManagerIsFoundByNameAmongTheModuleManagersOfTheSettings()
        {
            IEntityManager manager = MTServices.Instance["Order"];
            Assert.Equal("Order", manager.Metadata.Name);
            // Assert.Same shows that repeated lookups by one name return the identical manager
            // instance.
            Assert.Same(manager, MTServices.Instance["Order"]);
            // A module manager built on its own lists the entity names it finds once its server
            // name is set.
            IMTModuleManager module = new TestModuleManager();
            module.BOServerName = "local";
            // The list is sorted before comparing, so the test does not depend on the order in
            // which entity types are found.
            Assert.Equal(new[] { "Country", "Customer", "Note", "Order", "RushOrder", "Shipment" }, module.EntityList.OrderBy(n => n));
            // Another server name rescans the assembly.
            module.BOServerName = "tcp://127.0.0.1:18086/DMServer";
            // A count of six matches the sorted list above, so the rescan neither drops nor
            // duplicates names.
            Assert.Equal(6, module.EntityList.Count());
            // An unknown name throws a plain Exception whose message names the missing entity,
            // rather than returning null.
            Exception e = Assert.Throws<Exception>(() => MTServices.Instance["Invoice"]);
            Assert.Contains("Invoice", e.Message);
        }

        [Fact]
        public void FieldAndEntityEventsSeeChangesAndCancelLeavesTheValue()
        {
            IEntityBase order = NewOrder();
            IField customer = order.Fields["Customer"];
            customer.Value = "Ann";
            object oldValue = null;
            List<ChangeReason> reasons = new List<ChangeReason>();
            // This veto refuses only the proposed value "Nobody"; any other value passes.
            customer.Changing += (f, e) => e.Cancel = (string)e.ProposedValue == "Nobody";
            customer.Changed += (f, e) => oldValue = e.OldValue;
            order.Changed += (s, e) => reasons.Add(e.Reason);

            customer.Value = "Nobody";
            // The cancelled write leaves "Ann" in place and adds nothing to the reasons list.
            Assert.Equal("Ann", customer.Value);
            // While the handlers vote, a later one's write to the field is ignored.
            bool written = false;
            customer.Changing += (f, e) => { if (!written) { written = true; customer.Value = "Eve"; } };
            customer.Value = "Bob";
            // OldValue is still "Ann", so the nested write of "Eve" made inside the Changing
            // handler did not land before "Bob"; the flag stops that handler from writing again on
            // later changes.
            Assert.Equal("Ann", oldValue);

            order.Relations["Orders_OrderLines"].Entities.AddNew();
            IEntityBase company = MTServices.Instance["Customer"].CreateNew();
            order.References["Customer"].Entity = company;
            // Assigning the reference copies the customer's key into the order's foreign-key
            // field.
            Assert.Equal(company.Fields["CustomerID"].Value, order.Fields["CustomerID"].Value);
            company.Fields["Name"].Value = "Bob Ltd";
            // Null clears the key also where the reference was never loaded.
            IEntityBase other = NewOrder();
            other.Fields["CustomerID"].Value = 7;
            other.References["Customer"].Entity = null;
            // Clearing gives DBNull.Value, not null, in the key field.
            Assert.Equal(DBNull.Value, other.Fields["CustomerID"].Value);
            // Trace: the vetoed "Nobody" adds nothing, "Bob" adds FieldChanged, AddNew adds
            // RelationChanged, and the reference assignment adds FieldChanged for the copied key
            // before ReferenceChanged. The company's Name edit and every change to the second
            // order raise nothing on this order.
            Assert.Equal(new[] { ChangeReason.FieldChanged, ChangeReason.RelationChanged, ChangeReason.FieldChanged, ChangeReason.ReferenceChanged }, reasons.ToArray());

            // An entity-level cancel also stops the field.
            order.Changing += (s, e) => e.Cancel = true;
            customer.Value = "Carl";
            // The entity-level veto refuses "Carl" even though the field's own handlers would
            // accept it.
            Assert.Equal("Bob", customer.Value);
        }

        [Fact]
        public void FieldDecoratorGivesTheTypedView()
        {
            IEntityBase order = NewOrder();
            // The decorator gives string-typed values and event arguments over the untyped field;
            // the last assert reads the field directly.
            FieldDecorator<string> customer = new FieldDecorator<string>(order.Fields["Customer"]);
            Assert.Null(customer.Value);
            string oldValue = "none";
            int changes = 0;
            customer.Changed += (f, e) => oldValue = e.OldValue;
            customer.ValueChanged += (f, e) => changes++;
            customer.Value = "Ann";
            // The first Changed reports a null old value because the field started empty.
            Assert.Null(oldValue);
            customer.Value = "Bob";
            Assert.Equal("Bob", customer.Value);
            Assert.Equal("Ann", oldValue);
            // ValueChanged fired once for each accepted write: "Ann", then "Bob".
            Assert.Equal(2, changes);
            customer.Changing += (f, e) => e.Cancel = e.ProposedValue == "Carl";
            customer.Value = "Carl";
            // Reading the underlying field shows that a veto raised through the typed Changing
            // event stops the write itself.
            Assert.Equal("Bob", order.Fields["Customer"].Value);
        }

        [Fact]
        public void BindingServesAGridItsColumnsRowsEditsAndChanges()
        {
            // A new order's line relation gives an empty collection that also implements
            // IBindingList and ITypedList, as the casts below require.
            IEntityCollection lines = NewOrder().Relations["Orders_OrderLines"].Entities;
            IBindingList grid = (IBindingList)lines;
            List<ListChangedType> changes = new List<ListChangedType>();
            grid.ListChanged += (s, e) => changes.Add(e.ListChangedType);
            PropertyDescriptorCollection columns = ((ITypedList)lines).GetItemProperties(null);
            // Columns come in this fixed order, and PropertyType gives each field's .NET type, int
            // for Quantity.
            Assert.Equal(new[] { "LineID", "OrderID", "Product", "Quantity" }, columns.Cast<PropertyDescriptor>().Select(c => c.Name));
            Assert.Equal(typeof(int), columns["Quantity"].PropertyType);

            // AddNew through IBindingList returns the new OrderLine already in the list and raises
            // ItemAdded.
            object line = grid.AddNew();
            Assert.IsType<OrderLine>(line);
            // The value set on grid[0] is read back from the object AddNew returned, so both are
            // the same entity; the set raises ItemChanged.
            columns["Product"].SetValue(grid[0], "Tea");
            Assert.Equal("Tea", columns["Product"].GetValue(line));
            Assert.Single(grid);
            grid.Remove(line);
            Assert.Empty(grid);
            // Exactly three notifications were raised, one each for the add, the descriptor edit
            // and the remove, in that order.
            Assert.Equal(new[] { ListChangedType.ItemAdded, ListChangedType.ItemChanged, ListChangedType.ItemDeleted }, changes.ToArray());

            BindingDecorator decorator = new BindingDecorator(lines);
            decorator.SetColumnDescriptors(new[] { new ColumnDescriptor("P", "Product", "Product", 20) });
            // After SetColumnDescriptors, the first item property takes its name "P" from the
            // descriptor's first argument.
            Assert.Equal("P", ((ITypedList)decorator).GetItemProperties(null)[0].Name);
            BindingImplementator unbound = new BindingImplementator(lines);
            // With View cleared, the implementator still enumerates and yields no rows.
            unbound.View = null;
            Assert.Empty(unbound);
        }

        [Fact]
        public void TypedAndReadOnlyDecoratorsShowTheCollection()
        {
            IEntityCollection lines = NewOrder().Relations["Orders_OrderLines"].Entities;
            EntityCollectionDecorator<OrderLine> typed = new EntityCollectionDecorator<OrderLine>(lines);
            List<CollectionChangeType> changes = new List<CollectionChangeType>();
            typed.CollectionChanged += (s, e) => changes.Add(e.ChangeType);
            // The veto counts the typed view before each add, so it refuses the third AddNew, made
            // when two lines exist.
            typed.CollectionChanging += (s, e) => e.Cancel = e.ChangeType == CollectionChangeType.Add && typed.Count >= 2;
            OrderLine first = typed.AddNew();
            typed.AddNew();
            // A refused AddNew returns null instead of throwing, and the underlying collection
            // stays at two.
            Assert.Null(typed.AddNew());
            Assert.Equal(2, lines.Count);
            Assert.Same(first, typed[0]);
            // CollectionChanged fires only for the two accepted adds; the vetoed one raises
            // nothing.
            Assert.Equal(new[] { CollectionChangeType.Add, CollectionChangeType.Add }, changes.ToArray());

            // The read-only view, keyed by ID, follows the live collection, so the removal below
            // shows through it.
            ReadOnlyDecorator<ID, IEntityBase> view = new ReadOnlyDecorator<ID, IEntityBase>(lines);
            typed.Remove(first);
            Assert.Single(view);
            Assert.False(view.ContainsValue(first));
            // The remaining line sits at position 0 of the view.
            Assert.Equal(0, view.IndexOf(lines[0]));

            // Clear leaves the entity that a handler keeps.
            IEntityBase kept = lines[0];
            lines.AddNew();
            lines.CollectionChanging += (s, e) => e.Cancel = e.Value == kept;
            // Clear runs on a task with a five-second limit, so a Clear that kept retrying the
            // vetoed entity fails the test instead of hanging it. Of the two lines, only the newly
            // added one is removed.
            Assert.True(Task.Run(() => lines.Clear()).Wait(5000));
            Assert.Same(kept, lines.Single());
        }

        [Fact]
        public void ReadOnlyDataLoadsTheClientRowsAndRefusesToSave()
        {
            // Country uses CountryList as its persistence manager, as the metadata test shows, so
            // both GetEntities and GetEntitiesFull return the rows it supplies.
            IEntityListWrapper countries = MTServices.Instance["Country"].GetEntities(null);
            // The client persistence manager gives the same rows to every load.
            Assert.Equal(new[] { "DE", "FR" }, countries.ChildList.Select(c => c.Fields["Code"].Value));
            IEntityListWrapper full = MTServices.Instance["Country"].GetEntitiesFull(null);
            Assert.Equal(new[] { "DE", "FR" }, full.ChildList.Select(c => c.Fields["Code"].Value));
            countries.ChildList[0].Fields["Name"].Value = "Deutschland";
            // A local edit is accepted, but Save throws, and the message says the data is read
            // only.
            Exception e = Assert.Throws<Exception>(() => countries.Save());
            Assert.Contains("read only", e.Message);
            // Deleting the list leaves the rows that a handler keeps.
            IEntityListWrapper kept = MTServices.Instance["Country"].GetEntities(null);
            kept.ChildList.CollectionChanging += (s, args) => args.Cancel = true;
            // Delete goes through the collection's removal events, so the handler that cancels
            // every removal keeps both rows; the time limit guards against Delete looping on
            // refused removals.
            Assert.True(Task.Run(() => kept.Delete()).Wait(5000));
            Assert.Equal(2, kept.ChildList.Count);
        }

        [Fact]
        public void SelectGivesOnlyTheEntitiesInThatState()
        {
            IEntityCollection countries = MTServices.Instance["Country"].GetEntities(null).ChildList;
            countries[0].Fields["Name"].Value = "Deutschland";
            // Only the edited first country is Modified, the untouched second stays Unchanged, and
            // All returns both.
            Assert.Equal(new[] { "DE" }, countries.Select(EntityState.Modified).Select(c => c.Fields["Code"].Value));
            Assert.Equal(new[] { "FR" }, countries.Select(EntityState.Unchanged).Select(c => c.Fields["Code"].Value));
            Assert.Equal(2, countries.Select(EntityState.All).Count);
            EntityCollectionDecorator<EntityBase> typed = new EntityCollectionDecorator<EntityBase>(countries);
            // The typed decorator's Select returns the same Modified subset, indexed by position.
            Assert.Equal("DE", typed.Select(EntityState.Modified)[0].Fields["Code"].Value);
        }

        [Fact]
        public void DerivedEntityIsSeenWithItsBaseFields()
        {
            IEntityMetadata rush = MTServices.Instance["RushOrder"].Metadata;
            Assert.Equal("RushOrder", rush.Name);
            // The base Order fields come first, in their own order, followed by the derived
            // Deadline field.
            Assert.Equal(new[] { "OrderID", "Customer", "OrderDate", "CustomerID", "Deadline" }, rush.Fields.Keys);
            IBaseEntityMetadata baseEntity = ((IRootEntityMetadata)rush).BaseEntity;
            Assert.Equal("Order", baseEntity.Name);
            // DerivedFieldName names OrderID, the same field the metadata test shows as Order's
            // primary key.
            Assert.Equal("OrderID", baseEntity.DerivedFieldName);
        }

        [Fact]
        public void MetadataIsReadFromTheAttributes()
        {
            // The cast to IRootEntityMetadata exposes the table, types, persistence manager and
            // parameter settings checked below.
            IRootEntityMetadata order = (IRootEntityMetadata)MTServices.Instance["Order"].Metadata;
            Assert.Equal("Orders", order.MainDataTable);
            Assert.Equal(typeof(Order), order.COType);
            // Order has a COType but no BOType.
            Assert.Null(order.BOType);
            Assert.Equal(typeof(DatabasePersistenceManager), order.PersistenceManagerType);
            Assert.Equal(typeof(OrderParamDS), order.Parameter.DTO);
            Assert.Equal("OrderID", order.Parameter.IDName);
            Assert.Equal(new[] { "OrderID" }, order.Fields.PK);
            Assert.Equal(new[] { "Orders_OrderLines", "Notes" }, order.Relations.Keys);
            // The line relation's child is contained metadata typed to OrderLine, while Notes
            // points at the separate Note entity through OrderID.
            Assert.Equal(typeof(OrderLine), ((IContainedEntityMetadata)order.Relations["Orders_OrderLines"].Child).COType);
            Assert.Equal("OrderID", order.Relations["Notes"].ParentField);
            Assert.Equal("Note", order.Relations["Notes"].Child.Name);
            Assert.Equal("CustomerID", order.References["Customer"].ParentField);
            Assert.Equal(PersistenceOptions.Default, order.References["Customer"].PersistenceOptions);
            Assert.Null(order.DataSetSaveOrder);

            IRootEntityMetadata country = (IRootEntityMetadata)MTServices.Instance["Country"].Metadata;
            Assert.Equal(typeof(CountryList), country.PersistenceManagerType);
            // Country has no class of its own, so it uses EntityBase, with DefaultParamDS and the
            // key name "ID" as parameters.
            Assert.Equal(typeof(EntityBase), country.COType);
            Assert.Equal(typeof(DefaultParamDS), country.Parameter.DTO);
            Assert.Equal("ID", country.Parameter.IDName);
        }

        [Fact]
        public void IDsOfEqualKeysAreEqualAcrossCopiesAndRemoting()
        {
            DataSet first = new OrderDS();
            first.Tables[0].Rows.Add(42, "Ann");
            // The copy holds an equal but separate row, so the equality below compares key values,
            // not row references.
            DataSet second = first.Copy();
            ID id = new ID(first.Tables[0].Rows[0]);
            ID copy = new ID(second.Tables[0].Rows[0]);
            Assert.True(id == copy);
            Assert.Equal(id.GetHashCode(), copy.GetHashCode());
            Assert.Equal(42, id.ToInt());
            // The one-column key 42 converts to the int 42 and to the string "42".
            Assert.Equal("42", id.ToString());

            // A BinaryFormatter round trip shows that an ID survives the serialization remoting
            // uses and still equals the original.
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, id);
            stream.Position = 0;
            Assert.True(id == (ID)formatter.Deserialize(stream));

            second.Tables[0].Rows[0]["OrderID"] = 43;
            // Changing the copy's key to 43 gives an unequal ID, and comparing with null gives
            // false instead of throwing.
            Assert.True(id != new ID(second.Tables[0].Rows[0]));
            Assert.False(id == null);
            // A deleted row keeps its key.
            first.AcceptChanges();
            first.Tables[0].Rows[0].Delete();
            Assert.True(copy == new ID(first.Tables[0].Rows[0]));
        }

        [Fact]
        public void ListDictionaryKeepsOrderAndFindsByKeyAndPosition()
        {
            ListDictionary<string, int> list = new ListDictionary<string, int>();
            list.Add("b", 2);
            list.Add("a", 1);
            list.Add("c", 3);
            // Remove(1) removes by position, here the second entry added, "a", not by key.
            list.Remove(1);
            // Enumeration yields the values in insertion order, without the removed one.
            Assert.Equal(new[] { 2, 3 }, list);
            Assert.Equal(new[] { "b", "c" }, list.Keys);
            Assert.Equal(3, list["c"]);
            // A string index looks up by key and an int index by position; both reach 3 here.
            Assert.Equal(3, list[1]);
            Assert.Equal(1, list.IndexOf(3));
            Assert.False(list.ContainsKey("a"));
            // A missing key throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => list["a"]);
            ReadOnlyListDictionary<string, int> view = new ReadOnlyListDictionary<string, int>(list);
            list.Add("d", 4);
            // The read-only wrapper follows later additions: after "d" is added it counts three.
            Assert.Equal(3, view.Count);
            Assert.True(view.ContainsValue(4));
        }
    }
}
