/*
 * Turns Revit elements into DataTable rows, one per element. TryAppend filters elements through
 * CanAppend into m_elements, and Export stores the target table and calls InsertDbRow for each
 * element, which finds or makes the row and fills it through the subclass's PopulateDbRow.
 * CollectGarbageRows then matches the active document's rows back to elements through
 * FindCorrespondingObject, whose key cache is built once from the elements present at its first
 * call, so all appending must finish before the first lookup. The static helpers turn parameters
 * and ids into column values and return DBNull.Value when a value is missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Exports the elements appended to it, one row each: Export finds each element's row by the
    /// table's primary keys (or adds one) and fills it with PopulateDbRow. An element's unique id
    /// value is "documentId:elementId", so the rows of several models share a table.
    /// </summary>
    public abstract class ElementList : APIObjectList
    {
        /// <summary>
        /// Export, FindCorrespondingObject and subclasses walk this set; TryAppend reports the
        /// result of its Insert call.
        /// </summary>
        protected ElementSet m_elements = new ElementSet();

        /// <summary>
        /// Maps the joined primary key text of each element to that element; it is built on the
        /// first FindCorrespondingObject call and never cleared afterwards.
        /// </summary>
        private Dictionary<string, Element> _byKey;

        public ElementSet Elements => m_elements;

        protected abstract bool CanAppend(Element element);

        protected abstract void PopulateDbRow(Element element, DataRow row);

        /// <summary>
        /// Adds the element when the list takes it.
        /// </summary>
        public void Append(Element element)
        {
            // The result is discarded, so null or rejected elements are ignored without notice.
            TryAppend(element);
        }

        public bool TryAppend(Element element)
        {
            // Null is rejected before CanAppend runs, so overrides never receive null.
            if (element == null || !CanAppend(element))
            {
                return false;
            }
            return m_elements.Insert(element);
        }

        public override void Export(DataTable dataTable)
        {
            // Stored first because InsertDbRow writes rows into it and CollectGarbageRows scans it
            // after the export.
            DataTable = dataTable;
            foreach (Element element in m_elements)
            {
                // Holds the element being exported while InsertDbRow runs, and is reset to null
                // once the loop ends.
                ActiveElement = element;
                InsertDbRow(element, false);
            }
            ActiveElement = null;
        }

        /// <summary>
        /// Finds or adds the element's row and fills it. A new row joins the table unless the
        /// element is being created.
        /// </summary>
        protected virtual DataRow InsertDbRow(Element element, bool isElementCreated)
        {
            DataRow row = FindCorrespondingRow(element);
            if (row == null)
            {
                row = DataTable.NewRow();
                if (!isElementCreated)
                {
                    DataTable.Rows.Add(row);
                }
            }
            // Runs for found rows as well as new ones, so an existing row is overwritten with the
            // element's current values.
            PopulateDbRow(element, row);
            return row;
        }

        /// <summary>
        /// The rows of the active document whose element is no longer in the list.
        /// </summary>
        public override List<DataRow> CollectGarbageRows()
        {
            List<DataRow> rows = new List<DataRow>();
            string modelColumn = ColumnRes("ColN_CST_ModelReferenceId");
            // A table without the model reference column yields no garbage rows at all.
            if (DataTable == null || !DataTable.Columns.Contains(modelColumn))
            {
                return rows;
            }
            foreach (DataRow row in DataTable.Rows)
            {
                // Deleted rows are skipped because ADO.NET throws when their values are read. The
                // model id is compared as text, so an int 3 or a long 3 both match "3", and a
                // DBNull model id becomes "" in the comparison.
                if (row.RowState != DataRowState.Deleted && Convert.ToString(row[modelColumn]) == ActiveDocumentIdString && FindCorrespondingObject(row) == null)
                {
                    rows.Add(row);
                }
            }
            return rows;
        }

        public override object FindCorrespondingObject(DataRow dataRow)
        {
            // With no primary keys this returns null for every row, so CollectGarbageRows then
            // counts each row of the active document as garbage.
            if (TableInfo == null || TableInfo.PrimaryKeys.Count == 0)
            {
                return null;
            }
            if (_byKey == null)
            {
                _byKey = new Dictionary<string, Element>();
                foreach (Element element in m_elements)
                {
                    _byKey[KeyOf(GetPrimaryKeyValues(element, TableInfo))] = element;
                }
            }
            // Row values are read in primary key order, the same order GetPrimaryKeyValues
            // produces, so both sides join into the same text.
            object[] rowKeys = Enumerable.Range(0, TableInfo.PrimaryKeys.Count).Select(i => dataRow[TableInfo.PrimaryKeys.ColumnName(i)]).ToArray();
            return _byKey.TryGetValue(KeyOf(rowKeys), out Element found) ? found : null;
        }

        private static string KeyOf(object[] keys)
        {
            // Joins the keys as text, so keys {"3:101", 101} give "3:101|101". Comparing text lets
            // an int key match a long key of the same value, and DBNull joins as an empty part.
            return string.Join("|", keys.Select(k => Convert.ToString(k)));
        }

        /// <summary>
        /// An element's keys: its unique id value for ELEMENT keys, its id otherwise. Any other
        /// object is its own key.
        /// </summary>
        protected override object[] GetPrimaryKeyValues(object apiObject, TableInfo table)
        {
            Element element = apiObject as Element;
            if (element == null)
            {
                return new object[] { apiObject };
            }
            // For element id 101 in document 3 and keys of types ELEMENT then INTEGER, the result
            // is {"3:101", 101L}.
            return table.PrimaryKeys.Select(pk => pk.DataType == DataType.ELEMENT ? GetUniqueIdValue(element.Id) : GetIdDbValue(element)).ToArray();
        }

        /// <summary>
        /// Fills each column of the table from the element: its unique id value, the document id,
        /// its id, and otherwise the built-in parameter or the named parameter of the column.
        /// </summary>
        protected void PopulateColumns(Element element, DataRow row)
        {
            foreach (ColumnInfo column in TableInfo)
            {
                switch (column.ColumnId)
                {
                case "ColN_CST_UniqueId":
                    row[column.Name] = GetUniqueIdValue(element);
                    break;
                case "ColN_CST_ModelReferenceId":
                    row[column.Name] = ActiveDocumentId;
                    break;
                case "ColN_BP_ID_PARAM":
                    row[column.Name] = GetElementId(element);
                    break;
                default:
                    // Columns bound to a built-in parameter read it directly; other columns look
                    // the parameter up by name.
                    Parameter parameter = column.BuiltInParameter != BuiltInParameter.INVALID
                        ? element.get_Parameter(column.BuiltInParameter)
                        : GetParameterByDefinitionName(element, column);
                    row[column.Name] = GetParameterDdValue(parameter, column);
                    break;
                }
            }
        }

        public static object GetUniqueIdValue(Element element)
        {
            // A null element gives DBNull.Value instead of throwing.
            return element == null ? DBNull.Value : GetUniqueIdValue(element.Id);
        }

        public static object GetUniqueIdValue(ElementId id)
        {
            // Uses the active document's id, so elements of a linked model need the overload that
            // takes the model id.
            return GetUniqueIdValue(id, ActiveDocumentId);
        }

        public static object GetUniqueIdValue(ElementId id, int modelId)
        {
            // A null or invalid id gives DBNull.Value, so the column stores NULL rather than a
            // malformed id.
            if (id == null || id == ElementId.InvalidElementId)
            {
                return DBNull.Value;
            }
            // For id 101 and model id 3 the value is "3:101".
            return modelId.ToString() + ":" + id.Value.ToString();
        }

        public static object GetElementId(Element element)
        {
            return element.Id.Value;
        }

        public static object GetIdDbValue(Element element)
        {
            return element.Id.Value;
        }

        public static object GetNameDbValue(Element element)
        {
            // An empty name is stored as NULL, not as empty text.
            return string.IsNullOrEmpty(element.Name) ? (object)DBNull.Value : element.Name;
        }

        public static BuiltInCategory GetCategoryId(Element element)
        {
            if (element == null || element.Category == null)
            {
                return BuiltInCategory.INVALID;
            }
            // The category id is cast straight to the enum, so a category that is not built in
            // gives a value the enum does not define; GenerateResourceIdsForTableName checks for
            // this.
            return (BuiltInCategory)element.Category.Id.Value;
        }

        public static object GetParameterValueString(Element element, BuiltInParameter parameterId)
        {
            Parameter parameter = element?.get_Parameter(parameterId);
            if (parameter == null)
            {
                return DBNull.Value;
            }
            // Text parameters give their raw string; other storage types give their formatted
            // display text, which can include units.
            string value = parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
            return value == null ? (object)DBNull.Value : value;
        }

        public object GetParameterValueString(Parameter parameter)
        {
            if (parameter == null)
            {
                return DBNull.Value;
            }
            string value = parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
            return value == null ? (object)DBNull.Value : value;
        }

        public static object GetParameterValueInt(Element element, BuiltInParameter parameterId)
        {
            Parameter parameter = element?.get_Parameter(parameterId);
            return parameter == null ? (object)DBNull.Value : parameter.AsInteger();
        }

        public static object GetParameterValueDouble(Element element, BuiltInParameter parameterId)
        {
            Parameter parameter = element?.get_Parameter(parameterId);
            return parameter == null ? (object)DBNull.Value : parameter.AsDouble();
        }

        /// <summary>
        /// The unique id value of the element an element-id parameter names.
        /// </summary>
        public static object GetUniqueIdValueByParameter(Element element, BuiltInParameter parameterId)
        {
            Parameter parameter = element?.get_Parameter(parameterId);
            // A parameter that does not store an element id gives DBNull.Value instead of being
            // read as one.
            if (parameter == null || parameter.StorageType != StorageType.ElementId)
            {
                return DBNull.Value;
            }
            return GetUniqueIdValue(parameter.AsElementId());
        }

        /// <summary>
        /// The name of the element an element-id parameter names.
        /// </summary>
        public static object GetNameByParameterValue(Element element, BuiltInParameter parameterId)
        {
            Parameter parameter = element?.get_Parameter(parameterId);
            if (parameter == null || parameter.StorageType != StorageType.ElementId)
            {
                return DBNull.Value;
            }
            // The id is resolved in the element's own document; if no element has that id, the
            // result is DBNull.Value.
            Element named = element.Document.GetElement(parameter.AsElementId());
            return named == null ? (object)DBNull.Value : named.Name;
        }

        /// <summary>
        /// The parameter a column reads: a custom column's parameter name, else the column name.
        /// </summary>
        public static Parameter GetParameterByDefinitionName(Element element, ColumnInfo column)
        {
            CustomColumnInfo custom = column as CustomColumnInfo;
            // A custom column's ParameterName wins when set; otherwise the column name is the
            // lookup name.
            return element.LookupParameter(custom != null && custom.ParameterName != null ? custom.ParameterName : column.Name);
        }

        public Parameter GetParameterByDefinitionName(Element element, string name)
        {
            return element.LookupParameter(name);
        }

        /// <summary>
        /// A parameter's value as the column's DataType stores it, DBNull when it has none.
        /// </summary>
        public static object GetParameterDdValue(Parameter parameter, ColumnInfo column)
        {
            // A missing parameter, or one without a value, is stored as NULL whatever the column
            // type.
            if (parameter == null || !parameter.HasValue)
            {
                return DBNull.Value;
            }
            switch (column.DataType)
            {
            case DataType.DOUBLE:
                // Text is parsed with the invariant culture, so "2.5" gives 2.5 and "abc" gives
                // DBNull.Value; integer storage returns a boxed int, not a double.
                return parameter.StorageType == StorageType.String ? ParseDouble(parameter.AsString()) : parameter.StorageType == StorageType.Integer ? parameter.AsInteger() : parameter.AsDouble();
            case DataType.INTEGER:
                // Math.Round rounds halves to even by default, so 2.5 stores 2 and 3.5 stores 4.
                return parameter.StorageType == StorageType.Double ? (int)Math.Round(parameter.AsDouble()) : parameter.AsInteger();
            case DataType.BOOLEAN:
                // Only an integer value of exactly 1 is true; 0, 2 and -1 all store false.
                return parameter.AsInteger() == 1;
            case DataType.BIGINTEGER:
            case DataType.ELEMENTID:
                // Both branches return a long, so the column gets one type whether the parameter
                // stores an element id or an integer.
                return parameter.StorageType == StorageType.ElementId ? parameter.AsElementId().Value : (long)parameter.AsInteger();
            case DataType.ELEMENT:
                if (parameter.StorageType == StorageType.ElementId)
                {
                    return GetUniqueIdValue(parameter.AsElementId());
                }
                // A non-id parameter in an ELEMENT column falls through to the text fallback
                // below.
                break;
            case DataType.DATETIME:
                DateTime date;
                // Raw text is tried first and display text second; text that does not parse stores
                // NULL.
                return DateTime.TryParse(parameter.AsString() ?? parameter.AsValueString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? (object)date : DBNull.Value;
            }
            // Reached by the types without a case above and by the ELEMENT fallthrough, so these
            // columns store text.
            string text = parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
            return text == null ? (object)DBNull.Value : text;
        }

        private static object ParseDouble(string text)
        {
            double value;
            // Null or non-numeric text makes TryParse fail and gives DBNull.Value.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? (object)value : DBNull.Value;
        }

        /// <summary>
        /// Escapes text for a JSON string literal.
        /// </summary>
        public string EscapeJSON(string text)
        {
            StringBuilder escaped = new StringBuilder();
            // Null input is treated as empty text, so the result is "".
            foreach (char c in text ?? string.Empty)
            {
                switch (c)
                {
                case '"': escaped.Append("\\\""); break;
                case '\\': escaped.Append("\\\\"); break;
                case '\n': escaped.Append("\\n"); break;
                case '\r': escaped.Append("\\r"); break;
                case '\t': escaped.Append("\\t"); break;
                default:
                    if (c < ' ')
                    {
                        escaped.Append("\\u").Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        escaped.Append(c);
                    }
                    break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// The ids of the tables an element belongs in: its category's instance or type table, and
        /// the table of its class (e.g. TabN_Type_Autodesk_Revit_DB_ViewSheet).
        /// </summary>
        public static List<string> GenerateResourceIdsForTableName(Element element, BuiltInCategory category, bool isElementType)
        {
            List<string> ids = new List<string>();
            // INVALID and values the enum does not define add no category table; the class table
            // below is added in every case.
            if (category != BuiltInCategory.INVALID && Enum.IsDefined(typeof(BuiltInCategory), category))
            {
                // For a wall instance this gives "TabN_OST_Walls_INSTANCE", and for a wall type it
                // gives "TabN_OST_Walls_SYMBOL".
                ids.Add("TabN_" + category.ToString() + (isElementType ? "_SYMBOL" : "_INSTANCE"));
            }
            ids.Add("TabN_Type_" + element.GetType().FullName.Replace('.', '_'));
            return ids;
        }
    }
}
