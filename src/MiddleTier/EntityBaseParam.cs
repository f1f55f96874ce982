/*
 * Wraps a single DataRow as an entity, exposing its columns through a field collection, its row
 * state as the entity state and change events raised at both field and entity level. SetMetadata
 * and SetData must supply the manager, metadata and row before fields, state or ID are read. A
 * field write runs the field's Changing handlers, then the entity's Changing handlers, then writes
 * the row, then raises Changed at both levels and a plain ValueChanged. A by-value adapter can
 * replace the live one with a snapshot of the row's original values that raises no events.
 * Property descriptors expose the fields to component-model binding by index.
 */
using System;
using System.Data;
using cyteTra.Common;
using System.ComponentModel;
using System.Transactions;
namespace cyteTra.MiddleTier{
public class EntityBaseParam : CustomTypeDescriptor, IEntityBase{
	#region Members

	#region Internal
	internal const string RelationSuffix	= "";
	internal const string ReferenceSuffix	= "";

	internal DataSet									dsData;
	internal IContainedEntityMetadata	metadata;
	internal DataRow									_dataRow;
	internal IFieldCollectionInternal	_fieldCollAdapter;
	internal IRelationCollection			_relationCollAdapter;
	internal IReferenceCollection			_referenceCollAdapter;
	internal BaseEntityManager				entityManager;
	/// <summary>
	/// Static, so every instance shares one set of options; TransactionOptions is a struct, so the
	/// getter hands out a copy and callers cannot change the shared value through it.
	/// </summary>
	static TransactionOptions _transactionOptions = new TransactionOptions();
	#endregion

	#region Private
	internal ID _id;
	#endregion

	#region Entity Validation
	protected internal virtual void OnValidating(CancelMessageEventArgs cea){
	}
	#endregion

	#region Entity Lifetime Events 
	protected internal virtual void OnGet(){}
	#endregion

	#region Entity Synchronization
	/// <summary>
	/// Copies each field not marked read-only from the source by name, so the source must expose a
	/// field under every name this entity has; each copy goes through the field's setter and can
	/// raise or be cancelled by change events.
	/// </summary>
	protected virtual void OnUpdateFieldsFrom(IEntityBase from){
		foreach(IField f in Fields)
			if(!f.Metadata.ReadOnly)
				OnUpdateFieldFrom(from, f.Name);
	}

	protected virtual void OnUpdateFieldFrom(IEntityBase from, string fieldName){
		Fields[fieldName].Value = from.Fields[fieldName].Value;
	}
	#endregion

	#region Transaction Settings
	public TransactionOptions TransactionOptions{
		get{	return _transactionOptions;}
	}
	/// <summary>
	///  Sets up the default transaction options
	/// </summary>
	static EntityBaseParam(){
		_transactionOptions.IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted;
	}
	#endregion

	#endregion //Members

	#region internal methods
	internal virtual void SetMetadata(	BaseEntityManager	bem,	IContainedEntityMetadata	md)
	{
		entityManager = bem;
		metadata = md;
	}

	internal void UpdateFrom(IEntityBase from)
	{
		OnUpdateFieldsFrom(from);
	}

	internal virtual IFieldCollection GetFields()
	{
		return myFields;
	}
	/// <summary>
	/// Built on first use from the row and metadata present at that moment, so SetMetadata and
	/// SetData must run first; a later SetData does not rebind an adapter that already exists.
	/// </summary>
	internal IFieldCollection myFields
	{
		get{
			if(_fieldCollAdapter == null)
				_fieldCollAdapter = new FieldCollectionAdapter(this, _dataRow, metadata.Fields, false);
			return _fieldCollAdapter;
		}
	}

