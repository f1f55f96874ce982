#region  using directives

using System;
using System.Data;

using cyteTra.Common;
using System.Security.Principal;
using Infoworld.Configuration;
using System.Runtime.Remoting;
#endregion

namespace cyteTra.MiddleTier {
	internal class FieldMetadata :IFieldMetadata {
		
		//entity metadata no longer has  field list, which has DataColumns
		//entity metadata does have fieldMetadata list , which is only name
		//but entitybase is wrapper for DataSet, which has DataTables and DataColumns
		//EntityBase's list of fields are navigational representations of active _dsData
		//(Entity instead of DataSet)
		//the DataColumns dos not travel outside this instance
		//we add such a class so that we can serialize in for metadata xml purposes
		internal DataColumn _dc;
		internal bool _readOnly;
		public FieldMetadata(DataColumn dc){
			_dc = dc;
		}
		public string Name {
			get {return _dc.ColumnName;}
		}
		public bool ReadOnly {
			// A column that is read-only in the DataSet stays read-only here whatever is assigned;
			// the setter can only add the restriction, never lift it.
			get {return _dc.ReadOnly || _readOnly;}
			set{ _readOnly = value;}
		}
		public Type DataType {
			get {return _dc.DataType;}
		}
		/// <summary>
		/// Required is derived from the column: a column that rejects DBNull must be given a value.
		/// </summary>
		public bool Required {
			get {return !(_dc.AllowDBNull);}
		}
	}
}
