/*
 * Collects the names of IFC export configurations stored in extensible storage on the active
 * document's DataStorage elements, and keeps one table row per name, keyed by the document id and
 * the name. Export fills _currentNames from two schemas: one holding a Name string and one holding
 * a string map. It then adds a row for each name that no existing row matches, and existing rows
 * are left untouched. CollectGarbageRows and FindCorrespondingObject read _currentNames, so Export
 * must run first.
 */
using Autodesk.Revit.DB;

using Autodesk.Revit.DB.ExtensibleStorage;
using Clarity.RevitTaskUtils;
using RevitDBExport;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Class to contain collected IFC Configuration information
    /// </summary>
    public class IFCConfigurationList : APIObjectList
    {
        /// <summary>
        /// A HashSet keeps each name once, even when both schemas or several DataStorage elements
        /// carry it; names here differ by case, while FindCorrespondingObject matches ignoring
        /// case.
        /// </summary>
        private HashSet<string> _currentNames = new HashSet<string>();

        public IFCConfigurationList()
        {
            // nothing to do, everything is handled at the base class.
        }

        public override void Export(DataTable dataTable)
        {
            if (dataTable == null)
                return;

            DataTable = dataTable;

            try
            {
                FilteredElementCollector collector = new FilteredElementCollector(ActiveDocument);
                collector.OfClass(typeof(DataStorage));

                // We need this to read config names.
                Schema configNameSchema = Schema.Lookup(new Guid("A1E672E5-AC88-4933-A019-F9068402CFA7"));

                // We need this as well for 2024 files.
                Schema legacyConfigNameSchema = Schema.Lookup(new Guid("DCB88B13-594F-44F6-8F5D-AE9477305AC3"));

                var instances = collector.ToElements();
                foreach (Element elem in instances)
                {
                    // A schema that Lookup did not find is null and is skipped, and an entity is
                    // read only when it is valid.
                    if (configNameSchema != null && elem.GetEntity(configNameSchema) != null && elem.GetEntity(configNameSchema).IsValid())
                    {
                        string name = elem.GetEntity(configNameSchema).Get<string>("Name");
                        if (!string.IsNullOrEmpty(name))
                        {
                            _currentNames.Add(name);
                        }
                    }

                    // If we have something here, it must be a 2024 file.
                    if (legacyConfigNameSchema != null && elem.GetEntity(legacyConfigNameSchema) != null && elem.GetEntity(legacyConfigNameSchema).IsValid())
                    {
                        IDictionary<string, string> dict = elem.GetEntity(legacyConfigNameSchema).Get<IDictionary<string, string>>("MapField");
                        if (dict.Count > 0)
                        {
                            string name;
                            if (dict.TryGetValue("Name", out name) && !string.IsNullOrEmpty(name))
                            {
                                _currentNames.Add(name);
                            }
                        }
                    }
                }

                // Add any specific ones - we store out any we can in the past for Names.
                foreach (string name in _currentNames)
                {
                    // The document id and the name are joined, so document 7 and name "Setup" give
                    // "7:Setup", and the same name in another model gets its own row.
                    string uniqueId = ActiveDocumentIdString + ":" + name;
                    DataRow dataRow = FindCorrespondingRow(uniqueId);
                    if (dataRow == null)
                    {
                        dataRow = dataTable.NewRow();
                        dataRow[ColumnRes("ColN_CST_UniqueId")] = uniqueId;
                        dataRow[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
                        dataRow[ColumnRes("ColN_CST_Name")] = name;
                        dataTable.Rows.Add(dataRow);
                    }
                }
            }
            catch
            {
                // Any failure ends the export after logging, and rows added before it stay in the
                // table.
                Logger.WriteLine("Exception reading IFC Configuration data. ActiveDocumentPath: " + ActiveDocumentPath);
            }
        }

        public override List<DataRow> CollectGarbageRows()
        {
            if (DataTable == null)
                return new List<DataRow>();

            string modelRefIdColName = ColumnRes("ColN_CST_ModelReferenceId");

            List<DataRow> garbageRows = new List<DataRow>();
            foreach (DataRow dataRow in DataTable.Rows)
            {
                if (dataRow[ColumnRes("ColN_CST_Name")] != null)
                {
                    object modelRefId = dataRow[modelRefIdColName];
                    // Only rows of the active document are candidates; rows of other models are
                    // never collected here.
                    if (modelRefId != null && (int)modelRefId == ActiveDocumentId)
                    {
                        if (FindCorrespondingObject(dataRow) == null)
                        {
                            garbageRows.Add(dataRow);
                        }
                    }
                }
            }
            return garbageRows;
        }

        public override object FindCorrespondingObject(DataRow dataRow)
        {
            string name = (string)dataRow[ColumnRes("ColN_CST_Name")];
            if ((int)dataRow[ColumnRes("ColN_CST_ModelReferenceId")] != ActiveDocumentId)
            {
                return null;
            }

            // The comparison ignores case, so a row named "setup" matches a collected "Setup" and
            // is not garbage.
            foreach (string curName in _currentNames)
            {
                if (curName.ToUpper() == name.ToUpper())
                    return curName;
            }
            return null;
        }

        protected override object[] GetPrimaryKeyValues(object apiObject, TableInfo table)
        {
            // The whole unique id string is the single key value, which KeysMatch compares as text
            // with the first primary key column.
            return new object[] { apiObject };
        }
    }
}
