/*
 * Puts tables in an order where each table comes after the tables its foreign keys point to. Every
 * id in the TableInfoSet gets a level from GetLevel. Sort then orders the TableLevel entries by
 * ascending level using CompareTo.
 */
using System;
using System.Collections.Generic;

namespace Revit.SDK.Samples.RDBLink.CS {
	/// <summary>
	/// Collect all the Tables in order of FOREIGN Key dependencies
	/// such that unloading must processed in the given order.
	/// 
	/// Made up of TableLevel instances (Level 0.....)
	/// </summary>
	public class TableLevelSet : List<TableLevel>  {
		TableInfoSet _tableInfoSet;
		List<string> _visiting = new List<string>();

		public TableLevelSet(TableInfoSet tableInfoSet)
		{
			_tableInfoSet = tableInfoSet;
			foreach (string tableId in _tableInfoSet.Keys) {
				Add(new TableLevel(tableId, GetLevel(tableId)));
			}
			// List.Sort is not stable, so tables with the same level have no fixed order among
			// themselves.
			Sort();
		}
		/// <summary>
		/// Retrieves current level of dependency and increments as it goes.
		/// </summary>
		/// <param name="tableId"></param>
		/// <returns></returns>
		private int GetLevel(String tableId) {
			// For example, if A has no keys it gets 0; B referencing A gets 0+1=1; C referencing
			// both A and B gets max(1, 1+1, 0+1)=2. A table whose only key points to itself still
			// gets 1 from the first check. Each RefTableId must be a key in the set, or the lookup
			// throws KeyNotFoundException.
			int currLevel = 0;
			TableInfo currTable = _tableInfoSet[tableId];

			if (currTable.ForeignKeys.Count > 0) currLevel++;

			_visiting.Add(tableId);
			foreach (ForeignKey fk in currTable.ForeignKeys) {
				if (fk.RefTableId == tableId || _visiting.Contains(fk.RefTableId)) continue;  // Don't bother with self links or links back into the current chain
				int level = this.GetLevel(fk.RefTableId) + 1;	// increment the Parent's reference Level
				currLevel = level > currLevel ? level : currLevel;	// track the the highest level of depedency
			}
			_visiting.Remove(tableId);
			return currLevel;
		}


	}

	public class TableLevel : IComparable {


		private string _tableId;
		private int _level;
		public string TableId {
			get { return _tableId; }
		}

		public int Level {
			get { return _level; }
		}

		public TableLevel(string tableId, int level) {
			this._tableId = tableId;
			this._level = level;
		}

		/// <summary>
		/// Only levels are compared; an argument that is not a TableLevel makes this instance sort
		/// first.
		/// </summary>
		public int CompareTo(object obj) {
			TableLevel tl = obj as TableLevel;
			if (tl != null) {
				return this.Level.CompareTo(tl.Level);
			} else {
				return -1;
			}
		}
		override public string ToString() {
			return this._tableId + " / Level: " + this._level.ToString();
		}

	}

}
