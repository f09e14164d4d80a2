/*
 * Tests the export of a Revit document into database tables without a database. Each test copies
 * the model into a temp folder of its own and sets the static APIObjectList state and the
 * configuration as the export task does. It then builds a TableInfoSet of table definitions from
 * the document, fills each table's object list with elements and calls Export into DataTables
 * shaped like the database's. The helpers categorize, export and emptyTable copy the task's
 * sorting of elements into tables and the column types it creates. Because APIObjectList state is
 * static, every constructor sets it again, so each test starts from its own document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Revit.SDK.Samples.RDBLink.CS;
using RevitDBExport;
using Xunit;

namespace RevitDBExport.Tests
{
    // The export of a small stand-in model (Data/Offices.rvt: two phases, two levels, two rooms) up to the point
    // where the task plug-in hands the tables to SQL Server.
    public class DatabaseExportTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, model
        /// copy and journal.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "RevitDBExport.Tests." + Guid.NewGuid().ToString("N"));
        private readonly Document _doc;

        public DatabaseExportTests()
        {
            Directory.CreateDirectory(_folder);
            var model = Path.Combine(_folder, "Offices.rvt");
            // The model is copied so that a test may rewrite it (the curtain panel test does)
            // without touching the file in Data.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Offices.rvt"), model);
            _doc = new Application(Path.Combine(_folder, "journal.txt")).OpenDocumentFile(model);

            // What TaskPlugin.Execute sets up before it builds the tables.
            APIObjectList.ActiveDocumentTitle = "Offices.rvt";
            APIObjectList.ActiveDocumentPath = model;
            APIObjectList.ActiveDocument = _doc;
            // Only the constructor call matters here; the new object is not kept.
            new RevitUtilities(_doc, APIObjectList.ActiveDocumentTitle);
            DatabaseConfig.Initialize(DatabaseType.SQLServer);
            ConfigFile.SetFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "RevitDBExport.dll.config"), true);
        }

        public void Dispose()
        {
            // Deletes the folder recursively, together with the model copy, the journal and any
            // model file a test wrote.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ModelBecomesTablesRowsAndTableDefinitions()
        {
            var tables = new TableInfoSet(_doc);
            var data = export(tables);

            // Tables are looked up by resource id; Name is the SQL table name, so this key gives
            // the table called "Rooms".
            var rooms = tables["TabN_OST_Rooms_INSTANCE"];
            Assert.Equal("Rooms", rooms.Name);
            // The room's own parameters become columns under SQL-safe names; "Cost$" cannot be one.
            Assert.True(rooms.ContainsColumn("Occupant"));
            Assert.True(rooms.ContainsColumn("Width_mm_"));
            Assert.True(rooms.ContainsColumn("Custom_ID"));
            // No column may even start with "Cost", so the parameter is dropped rather than
            // renamed.
            Assert.False(rooms.Any(c => c.Name.StartsWith("Cost")));
            // ...and so do the configured fields of tables that exist.
            Assert.Equal(Revit.SDK.Samples.RDBLink.CS.DataType.INTEGER, rooms.Single(c => c.Name == "Seats").DataType);
            Assert.True(rooms.ContainsColumn("Finish"));

            // UniqueId is the exported model's id, a colon and the element id, so ":300" selects
            // room 101.
            var office = data.Tables["Rooms"].Select("UniqueId='" + APIObjectList.ActiveDocumentId + ":300'").Single();
            Assert.Equal("101", office["ROOM_NUMBER"]);
            Assert.Equal("J. Smith", office["Occupant"]);
            // Width_mm_ is compared as the string "6096" because its column type is not in
            // emptyTable's map and so falls back to string, while ROOM_AREA is DOUBLE and holds
            // 200.0.
            Assert.Equal("6096", office["Width_mm_"]);
            Assert.Equal(200.0, office["ROOM_AREA"]);

            var level1 = data.Tables["Levels"].Select("DATUM_TEXT='Level 1'").Single();
            Assert.True((bool)level1["HasRooms"]);
            Assert.False((bool)data.Tables["Levels"].Select("DATUM_TEXT='Level 2'").Single()["HasRooms"]);
            // The expected 2 is an int, and Assert.Equal compares it with the boxed cell through
            // Equals, so this passes only while ElementCount is an INTEGER column; a BIGINTEGER
            // column would hold a long and fail.
            Assert.Equal(2, data.Tables["Worksets"].Select("Name='Architecture'").Single()["ElementCount"]);
            // Exactly one models row exists after an export, named by ActiveDocumentTitle.
            Assert.Equal("Offices.rvt", data.Tables["RevitModels"].Rows.Cast<DataRow>().Single()["Name"]);

            // The statement builder is private and is reached by reflection; if it is renamed,
            // GetMethod returns null and Invoke throws.
            var create = (string)typeof(DatabaseManager).GetMethod("GetTableCreationSqlStmt", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new DatabaseManager(tables), new object[] { rooms });
            // The fixed columns UniqueId, ModelRefId and Id come first, then the room's own
            // parameters; strings map to nvarchar(255) and ids to bigint.
            Assert.StartsWith("CREATE TABLE Rooms ([UniqueId] nvarchar(255),[ModelRefId] int,[Id] bigint,[ROOM_NUMBER] nvarchar(255),", create);
            Assert.Contains("[ROOM_AREA] float,", create);
            // The configured fields follow the room's parameters, and the primary key is UniqueId.
            Assert.EndsWith("[Custom_ID] nvarchar(255),[Finish] nvarchar(255),[Seats] int, CONSTRAINT PK_Rooms PRIMARY KEY (UniqueId))", create);
        }

        [Fact]
        public void RowsOfRemovedElementsAreGarbageOnlyForTheExportedModel()
        {
            var tables = new TableInfoSet(_doc);
            var rooms = tables["TabN_OST_Rooms_INSTANCE"];
            var table = emptyTable(rooms);
            // One row claims element 999 of the exported model, which has no such element, and one
            // claims element 999 of model 12.
            table.Rows.Add(row(table, APIObjectList.ActiveDocumentId + ":999", APIObjectList.ActiveDocumentId));
            table.Rows.Add(row(table, "12:999", 12));
            categorize(tables);

            // Export adds the model's two rooms to the two rows already present.
            rooms.ObjectList.Export(table);

            // Only the row of the exported model is garbage; the row of model 12 is kept because
            // it belongs to another model.
            var garbage = rooms.ObjectList.CollectGarbageRows();
            Assert.Equal(APIObjectList.ActiveDocumentId + ":999", garbage.Single()["UniqueId"]);
            // Four rows remain (two placed beforehand, two rooms), so collecting garbage rows
            // returns them without deleting them from the table.
            Assert.Equal(4, table.Rows.Count);
        }

        [Fact]
        public void CurtainPanelTypesButNotPanelsFillThePanelTypesTable()
        {
            // A curtain panel type (400) and a panel of it (401): only the type is a row of the panel types table.
            var model = APIObjectList.ActiveDocumentPath;
            // The model file is text that ends in "</Model>"; both elements are inserted just
            // before that closing tag.
            File.WriteAllText(model, File.ReadAllText(model).Replace("</Model>",
                "<Element id=\"400\" class=\"FamilySymbol\" name=\"Glazed\" category=\"Curtain Wall Panels\" />" +
                "<Element id=\"401\" class=\"FamilyInstance\" name=\"Glazed\" category=\"Curtain Wall Panels\" /></Model>"));
            var doc = new Application(Path.Combine(_folder, "journal.txt")).OpenDocumentFile(model);
            // The copy is reopened as a new Document and made active, so that the export reads the
            // added elements.
            APIObjectList.ActiveDocument = doc;
            // SYMBOL selects the table of types of the curtain wall panel category.
            var panelTypes = new TableInfoSet(doc)["TabN_OST_CurtainWallPanels_SYMBOL"];
            var table = emptyTable(panelTypes);
            // Every element, type or not, is offered to a custom table.
            foreach (var element in new FilteredElementCollector(doc).WhereElementIsElementType().ToElements()
                .Concat(new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()))
            {
                (panelTypes.ObjectList as ElementList).TryAppend(element);
            }

            panelTypes.ObjectList.Export(table);

            // Single shows that both elements were offered but only the type, 400, became a row.
            Assert.Equal(APIObjectList.ActiveDocumentId + ":400", table.Rows.Cast<DataRow>().Single()["UniqueId"]);
        }

        // An instance of a linked model that the models table turns a quarter is placed in the room of the exported model
        // that holds it after that turn: with the exported model at the origin, and with both moved east alike.
        [Theory]
        [InlineData(0.0)]
        [InlineData(100.0)]
        public void LinkedInstancesAreAssociatedWithRoomsThroughTheModelsPositions(double eastWest)
        {
            var tables = new TableInfoSet(_doc);
            var data = export(tables);
            // ColumnRes turns a resource id such as "TabN_RevitModels" into the table or column
            // name used in the DataSet.
            Func<string, string> c = APIObjectList.ColumnRes;
            // Takes name and value pairs: even positions are resource ids, odd positions their
            // values, so an odd count throws IndexOutOfRangeException.
            DataRow add(string table, params object[] nameValues)
            {
                var row = data.Tables[c(table)].NewRow();
                for (int i = 0; i < nameValues.Length; i += 2)
                    row[c((string)nameValues[i])] = nameValues[i + 1];
                data.Tables[c(table)].Rows.Add(row);
                return row;
            }
            // Moves the exported model east; the linked model below gets the same offset, so the
            // offset cancels.
            data.Tables[c("TabN_RevitModels")].Rows[0][c("ColN_CST_Xcoord")] = eastWest;
            // Model 12 is linked at the same point, turned π/2. "Name" is set literally because it
            // is not a resource id.
            add("TabN_RevitModels", "ColN_CST_Id", 12, "ColN_CST_Xcoord", eastWest, "ColN_CST_Ycoord", 0.0, "ColN_CST_Zcoord", 0.0, "ColN_CST_Angle", Math.PI / 2)["Name"] = "Site.rvt";
            // Gives model 12 a phase row of its own, named like the rooms' phase.
            add("TabN_OST_Phases_INSTANCE", "ColN_CST_ModelReferenceId", 12, "ColN_BP_PHASE_NAME", "New Construction", "ColN_BP_PHASE_SEQUENCE_NUMBER", 2);
            // The instance of model 12 lies at (5, -15), outside room 101's outline of 20 by 10
            // seen in the TopoJSON test; a counterclockwise quarter turn takes it to (15, 5),
            // which lies inside.
            add("TabN_CST_FamilyInstance", "ColN_CST_UniqueId", "12:900", "ColN_CST_ModelReferenceId", 12, "ColN_CST_PhaseCreatedSeq", 1,
                "ColN_CST_Xcoord", 5.0, "ColN_CST_Ycoord", -15.0, "ColN_CST_Zcoord", 1.0);
            var associations = tables["TabN_CST_RoomAssociations"];
            ((SpatialAssociationsList)associations.ObjectList).ProcessExternalAssociations = true;

            // Exports into the associations table that export() has already filled.
            associations.ObjectList.Export(data.Tables[associations.Name]);

            var association = data.Tables[associations.Name].Select(c("ColN_CST_Id") + "='12:900'").Single();
            // ToString makes the comparison independent of the RoomId column's type.
            Assert.Equal(APIObjectList.ActiveDocumentId + ":300", association[c("ColN_CST_RoomId")].ToString());
        }

        // The modeller gives latitude, longitude and the project's angle in radians; they are stored in degrees.
        [Fact]
        public void LocationsAreStoredInDegrees()
        {
            var model = Path.Combine(_folder, "Site.rvt");
            // A second model holds only a site location, with latitude 0.5 and longitude -1
            // radians, and a project location.
            File.WriteAllText(model, "<Model version=\"2026\"><Element id=\"500\" class=\"SiteLocation\" name=\"Site\"><Parameter name=\"Latitude\" value=\"0.5\" />"
                + "<Parameter name=\"Longitude\" value=\"-1\" /></Element><Element id=\"501\" class=\"ProjectLocation\" name=\"North\"><Parameter name=\"Angle\" value=\"30\" /></Element></Model>");
            var doc = new Application(Path.Combine(_folder, "site.txt")).OpenDocumentFile(model);
            // Table definitions come from the open model, but the rows come from elements of the
            // second document.
            var tables = new TableInfoSet(_doc);
            var sites = emptyTable(tables["TabN_SiteLocations"]);
            var locations = emptyTable(tables["TabN_ProjectLocations"]);
            (tables["TabN_SiteLocations"].ObjectList as ElementList).Append(doc.GetElement(new ElementId(500L)));
            (tables["TabN_ProjectLocations"].ObjectList as ElementList).Append(doc.GetElement(new ElementId(501L)));

            tables["TabN_SiteLocations"].ObjectList.Export(sites);
            tables["TabN_ProjectLocations"].ObjectList.Export(locations);

            // 0.5 rad is about 28.647890 degrees, and -1 rad about -57.295780; both are compared
            // to six decimal places.
            Assert.Equal(0.5 * 180 / Math.PI, (double)sites.Rows[0]["Latitude"], 6);
            Assert.Equal(-180 / Math.PI, (double)sites.Rows[0]["Longitude"], 6);
            Assert.Equal(30.0, (double)locations.Rows[0]["Angle"], 6);
        }

        // TaskPlugin's categorizing: each element goes to the tables of its category and class, and is offered to
        // every custom table.
        private void categorize(TableInfoSet tables)
        {
            // Types are sorted before instances, as the task does.
            foreach (var isType in new[] { true, false })
            {
                var collector = new FilteredElementCollector(_doc);
                var elements = isType ? collector.WhereElementIsElementType().ToElements() : collector.WhereElementIsNotElementType().ToElements();
                foreach (var element in elements)
                {
                    // Candidate table ids are derived from the element's category and class; only
                    // tables that exist receive it, and Append adds it without a check.
                    foreach (var id in ElementList.GenerateResourceIdsForTableName(element, ElementList.GetCategoryId(element), isType).Where(tables.ContainsKey))
                    {
                        (tables[id].ObjectList as ElementList).Append(element);
                    }
                    // Custom tables decide for themselves through TryAppend; a custom table whose
                    // list is not an ElementList is skipped.
                    foreach (var id in tables.CustomTableIds)
                    {
                        (tables[id].ObjectList as ElementList)?.TryAppend(element);
                    }
                }
            }
        }

        // TaskPlugin's export into the tables as the project database gives them back.
        private DataSet export(TableInfoSet tables)
        {
            categorize(tables);
            var data = new DataSet();
            // Only tables marked ProcessElements are created and filled.
            foreach (var table in tables.Values.Where(t => t.ProcessElements))
            {
                data.Tables.Add(emptyTable(table));
            }
            // Filling starts only after every table has been added, so each table is already in
            // the DataSet while any Export runs.
            foreach (var table in tables.Values.Where(t => t.ProcessElements))
            {
                table.ObjectList.Export(data.Tables[table.Name]);
            }
            return data;
        }

        private static DataTable emptyTable(TableInfo table)
        {
            // Any data type not in this map, text for example, becomes a string column.
            var types = new Dictionary<Revit.SDK.Samples.RDBLink.CS.DataType, Type>
            {
                { Revit.SDK.Samples.RDBLink.CS.DataType.INTEGER, typeof(int) }, { Revit.SDK.Samples.RDBLink.CS.DataType.BIGINTEGER, typeof(long) },
                { Revit.SDK.Samples.RDBLink.CS.DataType.ELEMENTID, typeof(long) }, { Revit.SDK.Samples.RDBLink.CS.DataType.DOUBLE, typeof(double) },
                { Revit.SDK.Samples.RDBLink.CS.DataType.BOOLEAN, typeof(bool) }, { Revit.SDK.Samples.RDBLink.CS.DataType.DATETIME, typeof(DateTime) },
            };
            var dataTable = new DataTable(table.Name);
            // Names that clash are created once, as DatabaseManager does.
            foreach (var column in table.Where(c => !table.TakeWhile(o => o != c).Any(o => string.Equals(o.Name, c.Name, StringComparison.OrdinalIgnoreCase))))
            {
                dataTable.Columns.Add(column.Name, types.TryGetValue(column.DataType, out var type) ? type : typeof(string));
            }
            return dataTable;
        }

        private static DataRow row(DataTable table, string uniqueId, int modelId)
        {
            // Only the key columns are set; every other cell stays DBNull.
            var row = table.NewRow();
            row["UniqueId"] = uniqueId;
            row["ModelRefId"] = modelId;
            return row;
        }
    }
}
