/*
 * Exports two kinds of model data that need custom handling into data tables: piping-diagram
 * mappings stored as JSON in data storage elements, and the phase maps of linked model types. Each
 * list keeps a private set of the unique ids it writes during export. CollectGarbageRows compares
 * the rows of the active document against that set, so its result only means something after the
 * export pass has run. Both classes fill rows through private PopulateDbRow overloads that take
 * extra arguments, and the standard overload throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;
using System.Data;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Class of P&amp;ID instance mapping ElementList
    /// </summary>
    public class RevitPIDList : NonCreatableElementList
    {
        private HashSet<String> _uidsProcessed = new HashSet<string>();
        /// <summary>
        /// Identifies the extensible storage schema that holds the mapping; only data storage
        /// elements carrying an entity of it are accepted.
        /// </summary>
        private static Guid _SchemaGuid = new Guid("CF2F3719-6676-4CBE-BA39-883661A1A394");

        /// <summary>
        /// Accepts only DataStorage elements with an entity of the mapping schema, so InsertDbRow
        /// can cast the element and read its entity without further checks.
        /// </summary>
        protected override bool CanAppend(Element element)
        {
            DataStorage ds = element as DataStorage;
            if (ds == null)
            {
                return false;
            }

            return ds.GetEntitySchemaGuids().Contains(_SchemaGuid);
        }

        /// <summary>
        /// Insert tuple for an element into table
        /// </summary>
        /// <param name="element">the data storage element holding the P&amp;ID mapping</param>
        /// <param name="isElementCreated">If the element is created or not</param>
        /// <returns>Table row</returns>
        protected override DataRow InsertDbRow(Element element, bool isElementCreated)
        {
            DataStorage ds = element as DataStorage;
            Schema s = Schema.Lookup(_SchemaGuid);

            // Get the JSON encoded schema data, lookup document ids by name
            // get element for id, check if it exists, see if a matching row exists
            // in the database and if not create one.  Then populate the data for the row
            DataRow row = null;
            // The entity field maps ids of model instances to JSON text describing their
            // piping-diagram key, so a single data storage element can produce several rows.
            IDictionary<ElementId, String> map = ds.GetEntity(s).Get<IDictionary<ElementId, String>>("PnIdRevitInstanceMappingTablePair");

            if (map != null)
            {
                foreach (KeyValuePair<ElementId, String> elemMapItem in map)
                {
                    // Ids whose element no longer exists in the active document are skipped and
                    // get no row.
                    Element elem = APIObjectList.ActiveDocument.GetElement(elemMapItem.Key);
                    if (elem != null)
                    {
                        // Identity using correspond functioning should not fail.
                        row = FindCorrespondingRow(elem);
                        if (row == null)
                        {
                            // NewRow returns a detached row; it is added to the table only when
                            // isElementCreated is false, and is otherwise left detached here.
                            row = DataTable.NewRow();
                            if (!isElementCreated)
                            {
                                DataTable.Rows.Add(row);
                            }
                        }

                        // Fill data to db row from a revit element
                        PopulateDbRow(elem, row, elemMapItem.Value);
                    }
                }
            }

            // Only the row of the last existing mapped element is returned; the result is null
            // when the map is missing or empty, or when none of its elements exist.
            return row;
        }

        public override List<DataRow> CollectGarbageRows()
        {
            string modelRefIdColumnName = APIObjectList.ColumnRes("ColN_CST_ModelReferenceId");
            string uidRefIdColumnName = APIObjectList.ColumnRes("ColN_CST_UniqueId");

            if (DataTable == null)
            {
                return new List<DataRow>();
            }

            List<DataRow> ret = new List<DataRow>();
            if (Elements.Size == 0)
            {
                // When no elements were exported (none owned by current model) so
                // ignore the _uidsProcessed which contain values for all PnIDs in the
                // model.
                foreach (DataRow row in DataTable.Rows)
                {
                    object modelRefId = row[modelRefIdColumnName];
                    // Rows that belong to other documents are never returned, so exporting one
                    // model leaves the rows of other models untouched.
                    if ((modelRefId != null) && ((int)modelRefId == APIObjectList.ActiveDocumentId))
                    {
                        ret.Add(row);
                    }
                }
            }
            else
            {
                // When PnIDs were found and exported, check the UIDs exported (_uidsProcessed)
                // to decide on garbage.
                foreach (DataRow row in DataTable.Rows)
                {
                    object modelRefId = row[modelRefIdColumnName];
                    if ((modelRefId != null) && ((int)modelRefId == APIObjectList.ActiveDocumentId))
                    {
                        string uid = row[uidRefIdColumnName].ToString();
                        // A row is stale when its unique id was not written during this export,
                        // for example an instance whose mapping was removed from the storage
                        // entity.
                        if (!_uidsProcessed.Contains(uid))
                        {
                            ret.Add(row);
                        }
                    }
                }
            }

            return ret;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            throw new NotSupportedException("Not using the standard PopulateDbRow for RevitPID");
        }

        private void PopulateDbRow(Element element, DataRow row, String jsonData)
        {
            // The unique id is recorded in _uidsProcessed as soon as it is written, so
            // CollectGarbageRows keeps this row.
            String uniqueId = ElementList.GetUniqueIdValue(element).ToString();

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = uniqueId;
            _uidsProcessed.Add(uniqueId);

            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = ElementList.GetElementId(element);

            // The ProjectId, PnIDTag and PartEndType keys and the PnIdKey object are required, and
            // a missing one makes the calls below throw; the four numeric ids may be absent.
            JObject o = JObject.Parse(jsonData);
            JObject intermediateKey = (JObject)o["PnIdKey"];
            // ProjectId is stored as text, while the other ids are parsed into ints or NULL by
            // lookupId.
            row[APIObjectList.ColumnRes("ColN_CST_ProjectId")] = intermediateKey["ProjectId"].ToString();
            row[APIObjectList.ColumnRes("ColN_CST_DrawingId")] = lookupId(intermediateKey, "DrawingId");
            row[APIObjectList.ColumnRes("ColN_CST_LineId")] = lookupId(intermediateKey, "LineId");
            row[APIObjectList.ColumnRes("ColN_CST_BranchId")] = lookupId(intermediateKey, "BranchId");
            row[APIObjectList.ColumnRes("ColN_CST_PartId")] = lookupId(intermediateKey, "PartId");
            row[APIObjectList.ColumnRes("ColN_CST_PNIDTag")] = o["PnIDTag"].ToString();
            // PartEndType must be integer text, so "2" stores 2, and any other text makes
            // int.Parse throw.
            row[APIObjectList.ColumnRes("ColN_CST_PartEndType")] = int.Parse(o["PartEndType"].ToString());
        }

        /// <summary>
        /// Returns DBNull.Value when the key is missing or its value is empty text, so the column
        /// stores NULL; otherwise it parses the value as an int, so "17" gives 17 and non-numeric
        /// text throws FormatException.
        /// </summary>
        private object lookupId(JObject obj, string key)
        {
            if (obj[key] == null)
            {
                return DBNull.Value;
            }
            if (string.IsNullOrEmpty(obj[key].ToString())) {
                return DBNull.Value;
            }
            return int.Parse(obj[key].ToString());
        }
    }

    /// <summary>
    /// Class of Revit Link Phase Map List
    /// </summary>
    public class RevitLinkPhaseMapList : NonCreatableElementList
    {
        /// <summary>
        /// Used to turn a link's name into the id of the model it refers to.
        /// </summary>
        private RevitModelsList _models;
        /// <summary>
        /// Compound unique ids built during Export; CollectGarbageRows treats rows of the active
        /// document whose id is missing from this set as stale.
        /// </summary>
        private HashSet<String> _foundIds = new HashSet<String>();

        public RevitLinkPhaseMapList(RevitModelsList models)
        {
            _models = models;
        }

        protected override bool CanAppend(Element element)
        {
            return element is RevitLinkType;
        }

        /// <summary>
        /// Replaces the standard export and writes one row per entry of each loaded link type's
        /// phase map, because one link type produces several rows.
        /// </summary>
        public override void Export(DataTable dataTable)
        {
            // Stored before the loop so that CollectGarbageRows scans the same table afterwards.
            DataTable = dataTable;

            foreach (RevitLinkType linkType in m_elements)
            {
                // Unloaded links are logged and skipped, so none of their mappings enter
                // _foundIds.
                if (!RevitLinkType.IsLoaded(APIObjectList.ActiveDocument, linkType.Id))
                {
                    RevitDBExport.Logger.WriteLine("NOTE: Cannot check Link:PhaseMap when the link is unloaded: " + linkType.Id?.ToString());
                    continue;
                }

                try
                {
                    // Need a custom export for this type due to the compound primary key
                    // Should only include phase map values that differ from default
                    IDictionary<ElementId, ElementId> phaseMap = linkType.GetPhaseMap();

                    foreach (KeyValuePair<ElementId, ElementId> phaseMapping in phaseMap)
                    {
                        // this type forms it's own primary key.
                        String uniqueId = String.Format("{0}:{1}:{2}:{3}", APIObjectList.ActiveDocumentId, linkType.Id, phaseMapping.Key, phaseMapping.Value);

                        _foundIds.Add(uniqueId);
                        // Looks for an existing row by this compound id; only a newly made row
                        // gets its id column set here.
                        DataRow row = FindCorrespondingRow(uniqueId);
                        if (row == null)
                        {
                            row = dataTable.NewRow();
                            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = uniqueId;
                        }
                        PopulateDbRow(linkType, row, phaseMapping.Key, phaseMapping.Value);
                        // Only rows created above are still Detached, while rows found in the
                        // table are updated in place; populating before Rows.Add means the row
                        // already holds its values when the table checks its constraints.
                        if (row.RowState == DataRowState.Detached)
                        {
                            dataTable.Rows.Add(row);
                        }
                    }
                }
                catch
                {
                    // We've observed that for some links with missing source files, the getPhaseMap
                    // causes an exception.  It is safe to continue with export on these errors.
                    // However, the original errors during link can lead to the exception at this point.
                    // Instead of requiring users to either ignore a strange warning or re-run after
                    // running into an error during the Link Export which stops the RDB Export,
                    // completely ignore ALL errors at this point in time.
                }
            }
        }

        /// <summary>
        /// The remote phase belongs to the linked model, so its unique id is resolved with that
        /// model's id when LookupModelByName finds one, and with -1 otherwise.
        /// </summary>
        private void PopulateDbRow(RevitLinkType linkType, DataRow row, ElementId localPhaseId, ElementId remotePhaseId)
        {
            row[APIObjectList.ColumnRes("ColN_CST_ModelRefId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_CST_LinkTypeId")] = ElementList.GetUniqueIdValue(linkType);
            String linkName = ElementList.GetParameterValueString(linkType, BuiltInParameter.SYMBOL_NAME_PARAM).ToString();
            row[APIObjectList.ColumnRes("ColN_CST_LinkName")] = linkName;

            object linkedModelId = _models.LookupModelByName(linkName);

            row[APIObjectList.ColumnRes("ColN_CST_LinkedModelId")] = linkedModelId;
            row[APIObjectList.ColumnRes("ColN_CST_FromPhaseId")] = ElementList.GetUniqueIdValue(localPhaseId);
            // linkedModelId is cast to int, so a found model must come back as a boxed int.
            if ((linkedModelId != null) && (linkedModelId != DBNull.Value))
            {
                row[APIObjectList.ColumnRes("ColN_CST_ToPhaseId")] = ElementList.GetUniqueIdValue(remotePhaseId, (int)linkedModelId);
            }
            else
            {
                row[APIObjectList.ColumnRes("ColN_CST_ToPhaseId")] = ElementList.GetUniqueIdValue(remotePhaseId, -1);
            }
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            throw new NotSupportedException("Not using the standard PopulateDbRow for RevitLinkPhaseMap");
        }

        public override List<DataRow> CollectGarbageRows()
        {
            // Returns an empty list when Export never set DataTable.
            if (DataTable == null)
            {
                return new List<DataRow>();
            }

            string modelRefIdColumn = APIObjectList.ColumnRes("ColN_CST_ModelRefId");
            string uidColumn = APIObjectList.ColumnRes("ColN_CST_UniqueId");

            List<DataRow> ret = new List<DataRow>();
            foreach (DataRow row in DataTable.Rows)
            {
                object modelRefId = row[modelRefIdColumn];
                if ((modelRefId != null) && ((int)modelRefId == APIObjectList.ActiveDocumentId))
                {
                    object uid = row[uidColumn];
                    if ((uid != null) && (!_foundIds.Contains(uid.ToString())))
                    {
                        ret.Add(row);
                    }
                }
            }

            return ret;
        }
    }
}
