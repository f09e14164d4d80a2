// Stand-in for the COBie extension's API: its sheets, each a list of rows (named values), the validation results,
// what an export writes, and the export model that orders the sheets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ADSK.AIT.COBie.API
{
    public class Enums
    {
        public enum CobieSheets { Unset, None, All, Attribute, Contact, Coordinate, Facility, Floor, Type, Component, Space, System, Zone }
    }
}

namespace ADSK.AIT.COBie.API.DataModel
{
    public class SheetModel
    {
        public SheetModel(Enums.CobieSheets sheet)
        {
            Sheet = sheet;
        }

        public Enums.CobieSheets Sheet { get; }

        public bool Export { get; set; } = true;

        /// <summary>The sheet's rows, each its column names and values, in column order.</summary>
        public List<List<KeyValuePair<string, string>>> Rows { get; } = new List<List<KeyValuePair<string, string>>>();

        public void AddRow(params (string column, string value)[] values)
        {
            Rows.Add(values.Select(v => new KeyValuePair<string, string>(v.column, v.value ?? "")).ToList());
        }
    }

    public class ValidationResult
    {
        public Enums.CobieSheets COBieSheet { get; set; }

        public string Message { get; set; }
    }

    public class ExportSettings
    {
        public string FilePath { get; set; }
        public bool CreateNew { get; set; } = true;
        public bool ExportContact { get; set; } = true;
        public bool ExportFacility { get; set; } = true;
        public bool ExportFloor { get; set; } = true;
        public bool ExportSpace { get; set; } = true;
        public bool ExportZone { get; set; } = true;
        public bool ExportComponent { get; set; } = true;
        public bool ExportSystem { get; set; } = true;
        public bool ExportAttribute { get; set; } = true;
        public bool ExportCoordinate { get; set; } = true;
    }

    public class ExportModel
    {
        public ExportModel(ExportSettings config, List<SheetModel> sheets)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            Sheets = sheets ?? new List<SheetModel>();
        }

        public ExportSettings Config { get; }

        public List<SheetModel> Sheets { get; }
    }
}
