/*
 * The tables of the export. Each list of this folder (and of RevitDBExport.Objects) gets its table,
 * registered as custom so that every element is offered to it; its columns are the ones its
 * PopulateDbRow writes. Every other category table the resources name (TabN_OST_..._INSTANCE,
 * _SYMBOL, TabN_Type_...) gets a plain instance or type list holding the element's unique id, the
 * model's id and the element id; InitializeExtraColumns then adds the columns the model's
 * parameters need.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using RevitDBExport;
using RevitDBExport.Objects;

namespace Revit.SDK.Samples.RDBLink.CS
{
	public partial class TableInfoSet
	{
		// Every element table starts with these: the unique id value (the key) and the model's id.
		private const string Head = "c.UniqueId:E* c.ModelReferenceId:I ";

		/// <summary>
		/// Registers the tables in a fixed order: the custom lists first, then the Phases and Rooms
		/// tables, then every remaining resource table. The resource loop skips ids already
		/// registered. server is only handed to RevitWarningList for the severity lookup.
		/// </summary>
		private void InitializeAllTableInfos (string server)
		{
			// One models list is shared with the external reference, link phase map, link and link
			// type lists below, so they all read the same model records.
			RevitModelsList models = new RevitModelsList();
			// This table's key is c.Id, an integer, rather than the UniqueId column that Head
			// gives the element tables.
			Custom("TabN_RevitModels", models, "c.Id:I* c.Name c.Path c.Xcoord:D c.Ycoord:D c.Zcoord:D c.Angle:D c.XcoordDisplay:D c.YcoordDisplay:D c.ZcoordDisplay:D c.AngleDisplay:D "
				+ "c.SurveyPosX:D c.SurveyPosY:D c.SurveyPosZ:D c.ProjectPosX:D c.ProjectPosY:D c.ProjectPosZ:D c.LastExport:DT c.LastExportVersion c.Units c.UseQty:B c.DocumentVersion c.NumSaves:I");
			Custom("TabN_SchemaList", new RevitSchemaList(), "c.UniqueId* c.AppGuid c.Name c.VendorId c.Documentation:M c.ReadAccess c.WriteAccess");
			Custom("TabN_CST_AssemblyCodes", new AssemblyCodesList(), "c.UniqueId*");
			// The workset export option comes from the task parameter, with Medium passed as the
			// default.
			Custom("TabN_Worksets", new WorksetList(TaskPlugin.GetTaskParameterEnum("Workset Export Option", WorksetList.ExportOptionEnum.Medium)),
				Head + "b.ID_PARAM:L c.ElementGuid c.Name c.Kind c.Owner c.IsDefault:B c.IsEditable:B c.IsOpen:B c.IsVisibleByDefault:B c.ElementCount:I");
			Custom("TabN_Type_ExternalReferences", new ExtRefList(models), Head + "c.ElementId:L c.ElementName c.ExtRefType c.ExtRefPath:M c.ExtRefStatus c.ExtRefModel:I");
			Custom("TabN_RevitLinkPhaseMap", new RevitLinkPhaseMapList(models), "c.UniqueId* c.ModelRefId:I c.LinkTypeId:E c.LinkName c.LinkedModelId:I c.FromPhaseId:E c.ToPhaseId:E");
			Custom("TabN_RVTLinks", new RVTLinkList(models), Head + "b.ID_PARAM:L b.SYMBOL_ID_PARAM:E b.DESIGN_OPTION_ID:E b.RVT_LINK_INSTANCE_NAME c.ExtRefModel:I "
				+ "c.SharedProjectLocation:I c.ProjectLocationName c.Xcoord:D c.Ycoord:D c.Zcoord:D c.Angle:D");
			Custom("TabN_OST_RVTLink_SYMBOL", new RVTLinkTypeList(models), Head + "b.ID_PARAM:L b.ALL_MODEL_TYPE_NAME b.RVT_LINK_REFERENCE_TYPE:I b.RVT_WALL_ATTR_ROOM_BOUNDING:I "
				+ "c.ExtRefModel:I c.IsLoaded:B c.ExtRefPath:M c.LastLoadStatus");
			Custom("TabN_ElementPnIDMap", new RevitPIDList(), Head + "b.ID_PARAM:L c.ProjectId c.DrawingId:I c.LineId:I c.BranchId:I c.PartId:I c.PNIDTag c.PartEndType:I");
			Custom("TabN_RevitWarnings", new RevitWarningList(server), Head + "c.FailureDefGuid c.FailureDefName c.FailureDefShortName c.NumElements:I c.Details:M c.NumWarnings:I "
				+ "c.CategoryId:E c.LevelId:E c.RevitSeverity c.ClaritySeverity");
			// This table names its model column ModelRefId, not the ModelReferenceId that Head
			// adds.
			Custom("TabN_AreaVolumeSettings", new AreaVolumeList(), "c.UniqueId:E* c.ModelRefId:I c.ComputeVolumes:B c.RoomBoundaryLocation c.SpaceBoundaryLocation c.AreaBoundaryLocation");
			Custom("TabN_IFCExportConfigs", new IFCConfigurationList(), Head + "c.Name");
			Custom("TabN_LineStyles", new LineStyleList(), Head + "c.Id:L c.Name c.Weight:I c.PatternId:L c.PatternName c.LineColor");
			Custom("TabN_GlobalParams", new GlobalParamList(), Head + "b.ID_PARAM:L c.ParamName c.ParamType c.NumAffectedElems:I c.NumLabeledDims:I c.NumAffectedParams:I c.ParamValue");

			// An n. prefix yields a plain ColN_ column, so n.LEVEL_ELEV:D becomes ColN_LEVEL_ELEV
			// holding a double. A b. prefix yields ColN_BP_.
			Custom("TabN_OST_Levels_INSTANCE", new LevelList(), Head + "b.ID_PARAM:L n.SYMBOL_ID_PARAM:E n.DESIGN_OPTION_ID:G n.DATUM_TEXT n.LEVEL_ELEV:D n.LEVEL_IS_BUILDING_STORY:I "
				+ "n.LEVEL_ROOM_COMPUTATION_HEIGHT:D n.LEVEL_IS_STRUCTURAL:I n.LEVEL_IS_GROUND_PLANE:I n.LEVEL_UP_TO_LEVEL:E c.HasRooms:B c.HasAreas:B c.HasSpaces:B");
			Custom("TabN_OST_Grids_INSTANCE", new GridInstanceList(), Head + "b.ID_PARAM:L c.Name b.SYMBOL_ID_PARAM:E c.IsCurve:B c.WorksetId c.IsPinned:B c.IsMonitoringLink:B c.Angle:D");
			Custom("TabN_OST_DesignOptions_INSTANCE", new DesignOptionList(), Head + "b.ID_PARAM:L c.DesignOptionSet:E b.OPTION_NAME c.DesignOptionIsPrimary");
			Custom("TabN_CST_Family", new FamilyList(), Head + "c.ElementId:L c.ElementName c.CategoryName c.CategoryId:I c.OmniClassNumber c.OmniClassTitle c.Shared:I c.Host:I c.IsInPlace");
			Custom("TabN_CST_FamilyType", new FamilyTypeList(), Head + "c.ElementId:L c.ElementGuid c.FamilyId:E c.ElementName c.FamilyTypeHash:I c.AssemblyCode c.AssemblyDescription "
				+ "c.Keynote c.Model c.Manufacturer c.TypeComments c.TypeMark c.Cost:D c.URL");
			Custom("TabN_CST_FamilyInstance", new FamilyInstanceList(), Head + "c.ElementId:L c.ElementGuid b.DESIGN_OPTION_ID:E c.FamilyTypeId:E c.PhaseCreatedId:E c.PhaseCreatedSeq:I "
				+ "c.PhaseDemolishedId:E c.PhaseDemolishedSeq:I c.Mark c.Comments c.Level:E c.GroupId:E c.AssemblyId:E c.View:E c.Xcoord:D c.Ycoord:D c.Zcoord:D c.Rotation:D");
			Custom("TabN_OST_CurtainWallPanels_SYMBOL", new CustomCurtainWallPanelTypesList(), Head + "b.ID_PARAM:L b.KEYNOTE_PARAM b.ALL_MODEL_MODEL b.ALL_MODEL_MANUFACTURER "
				+ "b.ALL_MODEL_TYPE_COMMENTS b.ALL_MODEL_URL b.ALL_MODEL_DESCRIPTION b.ASSEMBLY_CODE b.ALL_MODEL_FAMILY_NAME b.ALL_MODEL_TYPE_NAME b.WINDOW_TYPE_ID b.CASEWORK_FINISH "
				+ "b.CURTAIN_WALL_PANELS_CONSTRUCTION_TYPE b.ALL_MODEL_COST:D");
			// Two starred columns give a composite key, one row per element and material pair.
			Custom("TabN_CST_MaterialQuantities", new MaterialQuantitiesList(), "c.ElementId:E* c.MaterialId:E* c.ModelReferenceId:I c.CategoryId:E c.Area:D c.AreaNoPaint:D c.Volume:D");

			Custom("TabN_Type_Autodesk_Revit_DB_View", new ViewList(), Head + "c.ElementId:L c.ElementName c.ViewType c.LevelId:E c.ViewPhase:E c.RefSheetNumber c.RefDetailNumber "
				+ "c.TitleOnSheet c.ViewScale:I c.Discipline c.PhaseFilter c.IsTemplate:I c.ViewTemplate c.ViewFamilyType:E c.SheetNumber c.SheetName c.AssociatedAsmId:E c.DetailLevel");
			Custom("TabN_Type_Autodesk_Revit_DB_ViewSheet", new SheetList(), Head + "b.ID_PARAM:L b.SHEET_NAME b.SHEET_NUMBER b.SHEET_SCHEDULED:I b.SHEET_APPROVED_BY b.SHEET_CHECKED_BY "
				+ "b.SHEET_CURRENT_REVISION b.SHEET_CURRENT_REVISION_DATE b.SHEET_CURRENT_REVISION_DESCRIPTION b.SHEET_CURRENT_REVISION_ISSUED b.SHEET_CURRENT_REVISION_ISSUED_BY "
				+ "b.SHEET_CURRENT_REVISION_ISSUED_TO b.SHEET_DRAWN_BY b.SHEET_ISSUE_DATE c.IsPlaceholder:B");
			Custom("TabN_View3Ds", new View3DList(), Head + "b.ID_PARAM:L c.Name c.IsPerspective:B c.LocationX:D c.LocationY:D c.LocationZ:D c.DirectionX:D c.DirectionY:D c.DirectionZ:D");
			Custom("TabN_ViewPOIs", new ViewPOIList(), Head + "c.Name c.EyeElement:E c.TargetElement:E c.IsPerspective:B c.LocationX:D c.LocationY:D c.LocationZ:D c.DirectionX:D c.DirectionY:D c.DirectionZ:D");
			Custom("TabN_ViewSheetSet", new ViewSheetSetList(), Head + "c.ElementId:L c.ElementName c.NumViews:I");
			Custom("TabN_SheetCollections", new SheetCollectionList(), Head + "c.ElementId:L c.ElementName c.NumViews:I");
			Custom("TabN_SheetRevisions", new SheetRevisionList(), Head + "c.Sheet:E b.ID_PARAM:L c.Revision:E c.RevRefType:B");
			Custom("TabN_RevisionClouds", new RevisionCloudList(), Head + "c.Revision:E c.View:E c.Mark c.Comments");
			Custom("TabN_KeySchedules", new KeyScheduleList(), Head + "c.ElementId:L c.ElementName c.Category c.ParameterName");
			Custom("TabN_KeyScheduleKeys", new KeyScheduleKeyList(), Head + "c.ElementId:L c.KeyName c.ScheduleId:E c.KeyValues:M");
			Custom("TabN_Keynotes", new KeynoteList(), Head + "c.ElementId:L c.FamilyTypeId:E c.OnView:E c.KeySource c.KeyValue c.KeynoteText:M");
			Custom("TabN_DimensionStyles", new DimStyleList(), Head + "c.Id:L c.Name c.StyleType c.UnitType");
			Custom("TabN_ProjectLocations", new ProjectLocationList(), Head + "b.ID_PARAM:L c.Name c.SiteLoc:E c.Angle:D c.EastWest:D c.NorthSouth:D c.Elevation:D");
			Custom("TabN_SiteLocations", new SiteLocationList(), Head + "b.ID_PARAM:L c.Name c.Elevation:D c.Latitude:D c.Longitude:D c.TimeZone:D c.WeatherStation c.GeoCoordSysId c.GeoCoordSysDef:M");
			Custom("TabN_Type_Autodesk_Revit_DB_Group", new GroupList(), Head + "b.ID_PARAM:L b.SYMBOL_ID_PARAM:E b.GROUP_LEVEL:E c.NumMembers:I c.DetailGroupView:E c.GroupId:E");
			Custom("TabN_Type_Autodesk_Revit_DB_GroupType", new GroupTypeList(), Head + "b.ID_PARAM:L b.ELEM_CATEGORY_PARAM b.ALL_MODEL_FAMILY_NAME b.ALL_MODEL_TYPE_NAME b.GROUP_ATTACHED_PARENT_NAME");
			Custom("TabN_OST_TextNotes_Instance", new TextNoteList(), Head + "c.Name c.OwnerViewId:E c.TextNoteType:E c.TextNoteValue:M");
			Custom("TabN_Type_Autodesk_Revit_DB_TextNoteType", new TextNoteTypeList(), Head + "c.Name b.TextFont b.ModelTypeName b.ModelFamilyName b.Background:B b.TEXT_SIZE");
			Custom("TabN_OST_PrintSettings_Instance", new PrintSettingsList(), Head + "c.Name");
			Custom("TabN_OST_PDFSettings_Instance", new PDFSettingsList(), Head + "c.Name");
			Custom("TabN_ImportInstances", new ImportInstanceList(), Head + "b.ID_PARAM:L b.SYMBOL_ID_PARAM:E b.DESIGN_OPTION_ID:G c.View:E c.IsLinked:B c.SharedProjectLocation:I");
			Custom("TabN_Type_Autodesk_Revit_DB_CADLinkType", new CADLinkTypeList(), Head + "b.ID_PARAM:L b.ALL_MODEL_TYPE_NAME b.IMPORT_DISPLAY_UNITS:I b.IMPORT_SCALE:D c.ExtRefPath:M");
			Custom("TabN_Type_Autodesk_Revit_DB_FabricationPart", new FabricationPartTypeList(), Head + "b.ID_PARAM:L c.CategoryId:I c.CategoryName b.KEYNOTE_PARAM b.ALL_MODEL_MODEL "
				+ "b.ALL_MODEL_MANUFACTURER b.ALL_MODEL_TYPE_COMMENTS b.ALL_MODEL_URL b.ALL_MODEL_DESCRIPTION b.UNIFORMAT_CODE b.ALL_MODEL_FAMILY_NAME b.ALL_MODEL_TYPE_NAME "
				+ "b.WINDOW_TYPE_ID b.ALL_MODEL_COST:D b.FAMILY_WPB_DEFAULT_ELEVATION:D");
			Custom("TabN_OST_FabricationParts_Instance", new FabricationPartList(), Head + "b.ID_PARAM:L b.SYMBOL_ID_PARAM:E b.DESIGN_OPTION_ID:E b.PHASE_CREATED:E b.PHASE_DEMOLISHED:E "
				+ "b.ALL_MODEL_INSTANCE_COMMENTS c.Alias c.CutType:I c.DomainType c.FreeSize c.HangerRodKit:I c.HasDoubleWall:B c.HasInsulation:B c.HasLining:B c.IsBoughtOut:B "
				+ "c.ItemCustomId:I c.ItemNumber c.IsAHanger:B c.IsAStraight:B c.IsATap:B c.LiningType:I c.Material:I c.MaterialThickness:D c.Notes c.OverallSize c.PartGuid "
				+ "c.PartStatus:I c.PartStatusText c.ProductCode c.ProductDataRange c.ProductFinishDescription c.ProductInstallType c.ProductListEntry:I c.ProductLongDescription "
				+ "c.ProductMaterialDescription c.ProductName c.ProductOEM c.ProductShortDescription c.ProductSizeDescription c.ProductSpecificationDescription "
				+ "c.ServiceAbbreviation c.ServiceId:I c.ServiceName c.ServiceType:I c.SheetMetalArea:D c.Size c.Slope:D c.Specification:I c.SpoolName c.ValidationStatus "
				+ "c.Vendor c.VendorCode c.Weight:D c.CenterlineLength:D c.GeometryChecksum:G");
			// The key is the load's id alone, with no UniqueId column.
			Custom("TabN_OST_LineLoads_OST_StructuralFraming", new LineLoadOnBeamList(), "c.LineLoadId:E* c.ModelReferenceId:I c.BeamId:E");

			// Kept in a variable because RoomLocationList receives the same instance.
			RoomFromToAssociationsList fromTo = new RoomFromToAssociationsList();
			Custom("TabN_CST_RoomFromToAssociations", fromTo, "c.Id:E* c.PhaseId:E* c.ModelReferenceId:I c.DesignOptionId:E c.FromRoom:E c.ToRoom:E");
			Custom("TabN_RoomLocations", new RoomLocationList(fromTo), Head + "b.ID_PARAM:L c.Room:E c.LocationX:D c.LocationY:D c.LocationZ:D c.HasDoor:B c.DoorX:D c.DoorY:D c.DoorZ:D");
			// The key combines the association id, the phase and the instance id, so one instance
			// can have a row per phase.
			Custom("TabN_CST_RoomAssociations", new RoomAssociationsList(), "c.Id:E* c.PhaseId:E* c.InstanceId* c.ModelReferenceId:I c.DesignOptionId:E c.RoomModelRefId:I c.RoomId:E c.RoomBelowId:E");
			Custom("TabN_CST_SpaceAssociations", new SpaceAssociationsList(), "c.Id:E* c.PhaseId:E* c.InstanceId* c.ModelReferenceId:I c.DesignOptionId:E c.SpaceModelRefId:I c.SpaceId:E c.SpaceBelowId:E");
			Custom("TabN_RoomCeiling", new RoomCeilingList(), Head + "c.CeilingId:E c.Height:D");
			Custom("TabN_RoomGraphics", new RoomGraphicsList(), Head + "c.Graphics:M");
			// The same graphics list class serves spaces and areas when given their type; rooms
			// use it without an argument.
			Custom("TabN_SpaceGraphics", new RoomGraphicsList(typeof(Space)), Head + "c.Graphics:M");
			Custom("TabN_AreaGraphics", new RoomGraphicsList(typeof(Area)), Head + "c.Graphics:M");
			// Keyed by level and phase, with room, space and area graphics in separate memo
			// columns.
			Custom("TabN_LevelGraphics", new LevelGraphicsList(), "c.LevelId:E* c.PhaseId:E* c.ModelReferenceId:I c.Graphics:M c.SpaceGraphics:M c.AreaGraphics:M");

			// Room proximities are measured only when the task asks for them.
			RoomProximityList proximities = new RoomProximityList();
			// Any value other than exactly "Path of Travel", including the "Simple Distance"
			// default, selects simple distance.
			proximities.SimpleDistance = TaskPlugin.GetTaskParameter("Room Proximity Measurement", "Simple Distance") != "Path of Travel";
			// The table is always registered. Because ProcessElements starts true, &= leaves it
			// true only when "Extract Room Proximities" is set, and that parameter defaults to
			// false.
			Custom("TabN_RoomProximity", proximities, "c.Id* c.ModelRefId:I c.FromRoom:E c.ToRoom:E c.DistanceType c.Distance:D c.Graphics:M").ProcessElements &= TaskPlugin.GetTaskParameter("Extract Room Proximities", false);

			// Columns the other parts of the export read back from these category tables.
			Generic("TabN_OST_Phases_INSTANCE", false).AddRange(new[] { new ColumnInfo(BuiltInParameter.PHASE_NAME, DataType.TEXT), new ColumnInfo(BuiltInParameter.PHASE_SEQUENCE_NUMBER, DataType.INTEGER) });
			// Generic returns the TableInfo, so these columns follow the three standard ones, and
			// false makes them instance tables. Registering them here also keeps the resource loop
			// from adding them again.
			Generic("TabN_OST_Rooms_INSTANCE", false).AddRange(new[] { new ColumnInfo(BuiltInParameter.ROOM_NUMBER, DataType.TEXT), new ColumnInfo(BuiltInParameter.ROOM_NAME, DataType.TEXT),
				new ColumnInfo(BuiltInParameter.ROOM_AREA, DataType.DOUBLE), new ColumnInfo(BuiltInParameter.ROOM_LEVEL_ID, DataType.ELEMENT), new ColumnInfo(BuiltInParameter.ROOM_DEPARTMENT, DataType.TEXT) });

			// Every other category and class table the resources name.
			foreach (DictionaryEntry entry in global::RevitDBExport.RevitDBExport.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true))
			{
				// Each key of the invariant resource set is treated as a table id; its value is
				// not used.
				string id = (string)entry.Key;
				// && binds tighter than ||, so an id is an instance table when it has the form
				// TabN_OST_..._INSTANCE or starts with TabN_Type_Autodesk_Revit_DB_. Thus an id
				// such as TabN_OST_Doors_INSTANCE is an instance table and TabN_OST_Doors_SYMBOL
				// is not.
				bool isInstance = id.StartsWith("TabN_OST_") && id.EndsWith("_INSTANCE") || id.StartsWith("TabN_Type_Autodesk_Revit_DB_");
				// Ids matching neither pattern are skipped, as are ids registered above;
				// TabN_Type_Autodesk_Revit_DB_View, for example, keeps its custom ViewList.
				if ((isInstance || id.StartsWith("TabN_OST_") && id.EndsWith("_SYMBOL")) && !ContainsKey(id))
				{
					// Only _SYMBOL ids arrive here with isInstance false, so they alone get a
					// SymbolTableInfo.
					Generic(id, !isInstance);
				}
			}
		}

		/// <summary>
		/// Registers a list's table with the columns of the spec: "prefix.Name[:Type][*]", where the
		/// prefix c, b or n stands for ColN_CST_, ColN_BP_ or ColN_, the type is T (default), M, I,
		/// G, D, B, DT, E or L, and * marks a primary key.
		/// </summary>
		private TableInfo Custom (string tableId, APIObjectList list, string columns)
		{
			// The constructor links the list back to this TableInfo and looks up the database name
			// from the id.
			TableInfo ti = new TableInfo(tableId, list);
			// Empty entries are dropped, so the trailing space of Head and double spaces between
			// specs are harmless.
			foreach (string spec in columns.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Trace of "c.UniqueId:E*": isKey is true, parts are "c.UniqueId" and "E",
				// columnId is ColN_CST_UniqueId and type is ELEMENT.
				bool isKey = spec.EndsWith("*");
				string[] parts = spec.TrimEnd('*').Split(':');
				// Substring(2) drops a two-character prefix. Any prefix other than c. or b. maps
				// to ColN_, so every spec must start with such a prefix.
				string columnId = (parts[0].StartsWith("c.") ? "ColN_CST_" : parts[0].StartsWith("b.") ? "ColN_BP_" : "ColN_") + parts[0].Substring(2);
				// A missing type means TEXT. A code not in Types makes the dictionary indexer
				// throw KeyNotFoundException; codes are case-sensitive, and only the part after
				// the first colon is read.
				DataType type = parts.Length < 2 ? DataType.TEXT : Types[parts[1]];
				ti.Add(new ColumnInfo(columnId, type));
				if (isKey)
				{
					// The key keeps the column's own type, whereas the one-argument AddPrimaryKey
					// would default it to ELEMENT.
					ti.AddPrimaryKey(columnId, type);
				}
			}
			return RegisterCustom(ti);
		}

		/// <summary>
		/// These are the type codes used after the colon in a column spec: G is a big integer, E an
		/// element reference and L an element id.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<string, DataType> Types = new System.Collections.Generic.Dictionary<string, DataType>
		{
			{ "T", DataType.TEXT }, { "M", DataType.MEMO }, { "I", DataType.INTEGER }, { "G", DataType.BIGINTEGER }, { "D", DataType.DOUBLE },
			{ "B", DataType.BOOLEAN }, { "DT", DataType.DATETIME }, { "E", DataType.ELEMENT }, { "L", DataType.ELEMENTID },
		};

		/// <summary>
		/// Registers a category or class table whose columns are read from its elements.
		/// </summary>
		private TableInfo Generic (string tableId, bool isSymbol)
		{
			// The cast gives the conditional expression a single type; each branch creates its own
			// new list.
			TableInfo ti = isSymbol ? (TableInfo)new SymbolTableInfo(tableId) : new InstanceTableInfo(tableId);
			// These three columns match Head's UniqueId and ModelReferenceId, plus the built-in
			// element id parameter.
			ti.Add(new ColumnInfo("ColN_CST_UniqueId", DataType.ELEMENT));
			ti.Add(new ColumnInfo("ColN_CST_ModelReferenceId", DataType.INTEGER));
			ti.Add(new ColumnInfo(BuiltInParameter.ID_PARAM, DataType.ELEMENTID));
			// A key added by name alone defaults to ELEMENT, the same type as the UniqueId column.
			ti.AddPrimaryKey("ColN_CST_UniqueId");
			return Register(ti);
		}
	}
}
