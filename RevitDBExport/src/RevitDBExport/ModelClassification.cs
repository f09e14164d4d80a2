/*
 * Classifies a Revit document by modeling discipline using two independent measurements, and logs
 * each step to the Revit journal. The first measurement looks at the disciplines of plan, section,
 * elevation, 3D, schedule and report views. The second counts elements in fixed sets of built-in
 * categories, one set per discipline. GetClassification runs both and prefers the view-based
 * answer unless it is Unknown. Each measurement that reaches its tallies also appends one row to a
 * CSV file in the user's temp folder, so results can be compared across many models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace RevitDBExport;

/// <summary>
/// Stateless helper: every method takes the document it needs, and nothing is cached between calls,
/// so each classification recollects views and elements from scratch.
/// </summary>
internal static class ModelClassification
{
    /// <summary>
    /// Result of a classification. MEP and Blended can only come from the element-count path,
    /// because the view path maps a single dominant view discipline to one of the five
    /// single-discipline values.
    /// </summary>
    internal enum ModelClassEnum
    {
        Unknown,
        Architecture,
        Mechanical,
        Electrical,
        Plumbing,
        Structural,
        MEP,
        Blended
    }

    /// <summary>
    /// Both helpers are always run, even when the view result is decisive, so the element CSV row
    /// and the element journal output are produced for every call.
    /// </summary>
    internal static ModelClassEnum GetClassification(Document doc)
    {
        doc.Application.WriteJournalComment("Attempting to determine classification of model...", false);
        var viewsResult = getResultFromViews(doc);
        var elemResult = getResultFromElements(doc);
        return viewsResult != ModelClassEnum.Unknown ? viewsResult : elemResult;
    }

    /// <summary>
    /// Returns a class only when at least 10 qualifying views exist and one discipline holds more
    /// than 90% of them; otherwise it returns Unknown.
    /// </summary>
    private static ModelClassEnum getResultFromViews(Document doc)
    {
        var allViews = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .ToList();
        doc.Application.WriteJournalComment($"Total Views: {allViews.Count}", false);
            
        // Only these view types count as evidence; drafting views, legends, sheets and similar
        // types are ignored.
        var templateViews = allViews.Where(v => v.ViewType == ViewType.FloorPlan
                                             || v.ViewType == ViewType.AreaPlan
                                             || v.ViewType == ViewType.CeilingPlan
                                             || v.ViewType == ViewType.ColumnSchedule
                                             || v.ViewType == ViewType.Elevation
                                             || v.ViewType == ViewType.EngineeringPlan
                                             || v.ViewType == ViewType.LoadsReport
                                             || v.ViewType == ViewType.PanelSchedule
                                             || v.ViewType == ViewType.PresureLossReport
                                             || v.ViewType == ViewType.Section
                                             || v.ViewType == ViewType.ThreeD)
                                  .ToList();

        var telltaleViews = new List<View>();
            
        foreach (var v in templateViews)
        {
            // Reading Discipline can throw for some views; such a view is logged and left out of
            // the tally rather than aborting classification.
            try
            {
                // Coordination views are excluded, which is also why Coordination can serve as the
                // "no winner" sentinel below.
                if (v.Discipline != ViewDiscipline.Coordination)
                {
                    telltaleViews.Add(v);
                }
            }
            catch (Exception e)
            {
                doc.Application.WriteJournalComment(
                            $"Couldn't get discipline of ViewType: {v.ViewType}: {v.Name} Error: {e}",
                            false);
            }
        }
            
        doc.Application.WriteJournalComment($"Telltale Views: {telltaleViews.Count}", false);
        // With fewer than 10 telltale views the sample is treated as too small and the
        // element-based result is used instead.
        if (telltaleViews.Count < 10)
        {
            doc.Application.WriteJournalComment(" ==> Not enough telltale views to determine based on views.",
                        false);
            return ModelClassEnum.Unknown;
        }
            
        var viewDisciplineCounts = new Dictionary<ViewDiscipline, int>();

        foreach (var view in telltaleViews)
        {
            if (!viewDisciplineCounts.ContainsKey(view.Discipline)) viewDisciplineCounts[view.Discipline] = 0;
            viewDisciplineCounts[view.Discipline]++;
        }
            
        doc.Application.WriteJournalComment("View Quantities by discipline:", false);
            
        var dominantDisciplineCount = 0;
        var dominantDiscipline = ViewDiscipline.Coordination; //unknown
        // Only the first entry of the descending order can win, and only above 90%. For example,
        // 19 Architectural out of 20 is 95% and wins, while 18 out of 20 is exactly 90% and does
        // not. The loop keeps going just to journal every discipline's share.
        foreach (var kv in viewDisciplineCounts.OrderByDescending(k => k.Value))
        {
            var pct = (double)kv.Value / telltaleViews.Count * 100;
            dominantDisciplineCount++;
            doc.Application.WriteJournalComment($"=> {kv.Key}: {kv.Value} ({pct}%)", false);
            if (dominantDisciplineCount == 1 && pct > 90)
            {
                //we have a dominant discipline
                dominantDiscipline = kv.Key;
            }
        }

        // Still Coordination means no discipline passed the 90% test, because Coordination views
        // were filtered out of the tally.
        if (dominantDiscipline == ViewDiscipline.Coordination)
        {
            doc.Application.WriteJournalComment("No clear classification based on view disciplines.", false);
            return ModelClassEnum.Unknown;
        }

        // The CSV row is written only when a dominant discipline was found, even if that
        // discipline maps to Unknown below.
        logViewInfo(doc.Title, viewDisciplineCounts);

        if (dominantDiscipline == ViewDiscipline.Architectural) return ModelClassEnum.Architecture;
        if (dominantDiscipline == ViewDiscipline.Electrical) return ModelClassEnum.Electrical;
        if (dominantDiscipline == ViewDiscipline.Mechanical) return ModelClassEnum.Mechanical;
        if (dominantDiscipline == ViewDiscipline.Plumbing)   return ModelClassEnum.Plumbing;
        if (dominantDiscipline == ViewDiscipline.Structural) return ModelClassEnum.Structural;
            
        // A dominant discipline outside the five mapped ones falls through to Unknown.
        return ModelClassEnum.Unknown;
    }

    /// <summary>
    /// Modeling discipline of the model.
    /// Note: Since this uses Filtered Element Collectors using the elements you choose to use in determining
    /// this class will determine how fast this function runs.
    /// </summary>
    /// <param name="doc"></param>
    /// <returns></returns>
    private static ModelClassEnum getResultFromElements(Document doc)
    {
        // One tally per discipline, built from a fixed list of categories. Each getElementCount
        // call runs its own collector over the whole document, so adding categories adds full
        // document scans.
        var modelCounts = new List<ModelClassCount>();
        doc.Application.WriteJournalComment("Querying elements to determine classification", true);
            
        // OST_Rooms, OST_Areas, OST_Doors, OST_Windows, OST_Floors
        var architecture = new ModelClassCount { Class = ModelClassEnum.Architecture };
        modelCounts.Add(architecture);
        architecture.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_Rooms));
        architecture.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_Areas));
        architecture.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_Doors));
        architecture.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_Windows));
        architecture.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_Floors));
            
        // OST_DuctCurves, OST_DuctAccessory, OST_DuctFitting, OST_PlaceHolderDucts, OST_MechanicalEquipment, OST_MEPSpaces, OST_HVAC_Zones
        var mechanical = new ModelClassCount { Class = ModelClassEnum.Mechanical };
        modelCounts.Add(mechanical);
        mechanical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_DuctCurves));
        mechanical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_DuctAccessory));
        mechanical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_DuctFitting));
        mechanical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_PlaceHolderDucts));
        mechanical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_MechanicalEquipment));
        mechanical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_MEPSpaces));
        mechanical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_HVAC_Zones));
            
        // OST_ElectricalCircuit, OST_ElectricalLoadClassifications, OST_ElectricalEquipment, OST_ElectricalFixtures, OST_TelephoneDevices
        var electrical = new ModelClassCount { Class = ModelClassEnum.Electrical };
        modelCounts.Add(electrical);
        electrical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_ElectricalCircuit));
        electrical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_ElectricalLoadClassifications));
        electrical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_ElectricalEquipment));
        electrical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_ElectricalFixtures));
        electrical.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_TelephoneDevices));
            
        // OST_PlumbingFixtures, OST_PipingSystem, OST_PipeCurves, OST_PlaceHolderPipes, OST_PipeAccessory, OST_PipeFitting
        var plumbing = new ModelClassCount { Class = ModelClassEnum.Plumbing };
        modelCounts.Add(plumbing);
        plumbing.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_PlumbingFixtures));
        plumbing.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_PipingSystem));
        plumbing.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_PipeCurves));
        plumbing.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_PlaceHolderPipes));
        plumbing.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_PipeAccessory));
        plumbing.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_PipeFitting));

        // OST_AnalyticalMember, OST_AnalyticalPanel, OST_AnalyticalOpening, OST_StructuralColumns, OST_StructuralFraming, OST_StructuralFoundation, OST_FabricReinforcement
        var structural = new ModelClassCount { Class = ModelClassEnum.Structural };
        modelCounts.Add(structural);
        structural.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_AnalyticalMember));
        structural.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_AnalyticalPanel));
        structural.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_AnalyticalOpening));
        structural.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns));
        structural.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_StructuralFraming));
        structural.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_StructuralFoundation));
        structural.Count += getElementCount(doc, new ElementCategoryFilter(BuiltInCategory.OST_FabricReinforcement));

        // The total covers only the counted categories, so percentages describe shares among these
        // categories, not among all model elements.
        var totalElementCount = modelCounts.Sum(a => a.Count);
        doc.Application.WriteJournalComment($"Evaluating element distribution across {totalElementCount} element(s).", true);
        foreach (var modelCount in modelCounts)
        {
            // Percentages must be set before sorting and before the threshold tests, which read
            // Percentage.
            modelCount.UpdatePercentage(totalElementCount);
        }

        // Sorted so that First() is the largest tally. The list always holds five entries, so
        // First() cannot fail.
        modelCounts = modelCounts.OrderByDescending(c => c.Count).ToList();
        doc.Application.WriteJournalComment("=> Class: Count: Percentage", false);
        foreach (var modelCount in modelCounts)
        {
            doc.Application.WriteJournalComment($" => {modelCount.Class.ToString()}: {modelCount.Count}: {modelCount.Percentage:F1}%", false);
        }
        // Re-sorted by enum order so the CSV columns line up with the header written on first use,
        // whatever the counts are.
        logElemInfo(doc.Title, modelCounts.OrderBy(c => c.Class).ToList());
            
        // A single class holding at least 85% of the counted elements wins outright.
        if (modelCounts.First().Percentage >= 85.0)
        {
            doc.Application.WriteJournalComment($"Declaring that {modelCounts.First().Class.ToString()} is the winner by vote.", false);
            return modelCounts.First().Class;
        }

        // Combined mechanical, electrical and plumbing share. For example, with mechanical 50,
        // electrical 30, plumbing 10, architecture 5 and structural 5, no single class reaches
        // 85%, but MEP is 90% and wins. When the total is zero, 0/0 gives NaN, which fails the
        // comparison, so this branch is skipped.
        var allMepPct = ((double)(electrical.Count + mechanical.Count + plumbing.Count) / totalElementCount) * 100;
        if (allMepPct > 85)
        {
            doc.Application.WriteJournalComment("Declaring that this is an MEP (Blended) model", false);
            return ModelClassEnum.MEP; //mixed-MEP = MEP
        }

        doc.Application.WriteJournalComment("AllMEP Percentage: " + allMepPct, false);
        // Blended requires at least three classes each above 15%. For example, architecture 40,
        // structural 30, mechanical 20 and electrical 10 gives three classes over 15%.
        if (modelCounts.Count(c => c.Percentage > 15.0) >= 3)
        {
            doc.Application.WriteJournalComment("Declaring that this is a blended model", false);
            return ModelClassEnum.Blended;
        }
            
        doc.Application.WriteJournalComment("Could not determine the model classification! Please share this model with VelbeDor!", false);
        return ModelClassEnum.Unknown;
    }

    /// <summary>
    /// A single filter is applied directly; several filters are combined with LogicalAndFilter, so
    /// an element must pass all of them to be counted. Every call in this class passes exactly one
    /// filter.
    /// </summary>
    private static int getElementCount(Document doc, params ElementFilter[] filters)
    {
        var collector = new FilteredElementCollector(doc);
        if (filters.Length == 1)
        {
            return collector.WherePasses(filters[0]).GetElementCount();
        }

        var filter = new LogicalAndFilter(filters);
        return collector.WherePasses(filter).GetElementCount();
    }
    /// <summary>
    /// Appends one row of view counts per discipline. The header row is added only when the file
    /// does not exist yet.
    /// </summary>
    private static void logViewInfo(string modelId, Dictionary<ViewDiscipline, int> counts)
    {
        var exportPath = Path.Combine(Path.GetTempPath(), "ClassificationByView.csv");

        var sb = new StringBuilder();
        if (!File.Exists(exportPath))
        {
            sb.AppendLine("Model," + string.Join(",", Enum.GetValues(typeof(ViewDiscipline)).Cast<ViewDiscipline>().Select(s => s.ToString()).ToList()));
        }
            
        // Columns follow ViewDiscipline enum order, the same order used for the header, and
        // disciplines with no views are written as 0.
        sb.AppendLine($"{modelId}," + string.Join(",", Enum.GetValues(typeof(ViewDiscipline)).Cast<ViewDiscipline>().Select(d => counts.TryGetValue(d, out var n) ? n : 0).ToList()));
        // Only IOException is swallowed, so a locked or busy file skips the row without affecting
        // the classification result.
        try
        {
            File.AppendAllText(exportPath, sb.ToString());
        }
        catch (IOException)
        {
        }
    }
        
    /// <summary>
    /// Appends one row of element counts per class, taking the column order from the list as passed
    /// in, which the caller sorts by enum.
    /// </summary>
    private static void logElemInfo(string modelId, IList<ModelClassCount> counts)
    {
        var exportPath = Path.Combine(Path.GetTempPath(), "ClassificationByElem.csv");

        var sb = new StringBuilder();
        if (!File.Exists(exportPath))
        {
            // The header uses the class names from the same list as the row, so on first write
            // both lines share one column order.
            sb.AppendLine("Model," + string.Join(",", counts.Select(s => s.Class).ToList()));
        }
            
        sb.AppendLine($"{modelId}," + string.Join(",", counts.Select(s => s.Count.ToString()).ToList()));
        try
        {
            File.AppendAllText(exportPath, sb.ToString());
        }
        catch (IOException)
        {
        }
    }
}
