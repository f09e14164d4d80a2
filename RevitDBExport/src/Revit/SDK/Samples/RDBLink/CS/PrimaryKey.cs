/*
 * Describes table primary keys. Each PrimaryKey has a name and a DataType, with its database
 * column name looked up through RDBResource, and PrimaryKeys is a list of them with lookup helpers
 * used when building key SQL.
 */
using System;
using System.Collections.Generic;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// A set of Primary keys
    /// </summary>
    public class PrimaryKeys :List<PrimaryKey>
    {
        /// <summary>
        /// Get the column name of the key at the index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public string ColumnName(int index)
        {
            // An index outside the list throws ArgumentOutOfRangeException, as List indexing does.
            return this[index].ColumnName;
        }
        
        /// <summary>
        /// Whether a key with the given name is in the set.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool  ContainsColumn(string id)
        {
	        foreach(PrimaryKey pk in this)
	        {
		        // Compares against Name, not ColumnName, with case-sensitive string equality over
		        // the whole list; an empty list gives false.
		        if( pk.Name == id )
		        {
			        return true;
		        }
	        }
	        return false;
        }
    }

    /// <summary>
    /// Single Primary Key 
    /// </summary>
    public class PrimaryKey
    {
        private String _name;
        private DataType _dataType;

        /// <summary>
        /// The key name.
        /// </summary>
        public string Name
        {
            get{ return _name; }
        }
        /// <summary>
        /// The database column name of the key.
        /// </summary>
        public string ColumnName
        {
            get
            {
                // Mapped on every read rather than stored.
                return RDBResource.GetColumnName(_name);
            }
        }
        /// <summary>
        /// The data type of the key.
        /// </summary>
        public DataType DataType
        {
            get{ return _dataType; }
        }

        /// <summary>
        /// Construct a primary key.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="typ"></param>
        public PrimaryKey(String name, DataType typ)
        {
            _name = name;
            _dataType = typ;
        }
    }
}
