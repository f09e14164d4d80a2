/*
 * Fills project database tables from the open Revit document through three APIObjectList
 * subclasses, each given its table through Export. RevitSchemaList writes one row per extensible
 * storage schema, keyed by the schema GUID. RevitModelsList writes or refreshes one row for the
 * active document, keyed by its title. That row holds the document's id, path, position, base
 * points, units, save count and quantity option. Both classes keep the table they were given in
 * DataTable, and LookupModelByName later searches it, so a lookup finds rows only after Export has
 * run. None of the classes reports garbage rows or maps rows back to objects, so rows are only
 * added or updated, never removed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Clarity.SysUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Meets the APIObjectList contract without doing any work: Export leaves the given table as it
    /// is, no rows are reported for deletion, and both lookups return null.
    /// </summary>
    public class AssemblyCodesList : APIObjectList
    {
        public override void Export(System.Data.DataTable dataTable)
        {
        }

        public override List<DataRow> CollectGarbageRows()
        {
            return new List<DataRow>();
        }

        public override object FindCorrespondingObject(DataRow dataRow)
        {
            return null;
        }

        protected override object[] GetPrimaryKeyValues(object apiObject, TableInfo table)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes one row per schema that Schema.ListSchemas returns, matched on the GUID string, so
    /// running the export again updates existing rows instead of adding duplicates.
    /// </summary>
    public class RevitSchemaList : APIObjectList
    {
        public override void Export(System.Data.DataTable dataTable)
        {
            // Kept in DataTable so that the rest of this method and later lookups work on the same
            // table.
            DataTable = dataTable;
            try
            {
                var schemas = Schema.ListSchemas();

                foreach (var schema in schemas)
                {
                    // A GUID string holds no quotes, so it can go straight into the Select filter;
                    // if several rows match, the first one is used.
                    DataRow[] correspondingRows = DataTable.Select(ColumnRes("ColN_CST_UniqueId") + "='" + schema.GUID.ToString() + "'");
                    DataRow correspondingRow = null;

                    if ((null != correspondingRows) && (0 != correspondingRows.Length))
                    {
                        correspondingRow = correspondingRows[0];
                    }
                    else
                    {
                        // A new row gets only its key here; the assignments below fill the other
                        // columns for new and existing rows alike.
                        correspondingRow = DataTable.NewRow();
                        correspondingRow[ColumnRes("ColN_CST_UniqueId")] = schema.GUID.ToString();

                        DataTable.Rows.Add(correspondingRow);
                    }

                    correspondingRow[ColumnRes("ColN_CST_AppGuid")] = schema.ApplicationGUID.ToString();
                    correspondingRow[ColumnRes("ColN_CST_Name")] = schema.SchemaName;
                    correspondingRow[ColumnRes("ColN_CST_VendorId")] = schema.VendorId;
                    correspondingRow[ColumnRes("ColN_CST_Documentation")] = schema.Documentation;
                    // Access levels are stored as their enum names, not as numbers.
                    correspondingRow[ColumnRes("ColN_CST_ReadAccess")] = schema.ReadAccessLevel.ToString();
                    correspondingRow[ColumnRes("ColN_CST_WriteAccess")] = schema.WriteAccessLevel.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the loop for all remaining schemas, rows already filled stay in
                // the table, and the exception is only logged, not rethrown.
                string output = "Exception while exporting schemas: " + ex.GetType().Name + ": " + ex.Message;
                RevitDBExport.Logger.WriteLine(output);
            }
        }

        /// <returns>list of garbage rows that could not be updated from catalog, and should be deleted</returns>
        public override List<DataRow> CollectGarbageRows()
        {
            // Always empty, so no schema row is ever removed, even for a schema that is no longer
            // listed.
            return new List<DataRow>();
        }

        /// <summary>
        /// Find the Revit object corresponding to given row of data
        /// </summary>
        /// <param name="dataRow">given data row</param>
        /// <returns>the corresponding Revit object</returns>
        public override object FindCorrespondingObject(DataRow dataRow)
        {
            return null;
        }

        protected override object[] GetPrimaryKeyValues(object apiObject, TableInfo table)
        {
            return null;
        }
    }

    public class RevitModelsList : APIObjectList
    {
        /// <summary>
        /// Chooses which unit spec convertToDisplay reads from the document's format options.
        /// </summary>
        private enum ClarityUnitType : int
        {
            Length = 0,
            Angle = 1
        }

        public override void Export(System.Data.DataTable dataTable)
        {
            DataTable = dataTable;

            //Add current model
            DataRow correspondingRow = null;
            // The title is quote-escaped because it sits inside a string literal in the Select
            // filter.
            DataRow[] correspondingRows = dataTable.Select(ColumnRes("ColN_CST_Name") + "='" + escapeSQL(ActiveDocumentTitle) + "'");

            if ((null == correspondingRows) || (0 == correspondingRows.Length))
            {
                correspondingRow = dataTable.NewRow();

                correspondingRow[ColumnRes("ColN_CST_Id")] = ActiveDocumentId;
                correspondingRow[ColumnRes("ColN_CST_Name")] = ActiveDocumentTitle;

                dataTable.Rows.Add(correspondingRow);
            }
            else
            {
                correspondingRow = correspondingRows[0];
                // An existing row must already hold the same id, read as an int; if the ids
                // differ, Export throws before any other column is written.
                if ((int)correspondingRow[ColumnRes("ColN_CST_Id")] != ActiveDocumentId)
                {
                    throw new ApplicationException($"The stored Clarity ID for the Model: {ActiveDocumentTitle} ({correspondingRow[ColumnRes("ColN_CST_Id")]} is not the same as the newly computed version. We recommend a purge of the Project Database and re-run. SORRY!");
                }
            }

            // The path is refreshed on every export, even for a row that already exists.
            correspondingRow[ColumnRes("ColN_CST_Path")] = ActiveDocumentPath;

            //Export the current model's location/angle
            ProjectPosition location = getLocation();
            // When no position comes back, the coordinate and angle columns keep whatever values
            // they held before.
            if (null != location)
            {
                //Export all in internal units
                correspondingRow[ColumnRes("ColN_CST_Xcoord")] = location.EastWest;
                correspondingRow[ColumnRes("ColN_CST_Ycoord")] = location.NorthSouth;
                correspondingRow[ColumnRes("ColN_CST_Zcoord")] = location.Elevation;
                correspondingRow[ColumnRes("ColN_CST_Angle")] = location.Angle; 

                // The same values again, converted to the document's display units; for example,
                // an EastWest of 10 internal feet shown in millimetres becomes 3048.
                correspondingRow[ColumnRes("ColN_CST_XcoordDisplay")] = convertToDisplay(location.EastWest, ClarityUnitType.Length);
                correspondingRow[ColumnRes("ColN_CST_YcoordDisplay")] = convertToDisplay(location.NorthSouth, ClarityUnitType.Length);
                correspondingRow[ColumnRes("ColN_CST_ZcoordDisplay")] = convertToDisplay(location.Elevation, ClarityUnitType.Length);
                correspondingRow[ColumnRes("ColN_CST_AngleDisplay")] = convertToDisplay(location.Angle, ClarityUnitType.Angle);
            }

            try
            {
                // Interrogating the base points and the internal origin isn't available in Revit2021 and older

                BasePoint SurveyPoint = Autodesk.Revit.DB.BasePoint.GetSurveyPoint(ActiveDocument);
                BasePoint BasePoint = BasePoint.GetProjectBasePoint(ActiveDocument);

                // Either point can be missing, and its three columns are then left unchanged;
                // positions are written as raw XYZ values with no display conversion.
                if (null != SurveyPoint)
                {
                    correspondingRow[ColumnRes("ColN_CST_SurveyPosX")] = SurveyPoint.Position.X;
                    correspondingRow[ColumnRes("ColN_CST_SurveyPosY")] = SurveyPoint.Position.Y;
                    correspondingRow[ColumnRes("ColN_CST_SurveyPosZ")] = SurveyPoint.Position.Z;
                }

                if (null != BasePoint)
                {
                    correspondingRow[ColumnRes("ColN_CST_ProjectPosX")] = BasePoint.Position.X;
                    correspondingRow[ColumnRes("ColN_CST_ProjectPosY")] = BasePoint.Position.Y;
                    correspondingRow[ColumnRes("ColN_CST_ProjectPosZ")] = BasePoint.Position.Z;
                }

                var o = InternalOrigin.Get(ActiveDocument).Position;


            }
            catch (Exception ex)
            {
                // A failure here is logged and skipped, so the columns below are still written.
                RevitDBExport.Logger.WriteException("Exception while looking at model SurveyPoint/BasePoint/InternalOrigin", ex);
            }

            // Stamped with DatabaseManager's start time rather than the current time, next to the
            // version of the executing assembly.
            correspondingRow[ColumnRes("ColN_CST_LastExport")] = DatabaseManager.GetStartTime();
            correspondingRow[ColumnRes("ColN_CST_LastExportVersion")] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            var units = ActiveDocument.DisplayUnitSystem;
            correspondingRow[ColumnRes("ColN_CST_Units")] = units.ToString();

            bool  UseQty = GetUseQtyOption(ActiveDocument);
            correspondingRow[ColumnRes("ColN_CST_UseQty")] = UseQty;

            // -1 marks that Document.GetDocumentVersion returned null, and in that case the
            // DocumentVersion column keeps its previous value.
            var NumberOfSaves = -1; 
            var version =  Document.GetDocumentVersion(ActiveDocument);
            if (version != null)
            {
                NumberOfSaves = version.NumberOfSaves;

                correspondingRow[ColumnRes("ColN_CST_DocumentVersion")] = version.VersionGUID.ToString();
            }
            correspondingRow[ColumnRes("ColN_CST_NumSaves")] = NumberOfSaves;

        }




        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted DataTable.Select literal;
        /// for example, Bob's.rvt becomes Bob''s.rvt.
        /// </summary>
        private static string escapeSQL(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// This method enumerates the parameters of the assigned ProjectInformation object on the document.
        /// If the option parameter exists and is set, it will return true.
        /// </summary>
        /// <returns></returns>
        public static bool GetUseQtyOption(Document doc)
        {
            // Reads the ClarityUseQty parameter of the project information element, and every
            // missing piece along the way yields false rather than an exception.
            var p = doc.ProjectInformation;
            if (p == null)
            {
                RevitDBExport.Logger.WriteLine("WARNING: Document has NO PROJECT INFORMATION PROPERTY?");
                // Fallback: when the property gives nothing, the document is searched for its
                // first ProjectInfo element.
                var collector = new FilteredElementCollector(doc);
                p = collector.OfClass(typeof(ProjectInfo)).FirstElement() as ProjectInfo;
                if (p == null)
                {
                    RevitDBExport.Logger.WriteLine("And could not find it by fallback method either?!?!");
                    return false;
                }
            }
                
            {
                IList<Parameter> parameters = p.GetParameters("ClarityUseQty");

                if (parameters == null)
                {
                    RevitDBExport.Logger.WriteLine("WARNING: ProjectInfo returned a NULL for GetParameters.");
                    return false;
                }
                // GetParameters returns ALL parameters with this name whether MultiValue or not. I only need the 1st value, so...
                var firstParameter = parameters.FirstOrDefault();  //Note when the parameter does not exist, we get here with firstParameter = NULL

                bool val = false;
                if (firstParameter != null)
                {
                    // Only integer and string storage are read. An integer gives true only when it
                    // is 1. A string counts when it equals True in any letter case, so "true" and
                    // "TRUE" match but "Yes" or "1" do not. Any other storage type gives false.
                    switch (firstParameter.StorageType)
                    {
                        case StorageType.Integer:
                            val = firstParameter.AsInteger() == 1;
                            break;
                        case StorageType.String:
                            val = firstParameter.AsString() != null
                                  && firstParameter.AsString().ToUpper() == true.ToString().ToUpper();
                            break;
                    }
                }

                return val;
            }
        }

        public override List<DataRow> CollectGarbageRows()
        {
            return new List<DataRow>();
        }

        /// <summary>
        /// Find the Revit object corresponding to given row of data
        /// </summary>
        /// <param name="dataRow">given data row</param>
        /// <returns>the corresponding Revit object</returns>
        public override object FindCorrespondingObject(DataRow dataRow)
        {
            return null;
        }

        /// <summary>
        /// Keys a Document by GetLegacyHashCode of its title, and any other object gets a single
        /// DBNull key value.
        /// </summary>
        protected override object[] GetPrimaryKeyValues(object apiObject, TableInfo table)
        {
            if (apiObject is Document doc)
            {
                return new object[] { doc.Title.GetLegacyHashCode() };
            }
            else
            {
                return new object[] { System.DBNull.Value };
            }
        }

        public object LookupModelByName(string modelName)
        {
            // Returns the stored id for a model title, or DBNull when no row matches or DataTable
            // is not set yet. A title without a .rvt ending, checked in any letter case, gets .rvt
            // added before matching: Tower looks up Tower.rvt, while Tower.RVT is used as given.
            string name = modelName;
            var hashname = name.GetLegacyHashCode();
            if (!name.ToUpper().EndsWith(".RVT")) // in case row is for hostmodel0 (aka title has no extension...
            {
                name = name + ".rvt";
            }
            if (null == DataTable)
                return System.DBNull.Value;

            // Quotes are doubled after the extension is added, for the same reason escapeSQL does
            // it.
            if (name.Contains("'")) name = name.Replace("'", "''");

            string findString = ColumnRes("ColN_CST_Name") + "='" + name + "'";
            DataRow[] correspondingRows = DataTable.Select(findString);

            if ((null == correspondingRows) || (0 == correspondingRows.Length))
                return System.DBNull.Value;

            return correspondingRows[0][ColumnRes("ColN_CST_Id")];
        }

        /// <summary>
        /// The project position of the internal origin (0,0,0) under the document's active project
        /// location.
        /// </summary>
        private ProjectPosition getLocation()
        {
            var loc = ActiveDocument.ActiveProjectLocation;
            return loc.GetProjectPosition(new XYZ(0, 0, 0));
        }

        /// <summary>
        /// Convert the input value in revit internal unit to display unit
        /// </summary>
        /// <param name="input">specified input value</param>
        /// <returns>converted value in display unit</returns>
        private double convertToDisplay(double input, ClarityUnitType ut = ClarityUnitType.Length)
        {
            // Length is only a starting value; the switch always replaces it or throws.
            ForgeTypeId st = SpecTypeId.Length;
            switch (ut)
            {
                case ClarityUnitType.Length:
                    st = SpecTypeId.Length;
                    break;
                case ClarityUnitType.Angle:
                    st = SpecTypeId.Angle;
                    break;
                default:
                    throw new ArgumentException("Unexpected UnitType: " + ut.ToString());
            }
            // Uses the unit the document currently formats this spec in, so the output follows the
            // project's unit settings; an angle of pi internal radians shown in degrees gives 180.
            var unitTypeId = ActiveDocument.GetUnits().GetFormatOptions(st).GetUnitTypeId();

            return Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(input, unitTypeId);
        }
    }
}