	internal virtual void InternalOnGet(){
		OnGet();
	}
	internal virtual void fieldChanged(string fieldName, FieldChangedEventArgs<object> args){
		RaiseEntityChanged(args, ChangeReason.FieldChanged);
	}
	internal virtual void fieldChanging(string fieldName, FieldChangingEventArgs<object> args){
		RaiseEntityChanging(args, ChangeReason.FieldChanged);
	}
	/// <summary>
	/// Only handlers of the exact EntityChangedEventHandler&lt;T&gt; type are called; the field
	/// path passes T as object, matching the stored delegate type. An exception from one handler is
	/// swallowed so the rest still run.
	/// </summary>
	protected internal void RaiseEntityChanged<T>(IBaseChangedEventArgs<T> fargs, ChangeReason reason){
		if(_changedHandlers == null)
			return;
		EntityChangedEventArgs<T> eargs = new EntityChangedEventArgs<T>(this, fargs, reason);
		foreach(Delegate dlg in _changedHandlers.GetInvocationList()){
      try{
        if(dlg is EntityChangedEventHandler<T>)
          (dlg as EntityChangedEventHandler<T>)(this, eargs);
      }catch(Exception){
      }
		}
	}
	/// <summary>
	/// The first handler that sets Cancel stops the loop and copies the cancel onto the field's
	/// args, which is how the field setter learns that an entity-level handler vetoed the write.
	/// </summary>
	protected internal void RaiseEntityChanging<T>(IBaseChangingEventArgs<T> fargs, ChangeReason reason){
		if(_changingHandlers == null)
			return;
		EntityChangingEventArgs<T> eargs = new EntityChangingEventArgs<T>(this, fargs, reason);
		foreach(Delegate dlg in _changingHandlers.GetInvocationList()){
      try{
        if(dlg is EntityChangingEventHandler<T>)
          (dlg as EntityChangingEventHandler<T>)(this, eargs);
        if(eargs.Cancel){	fargs.Cancel = true;		break; }
      }catch(Exception){
      }
		}
	}
	#endregion //internal methods

	#region IEntityBase

    /// <summary>
    /// Target Entity's hash key
    /// </summary>
	public string			Key{
		get{	return OnGetKey();		}
	}
	internal virtual string OnGetKey(){
    // Combines the manager's metadata name, a '#' and the ID's string form, so two entities of
    // different types with equal IDs still get different keys.
    return Manager.Metadata.Name + "#" + this.ID.ToString();
	}

	/// <summary>
    /// Target Entity FieldCollection
    /// </summary>
    public IFieldCollection	Fields{
		get{ return GetFields();  }
	}

	/// <summary>
	/// Clears column errors on every row of every table in the whole DataSet, not only on this
	/// entity's row.
	/// </summary>
	void ClearErrors() {
		foreach(DataTable dt in dsData.Tables)
			foreach(DataRow di in dt.Rows)
				di.ClearErrors();
	}

	/// <summary>
    /// Target Entity's (ischanged) flag
    /// </summary>
    public virtual bool			IsChanged{
		get{	return OnGetState() != EntityState.Unchanged;	}
	}

	/// <summary>
	/// Replaces the field collection with a snapshot of the row's Original values; the row must
	/// have an Original version, which DataRow requires for that indexer. Fields in the snapshot
	/// never write back to the row.
	/// </summary>
	internal void SetByValAdapter() {
		_fieldCollAdapter = new FieldCollectionAdapter(this, _dataRow, metadata.Fields, true);
	}

	/// <summary>
	/// Entities whose state is Unchanged skip validation entirely.
	/// </summary>
	internal virtual void ValidateMe(CancelMessageEventArgs cea){
		if(!IsChanged) return;
		OnValidating(cea);
	}

	/// <summary>
	/// Clearing errors first means errors left by an earlier pass do not survive into this one.
	/// </summary>
	internal virtual void InternalOnValidating(CancelMessageEventArgs cea){
		ClearErrors();
		ValidateMe(cea);
	}

	internal DataSet GetDataSet(){	return dsData;		}

	/// <summary>
    /// Target Entity's State
    /// </summary>
	public EntityState	State{
		get{	return OnGetState();			}
	}

	internal virtual EntityState OnGetState(){
		// Casts the DataRowState value directly, so EntityState values must line up numerically
		// with DataRowState.
		return (EntityState)_dataRow.RowState;
	}

	/// <summary>
    /// Target Entity Metadata class
    /// </summary>
    public virtual IEntityMetadata Metadata{
		get{	return metadata;   }
	}
	/// <summary>
    /// Target Entity Parent
    /// </summary>
    public IEntityBase	Parent{
		get{	return GetParent();	}
	}
	internal virtual IEntityBase GetParent(){	return null;	}

	/// <summary>
	/// The DataSet is taken from the row's table, so the row must belong to a table that is in a
	/// DataSet, or ClearErrors will have no tables to walk.
	/// </summary>
	internal virtual void SetData(DataRow dataRow) {
		_dataRow		= dataRow;
		dsData			= dataRow.Table.DataSet;
	}

