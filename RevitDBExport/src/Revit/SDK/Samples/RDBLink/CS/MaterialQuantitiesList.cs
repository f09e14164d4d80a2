/*
 * Exports one row per element-and-material pair with the material's area, area without paint and
 * volume, reusing rows already in the table. Export first indexes existing rows by element and
 * material unique id. InsertDbRow then reads each element's material ids, looks up or creates the
 * matching row and marks the index entries it reuses. CollectGarbageRows afterwards returns
 * active-document rows that were never reused and discards the index.
 */
namespace Revit.SDK.Samples.RDBLink.CS
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Autodesk.Revit;
    using Autodesk.Revit.DB;
    using RevitDBExport;
    using Document = Autodesk.Revit.DB.Document;
    using View = Autodesk.Revit.DB.View;
    using Autodesk.Revit.DB.Architecture;
    using Element = Autodesk.Revit.DB.Element;
    using ElementType = Autodesk.Revit.DB.ElementType;
    using Level = Autodesk.Revit.DB.Level;
    using ParameterSet = Autodesk.Revit.DB.ParameterSet;
    using Application = Autodesk.Revit.ApplicationServices.Application;
    using RevitProduct = Autodesk.Revit.ApplicationServices.Application;
    using Parameter = Autodesk.Revit.DB.Parameter;
    using Clarity.RevitTaskUtils;

    /// <summary>
    /// A wrapper that can export a collection of all of the material quantity information of a FilteredElementCollector
    /// </summary>
    public class MaterialQuantitiesList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            // Admits only elements with a valid id and a category that supports material
            // quantities; element types are excluded.
            return element != null 
                && element.Id != ElementId.InvalidElementId 
                && element.Category != null
                && element.Category.HasMaterialQuantities
                && !(element is ElementType)
                ;
        }

        public override void Export(DataTable dataTable)
        {
            DataTable = dataTable;
            // The index must be built before any InsertDbRow call, since FindCorrespondingRow
            // reads it.
            indexMQrows(dataTable);
            foreach (Element element in m_elements)
            {
                InsertDbRow(element, false);
            }
        }

        protected override DataRow InsertDbRow(Element element, bool isElementCreated)
        {
            ICollection<ElementId> matIds = null;
            ICollection<ElementId> paintedMatIds = null;
            // Material ids are read without and then with paint. A throw is logged and leaves any
            // set not yet read as null, and an element with no ids in either set yields no rows
            // and returns null.
            try
            {
                matIds = element.GetMaterialIds(false);
                paintedMatIds = element.GetMaterialIds(true);
            }
            catch
            {
                Logger.WriteLine("NOTE: Exception retrieving info for element: " + element.GetType().Name + ": " + element.Id);
                // nothing just keep going - some category types can't be queried for material quantities
            }
            if (matIds == null && paintedMatIds == null) return null;
            if ((matIds == null || matIds.Count == 0) && (paintedMatIds == null || paintedMatIds.Count == 0)) return null;

            // A material that is both in the element and painted on it appears in both sets; the
            // hash set keeps it once, so it gets a single row.
            var allMaterials = new HashSet<ElementId>();
            if(matIds != null)
            {
                foreach(ElementId mId in matIds)
                {
                    allMaterials.Add(mId);
                }
            }

            if(paintedMatIds != null)
            {
                foreach(ElementId mId in paintedMatIds)
                {
                    allMaterials.Add(mId);
                }
            }
            else
            {
                // A missing painted set becomes an empty list, so the Contains check below needs
                // no null test.
                paintedMatIds = new List<ElementId>();
            }
            DataRow row = null;

            var elemUID = GetUniqueIdValue(element);
            var elemUIDstring = elemUID.ToString();
            foreach (ElementId materialID in allMaterials)
            {
                var matUID = GetUniqueIdValue(materialID).ToString();
                // Reuses the row already holding this element and material, which also marks it as
                // seen; otherwise a new row is created and added only after its quantities are
                // filled.
                row = FindCorrespondingRow(elemUIDstring, matUID);

                var isAdding = false;
                if (row == null)
                {
                    row = DataTable.NewRow();
                    isAdding = true;
                }

                row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = elemUID;
                row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
                ElementId category = ElementId.InvalidElementId;
                if (element.Category != null)
                {
                    category = element.Category.Id;
                    // Negative ids are built-in categories. The document's own category for that
                    // built-in is looked up once and cached in _confirmedCats, so later elements
                    // skip the lookup. When the lookup returns null, nothing is cached and the
                    // element's category id is kept.
                    if (category.AsLong() < 0)
                    {
                        if (!_confirmedCats.ContainsKey(category))
                        {
                            // look up the document's own category for the built-in category
                            // and use its id when it differs from the element's category
                            var betterCategory = APIObjectList.ActiveDocument.Settings.Categories.get_Item(category.AsBuiltInCategory());
                            if (betterCategory != null)
                            {
                                if(betterCategory.Id != category)
                                {
                                    Logger.WriteLine($"NOTE: Adjusting Material Quantity Category from {element.Category.Name}({element.Category.Id} to {betterCategory.Name}({betterCategory.Id})");
                                }
                                _confirmedCats[category] = betterCategory.Id;
                                category = betterCategory.Id;
                            }
                        }
                        else
                        {
                            category = _confirmedCats[category];
                        }
                    }
                }
                row[APIObjectList.ColumnRes("ColN_CST_CategoryId")] = GetUniqueIdValue(category);
                row[APIObjectList.ColumnRes("ColN_CST_MaterialId")] = matUID;

                try
                {
                    bool hasPaint = paintedMatIds.Contains(materialID);

                    double unpaintedMatArea = element.GetMaterialArea(materialID, false);
                    double matArea = unpaintedMatArea;

                    // Painted area is added only for painted materials on elements other than
                    // family instances. With 12.0 unpainted and 3.5 painted, Area is 15.5 and
                    // AreaNoPaint 12.0, while a family instance stores 12.0 in both.
                    if (hasPaint && !(element is FamilyInstance))
                    {
                        double paintArea = element.GetMaterialArea(materialID, true);
                        matArea = unpaintedMatArea + paintArea;
                    }

                    row[APIObjectList.ColumnRes("ColN_CST_Area")] = matArea;
                    row[APIObjectList.ColumnRes("ColN_CST_AreaNoPaint")] = unpaintedMatArea;
                    row[APIObjectList.ColumnRes("ColN_CST_Volume")] = element.GetMaterialVolume(materialID);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("Encountered an issue retrieving Material Quantities for Element " + element.Category.Name + ": " + element.GetType().Name + ": " + element.Name + ": Id=" + element.Id);
                    Logger.WriteLine("Exception: " + e.GetType().Name + ": " + e.Message);
                    Logger.WriteLine("Attempting to continue...");
                    // On failure the material is skipped: a new row is never added, though an
                    // existing row keeps the ids already written above.
                    continue;
                }
                if (isAdding == true)
                {
                    DataTable.Rows.Add(row);
                }
            }
            // Returns the row of the last material handled, which may be one skipped by the
            // failure path.
            return row;
        }

        public override List<DataRow> CollectGarbageRows()
        {
            var deadRows = new List<DataRow>();
            var colActiveDocId = APIObjectList.ColumnRes("ColN_CST_ModelReferenceId");
            foreach(var kvp  in _mqIndex)
            {
                // A row is dead when no element in this export produced its element-material pair
                // and it belongs to the active document. The cast requires that column to hold a
                // boxed int.
                if(kvp.Value._hasBeenLookedUp == false && (int)kvp.Value._row[colActiveDocId] == APIObjectList.ActiveDocumentId)
                {
                    deadRows.Add(kvp.Value._row);
                }
            }
            // The index is dropped here, so this must be the last use of it on this instance.
            _mqIndex = null;
            return deadRows;
        }

        private DataRow FindCorrespondingRow(string elemUniqueId, string materialUniqueId)
        {
            // The key joins the two unique id strings with an underscore, the same shape
            // indexMQrows builds from stored column values, so a match needs identical string
            // forms.
            string key = elemUniqueId + "_" + materialUniqueId;
            if (_mqIndex.ContainsKey(key))
            {
                _mqIndex[key]._hasBeenLookedUp = true;
                return _mqIndex[key]._row;
            }
            return null;
        }

        private void indexMQrows(DataTable dt)
        {
            var colElID = APIObjectList.ColumnRes("ColN_CST_ElementId");
            var colMatID = APIObjectList.ColumnRes("ColN_CST_MaterialId");
            foreach (DataRow row in dt.Rows)
            {
                var key = row[colElID].ToString() + "_" + row[colMatID].ToString();
                // Dictionary.Add throws on a repeated key, so the table may hold at most one row
                // per element-material pair.
                _mqIndex.Add(key, new MaterialQuantityIndex() { _key = key, _row = row, _hasBeenLookedUp = false });
            }
        }

        Dictionary<string,MaterialQuantityIndex> _mqIndex = new Dictionary<string, MaterialQuantityIndex>();
        /// <summary>
        /// Maps an element's built-in category id to the id of the document's category for that
        /// built-in category.
        /// </summary>
        Dictionary<ElementId, ElementId> _confirmedCats = new Dictionary<ElementId, ElementId>();
        internal class MaterialQuantityIndex
        {
            internal string _key;
            internal DataRow _row;
            internal bool _hasBeenLookedUp;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            throw new NotImplementedException("We are not implementing PopulateDBrow - it is all done via insert?");
        }
    }
}
