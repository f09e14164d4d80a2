/*
 * Describes one exported column: its DataType, an id, its database name, the BuiltInParameter it
 * comes from, and a primary-key flag. The constructors build the id and name in different ways.
 * From a built-in parameter the id is "ColN_BP_" plus the enum member name, and the name comes
 * from RDBResource. From a string id the parameter is INVALID. CustomColumnInfo uses the id as the
 * name and also keeps a parameter name.
 */
using System;
using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS {
	/// <summary>
	/// A column of the data for a specific table
	/// </summary>
	public class ColumnInfo
	{
		private DataType _dataType;
		private string _columnId;			
		private string _name;
		/// <summary>
		/// BuiltInParameter.INVALID marks columns that are not read from a built-in parameter.
		/// </summary>
		private BuiltInParameter _builtInParameter;
		private bool _isPrimaryKey;
		public DataType DataType {
			get { return _dataType; }
			set { _dataType = value; }
		}

		/// <summary>
		/// a string that represents the type of this column not the data name
		/// </summary>
		public string ColumnId {
			get { return _columnId; }
			set { _columnId = value; }
		}

		/// <summary>
		/// the name of this column (the same as in the database)
		/// </summary>
		public string Name {
			get { return _name; }
			set { _name = value; }
		}

		public BuiltInParameter BuiltInParameter {
			get { return _builtInParameter; }
			set { _builtInParameter = value; }
		}
		public bool IsPrimaryKey {
			get { return _isPrimaryKey; }
			set { _isPrimaryKey = value; }
		}
		public ColumnInfo() {
		}

		/// <summary>
		/// Constructor that uses the BuiltinParmeter value to provide the name of the column
		/// </summary>
		/// <param name="parameterId">This is Revit SDK BuitInParameter or the string
		/// Note: Converted here to ColumnId using 'enum to name'</param>
		/// <param name="dataType"></param>
		public ColumnInfo(Autodesk.Revit.DB.BuiltInParameter parameterId, DataType dataType) : this() {
			_builtInParameter = parameterId;
			_dataType = dataType;
			// For example, ALL_MODEL_MARK gives the id "ColN_BP_ALL_MODEL_MARK"; if the value is
			// not a defined member, Enum.GetName returns null and the id is just "ColN_BP_".
			_columnId = "ColN_BP_" + Enum.GetName(typeof(Autodesk.Revit.DB.BuiltInParameter), parameterId);
			_name = RDBResource.GetColumnName(parameterId);
		}

		//This constructor for non API things like Symbol, Family, CreatPhase
		public		ColumnInfo(string columnId, DataType dataType) : this() {
			_columnId = columnId;
			_dataType = dataType;
			_builtInParameter = BuiltInParameter.INVALID;
			_name = RDBResource.GetColumnName(_columnId);
		}

		/// <summary>
		/// The id is still built from the parameter, but the database name is looked up from
		/// alternateName instead of from the parameter.
		/// </summary>
		public ColumnInfo(Autodesk.Revit.DB.BuiltInParameter parameterId, string alternateName, DataType dataType) : this() {
			_builtInParameter = parameterId;
			_dataType = dataType;
			_columnId = "ColN_BP_" + Enum.GetName(typeof(Autodesk.Revit.DB.BuiltInParameter), parameterId);
			_name = RDBResource.GetColumnName(alternateName);
		}
		/// <summary>
		/// Returns the database name, so any list that shows these objects shows column names.
		/// </summary>
		public override String ToString() {
			return this._name;
		}
	
	}

	public class CustomColumnInfo : ColumnInfo {
		private string m_parameterName;
		public string ParameterName { get { return m_parameterName; } set { m_parameterName = value; } }

		/// <summary>
		/// This skips the RDBResource lookup: the column name is the columnId exactly as given, and
		/// paramName is kept apart in ParameterName.
		/// </summary>
		public CustomColumnInfo(String columnId, DataType dataType, string paramName) : base() {
			base.ColumnId = columnId;
			base.DataType = dataType;
			base.BuiltInParameter = BuiltInParameter.INVALID;
			base.Name = columnId;
			this.m_parameterName = paramName;

		}
	}

}
