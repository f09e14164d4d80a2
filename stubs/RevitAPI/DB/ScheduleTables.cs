// Stand-in for the BIM modeller's API: the table of a schedule view. The header holds the schedule's name across
// all columns; the body a row of field names, then a row per element of the schedule's category with the
// elements' values of the fields; the footer is empty and hidden.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    public enum HorizontalAlignmentStyle { Left = 1, Center = 2, Right = 4 }

    public enum VerticalAlignmentStyle { Top = 8, Middle = 16, Bottom = 32 }

    public partial class TableCellStyle
    {
        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; } = HorizontalAlignmentStyle.Left;

        public VerticalAlignmentStyle FontVerticalAlignment { get; set; } = VerticalAlignmentStyle.Middle;
    }

    public partial class TableMergedCell
    {
        public TableMergedCell(int top, int left, int bottom, int right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
    }

    public partial class TableSectionData
    {
        private readonly ViewSchedule _schedule;
        private readonly SectionType _section;

        internal TableSectionData(ViewSchedule schedule, SectionType section)
        {
            _schedule = schedule;
            _section = section;
        }

        public int NumberOfColumns => Math.Max(1, _schedule.Definition.GetFieldCount());

        public int NumberOfRows => _section == SectionType.Header ? 1 : _section == SectionType.Body ? 1 + _schedule.ScheduledElements.Count : 0;

        public bool HideSection => NumberOfRows == 0;

        public TableCellStyle GetTableCellStyle(int row, int column) => new TableCellStyle
        {
            FontHorizontalAlignment = _section == SectionType.Header || row == 0 ? HorizontalAlignmentStyle.Center : HorizontalAlignmentStyle.Left,
        };

        // Numbers are doubles, the rest text; the stand-in keeps no units.
        public ForgeTypeId GetCellSpec(int row, int column) =>
            new ForgeTypeId(double.TryParse(_schedule.GetCellText(_section, row, column), NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? "autodesk.spec:spec.double-2.0.0" : "autodesk.spec:spec.string-2.0.0");

        public TableMergedCell GetMergedCell(int row, int column) =>
            _section == SectionType.Header ? new TableMergedCell(0, 0, 0, NumberOfColumns - 1) : new TableMergedCell(row, column, row, column);
    }

    public partial class TableData
    {
        private readonly ViewSchedule _schedule;

        internal TableData(ViewSchedule schedule) { _schedule = schedule; }

        public TableSectionData GetSectionData(SectionType sectionType) =>
            sectionType == SectionType.None ? null : new TableSectionData(_schedule, sectionType);
    }

    public partial class ViewSchedule
    {
        /// <summary>
        /// Always false in this stub; Revit gives true for a revision schedule placed in a title
        /// block.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;

        /// <summary>
        /// Rows are the non-type elements whose category name equals the schedule's "Schedule
        /// Category" value, ordered by id; Revit's schedule filters, sorting and grouping are not
        /// applied.
        /// </summary>
        internal IList<Element> ScheduledElements =>
            Document.Elements.Values.Where(e => !(e is ElementType) && e.Category != null && e.Category.Name == Value("Schedule Category")).OrderBy(e => e.Id.Value).ToList();

        public TableData GetTableData() => new TableData(this);

        public string GetCellText(SectionType sectionType, int row, int column)
        {
            switch (sectionType)
            {
                case SectionType.Header:
                    return row == 0 && column == 0 ? Name : "";
                case SectionType.Body:
                    var definition = Definition;
                    if (!definition.IsValidFieldIndex(column))
                    {
                        return "";
                    }
                    var field = definition.GetField(column).GetName();
                    return row == 0 ? field : ScheduledElements[row - 1].Value(field) ?? "";
                default:
                    return "";
            }
        }
    }

    public partial class ScheduleDefinition
    {
        public bool IsValidFieldIndex(int index) => index >= 0 && index < GetFieldCount();
    }

    public partial class ScheduleField
    {
        // The stand-in's fields show values as the project's units do.
        public FormatOptions GetFormatOptions() => new FormatOptions(UnitTypeId.Feet) { UseDefault = true };

        // The stand-in's fields are all shown, a column each.
        public bool IsHidden => false;
    }

    public partial class FormatOptions
    {
        public bool UseDefault { get; set; }
    }

    public partial class ValueParsingOptions
    {
        internal FormatOptions FormatOptions { get; private set; }

        public void SetFormatOptions(FormatOptions formatOptions) { FormatOptions = formatOptions; }
    }

    public static partial class UnitUtils
    {
        /// <summary>
        /// Accepts any unit id for any measurable spec in this stub; Revit also requires the unit
        /// to suit the spec.
        /// </summary>
        public static bool IsValidUnit(ForgeTypeId specTypeId, ForgeTypeId unitTypeId) => IsMeasurableSpec(specTypeId) && unitTypeId.TypeId.StartsWith("autodesk.unit.unit:");
    }

    public static partial class UnitFormatUtils
    {
        // The number a text starts with ("12.5 ft" is 12.5).
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, ValueParsingOptions valueParsingOptions, out double value) =>
            TryParse(units, specTypeId, stringToParse, out value);

        /// <summary>
        /// Units are ignored in this stub: "6 in" gives 6, and "1'-6\"" stops at the apostrophe and
        /// gives 1, where Revit converts to internal units.
        /// </summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            var number = new string((stringToParse ?? "").Trim().TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-' || c == '+').ToArray());
            return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
