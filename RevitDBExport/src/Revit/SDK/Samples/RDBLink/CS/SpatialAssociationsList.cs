/*
 * Writes rows linking family instances to the spaces or areas that contain them, one row per
 * relevant phase, into a DataTable supplied by the caller. Export first indexes the table's
 * existing rows by item, phase and instance id. It then fills or reuses rows for the family
 * instances in its own element set. When that set holds a spatial element and
 * ProcessExternalAssociations is on, it also places family instances from other models' tables
 * into the active document's coordinates and associates them as well. Rows reached through the
 * index are flagged, and CollectGarbageRows returns the unflagged ones and then drops the index,
 * so it must run after Export. Subclasses supply the phases, the column names and the spatial
 * lookups.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;
using System.Collections;
using System.Linq;
using System.Data;
using Autodesk.Revit.DB.Architecture;
using RevitDBExport;


#pragma warning disable 1591

namespace Revit.SDK.Samples.RDBLink.CS
{
   /// <summary>
   /// Defines a abstract class to generate the table that is mapped to
   /// (space, familyinstance) association.
   /// </summary>
    public abstract class SpatialAssociationsList : NonCreatableElementList
    {
        /// <summary>
        /// Keyed as "item-phase-instance", for example "abc-p1-" when the instance column is empty.
        /// Only indexRArows fills it. CollectGarbageRows sets it to null, so any row lookup after
        /// that call throws.
        /// </summary>
        private Dictionary<string, SpatialAssocIndex> _index = new Dictionary<string, SpatialAssocIndex>();
        /// <summary>
        /// Filled on the first call to findSpacialAreaBelow and never refreshed, so it keeps that
        /// first level list for the life of this object.
        /// </summary>
        private List<Level> _cachedLevels;
        protected SpatialAssociationsList() { }
        /// <summary>
        /// Pairs an existing table row with a flag that records whether this export matched it.
        /// </summary>
        internal class SpatialAssocIndex
        {
            internal string _famInstId;
            internal string _phaseId;
            internal DataRow _row;
            /// <summary>
            /// Set to true by FindCorrespondingRow. Rows still false after Export are the ones
            /// CollectGarbageRows returns.
            /// </summary>
            internal bool _hasBeenLookedUp;
        }

        /// <summary>
        /// Relevant phases.
        /// </summary>
        protected abstract List<Autodesk.Revit.DB.Phase> getRelevantPhases();

        /// <summary>
        /// Indicates whether the element is a space or area type.
        /// </summary>
        protected abstract bool isSpatialElementType(Element elem);

        /// <summary>
        /// Gets the resource string for the column name in the data base for the Revit document ID of the space or area.
        /// </summary>
        protected abstract string GetSpatialDocColumnResource();

        /// <summary>
        /// Gets the resource string for the column name in the data base for the space or area unique ID.
        /// </summary>
        protected abstract string GetSpatialIdColumnResource();

        /// <summary>
        /// Gets the resource string for the column name in the data base for the id of the space or area element below.
        /// </summary>
        protected abstract string GetSpatialBelowIdColumnResource();

        /// <summary>
        /// Indicates whether the family instance has spatial element or not.
        /// </summary>
        protected abstract bool FamilyHasSpatialElement(FamilyInstance familyInstance, Autodesk.Revit.DB.Phase phase);

        /// <summary>
        /// Read only once, when the level cache for the below-floor fallback is built.
        /// </summary>
        protected abstract IList<ElementId> getLevelsWithSpatial();
        /// <summary>
        /// Used for the active document's own family instances, which InsertDbRow(Element, bool)
        /// handles.
        /// </summary>
        protected abstract SpatialElement getSpatialElement(FamilyInstance fi, Autodesk.Revit.DB.Phase phase);
        /// <summary>
        /// Used for points taken from another model's stored coordinates, and for the below-floor
        /// probe point.
        /// </summary>
        protected abstract SpatialElement GetSpatialElementAtPoint(XYZ linkLocation, Autodesk.Revit.DB.Phase phase);
        /// <summary>
        /// Indicates whether to process external linked spaces.
        /// </summary>
        public  bool ProcessExternalAssociations { get; set; }

        /// <summary>
        /// The order matters: the index has to exist before any InsertDbRow call, because the row
        /// lookups read _index. Linked data is handled only after the local instances.
        /// </summary>
        public override void Export(System.Data.DataTable dataTable)
        {
            this.DataTable = dataTable;
            // Only rows whose spatial document column is null or equals the active document are
            // indexed, so rows written for other documents are never reused or flagged as garbage.
            indexRArows(dataTable);

            List<Autodesk.Revit.DB.Phase> phases = this.getRelevantPhases();
            // InsertDbRow and insertLinkedData fetch the phases again themselves; this fetch only
            // feeds the log line.
            if (phases != null)
                RevitDBExport.Logger.WriteLine("Processing " + this.m_elements.Size + " spatial elements/familyinstances across " + phases.Count + " phase(s).");
            // Linked processing runs only if at least one space or area was collected. CanAppend
            // always admits those elements, so they act as the trigger here while only family
            // instances receive rows.
            bool elementsFound = false;
            foreach (Element e in this.m_elements)
            {
                if (isSpatialElementType(e))
                    elementsFound = true;
                if (e is FamilyInstance) 
                {
                    // Passing false means any new row is added to the table at once instead of
                    // being left detached.
                    this.InsertDbRow(e, false);
                }
            }
            if (elementsFound && ProcessExternalAssociations)
            {
                insertLinkedData();
            }
        }

        /// <summary>
        /// A row counts as garbage when it was indexed but no lookup during Export matched it.
        /// Because the index is discarded afterwards, this method can run only once per Export.
        /// </summary>
        public override List<DataRow> CollectGarbageRows()
        {
            List<DataRow> garbageRows = new List<DataRow>();
            foreach (KeyValuePair<string, SpatialAssocIndex> kvp in _index)
            {
                if (!kvp.Value._hasBeenLookedUp)
                    garbageRows.Add(kvp.Value._row);  // this row isa candidate for cleanup.
            }
            _index = null;
            return garbageRows;
        }

        private void indexRArows(DataTable dt)
        {
            string IDItemColName = APIObjectList.ColumnRes("ColN_CST_Id");
            string IDPhaseColName = APIObjectList.ColumnRes("ColN_CST_PhaseId");
            string IDSpatialColName = GetSpatialDocColumnResource();
            string IDInstanceColName = APIObjectList.ColumnRes("ColN_CST_InstanceId");
            foreach (DataRow dr in dt.Rows)
            {
                // The cast requires this column to hold an int whenever it is not DBNull.
                if ((dr[IDSpatialColName] == DBNull.Value) || ((int)dr[IDSpatialColName] == APIObjectList.ActiveDocumentId))
                {
                    string uniqueRowId = string.Format("{0}-{1}-{2}", dr[IDItemColName], dr[IDPhaseColName], dr[IDInstanceColName]);
                    // Dictionary.Add throws if two indexed rows share the same item, phase and
                    // instance triple.
                    _index.Add(uniqueRowId, new SpatialAssocIndex() { _famInstId = dr[IDItemColName].ToString(), _phaseId = dr[IDPhaseColName].ToString(), _row = dr, _hasBeenLookedUp = false });
                }
            } // end for each row in table
        }

        /// <summary>
        /// For each model in the dataset other than the active one, this works out a transform into
        /// active-document coordinates, selects that model's family instances that exist in each
        /// phase, and looks up the host space or area at each transformed location.
        /// </summary>
        private void insertLinkedData()
        {
            List<Autodesk.Revit.DB.Phase> phases = this.getRelevantPhases();
            if (phases == null || phases.Count == 0)
                return;
            // This table holds every model's family instances, with the model reference id, the
            // location and the phase created and demolished sequence numbers that the later
            // filters use.
            DataTable fitable = this.DataTable.DataSet.Tables[APIObjectList.ColumnRes("TabN_CST_FamilyInstance")];
            if (fitable.Rows.Count == 0)
                return;
            string modelRefIdColName = APIObjectList.ColumnRes("ColN_CST_ModelReferenceId");
            string locXColName = APIObjectList.ColumnRes("ColN_CST_Xcoord");
            string locYColName = APIObjectList.ColumnRes("ColN_CST_Ycoord");
            string locZColName = APIObjectList.ColumnRes("ColN_CST_Zcoord");

            string modelColName = APIObjectList.ColumnRes("ColN_CST_Id");

            string useQtyColName = APIObjectList.ColumnRes("ColN_CST_UseQty");  // get value of "used for quantity only" flag.


            DataTable mdltable = this.DataTable.DataSet.Tables[APIObjectList.ColumnRes("TabN_RevitModels")];
            DataTable rvtlinktable = this.DataTable.DataSet.Tables[APIObjectList.ColumnRes("TabN_RVTLinks")];
            //  Get transform from each model to all linked models that it has linked rooms from. Do for quantity only models to get QTY of these linked rooms in the associated rooms table!
            RevitUtilities ru = new RevitUtilities(APIObjectList.ActiveDocument, APIObjectList.ActiveDocumentTitle);

            // Every model row except the active document's row. The filter is a plain numeric
            // comparison built by string concatenation.
            DataRow[] linkedModelRows = mdltable.Select(modelColName + " <> " + APIObjectList.ActiveDocumentId.ToString());
            if (linkedModelRows.Length == 0)
                return; //  No bundled models to consider.
            APIObjectList.ActiveDocument.Application.WriteJournalComment("Considering Room Contents from " + linkedModelRows.Length + " other models.", false);

            // If the active model row has no stored X coordinate this returns null and no linked
            // model is processed. If the model row is missing, it falls back to Identity.
            Transform thisDocTrans = getModelTransformFromDB(APIObjectList.ActiveDocumentIdString); // ActiveDocument ID

            if (thisDocTrans == null)
                return;

            XYZ ActiveCoord = new XYZ(0, 0, 0); // Both activeDocument is the origin
            //  foreach linked model 
            foreach (DataRow linkedMod in linkedModelRows)
            {
                // Becomes false only when both stored transforms are identity, and stored points
                // are then used unchanged. A transform taken from a link instance always leaves it
                // true.
                bool hasTransForm = true;
                // Use the internal link transform (if exists) rather than the stored translation: a different human error source.
                SpatialLinkedDoc linkedDCT = getTransformFromLink(linkedMod);
                Transform tfBetween = null;
                // When no matching link is found, the transform is the active model's inverse
                // applied after the linked model's stored transform. For example, active at
                // (0,0,0) with angle 0 and linked at (100,0,0) with angle 0 send the point (5,5,0)
                // to (105,5,0).
                if (linkedDCT == null)
                {
                    Transform lmodTrans = getModelTransformFromDB(linkedMod[modelColName].ToString());
                    if (lmodTrans == null)
                        continue;

                    if (lmodTrans.IsIdentity && thisDocTrans.IsIdentity)
                    {
                        RevitDBExport.Logger.WriteLine("  Looking at rooms from " + linkedMod[modelColName] + " compared to " + APIObjectList.ActiveDocumentIdString);
                        RevitDBExport.Logger.WriteLine("    current Transform Ident: " + lmodTrans.IsIdentity + "  Active Transform Ident: " + thisDocTrans.IsIdentity + "  ===> Not going to transform!");
                        hasTransForm = false;
                    }
                    tfBetween = thisDocTrans.Inverse.Multiply(lmodTrans);
                }
                else
                    tfBetween = linkedDCT.Transform;
                // A null or DBNull flag counts as false. Any other value must be a boxed bool, or
                // the cast throws.
                bool usedForQuantityOnly = linkedMod[useQtyColName] != null && linkedMod[useQtyColName] != System.DBNull.Value && (bool)linkedMod[useQtyColName];  // test for true
                if (usedForQuantityOnly)
                    RevitDBExport.Logger.WriteLine("NOTE: Model " + linkedMod[modelColName] + " is a QUANTITY MODEL");
                //  for all phases
                foreach (Autodesk.Revit.DB.Phase p in phases)
                {
                    //  build query string for phase to select corresponding phase in linked model and other criteria
                    //  as we are using the CST Instance flat table, this trusts that the phasecreated and phasedemolished
                    //  are sequential.
                    string phaseQuery = buildFamilyInstanceSelection((int)linkedMod[modelColName], p, linkedDCT);
                    // Null means the linked model has no phase with the resolved name, and the
                    // phase is skipped for that model only.
                    if (phaseQuery != null)
                    {
                        //  Get Table of Familyinstances from Main (i.e. linked model for the Space Export 2/19/2018)
                        DataRow[] FamInstanceRows = fitable.Select(phaseQuery);
                        //  foreach item in family instance table, insert a new CST Space or Area and NC_CST_spaceanns rows. 
                        foreach (DataRow fiRow in FamInstanceRows)
                        {
                            // Rows without an X coordinate are skipped. Y and Z are then read on
                            // the assumption that they are present too.
                            if (fiRow[locXColName] != System.DBNull.Value)
                            {
                                double igX = Convert.ToDouble(fiRow[locXColName]);
                                double igY = Convert.ToDouble(fiRow[locYColName]);
                                double igZ = Convert.ToDouble(fiRow[locZColName]);
                                XYZ itemLocation = new XYZ(igX, igY, igZ);
                                if (hasTransForm)
                                    itemLocation = tfBetween.OfPoint(itemLocation);
                                // In quantity mode each link record from the active model to this
                                // model yields its own association. The point is rotated about the
                                // Z axis through the origin by the record's angle and then
                                // translated by its offset. For example, angle π/2 with offset
                                // (10,0,0) sends (1,0,0) to (10,1,0). The below-floor fallback is
                                // not tried here.
                                if (usedForQuantityOnly)
                                {
                                    // These two column names are fixed strings rather than
                                    // resource lookups.
                                    DataRow[] mrefrows = rvtlinktable.Select("ModelRefId=" + APIObjectList.ActiveDocumentIdString + " AND RefModel=" + linkedMod[modelColName]);
                                    foreach (DataRow mrefrow in mrefrows)
                                    {
                                        Transform translation = Transform.CreateTranslation(
                                            new XYZ((double)mrefrow[APIObjectList.ColumnRes("ColN_CST_Xcoord")],
                                            (double)mrefrow[APIObjectList.ColumnRes("ColN_CST_Ycoord")],
                                            (double)mrefrow[APIObjectList.ColumnRes("ColN_CST_Zcoord")]));
                                        // Direct unboxing, so the angle and coordinate columns
                                        // must store doubles.
                                        double rot = (double)(mrefrow[APIObjectList.ColumnRes("ColN_CST_Angle")]);
                                        XYZ rotItLocation = itemLocation;
                                        if (rot != 0.0)
                                            rotItLocation = Transform.CreateRotation(XYZ.BasisZ, rot).OfPoint(itemLocation);
                                        XYZ adjItLocation = translation.OfPoint(rotItLocation);
                                        // The link record's id becomes the instance part of the
                                        // row key, so one family instance can own several rows,
                                        // one per link record.
                                        SpatialElement spatialP = GetSpatialElementAtPoint(adjItLocation, p);
                                        if (spatialP != null)
                                        {
                                            //  2/19/18  changed to work off of joined table row and to do this after extracting a transform and rotation.    
                                            InsertDbRow(fiRow, p, spatialP, null, mrefrow[modelColName].ToString());
                                        }
                                    }
                                }
                                else
                                {
                                    // A direct hit takes priority, and the below-floor probe runs
                                    // only on a miss. The blank instance id matches indexed rows
                                    // whose instance column is empty.
                                    SpatialElement spatialP = GetSpatialElementAtPoint(itemLocation, p);
                                    SpatialElement belowSpatialElement = null;
                                    if (spatialP == null)
                                    {
                                        belowSpatialElement = findSpacialAreaBelow(itemLocation, p);
                                    }
                                    if ((spatialP != null) || (belowSpatialElement != null))
                                    {
                                        InsertDbRow(fiRow, p, spatialP, belowSpatialElement, ""); // blank linkid field. Value for quantity
                                    }
                                } //  for the normal non-quantity associations - individual items rather than when at the quantity level
                            }
                        }  //   Foreach Family Instance
                    } // endif phaseQuery <> null
                }  //  foreach Phase
            }  // foreach relevant linked model
            return;
        }  //end method

        /// <summary>
        /// Builds a DataTable.Select filter for one model's family instances that exist in the
        /// given host phase. The phase name comes from the link type's phase map when a link is
        /// known, and otherwise the host phase's own name is used.
        /// </summary>
        private string buildFamilyInstanceSelection(int targetModel, Autodesk.Revit.DB.Phase phase, SpatialLinkedDoc linkedDoc)
        {
            string linkedFIPhaseName = phase.Name; //default;
            if (linkedDoc != null)
            {
                // Any exception in the mapping, for example from a missing link document, is
                // logged and leaves the host phase name in place.
                try
                {
                    IDictionary<ElementId, ElementId> DecPhaseMap = linkedDoc.LinkType.GetPhaseMap();
                    if (DecPhaseMap.ContainsKey(phase.Id))
                    {
                        ElementId mPhaseId = DecPhaseMap[phase.Id];
                        linkedFIPhaseName = linkedDoc.LinkInstance.GetLinkDocument().GetElement(mPhaseId).Name;
                        RevitDBExport.Logger.WriteLine("=> For phase: " + phase.Name + " found linked phase name: " + linkedFIPhaseName);
                    }
                }
                catch (Exception e)
                {
                    RevitDBExport.Logger.WriteLine("=> Could not get linked phase name for " + phase.Name + ": " + e.GetType().Name + ": " + e.Message
                        + " will have to match by name.");
                }
            }
            else
            {
                RevitDBExport.Logger.WriteLine("Have to assume matching phase name for " + phase.Name);
            }
            // Looks up the target model's phase row by name. Single quotes are doubled so that the
            // name stays one literal in the filter.
            DataRow[] activemodelrows = DataTable.DataSet.Tables[APIObjectList.ColumnRes("TabN_OST_Phases_INSTANCE")].Select(APIObjectList.ColumnRes("ColN_CST_ModelReferenceId") + "=" + targetModel
                       + " AND " + APIObjectList.ColumnRes("ColN_BP_PHASE_NAME") + "='" + (linkedFIPhaseName ?? string.Empty).Replace("'", "''") + "'");
            if (activemodelrows.Length == 0)
                return null;
            // Only the first matching phase row is used. Its sequence number must be an int.
            int phaseSeq = (int)activemodelrows[0][APIObjectList.ColumnRes("ColN_BP_PHASE_SEQUENCE_NUMBER")];
            // An instance qualifies if it was created at or before this phase and either is not
            // demolished or is demolished later. With phaseSeq 2, a row created at 1 and
            // demolished at 2 is excluded, while one demolished at 3 is kept.
            return APIObjectList.ColumnRes("ColN_CST_ModelReferenceId") + "=" + targetModel + " AND " + APIObjectList.ColumnRes("ColN_CST_PhaseCreatedSeq") + "<=" + phaseSeq
                + " AND (" + APIObjectList.ColumnRes("ColN_CST_PhaseDemolishedSeq") + " IS NULL OR " + APIObjectList.ColumnRes("ColN_CST_PhaseDemolishedSeq") + " > " + phaseSeq + ")";  //  Use between when possible
        }

        /// <summary>
        /// Reuses the indexed row keyed by the instance's unique id, the host phase and the link
        /// id, and adds a new row otherwise. Either way the row is then fully rewritten.
        /// </summary>
        protected DataRow InsertDbRow(DataRow familyInstanceRow, Autodesk.Revit.DB.Phase p, SpatialElement se, SpatialElement below, string linkId = "")
        {
            DataRow row = FindCorrespondingRow(familyInstanceRow, p, linkId);
            if (row == null)
            {
                row = DataTable.NewRow();
                DataTable.Rows.Add(row);
            }
            PopulateDbRow(familyInstanceRow, p, se, below, row, linkId); 
            
            return row;
        }

        /// <summary>
        /// Handles the active document's own family instances, producing one row per phase in which
        /// the element is neither Past, Demolished nor Temporary and has a space or area at or
        /// below it. The returned row is from the last phase that produced one, or null if none
        /// did.
        /// </summary>
        protected override DataRow InsertDbRow(Element element, bool isElementCreated)   // checks if the element has that phase, in which case it finds corresponding row and populates it.
        {
            List<Autodesk.Revit.DB.Phase> phases = this.getRelevantPhases();
            if (phases == null || phases.Count == 0)
                return null;
            DataRow row = null;
            foreach (Autodesk.Revit.DB.Phase p in phases)
            {
                // Null when the element is not a family instance. Export passes only family
                // instances here.
                FamilyInstance fi = element as FamilyInstance;
                ElementOnPhaseStatus elementStatus = element.GetPhaseStatus(p.Id);
                switch (elementStatus)
                {
                    case ElementOnPhaseStatus.Past:
                    case ElementOnPhaseStatus.Demolished:
                    case ElementOnPhaseStatus.Temporary:
                        break; 
                    default:
                        SpatialElement spatialElement = getSpatialElement(fi, p);
                        SpatialElement belowSpatialElement = null;
                        if (spatialElement == null)
                            {
                                belowSpatialElement = findSpacialAreaBelow(fi, p);
                            }                        
                        if ((spatialElement != null) || (belowSpatialElement != null))
                        {
                            // The lookup key has an empty instance part, matching rows whose
                            // instance column was written as an empty string.
                            row = FindCorrespondingRow(element, p);
                            if (row == null)
                            {
                                row = DataTable.NewRow();
                                // When the caller marks the element as created, the new row is
                                // returned detached, and adding it to the table is left to the
                                // caller.
                                if (!isElementCreated)
                                    DataTable.Rows.Add(row);
                            }
                            PopulateDbRow(element, p, row, spatialElement, belowSpatialElement);
                        }
                        break;
                } // end case
            } // end for each phase
            return row;
        }  

        /// <summary>
        /// Returns null when the instance has no resolvable location.
        /// </summary>
        private SpatialElement findSpacialAreaBelow(FamilyInstance fi, Autodesk.Revit.DB.Phase p)
        {
            XYZ itemLocation = FamilyInstanceList.GetElementLocation(fi);
            if (itemLocation == null)
                return null;
            return findSpacialAreaBelow(itemLocation, p);
        }

        // Utility function for space programming cases where the family instance origin is below the floor. First find the SP level for this item location  then OFF IT to "above" the FP and seek by location again.
        private SpatialElement findSpacialAreaBelow(XYZ itemLocation, Autodesk.Revit.DB.Phase p)
        {
            // The level ids are resolved through the active document once and reused for every
            // later probe.
            if (_cachedLevels == null)
            {
                _cachedLevels = new List<Level>();
                foreach (ElementId levelId in getLevelsWithSpatial())
                {
                    _cachedLevels.Add(APIObjectList.ActiveDocument.GetElement(levelId) as Level);
                }
            }
            //  now find the item.
            Level bestfit = (from Level lev in _cachedLevels  
                             where lev.ProjectElevation <= itemLocation.Z
                             orderby lev.ProjectElevation descending
                             select lev).FirstOrDefault();
            // No spatial level lies at or below the point, so there is nothing to probe.
            if (bestfit == null)
                return null;
            // Probes halfway between the nearest level at or below the point and the point itself.
            // For example, a level at 10.0 and an item at Z 10.2 give a probe at Z 10.1.
            XYZ offsetItLoc = new XYZ(itemLocation.X, itemLocation.Y, (itemLocation.Z + bestfit.ProjectElevation) / 2.0);
            return GetSpatialElementAtPoint(offsetItLoc, p);
        }

        /// <summary>
        /// The key must follow indexRArows' item-phase-instance order. A hit also flags the entry
        /// so that it is not returned as garbage.
        /// </summary>
        protected DataRow FindCorrespondingRow(DataRow familyInstance, Autodesk.Revit.DB.Phase p, string linkId = "")
        {
            string IDItemColName = APIObjectList.ColumnRes("ColN_CST_UniqueId");
            string uniqueRowId = string.Format("{0}-{1}-{2}", familyInstance[IDItemColName],
                ElementList.GetUniqueIdValue(p), linkId);
            if (!_index.ContainsKey(uniqueRowId))
                return null;
            _index[uniqueRowId]._hasBeenLookedUp = true;
            return _index[uniqueRowId]._row;
        }

        /// <summary>
        /// The instance part is always empty, so this matches only rows that the local export
        /// writes.
        /// </summary>
        private DataRow FindCorrespondingRow(Element e, Autodesk.Revit.DB.Phase p)
        {
            string eIdVal = ElementList.GetUniqueIdValue(e).ToString();
            string phaseIdVal = ElementList.GetUniqueIdValue(p).ToString();
            string uniqueRowId = string.Format("{0}-{1}-{2}", eIdVal, phaseIdVal, string.Empty);
            if (!_index.ContainsKey(uniqueRowId))
                return null;
            _index[uniqueRowId]._hasBeenLookedUp = true;
            return _index[uniqueRowId]._row;
        }

        /// <summary>
        /// Spaces and areas are always accepted so that Export can detect them. A family instance
        /// is accepted only if it is not view-specific and is Existing or New in some relevant
        /// phase where FamilyHasSpatialElement returns true.
        /// </summary>
        protected override bool CanAppend(Element element)
        {
            if (isSpatialElementType(element))
                return true;
            FamilyInstance fi = element as FamilyInstance;
            if (fi == null)
                return false;
            List<Autodesk.Revit.DB.Phase> phases = this.getRelevantPhases();
            if (phases == null || phases.Count == 0)
                return false;
            foreach (Autodesk.Revit.DB.Phase p in phases)
            {
                ElementList.GetCategoryId(element);
                if (element.ViewSpecific)
                    return false;

                ElementOnPhaseStatus elementStatus = element.GetPhaseStatus(p.Id);
                if (elementStatus == ElementOnPhaseStatus.Existing || elementStatus == ElementOnPhaseStatus.New)
                {
                    try
                    {
                        // An exception from the subclass check is traced and treated as no match
                        // for that phase only.
                        if (FamilyHasSpatialElement(fi, p))
                            return true;
                    }
                    catch
                    {
                        Trace.Write("Exception when checking element space phases.");
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rows here always depend on a phase and a spatial element, so only the phase-aware
        /// overloads may fill them.
        /// </summary>
        protected override void PopulateDbRow(Element element, DataRow row)
        {
            throw new NotImplementedException("NOTE: basic populateDBRow should NOT be called for space associations!");
        }

        /// <summary>
        /// Fills a row for a local instance. The model reference and the spatial document are both
        /// the active document, and the instance column is an empty string so that the row's key
        /// matches FindCorrespondingRow(Element, Phase).
        /// </summary>
        protected void PopulateDbRow(Element element, Autodesk.Revit.DB.Phase p, DataRow row, SpatialElement spatialElement, SpatialElement belowSpatialElement)
        {
            row[APIObjectList.ColumnRes("ColN_CST_Id")] = ElementList.GetUniqueIdValue(element);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId; // NEW 9/2018
            row[APIObjectList.ColumnRes("ColN_CST_PhaseId")] = ElementList.GetUniqueIdValue(p);
            row[APIObjectList.ColumnRes("ColN_CST_DesignOptionId")] = ElementList.GetUniqueIdValue(element.DesignOption);
            row[APIObjectList.ColumnRes("ColN_CST_InstanceId")] = string.Empty;

            row[GetSpatialDocColumnResource()] = APIObjectList.ActiveDocumentId;
            row[GetSpatialIdColumnResource()] = ElementList.GetUniqueIdValue(spatialElement);
            row[GetSpatialBelowIdColumnResource()] = ElementList.GetUniqueIdValue(belowSpatialElement);
        }

        /// <summary>
        /// Share the populate method for spaces and areas.
        /// </summary>
        protected void PopulateDbRow(DataRow familyRow, Autodesk.Revit.DB.Phase p, SpatialElement spatialElement, SpatialElement belowSpatialElement, DataRow row, string instanceId = "")
        {
            // Copies the instance's unique id and its model reference from the family instance
            // table. The spatial document is still the active one, because the space or area is
            // always looked up in the host. No design option is written on this path.
            row[APIObjectList.ColumnRes("ColN_CST_Id")] = familyRow[APIObjectList.ColumnRes("ColN_CST_UniqueId")];
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = familyRow[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")];
            row[APIObjectList.ColumnRes("ColN_CST_PhaseId")] = ElementList.GetUniqueIdValue(p);
            row[APIObjectList.ColumnRes("ColN_CST_InstanceId")] = instanceId;
            row[GetSpatialDocColumnResource()] = APIObjectList.ActiveDocumentId;
            row[GetSpatialIdColumnResource()] = ElementList.GetUniqueIdValue(spatialElement);
            row[GetSpatialBelowIdColumnResource()] = ElementList.GetUniqueIdValue(belowSpatialElement);
        }

        /// <summary>
        /// Gets the stored origin of a model in revit units (feet), or the origin when the model is not found.
        /// </summary>
        private XYZ getModelOffset(string modelId)
        {
            DataRow[] modelrows = this.DataTable.DataSet.Tables[APIObjectList.ColumnRes("TabN_RevitModels")].Select(APIObjectList.ColumnRes("ColN_CST_Id") + "='" + modelId + "'");
            if (modelrows.Length != 0)
                return new XYZ(Convert.ToDouble(modelrows[0][APIObjectList.ColumnRes("ColN_CST_Xcoord")]), Convert.ToDouble(modelrows[0][APIObjectList.ColumnRes("ColN_CST_Ycoord")]), Convert.ToDouble(modelrows[0][APIObjectList.ColumnRes("ColN_CST_Zcoord")]));
            else
                return (new XYZ(0, 0, 0));
        }

        /// <summary>
        /// Finds a link instance whose type name equals the model row's Name, ignoring case and
        /// adding ".rvt" when missing. For example, "Arch" matches a type named "ARCH.RVT". The
        /// first instance with a total transform wins. A null return makes the caller fall back to
        /// the stored model transforms.
        /// </summary>
        private SpatialLinkedDoc getTransformFromLink(DataRow model)
        {
            RevitLinkType lt = null;
            FilteredElementCollector collector = new FilteredElementCollector(APIObjectList.ActiveDocument);
            collector.OfClass(typeof(RevitLinkInstance));
            Transform tf = null;
            string matcStr = model["Name"]?.ToString();
            if (string.IsNullOrEmpty(matcStr))
                return null;
            if (!matcStr.ToUpper().EndsWith(".RVT"))
                matcStr += ".rvt";
            foreach (RevitLinkInstance tinst in collector.Cast<RevitLinkInstance>().ToList())
            {
                ElementId vMid = tinst.GetTypeId();
                lt = APIObjectList.ActiveDocument.GetElement(vMid) as RevitLinkType;
                if (lt != null && lt.Name.ToUpper() == matcStr.ToUpper())
                {
                    tf = tinst.GetTotalTransform();
                    if (tf != null)
                    {
                        RevitDBExport.Logger.WriteLine("=> Found transform based on Linked Document " + lt.Name + " / Id: " + tinst.Id?.ToString()
                            + " / Type: " + lt.Id?.ToString());
                        return new SpatialLinkedDoc() { LinkType = lt, LinkInstance = tinst, Transform = tf };
                    }
                }
            }
            RevitDBExport.Logger.WriteLine("=> Note: Was unable to find a matching document link from " + matcStr + " to transform from. fallback?");
            return null;
        }

        /// <summary>
        /// Builds a rotation about the Z axis at the origin by the stored angle and then sets the
        /// origin to the stored offset, so a point p maps to R·p plus the offset. Angle 0 with
        /// origin (100,0,0) is a pure shift of 100 in X.
        /// </summary>
        private Transform getModelTransformFromDB(string modelId)
        {
            DataRow[] modelrows = this.DataTable.DataSet.Tables[APIObjectList.ColumnRes("TabN_RevitModels")].Select(APIObjectList.ColumnRes("ColN_CST_Id") + "='" + modelId + "'");
            if (modelrows.Length != 0)
            {
                if (modelrows[0][APIObjectList.ColumnRes("ColN_CST_Xcoord")] == DBNull.Value)
                {
                    RevitDBExport.Logger.WriteLine("NOTE: Model " + modelrows[0][APIObjectList.ColumnRes("Col_CST_Name")] + " has no model origin info. Space Programming? Skipping.");
                    return null;
                }
                XYZ dOrigin = new XYZ(Convert.ToDouble(modelrows[0][APIObjectList.ColumnRes("ColN_CST_Xcoord")]), Convert.ToDouble(modelrows[0][APIObjectList.ColumnRes("ColN_CST_Ycoord")]), Convert.ToDouble(modelrows[0][APIObjectList.ColumnRes("ColN_CST_Zcoord")]));
                double dAngle = Convert.ToDouble(modelrows[0][APIObjectList.ColumnRes("ColN_CST_Angle")]);
                Transform modelTrans = Transform.CreateRotationAtPoint(XYZ.BasisZ, dAngle, XYZ.Zero);
                modelTrans.Origin = dOrigin;
                return modelTrans;
            }
            else
                return Transform.Identity;
        }
    }  // end class

    /// <summary>
    /// Carries a matched link for one model. The link type's phase map resolves phase names, and
    /// the total transform places that model's points in active-document coordinates.
    /// </summary>
    class SpatialLinkedDoc
    {
        public RevitLinkType LinkType
        {
            get;
            set;
        }
        public RevitLinkInstance LinkInstance
        {
            get;
            set;
        }
        public Transform Transform
        {
            get;
            set;
        }
    }

}
#pragma warning restore 1591