	/// <summary>
    /// Target Entity key
    /// </summary>
	public ID		ID{
		get{	return OnGetID();  }
	}
	internal virtual ID OnGetID(){
		// A detached row with no proposed values keeps the cached ID; in every other case the ID
		// is rebuilt from the row's current contents.
		if(_dataRow.RowState == DataRowState.Detached && !_dataRow.HasVersion(DataRowVersion.Proposed))
			return _id;
		_id = new ID(_dataRow);  //this has to be to accomodate bulk loads
		return _id;
	}

	/// <summary>
	/// Read-only Indicator
	/// </summary>
    public virtual bool ReadOnly{
		get{	return false;	}
	}

	/// <summary>
	/// Target Entity Relations collection
	/// </summary>
	public IRelationCollection Relations{
		get{	return GetRelations();	}
	}
	/// <summary>
	/// Target Entity References collection
	/// </summary>
    public IReferenceCollection References{
		get{	return GetReferences();	}
	}
	internal virtual IRelationCollection GetRelations(){
		if(_relationCollAdapter == null)
			_relationCollAdapter = new RelationCollection();
		return _relationCollAdapter;
	}
	internal virtual IReferenceCollection GetReferences(){
		if(_referenceCollAdapter == null)
			_referenceCollAdapter = new ReferenceCollection();
		return _referenceCollAdapter;
	}

	#region Entity Persistence
	/// <summary>
    /// This method will throw an exception
    /// </summary>
    public virtual void Save(){
		throw new Exception("Cannot call Save on an instance of type EntityBaseParam!");
	}

	/// <summary>
    /// This method will throw an exception
    /// </summary>
    public virtual void Delete(){
		throw new Exception("Cannot call Delete on an instance of type EntityBaseParam!");
	}
	#endregion

	#region Entity lifetime events
	/// <summary>
    /// Target Entity's local Manager class
    /// </summary>
    public IEntityManager  Manager{
		get{	return entityManager;		}
	}

	public event EntityChangingEventHandler<object> Changing{
		add{	_changingHandlers += value; }
		remove{	_changingHandlers -= value; }
	}
	EntityChangingEventHandler<object>	_changingHandlers;

	public event EntityChangedEventHandler<object> Changed{
		add{	_changedHandlers += value; }
		remove{	_changedHandlers -= value; }
	}
	EntityChangedEventHandler<object>	_changedHandlers;
	#endregion
	#endregion //IEntityBase

	#region GetProperties and ToString override

	/// <summary>
	/// Serialization and debugging convenience
	/// </summary>
	public override PropertyDescriptorCollection GetProperties(){
		// Creates one descriptor per metadata field, addressed by position, so the entity's Fields
		// must list fields in the same order as Metadata.Fields.
		PropertyDescriptor[] pld = new PropertyDescriptor[Metadata.Fields.Count];
		for(int i = 0; i < Metadata.Fields.Count; i++)
			pld[i] = new EBDescriptor(this, i, Metadata);
		return new PropertyDescriptorCollection(pld);
	}

	public override string ToString(){
		// Shows at most the first two fields, e.g. fields Id=5 and Name="A" give "Id:5,Name:A";
		// one field gives just "Id:5" and no fields gives an empty string.
		string tS = (myFields.Count > 0)? myFields[0].Metadata.Name+":"+myFields[0].Value.ToString() : "";
		tS += (myFields.Count > 1)? ","+myFields[1].Metadata.Name+":"+myFields[1].Value : "";
		return tS;
	}
	/// <summary>
	/// Reads and writes a field on whatever entity instance is passed in, looked up by its index,
	/// so a single descriptor works for any entity that shares that field layout.
	/// </summary>
	internal class EBDescriptor : PropertyDescriptor{

		internal IEntityBase	_ieb;
		internal int			_idx;
		internal IEntityMetadata	_md;
		internal EBDescriptor(IEntityBase ieb, int idx, IEntityMetadata md) : base("null", null){
			_ieb = ieb;
			_idx = idx;
			_md = md;
		}

		/// <summary>
		/// Hooks the field's ValueChanged, which a live field raises after each successful write,
		/// so bound controls can refresh; any failure to attach is ignored.
		/// </summary>
		public override	void AddValueChanged(object component, EventHandler handler){
			try{
				IEntityBase	ieb = (IEntityBase)component;
				ieb.Fields[_idx].ValueChanged += handler;
			}catch(Exception){}
		}

 		public override void RemoveValueChanged(object component, EventHandler handler){
			try{
				IEntityBase	ieb = (IEntityBase)component;
				ieb.Fields[_idx].ValueChanged -= handler;
			}catch(Exception){}
		}
		/// <summary>
		/// Any failure reading the field yields null instead of an exception; SetValue, by
		/// contrast, lets exceptions propagate.
		/// </summary>
		public override object GetValue(object component){
			try{
				IEntityBase	ieb = (IEntityBase)component;
				return ieb.Fields[_idx].Value;
			}catch(Exception ){return null;}
		}

