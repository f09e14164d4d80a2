/*
 * Holds the metadata for each exported table. A TableInfo is the list of its columns plus its
 * primary keys, its foreign keys, and an optional object list that it links back to itself.
 * TableInfoSet maps table ids to these objects. The two subclasses each give their table a new
 * InstanceList or SymbolList as its object list.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
	/// <summary>
	/// Data structure that contains all the TableInfo objects to be exported
	/// </summary>
	public partial class TableInfoSet : Dictionary<string,TableInfo> {
		private enum FamilyParamOption {
			Type,	//only Type parameters
			Instance,		//only Instance parameters
			Both	//both Type and Instance parameters
		}
	}

	/// <summary>
	/// Each Table has this metadata
	/// </summary>
	public class TableInfo : List<ColumnInfo>  {
		/// <summary>
		/// The setter replaces the whole list, so code that holds the old list no longer sees this
		/// table's keys.
		/// </summary>
		private List<ForeignKey> _foreignKeys = new List<ForeignKey>();
		/// <summary>
		/// This is set only by the constructor that takes a list, so ObjectList returns null for
		/// tables built from an id or an id and name.
		/// </summary>
		private APIObjectList _objectList=null;
		private PrimaryKeys _primaryKey = new PrimaryKeys();
		private string _tableId;	//unique ID for this table
		private string _name;	//table name in the database
		private bool _processElements = true;

		public APIObjectList ObjectList {
			get { return _objectList; }
		}

		public string TableId {
			get { return _tableId; }
		}

		public string Name {
			get { return _name; }
		}

		public PrimaryKeys PrimaryKeys {
			get { return _primaryKey; }
		}
		public List<ForeignKey> ForeignKeys {
			get { return _foreignKeys; }
			set { _foreignKeys = value; }
		}

		// If false: this table corresponds to a Revit object that is simply 
		// a source of data for child tables
		public bool ProcessElements { get { return _processElements; } set { _processElements = value; } }


		/// <summary>
		/// The database name is looked up from the id through RDBResource rather than passed in.
		/// </summary>
		public TableInfo(string tableId) {
			_tableId = tableId;
			_name = RDBResource.GetTableName(_tableId);
		}

		public TableInfo(string tableId, string tableName) {
			_tableId = tableId;
			_name = tableName;
		}
		/// <summary>
		/// This chains to the id-only constructor for the name, then links both ways: the table
		/// holds the list and list.TableInfo points back to this table.
		/// </summary>
		public TableInfo(string tableId, APIObjectList list) : this(tableId) {
			_objectList = list;
			list.TableInfo = this;
		}

		// Simple Primary key
		public void AddPrimaryKey(string name) {
			// A key added with only a name defaults to the ELEMENT data type.
			_primaryKey.Add(new PrimaryKey(name, DataType.ELEMENT));
		}

		public void AddPrimaryKey(string name, DataType dt) {
			_primaryKey.Add(new PrimaryKey(name, dt));
		}
		/// <summary>
		/// The match ignores case by upper-casing both sides, so "Mark" matches a column named
		/// "MARK"; a null name throws on ToUpper.
		/// </summary>
		public bool ContainsColumn(string name) {
			string uc = name.ToUpper();
			foreach (ColumnInfo col in this) {
				if (col.Name.ToUpper() == uc)
					return true;
			}
			return false;
		}
}


	/// <summary>
	/// table metadata representing all instances.
	/// </summary>
	public class InstanceTableInfo : TableInfo {
		/// <summary>
		/// Each InstanceTableInfo gets its own new InstanceList, which the base constructor links
		/// back to it.
		/// </summary>
		public InstanceTableInfo(string resId) : base(resId, new InstanceList()) {
		}
	}
	/// <summary>
	/// table metadata representing all types
	/// </summary>
	public class SymbolTableInfo : TableInfo {
		public SymbolTableInfo(string resId) : base(resId, new SymbolList())  {
		}
	}
}
