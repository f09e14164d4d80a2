/*
 * Exports views other than templates, one row per view. The row carries identity, type, level,
 * phase, scale, discipline, template and detail level, plus the sheet on which the view appears.
 * The sheet is found in one of three ways: from the view itself for sheets, through a lazily built
 * list of ScheduleSheetInstance placements for schedules, and from the viewer sheet parameters for
 * other views. As in the other lists, custom columns are then filled by parameter definition name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Autodesk.Revit;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

using Autodesk.Revit.UI;

namespace Revit.SDK.Samples.RDBLink.CS
{
    public class ViewList : ElementList
    {
        /// <summary>
        /// Holds the schedule placements, loaded on the first schedule lookup and reused for the
        /// life of this ViewList. Placements created after loading are not seen.
        /// </summary>
        List<ScheduleSheetInstance> _placedSchedules = null;

        protected override bool CanAppend(Element element)
        {
            View v = element as View;
            // Non-View elements and view templates are both rejected.
            return (null != v && !v.IsTemplate);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            View v = element as View;

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = GetElementId(element);
            row[APIObjectList.ColumnRes("ColN_CST_ElementName")] = GetNameDbValue(element);

            row[APIObjectList.ColumnRes("ColN_CST_ViewType")] = v.ViewType.ToString();

            row[APIObjectList.ColumnRes("ColN_CST_LevelId")] = GetUniqueIdValue(v.GenLevel);
            // VIEW_PHASE holds the id of a phase element; the column stores that element's unique
            // id.
            row[APIObjectList.ColumnRes("ColN_CST_ViewPhase")] = GetUniqueIdValueByParameter(element, BuiltInParameter.VIEW_PHASE);
            row[APIObjectList.ColumnRes("ColN_CST_RefSheetNumber")] = GetParameterValueString(element, BuiltInParameter.VIEW_REFERENCING_SHEET);
            row[APIObjectList.ColumnRes("ColN_CST_RefDetailNumber")] = GetParameterValueString(element, BuiltInParameter.VIEW_REFERENCING_DETAIL);
            row[APIObjectList.ColumnRes("ColN_CST_TitleOnSheet")] = GetParameterValueString(element, BuiltInParameter.VIEWER_TITLE);

            row[APIObjectList.ColumnRes("ColN_CST_ViewScale")] = GetParameterValueInt(element, BuiltInParameter.VIEW_SCALE);

            try
            {
                // Discipline is read only for view types outside this list. Any exception is
                // swallowed, and the Discipline column then stays unset.
                if (v.ViewType != ViewType.DrawingSheet && v.ViewType != ViewType.Internal && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser && v.ViewType != ViewType.Schedule && v.ViewType != ViewType.Legend && v.ViewType != ViewType.LoadsReport && v.ViewType != ViewType.ColumnSchedule)
                {
                    row[APIObjectList.ColumnRes("ColN_CST_Discipline")] = v.Discipline.ToString();
                }
            }
            catch
            {
                //Do nothing
            }

            row[APIObjectList.ColumnRes("ColN_CST_PhaseFilter")] = GetNameByParameterValue(element, BuiltInParameter.VIEW_PHASE_FILTER);
            // IsTemplate is stored as 1 or 0.
            row[APIObjectList.ColumnRes("ColN_CST_IsTemplate")] = v.IsTemplate ? 1 : 0;
            row[APIObjectList.ColumnRes("ColN_CST_ViewTemplate")] = GetNameByParameterValue(element, BuiltInParameter.VIEW_TEMPLATE);
            row[APIObjectList.ColumnRes("ColN_CST_ViewFamilyType")] = GetUniqueIdValue(v.GetTypeId());
            
            // Sheet number and name come from the ViewSheet itself for sheets, from the placement
            // lookup for schedules, and from the viewer sheet parameters for everything else.
            if (v.ViewType == ViewType.DrawingSheet)
            {
                ViewSheet vs = element as ViewSheet;
                if (null != vs)
                {
                    row[APIObjectList.ColumnRes("ColN_CST_SheetNumber")] = vs.SheetNumber;
                    row[APIObjectList.ColumnRes("ColN_CST_SheetName")] = vs.Name;
                }
            }
            else if (
                v.ViewType == ViewType.Schedule || 
                v.ViewType == ViewType.PanelSchedule || 
                v.ViewType == ViewType.ColumnSchedule // need this because value of VIEW_REFERENCING_SHEET always returns 0.
             )               
            {
                ViewSheet sched = getSchedulePlacement(v);
                // A schedule that is not placed on any sheet gets DBNull in both sheet columns.
                row[APIObjectList.ColumnRes("ColN_CST_SheetNumber")] = sched != null ? sched.SheetNumber : DBNull.Value;
                row[APIObjectList.ColumnRes("ColN_CST_SheetName")] = sched != null ? sched.Name : DBNull.Value;
            }
            else
            {
                // this method is retrieving the sheet number where the callout annotation is placed on a sheet,
                // but you may have more than one callout pointing to the same view, so in that case the sheet number
                // data would only reflect the first or last or whatever.
                row[APIObjectList.ColumnRes("ColN_CST_SheetNumber")] = GetParameterValueString(element, BuiltInParameter.VIEWER_SHEET_NUMBER);
                row[APIObjectList.ColumnRes("ColN_CST_SheetName")] = GetParameterValueString(element, BuiltInParameter.VIEWER_SHEET_NAME);
            }

            // This is the unique id of the assembly instance the view is associated with.
            row[APIObjectList.ColumnRes("ColN_CST_AssociatedAsmId")] = GetUniqueIdValue(v.AssociatedAssemblyInstanceId);

            row[APIObjectList.ColumnRes("ColN_CST_DetailLevel")] = v.DetailLevel.ToString();

            // Custom columns are filled by parameter definition name, with the same filter as in
            // the other element lists.
            foreach (ColumnInfo ci in TableInfo)
            {
                if ((int)ci.BuiltInParameter == -1 && ci is CustomColumnInfo && ci.Name != "ModelRefId" && ci.Name != "UniqueId")
                {
                    // Look for element parameter first, followed by type parameter if not found.
                    Parameter p = GetParameterByDefinitionName(element, ci);
                    row [ci.Name] = GetParameterDdValue(p, ci);
                }
            }
        }
        /// <summary>
        /// Returns the sheet that holds the first placement of the given schedule. If the schedule
        /// is placed on several sheets, only the first match in collector order is reported. The
        /// result is null when there is no placement, when the owner view id is invalid, or when
        /// the owner is not a ViewSheet.
        /// </summary>
        private ViewSheet getSchedulePlacement(View sched)
        {
            if (null == _placedSchedules)
            {
                FilteredElementCollector placedSchedColl = new FilteredElementCollector(APIObjectList.ActiveDocument);
                placedSchedColl.OfClass(typeof(ScheduleSheetInstance));
                // The collector results are materialized into a list, so later calls search the
                // list instead of running the collector again.
                _placedSchedules = placedSchedColl.ToElements().Cast<ScheduleSheetInstance>().ToList();
            }

            ScheduleSheetInstance sPlace = _placedSchedules.FirstOrDefault(s => s.ScheduleId == sched.Id);
            if (null != sPlace)
            {
                ElementId ownerId = sPlace.OwnerViewId;
                if (ownerId != ElementId.InvalidElementId)
                {
                    // The placement's owner view is the view it is drawn in; the cast yields null
                    // if that view is not a sheet.
                    ViewSheet sheet = APIObjectList.ActiveDocument.GetElement(ownerId) as ViewSheet;
                    return sheet;
                }
            }
            return null;
        }
    }
}
