namespace RevitDBExport {
    internal partial class RevitDBExport {
        
        internal static string TabN_OST_Rebar_OST_StructuralColumns {
            get {
                return ResourceManager.GetString("TabN_OST_Rebar_OST_StructuralColumns", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Rebar_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Rebar_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Revisions_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Revisions_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Roads_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Roads_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Roads_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Roads_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Roofs_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Roofs_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Roofs_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Roofs_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Rooms_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Rooms_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_RVTLink_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_RVTLink_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_SecurityDevices_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_SecurityDevices_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_SecurityDevices_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_SecurityDevices_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Sheets_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Sheets_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Signage_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Signage_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Signage_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Signage_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Site_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Site_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Site_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Site_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_SiteProperty_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_SiteProperty_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_SiteProperty_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_SiteProperty_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_SpecialityEquipment_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_SpecialityEquipment_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_SpecialityEquipment_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_SpecialityEquipment_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Sprinklers_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Sprinklers_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Sprinklers_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Sprinklers_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Stairs_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Stairs_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Stairs_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Stairs_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StairsRailing_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_StairsRailing_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StairsRailing_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_StairsRailing_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructConnections_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_StructConnections_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructConnections_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_StructConnections_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructuralColumns_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_StructuralColumns_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructuralColumns_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_StructuralColumns_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructuralFoundation_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_StructuralFoundation_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructuralFoundation_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_StructuralFoundation_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructuralFraming_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_StructuralFraming_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructuralFraming_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_StructuralFraming_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructuralStiffener_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_StructuralStiffener_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructuralStiffener_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_StructuralStiffener_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_StructuralTruss_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_StructuralTruss_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_SwitchSystem_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_SwitchSystem_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_TelephoneDevices_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_TelephoneDevices_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_TelephoneDevices_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_TelephoneDevices_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_TemporaryStructure_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_TemporaryStructure_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_TemporaryStructure_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_TemporaryStructure_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_TextNotes_Instance {
            get {
                return ResourceManager.GetString("TabN_OST_TextNotes_Instance", resourceCulture);
            }
        }
        
        internal static string TabN_OST_TitleBlocks_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_TitleBlocks_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_TitleBlocks_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_TitleBlocks_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Topography_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Topography_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Topography_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Topography_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Truss_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Truss_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Type_Opening_OST_Floors {
            get {
                return ResourceManager.GetString("TabN_OST_Type_Opening_OST_Floors", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Type_Opening_OST_Walls {
            get {
                return ResourceManager.GetString("TabN_OST_Type_Opening_OST_Walls", resourceCulture);
            }
        }
        
        internal static string TabN_OST_VerticalCirculation_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_VerticalCirculation_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_VerticalCirculation_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_VerticalCirculation_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Walls_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Walls_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Walls_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Walls_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Windows_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Windows_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Windows_OST_Walls {
            get {
                return ResourceManager.GetString("TabN_OST_Windows_OST_Walls", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Windows_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Windows_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Wire_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Wire_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Wire_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Wire_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_WireInsulations_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_WireInsulations_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_WireInsulations_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_WireInsulations_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_WireMaterials_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_WireMaterials_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_WireMaterials_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_WireMaterials_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_WireTemperatureRatings_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_WireTemperatureRatings_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_WireTemperatureRatings_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_WireTemperatureRatings_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_ProjectLocations {
            get {
                return ResourceManager.GetString("TabN_ProjectLocations", resourceCulture);
            }
        }
        
        internal static string TabN_RevisionClouds {
            get {
                return ResourceManager.GetString("TabN_RevisionClouds", resourceCulture);
            }
        }
        
        internal static string TabN_RevitLinkPhaseMap {
            get {
                return ResourceManager.GetString("TabN_RevitLinkPhaseMap", resourceCulture);
            }
        }
        
        internal static string TabN_RevitModels {
            get {
                return ResourceManager.GetString("TabN_RevitModels", resourceCulture);
            }
        }
        
        internal static string TabN_RevitWarnings {
            get {
                return ResourceManager.GetString("TabN_RevitWarnings", resourceCulture);
            }
        }
        
        internal static string TabN_RoomCeiling {
            get {
                return ResourceManager.GetString("TabN_RoomCeiling", resourceCulture);
            }
        }
        
        internal static string TabN_RoomGraphics {
            get {
                return ResourceManager.GetString("TabN_RoomGraphics", resourceCulture);
            }
        }
        
        internal static string TabN_RoomLocations {
            get {
                return ResourceManager.GetString("TabN_RoomLocations", resourceCulture);
            }
        }
        
        internal static string TabN_RoomProximity {
            get {
                return ResourceManager.GetString("TabN_RoomProximity", resourceCulture);
            }
        }
        
        internal static string TabN_RVTLinks {
            get {
                return ResourceManager.GetString("TabN_RVTLinks", resourceCulture);
            }
        }
        
        internal static string TabN_SchemaList {
            get {
                return ResourceManager.GetString("TabN_SchemaList", resourceCulture);
            }
        }
        
        internal static string TabN_SheetCollections {
            get {
                return ResourceManager.GetString("TabN_SheetCollections", resourceCulture);
            }
        }
        
        internal static string TabN_SheetRevisions {
            get {
                return ResourceManager.GetString("TabN_SheetRevisions", resourceCulture);
            }
        }
        
        internal static string TabN_SiteLocations {
            get {
                return ResourceManager.GetString("TabN_SiteLocations", resourceCulture);
            }
        }
        
        internal static string TabN_SpaceGraphics {
            get {
                return ResourceManager.GetString("TabN_SpaceGraphics", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_Architecture_RoomTag {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_Architecture_RoomTag", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_CADLinkType {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_CADLinkType", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_Ceiling {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_Ceiling", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_FabricationPart {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_FabricationPart", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_Floor {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_Floor", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_Group {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_Group", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_GroupType {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_GroupType", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_Opening {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_Opening", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_TextNoteType {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_TextNoteType", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_View {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_View", resourceCulture);
            }
        }
        
        internal static string TabN_Type_Autodesk_Revit_DB_ViewSheet {
            get {
                return ResourceManager.GetString("TabN_Type_Autodesk_Revit_DB_ViewSheet", resourceCulture);
            }
        }
        
        internal static string TabN_Type_ExternalReferences {
            get {
                return ResourceManager.GetString("TabN_Type_ExternalReferences", resourceCulture);
            }
        }
        
        internal static string TabN_View3Ds {
            get {
                return ResourceManager.GetString("TabN_View3Ds", resourceCulture);
            }
        }
        
        internal static string TabN_ViewPOIs {
            get {
                return ResourceManager.GetString("TabN_ViewPOIs", resourceCulture);
            }
        }
        
        internal static string TabN_ViewSheetSet {
            get {
                return ResourceManager.GetString("TabN_ViewSheetSet", resourceCulture);
            }
        }
        
        internal static string TabN_Worksets {
            get {
                return ResourceManager.GetString("TabN_Worksets", resourceCulture);
            }
        }
    }
}