		public override void SetValue(object component, object value){
			IEntityBase	ieb = (IEntityBase)component;
			ieb.Fields[_idx].Value = value;
		}
  
		public override Type PropertyType {
		get	{	return _md.Fields[_idx].DataType;}
		}
		public override Type ComponentType {
		get {	return typeof(IEntityBase);}
		}
		public override string Name {
		get {	return _md.Fields[_idx].Name; }
		}
		public override string DisplayName {
		get {	return _md.Fields[_idx].Name; }
		}
		public override bool ShouldSerializeValue(object component){	return false;}
		public override bool CanResetValue(object component){	return false;}
		public override bool IsReadOnly {
		get {	return false;	}
		}
		public override void ResetValue(object component){}
		public override bool SupportsChangeEvents {
		get {	return true;	}
		}
	}
	#endregion
	#region Internal FieldCollectionAdapter Class

	internal class FieldCollectionAdapter : ReadOnlyListDictionary<string, IField>, IFieldCollectionInternal
	{
		internal FieldCollectionAdapter(){}

		DataRow		_dr;
		IFieldCollectionMetadata	_fieldsMetadata;
		EntityBaseParam				_parent;
		/// <summary>
		/// In by-value mode each field captures the column's Original value; otherwise each field
		/// reads and writes the row live. _parent is assigned only in the live branch, so a
		/// by-value collection forwards no events to the entity.
		/// </summary>
		internal FieldCollectionAdapter(EntityBaseParam ebp, DataRow dr, IFieldCollectionMetadata fieldsMetadata, bool byVal){
			_dr	= dr;
			_fieldsMetadata = fieldsMetadata;
			for (int i = 0; i < dr.Table.Columns.Count; i++) {
				string columnName = dr.Table.Columns[i].ColumnName;
				if (columnName == "_TS_") continue;
				if(byVal){
					_list.Add(columnName, new FieldByVal(this, dr[i, DataRowVersion.Original], columnName));
					continue;
				}
				_parent = ebp;
				_list.Add(columnName, new FieldAdapter(this, columnName));
			}
		}
		/// <summary>
		/// Forwards a field event to the owning entity, which turns it into an entity-level event
		/// with reason FieldChanged.
		/// </summary>
		internal void fieldChanged(string fieldName, FieldChangedEventArgs<object> args){
			if(_parent == null) return;
			_parent.fieldChanged(fieldName, args);
		}
		internal void fieldChanging(string fieldName, FieldChangingEventArgs<object> args){
			if(_parent == null)	return;
			_parent.fieldChanging(fieldName, args);
		}

		/// <summary>
		/// Drops the row and the field list; later lookups through this collection no longer reach
		/// any field.
		/// </summary>
		public void Delete(){
		  _dr	 = null;
		  _list.Clear();
		  _list = null;
		}

		public IFieldCollectionMetadata Metadata {
			get {	return _fieldsMetadata;	 }
		}

		internal class FieldAdapter : IField{
			FieldCollectionAdapter _fieldCollAdapter;

			string _columnName;
			internal FieldAdapter(FieldCollectionAdapter fca, string columnName){
				_fieldCollAdapter = fca;
				_columnName  = columnName;
			}

			public override string ToString(){
				return Value.ToString();
			}

			#region Properties

			public object	Value {
				get {
					// DataRow does not allow reading the current version of a deleted row, so the
					// Original version is returned instead.
					if (_fieldCollAdapter._dr.RowState == DataRowState.Deleted) {
						return _fieldCollAdapter._dr[_columnName, DataRowVersion.Original];
					}
					return _fieldCollAdapter._dr[_columnName];
				}
				set {
					// Assigning a value equal to the stored one raises no events. Empty columns hold
					// DBNull, which null is compared as.
					if (_fieldCollAdapter._dr[_columnName].Equals(value == null ? DBNull.Value : value)) return;
					// Set while this field's own Changing handlers run, so a handler that assigns
					// to the same field returns here without recursing; entity-level handlers are
					// not covered by this flag.
					if (_eventBlocked) return;
				
					object oldValue = _fieldCollAdapter._dr[_columnName];
				
					// A cancel from either the field's or the entity's Changing handlers leaves
					// the row untouched and raises no Changed events.
					if (RaiseValueChanging(value)) return;
				
					_fieldCollAdapter._dr[_columnName]	= value == null ? DBNull.Value : value;
				
					// Changed handlers receive the value from before the write; the plain
					// ValueChanged event follows for component-model bindings.
					RaiseValueChanged(oldValue);
					RaiseMSValueChanged();
				}
			}

