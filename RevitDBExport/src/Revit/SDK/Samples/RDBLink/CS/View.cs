/*
 * Exports Revit elements into DataTable rows, one list class per element kind, each built on
 * NonCreatableElementList. Every class decides which elements it accepts in CanAppend and fills a
 * row in PopulateDbRow, with column names resolved through ColumnRes and rows tagged with
 * ActiveDocumentId. ViewPOIList works differently: it pairs each eye-height camera element with
 * every focal-point element and writes one row per pair. It keeps three pieces of state: an index
 * of the rows already in the table, the cached list of targets, and the keys written during this
 * run. CollectGarbageRows compares rows against those written keys, so it only gives meaningful
 * results after InsertDbRow has run for the eyes of the active document. The remaining classes map
 * each element to a single row.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

using Telsavia.RevitTaskPlugins;
using RevitDBExport;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Produces one row per eye/target pair instead of one per element. The row key joins the eye's
    /// unique id value and the target's numeric id, so the same eye can appear in several rows.
    /// </summary>
    public class ViewPOIList : NonCreatableElementList
    {
        /// <summary>
        /// Keys written by PopulateDbRow on this instance. CollectGarbageRows treats any
        /// active-document row whose key is missing here as stale. The shown code never clears this
        /// set.
        /// </summary>
        HashSet<string> _foundKeys = new HashSet<string>();
        /// <summary>
        /// Focal-point instances, collected on the first InsertDbRow call and reused for every
        /// later eye.
        /// </summary>
        IList<FamilyInstance> _targets;
        /// <summary>
        /// Built lazily from the rows already in DataTable for the active document. Rows created
        /// later in InsertDbRow are not added to it.
        /// </summary>
        Dictionary<string, DataRow> _customIndex; // Key = eye UniqueId and target element id

        /// <summary>
        /// Accepts only family instances in the camera frustum category that have a point location
        /// and are named "EYE HEIGHT", compared without regard to case. The point-location check
        /// matters because PopulateDbRow casts Location to LocationPoint without testing it.
        /// </summary>
        protected override bool CanAppend(Element element)
        {
            FamilyInstance inst = element as FamilyInstance;

            if (inst != null
                && inst.Category != null
                && inst.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_CameraFrustum)
                && inst.Location is LocationPoint
                && inst.Name.ToUpper() == "EYE HEIGHT")
                return true;

            return false;
        }

        /// <summary>
        /// Left empty on purpose: rows for this list are filled by the three-argument overload,
        /// which InsertDbRow calls once per target.
        /// </summary>
        protected override void PopulateDbRow(Element element, DataRow row)
        {
            // We'll use this specific version of PopulateDbRow instead
        }

        /// <summary>
        /// Fills a row for one eye/target pair. The name joins both marks with "-" and falls back
        /// to the element id when a mark is null. For example, eye mark "E1" and target id 345 with
        /// no mark give "E1-345".
        /// </summary>
        protected void PopulateDbRow(Element eye, Element target, DataRow row)
        {
            string key = getRowKey(eye, target);
            // Recording the key marks this pair as present, so CollectGarbageRows keeps its row.
            _foundKeys.Add(key);
            row[ColumnRes("ColN_CST_UniqueId")] = key;
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            // Both marks are read before either fallback is applied. A null mark is replaced by
            // the element's id text.
            string name = eye.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString();
            string name2 = target.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString();
            if (name == null)
                name = eye.Id.ToString();
            if (name2 == null)
                name2 = target.Id.ToString();
            row[ColumnRes("ColN_CST_Name")] = String.Concat(name, "-", name2);
            row[ColumnRes("ColN_CST_EyeElement")] = GetUniqueIdValue(eye);
            row[ColumnRes("ColN_CST_TargetElement")] = GetUniqueIdValue(target);
            // Rows from this list are always flagged as perspective.
            row[ColumnRes("ColN_CST_IsPerspective")] = true;
            var eyeLoc = eye.Location as LocationPoint;
            row[ColumnRes("ColN_CST_LocationX")] = eyeLoc.Point.X;
            row[ColumnRes("ColN_CST_LocationY")] = eyeLoc.Point.Y;
            row[ColumnRes("ColN_CST_LocationZ")] = eyeLoc.Point.Z;
            // The direction is the target point minus the eye point and is not normalized. For
            // example, eye (0,0,5) and target (10,0,5) give (10,0,0).
            var dir = (target.Location as LocationPoint).Point.Subtract(eyeLoc.Point);
            row[ColumnRes("ColN_CST_DirectionX")] = dir.X;
            row[ColumnRes("ColN_CST_DirectionY")] = dir.Y;
            row[ColumnRes("ColN_CST_DirectionZ")] = dir.Z;
        }

        /// <summary>
        /// Must produce the same text that is stored in the ColN_CST_UniqueId column, because both
        /// the index lookup and the garbage check compare against that column. For example, eye
        /// unique id "abc" and target id 123 give "abc-123". If the unique id value is null, the ?.
        /// makes that part null and the key becomes "-123".
        /// </summary>
        static string getRowKey(Element eye, Element target)
        {
            return GetUniqueIdValue(eye)?.ToString() + "-" + target.Id.ToLong().ToString();
        }

        /// <summary>
        /// For each cached target, finds the existing row for the pair or appends a new one, then
        /// fills it. It returns the row of the last target processed, or null when no focal points
        /// exist.
        /// </summary>
        protected override DataRow InsertDbRow(Element element, bool isElementCreated)
        {
            DataRow newRow = null;

            // The index is built once, on the first call. It only covers rows whose model
            // reference id equals ActiveDocumentId; the (int) cast requires that column to hold an
            // int. Two such rows with the same unique id would make Add throw.
            if (_customIndex == null)
            {
                _customIndex = new Dictionary<string, DataRow>();
                // Create an index for faster lookups.
                var mdlRefIdCol = ColumnRes("ColN_CST_ModelReferenceId");
                var uniqueIdCol = ColumnRes("ColN_CST_UniqueId");
                foreach (DataRow r in DataTable.Rows)
                {
                    if ((int)r[mdlRefIdCol] == ActiveDocumentId)
                    {
                        _customIndex.Add(r[uniqueIdCol].ToString(), r);
                    }
                }
            }

            // Targets are collected only once: non-type family instances in the camera frustum
            // category named "CAMERA - FOCAL POINT", compared in upper case.
            if (_targets == null)
            {
                // Search the DB for all "Focal Point" elements to which we will link this "eye" element.
                FilteredElementCollector targetCollector = new FilteredElementCollector(APIObjectList.ActiveDocument);
                _targets = targetCollector
                    .OfCategory(BuiltInCategory.OST_CameraFrustum)
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where (f => f.Name.ToUpper() == "CAMERA - FOCAL POINT")
                    .ToList();
            }
            // An eye paired with N targets yields N rows.
            foreach (var inst in _targets)
            {
                newRow = FindCorrespondingRow(element, inst);
                // A key that is not in the index means the pair has no row yet, so a new row is
                // appended to the table before it is filled.
                if (newRow == null)
                {
                    newRow = DataTable.NewRow();
                    DataTable.Rows.Add(newRow);
                }
                PopulateDbRow(element, inst, newRow);
            }
            return newRow;
        }

        /// <summary>
        /// Looks the pair up in _customIndex, which InsertDbRow builds before calling here. It
        /// returns null when the key is absent.
        /// </summary>
        protected DataRow FindCorrespondingRow(Element eye, Element target)
        {
            string key = getRowKey(eye, target);
            if (_customIndex.ContainsKey(key)) return _customIndex[key];
            return null;
        }

        /// <summary>
        /// Returns the rows to delete without removing them. Only rows of the active document are
        /// candidates; rows from other model references are never returned. A missing table yields
        /// an empty list.
        /// </summary>
        public override List<DataRow> CollectGarbageRows()
        {
            if (DataTable == null) return new List<DataRow>();

            List<DataRow> rowsToDelete = new List<DataRow>();
            foreach (DataRow existingRow in DataTable.Rows)
            {
                if ((int)existingRow[ColumnRes("ColN_CST_ModelReferenceId")] == ActiveDocumentId)
                {
                    // A row survives only if its stored key was recorded during this run's
                    // population.
                    if (!_foundKeys.Contains(existingRow[ColumnRes("ColN_CST_UniqueId")].ToString()))
                        rowsToDelete.Add(existingRow);
                }
            }
            return rowsToDelete;
        }

    }

    #region Global Parameters

    /// <summary>
    /// Does not support insertion, update or delete.
    /// </summary>
    public class GlobalParamList : NonCreatableElementList
    {
        /// <summary>
        /// Accepts any GlobalParameter element.
        /// </summary>
        protected override bool CanAppend(Element element)
        {
            if (element is GlobalParameter)
                return true;
            return false;
        }

        /// <summary>
        /// Writes the parameter's identity, its type text and three counts: affected elements,
        /// labeled dimensions and affected global parameters. The value is stored as display text.
        /// </summary>
        protected override void PopulateDbRow(Element element, DataRow row)
        {
            GlobalParameter param = element as GlobalParameter;
            row[ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            row[ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            row[ColumnRes("ColN_CST_ParamName")] = param.Name;
            row[ColumnRes("ColN_CST_ParamType")] = param.GetParameterTypeAsString();
            row[ColumnRes("ColN_CST_NumAffectedElems")] = param.GetAffectedElements().Count;
            row[ColumnRes("ColN_CST_NumLabeledDims")] = param.GetLabeledDimensions().Count;
            row[ColumnRes("ColN_CST_NumAffectedParams")] = param.GetAffectedGlobalParameters().Count();

            // Value
            ParameterValue paramVal = param.GetValue();
            // The value stays DBNull when there is no value, when it is a NullParameterValue, or
            // when its kind matches none of the handled branches.
            object val = DBNull.Value;
            if (paramVal != null && !(paramVal is NullParameterValue))
            {
                // Store as the displayable/visible value
                if (paramVal is DoubleParameterValue)
                {
                    // Doubles are stored as their ToString text, formatted with the current
                    // culture, so this column holds strings for every value kind.
                    val = (paramVal as DoubleParameterValue).Value.ToString();
                }
                if (paramVal is ElementIdParameterValue)
                {
                    var idVal = paramVal as ElementIdParameterValue;
                    // An invalid element id is shown as "(none)". Any other id is shown as the
                    // name of the element it refers to in the active document.
                    if (idVal.Value == ElementId.InvalidElementId)
                        val = "(none)";
                    else
                        val = APIObjectList.ActiveDocument.GetElement(idVal.Value).Name;
                }
                if (paramVal is IntegerParameterValue)
                {
                    val = (paramVal as IntegerParameterValue).Value.ToString();
                }
                if (paramVal is StringParameterValue)
                {
                    val = (paramVal as StringParameterValue).Value;
                }
            }
            row[ColumnRes("ColN_CST_ParamValue")] = val;
        }
    }
    #endregion

    #region TextNotes

    /// <summary>
    /// One row per TextNote. The owner view and the note type are stored as unique-id values, which
    /// link to other exported rows.
    /// </summary>
    public class TextNoteList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return (element is TextNote);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            TextNote note = element as TextNote;
            row[ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            row[ColumnRes("ColN_CST_Name")] = GetNameDbValue(element);
            // The owner view is referenced by its unique id value rather than by its numeric id.
            row[ColumnRes("ColN_CST_OwnerViewId")] = GetUniqueIdValue(element.OwnerViewId);
            TextNoteType noteType = note.TextNoteType;
            row[ColumnRes("ColN_CST_TextNoteType")] = GetUniqueIdValue(noteType);
            row[ColumnRes("ColN_CST_TextNoteValue")] = note.Text;
        }
    }

    /// <summary>
    /// One row per TextNoteType, holding font, type and family names, background flag and text
    /// size.
    /// </summary>
    public class TextNoteTypeList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return (element is TextNoteType);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            TextNoteType noteType = element as TextNoteType;
            row[ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            row[ColumnRes("ColN_CST_Name")] = GetNameDbValue(element);
            row[ColumnRes("ColN_BP_TextFont")] = GetParameterValueString(element, BuiltInParameter.TEXT_FONT);
            row[ColumnRes("ColN_BP_ModelTypeName")] = GetParameterValueString(element, BuiltInParameter.SYMBOL_NAME_PARAM);
            row[ColumnRes("ColN_BP_ModelFamilyName")] = GetParameterValueString(element, BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
            // The background column is a boolean: an integer parameter value of 1 becomes true,
            // and any other value becomes false.
            row[ColumnRes("ColN_BP_Background")] = ((noteType.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)).AsInteger() == 1);
            row[ColumnRes("ColN_BP_TEXT_SIZE")] = GetParameterValueString(element, BuiltInParameter.TEXT_SIZE);
        }
    }
    #endregion

    #region Fabrication config items

    /// <summary>
    /// One row per FabricationPartType, holding identity, category and common type parameters. Cost
    /// and default elevation are read as doubles.
    /// </summary>
    public class FabricationPartTypeList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return (element is FabricationPartType);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            row[ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            row[ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            // The category columns are left unassigned when the element has no category.
            if (element.Category != null)
            {
                row[ColumnRes("ColN_CST_CategoryId")] = element.Category.Id.ToInt32();
                row[ColumnRes("ColN_CST_CategoryName")] = element.Category.Name;
            }
            row[ColumnRes("ColN_BP_KEYNOTE_PARAM")] = GetParameterValueString(element, BuiltInParameter.KEYNOTE_PARAM);
            row[ColumnRes("ColN_BP_ALL_MODEL_MODEL")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_MODEL);
            row[ColumnRes("ColN_BP_ALL_MODEL_MANUFACTURER")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_MANUFACTURER);
            row[ColumnRes("ColN_BP_ALL_MODEL_TYPE_COMMENTS")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
            row[ColumnRes("ColN_BP_ALL_MODEL_URL")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_URL);
            row[ColumnRes("ColN_BP_ALL_MODEL_DESCRIPTION")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_DESCRIPTION);
            row[ColumnRes("ColN_BP_UNIFORMAT_CODE")] = GetParameterValueString(element, BuiltInParameter.UNIFORMAT_CODE);
            row[ColumnRes("ColN_BP_ALL_MODEL_FAMILY_NAME")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_FAMILY_NAME);
            row[ColumnRes("ColN_BP_ALL_MODEL_TYPE_NAME")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_TYPE_NAME);
            row[ColumnRes("ColN_BP_WINDOW_TYPE_ID")] = GetParameterValueString(element, BuiltInParameter.WINDOW_TYPE_ID);
            row[ColumnRes("ColN_BP_ALL_MODEL_COST")] = GetParameterValueDouble(element, BuiltInParameter.ALL_MODEL_COST);
            row[ColumnRes("ColN_BP_FAMILY_WPB_DEFAULT_ELEVATION")] = GetParameterValueDouble(element, BuiltInParameter.FAMILY_WPB_DEFAULT_ELEVATION);
        }
    }

    /// <summary>
    /// One row per FabricationPart, copying its fabrication properties together with type, design
    /// option and phase references.
    /// </summary>
    public class FabricationPartList : NonCreatableElementList
    {
        /// <summary>
        /// Fetched from the first element's document on the first PopulateDbRow call and reused
        /// afterwards. It is used to turn PartStatus into its description.
        /// </summary>
        FabricationConfiguration _config;

        protected override bool CanAppend(Element element)
        {
            return (element is FabricationPart);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            var fabPart = element as FabricationPart;
            if (_config == null)
                _config = FabricationConfiguration.GetFabricationConfiguration(element.Document);
            row[ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            row[ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            row[ColumnRes("ColN_BP_SYMBOL_ID_PARAM")] = GetUniqueIdValue(element.GetTypeId());
            row[ColumnRes("ColN_BP_DESIGN_OPTION_ID")] = GetUniqueIdValue(element.DesignOption);
            row[ColumnRes("ColN_BP_PHASE_CREATED")] = GetUniqueIdValue(element.CreatedPhaseId);
            row[ColumnRes("ColN_BP_PHASE_DEMOLISHED")] = GetUniqueIdValue(element.DemolishedPhaseId);
            row[ColumnRes("ColN_BP_ALL_MODEL_INSTANCE_COMMENTS")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            row[ColumnRes("ColN_CST_Alias")] = fabPart.Alias;
            row[ColumnRes("ColN_CST_CutType")] = fabPart.CutType;
            row[ColumnRes("ColN_CST_DomainType")] = fabPart.DomainType.ToString();
            row[ColumnRes("ColN_CST_FreeSize")] = fabPart.FreeSize;
            row[ColumnRes("ColN_CST_HangerRodKit")] = fabPart.HangerRodKit;
            row[ColumnRes("ColN_CST_HasDoubleWall")] = fabPart.HasDoubleWall;
            row[ColumnRes("ColN_CST_HasInsulation")] = fabPart.HasInsulation;
            row[ColumnRes("ColN_CST_HasLining")] = fabPart.HasLining;
            row[ColumnRes("ColN_CST_IsBoughtOut")] = fabPart.IsBoughtOut;
            row[ColumnRes("ColN_CST_ItemCustomId")] = fabPart.ItemCustomId;
            row[ColumnRes("ColN_CST_ItemNumber")] = fabPart.ItemNumber;
            row[ColumnRes("ColN_CST_IsAHanger")] = fabPart.IsAHanger();
            row[ColumnRes("ColN_CST_IsAStraight")] = fabPart.IsAStraight();
            row[ColumnRes("ColN_CST_IsATap")] = fabPart.IsATap();
            row[ColumnRes("ColN_CST_LiningType")] = fabPart.LiningType;
            row[ColumnRes("ColN_CST_Material")] = fabPart.Material;
            row[ColumnRes("ColN_CST_MaterialThickness")] = fabPart.MaterialThickness;
            row[ColumnRes("ColN_CST_Notes")] = fabPart.Notes;
            row[ColumnRes("ColN_CST_OverallSize")] = fabPart.OverallSize;
            row[ColumnRes("ColN_CST_PartGuid")] = fabPart.PartGuid.ToString();
            row[ColumnRes("ColN_CST_PartStatus")] = fabPart.PartStatus;
            // The numeric status goes in the previous column; this column holds the text the
            // configuration gives for it.
            row[ColumnRes("ColN_CST_PartStatusText")] = _config.GetPartStatusDescription(fabPart.PartStatus);
            row[ColumnRes("ColN_CST_ProductCode")] = fabPart.ProductCode;
            row[ColumnRes("ColN_CST_ProductDataRange")] = fabPart.ProductDataRange;
            row[ColumnRes("ColN_CST_ProductFinishDescription")] = fabPart.ProductFinishDescription;
            row[ColumnRes("ColN_CST_ProductInstallType")] = fabPart.ProductInstallType;
            row[ColumnRes("ColN_CST_ProductListEntry")] = fabPart.ProductListEntry;
            row[ColumnRes("ColN_CST_ProductLongDescription")] = fabPart.ProductLongDescription;
            row[ColumnRes("ColN_CST_ProductMaterialDescription")] = fabPart.ProductMaterialDescription;
            row[ColumnRes("ColN_CST_ProductName")] = fabPart.ProductName;
            row[ColumnRes("ColN_CST_ProductOEM")] = fabPart.ProductOriginalEquipmentManufacture;
            row[ColumnRes("ColN_CST_ProductShortDescription")] = fabPart.ProductShortDescription;
            row[ColumnRes("ColN_CST_ProductSizeDescription")] = fabPart.ProductSizeDescription;
            row[ColumnRes("ColN_CST_ProductSpecificationDescription")] = fabPart.ProductSpecificationDescription;
            row[ColumnRes("ColN_CST_ServiceAbbreviation")] = fabPart.ServiceAbbreviation;
            row[ColumnRes("ColN_CST_ServiceId")] = fabPart.ServiceId;
            row[ColumnRes("ColN_CST_ServiceName")] = fabPart.ServiceName;
            row[ColumnRes("ColN_CST_ServiceType")] = fabPart.ServiceType;
            row[ColumnRes("ColN_CST_SheetMetalArea")] = fabPart.SheetMetalArea;
            row[ColumnRes("ColN_CST_Size")] = fabPart.Size;
            row[ColumnRes("ColN_CST_Slope")] = fabPart.Slope;
            row[ColumnRes("ColN_CST_Specification")] = fabPart.Specification;
            row[ColumnRes("ColN_CST_SpoolName")] = fabPart.SpoolName;
            row[ColumnRes("ColN_CST_ValidationStatus")] = fabPart.ValidationStatus;
            row[ColumnRes("ColN_CST_Vendor")] = fabPart.Vendor;
            row[ColumnRes("ColN_CST_VendorCode")] = fabPart.VendorCode;
            row[ColumnRes("ColN_CST_Weight")] = fabPart.Weight;
            row[ColumnRes("ColN_CST_CenterlineLength")] = fabPart.CenterlineLength;
            // The checksum is written only when it has a value, cast to long. Otherwise the column
            // is left unassigned.
            if (fabPart.GeometryChecksum != null)
                row[ColumnRes("ColN_CST_GeometryChecksum")] = (long)fabPart.GeometryChecksum.Value;
        }
    }
    #endregion

    #region PrintSettings
    /// <summary>
    /// One row per PrintSetting, holding only its identity and name.
    /// </summary>
    public class PrintSettingsList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return (element is PrintSetting);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            row[ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            row[ColumnRes("ColN_CST_Name")] = GetNameDbValue(element);
        }
    }
    #endregion

    #region PDFSettings
    /// <summary>
    /// One row per ExportPDFSettings, holding only its identity and name.
    /// </summary>
    public class PDFSettingsList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return (element is ExportPDFSettings);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            row[ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            row[ColumnRes("ColN_CST_Name")] = GetNameDbValue(element);
        }
    }
    #endregion

    #region 2D stuff

    /// <summary>
    /// One row per ImportInstance. When the instance's type is not a CADLinkType, the type column
    /// points to a CADLinkType from the same category instead.
    /// </summary>
    public class ImportInstanceList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return (element is ImportInstance);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            row[ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            // The type id is resolved before any columns that depend on it are written.
            ElementId linkTypeId = element.GetTypeId();
            if (linkTypeId != null)
            {
                Element linkType = APIObjectList.ActiveDocument.GetElement(linkTypeId);
                // The search runs only when the type is not already a CADLinkType and has a
                // category. It takes the first CADLinkType whose category id matches; if none
                // matches, the original type id is kept.
                if (!(linkType is CADLinkType) && linkType.Category != null)
                {
                    // linkType is the actual "FBX" or whatever type;
                    // We need to retieve its match, which is CADLinkType
                    ElementId targetCategoryId = linkType.Category.Id;
                    FilteredElementCollector collector = new FilteredElementCollector(APIObjectList.ActiveDocument);
                    collector.OfClass(typeof(CADLinkType));
                    foreach (Element elem in collector)
                    {
                        if ((elem.Category != null) && (elem.Category.Id == targetCategoryId))
                        {
                            linkTypeId = elem.Id;
                            break;
                        }
                    }
                }
            }
            row[ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            row[ColumnRes("ColN_BP_SYMBOL_ID_PARAM")] = GetUniqueIdValue(linkTypeId);
            // Stores the numeric id of the design option, or DBNull when the element has none.
            row[ColumnRes("ColN_BP_DESIGN_OPTION_ID")] = element.DesignOption != null ? (object)element.DesignOption.Id.ToLong() : DBNull.Value;
            row[ColumnRes("ColN_CST_View")] = GetUniqueIdValue(element.OwnerViewId);
            ImportInstance inst = element as ImportInstance;
            if (inst != null)
            {
                row[ColumnRes("ColN_CST_IsLinked")] = inst.IsLinked;
                // The shared-location flag is 0 when the instance name contains "not shared",
                // compared in lower case, and 1 otherwise.
                if (inst.Name.ToLower().Contains("not shared"))
                    row[ColumnRes("ColN_CST_SharedProjectLocation")] = 0;
                else
                    row[ColumnRes("ColN_CST_SharedProjectLocation")] = 1;
            }
        }
    }

    /// <summary>
    /// One row per CADLinkType, holding type name, import units and scale, and the path of the
    /// external file.
    /// </summary>
    public class CADLinkTypeList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return (element is CADLinkType);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            row[ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            row[ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            row[ColumnRes("ColN_BP_ALL_MODEL_TYPE_NAME")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_TYPE_NAME);
            row[ColumnRes("ColN_BP_IMPORT_DISPLAY_UNITS")] = GetParameterValueInt(element, BuiltInParameter.IMPORT_DISPLAY_UNITS);
            row[ColumnRes("ColN_BP_IMPORT_SCALE")] = GetParameterValueDouble(element, BuiltInParameter.IMPORT_SCALE);
            CADLinkType linkType = element as CADLinkType;
            // The path stays empty when the type is not an external file reference.
            string path = "";
            if ((linkType != null) && linkType.IsExternalFileReference())
            {
                ExternalFileReference extRef = linkType.GetExternalFileReference();
                // An external file reference is converted to the path as the user sees it.
                if (extRef != null)
                    path = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetPath());
                else
                {
                    // With no file reference, every external resource reference is logged. The
                    // path ends up as the in-session path of the last one enumerated.
                    var resources = linkType.GetExternalResourceReferences();
                    foreach (var res in resources)
                    {
                        Logger.WriteLine(" INTERESTING Note: CADLink has ExternalResource: " + res.Key.Guid.ToString() + ": " + res.Value.InSessionPath);
                        path = res.Value.InSessionPath;
                    }
                }
            }
            row[ColumnRes("ColN_CST_ExtRefPath")] = path;
        }
    }

    #endregion
}