			public string Error {
				get {
					// Errors live on the DataRow column, so the entity's ClearErrors wipes them
					// during validation.
					return _fieldCollAdapter._dr.GetColumnError(_columnName);
				}
				set {
					_fieldCollAdapter._dr.SetColumnError(_columnName, value);
				}
			}
			public	string Name{
				get {
					return _columnName;
				}
			}
			public	IFieldMetadata	Metadata{
				get{	return _fieldCollAdapter.Metadata[_columnName];}
			}
			#endregion

			#region Events
			public event FieldChangingEventHandler<object>	Changing{
				add{	_changing += value;		}
				remove{	_changing -= value;		}
			}
			/// <summary>
			/// Returns true as soon as a field-level handler cancels, without consulting
			/// entity-level handlers; otherwise the entity's Changing handlers get the same args
			/// and can still set Cancel, which is returned.
			/// </summary>
			protected bool	RaiseValueChanging(object proposedValue){
				FieldChangingEventArgs<object> eargs = new FieldChangingEventArgs<object>(this, proposedValue);

				if (_changing != null) {
					_eventBlocked	= true;
					foreach(Delegate dlg in _changing.GetInvocationList()){
						try{ 
							(dlg as FieldChangingEventHandler<object>)(this, eargs);
							if(eargs.Cancel){
								_eventBlocked	= false;
								return true;
							}
						}catch{
						}
					}
					_eventBlocked	= false;
				}
				_fieldCollAdapter.fieldChanging(_columnName, eargs);
				return eargs.Cancel;
			}
			public event FieldChangedEventHandler<object>	Changed{
				add{	_changed += value;		}
				remove{	_changed -= value;		}
			}
			public event EventHandler				ValueChanged{
				add{	onValueChanged += value;}
				remove{	onValueChanged -= value;}
			}
			protected void RaiseMSValueChanged(){
				if (onValueChanged != null) {
					foreach(Delegate dlg in onValueChanged.GetInvocationList()){
						try{ 
							(dlg as EventHandler)(this, EventArgs.Empty);
						}catch{
						}
					}
				}
			}
			/// <summary>
			/// Field-level handlers run first, each shielded from the others' exceptions, then the
			/// event is forwarded to the entity's Changed handlers.
			/// </summary>
			protected void RaiseValueChanged(object oldValue){
				FieldChangedEventArgs<object> eargs = new FieldChangedEventArgs<object>(this, oldValue);
				if (_changed != null){
					foreach(Delegate dlg in _changed.GetInvocationList()){
						try{ 
							(dlg as FieldChangedEventHandler<object>)(this, eargs);
						}catch(Exception){
						}
					}
				}
				_fieldCollAdapter.fieldChanged(_columnName, eargs);
			}
			FieldChangingEventHandler<object>	_changing;
			FieldChangedEventHandler<object>	_changed;
			EventHandler						onValueChanged;
			#endregion
			bool								_eventBlocked = false;
		}
		/// <summary>
		/// Holds a detached copy of one value: writes change only that copy, errors always read as
		/// empty, and no events are raised.
		/// </summary>
		internal class FieldByVal : IField{
			FieldCollectionAdapter _fieldColl;
			object					_fieldValue;
			string					_fieldName;
			internal FieldByVal(FieldCollectionAdapter fc, object fieldValue, string fieldName){
				_fieldColl= fc;
				_fieldValue = fieldValue;
				_fieldName	= fieldName;
			}

			#region Properties

			public object	Value {
				get {
					return _fieldValue;
				}
				set {
					if(_fieldValue == value)
						return;
					_fieldValue = value;
				}
			}

			public string Error {
				get {
					return "";
				}
				set {
				}
			}
			public	string Name{
			get {
					return _fieldName;
				}
			}
			public	IFieldMetadata	Metadata{
				get{	return _fieldColl.Metadata[_fieldName];	}
			}
			#endregion

			#region Events
			public event FieldChangingEventHandler<object>	Changing;

			public event FieldChangedEventHandler<object>	Changed;

			public event EventHandler				ValueChanged;
			#endregion
		}
	}
	#endregion
}



}
