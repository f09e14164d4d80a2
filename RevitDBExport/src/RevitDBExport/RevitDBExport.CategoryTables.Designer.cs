namespace RevitDBExport {
    internal partial class RevitDBExport {
        
        internal static string TabN_CST_RoomFromToAssociations {
            get {
                return ResourceManager.GetString("TabN_CST_RoomFromToAssociations", resourceCulture);
            }
        }
        
        internal static string TabN_CST_SpaceAssociations {
            get {
                return ResourceManager.GetString("TabN_CST_SpaceAssociations", resourceCulture);
            }
        }
        
        internal static string TabN_DimensionStyles {
            get {
                return ResourceManager.GetString("TabN_DimensionStyles", resourceCulture);
            }
        }
        
        internal static string TabN_ElementPnIDMap {
            get {
                return ResourceManager.GetString("TabN_ElementPnIDMap", resourceCulture);
            }
        }
        
        internal static string TabN_GlobalParams {
            get {
                return ResourceManager.GetString("TabN_GlobalParams", resourceCulture);
            }
        }
        
        internal static string TabN_IFCExportConfigs {
            get {
                return ResourceManager.GetString("TabN_IFCExportConfigs", resourceCulture);
            }
        }
        
        internal static string TabN_ImportInstances {
            get {
                return ResourceManager.GetString("TabN_ImportInstances", resourceCulture);
            }
        }
        
        internal static string TabN_Keynotes {
            get {
                return ResourceManager.GetString("TabN_Keynotes", resourceCulture);
            }
        }
        
        internal static string TabN_KeyScheduleKeys {
            get {
                return ResourceManager.GetString("TabN_KeyScheduleKeys", resourceCulture);
            }
        }
        
        internal static string TabN_KeySchedules {
            get {
                return ResourceManager.GetString("TabN_KeySchedules", resourceCulture);
            }
        }
        
        internal static string TabN_LevelGraphics {
            get {
                return ResourceManager.GetString("TabN_LevelGraphics", resourceCulture);
            }
        }
        
        internal static string TabN_LineStyles {
            get {
                return ResourceManager.GetString("TabN_LineStyles", resourceCulture);
            }
        }
        
        internal static string TabN_OST_AreaLoads_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_AreaLoads_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_AreaLoads_OST_Floors {
            get {
                return ResourceManager.GetString("TabN_OST_AreaLoads_OST_Floors", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Areas_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Areas_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_AreaSchemes_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_AreaSchemes_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Assemblies_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Assemblies_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Assemblies_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Assemblies_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_AudioVisualDevices_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_AudioVisualDevices_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_AudioVisualDevices_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_AudioVisualDevices_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CableTray_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_CableTray_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CableTray_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_CableTray_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CableTrayFitting_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_CableTrayFitting_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CableTrayFitting_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_CableTrayFitting_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Casework_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Casework_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Casework_OST_Walls {
            get {
                return ResourceManager.GetString("TabN_OST_Casework_OST_Walls", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Casework_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Casework_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Ceilings_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Ceilings_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Ceilings_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Ceilings_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Columns_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Columns_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Columns_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Columns_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CommunicationDevices_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_CommunicationDevices_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CommunicationDevices_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_CommunicationDevices_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Conduit_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Conduit_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Conduit_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Conduit_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Cornices_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Cornices_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Cornices_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Cornices_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CurtainWallMullions_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_CurtainWallMullions_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CurtainWallMullions_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_CurtainWallMullions_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CurtainWallPanels_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_CurtainWallPanels_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CurtainWallPanels_OST_Roofs {
            get {
                return ResourceManager.GetString("TabN_OST_CurtainWallPanels_OST_Roofs", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CurtainWallPanels_OST_Walls {
            get {
                return ResourceManager.GetString("TabN_OST_CurtainWallPanels_OST_Walls", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CurtainWallPanels_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_CurtainWallPanels_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CurtaSystem_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_CurtaSystem_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_CurtaSystem_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_CurtaSystem_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DataDevices_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_DataDevices_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DataDevices_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_DataDevices_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DesignOptions_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_DesignOptions_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DesignOptionSets_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_DesignOptionSets_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Doors_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Doors_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Doors_OST_Walls {
            get {
                return ResourceManager.GetString("TabN_OST_Doors_OST_Walls", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Doors_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Doors_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DuctAccessory_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_DuctAccessory_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DuctAccessory_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_DuctAccessory_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DuctCurves_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_DuctCurves_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DuctCurves_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_DuctCurves_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DuctFitting_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_DuctFitting_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DuctFitting_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_DuctFitting_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DuctSystem_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_DuctSystem_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DuctTerminal_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_DuctTerminal_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_DuctTerminal_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_DuctTerminal_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_EAConstructions_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_EAConstructions_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_EAConstructions_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_EAConstructions_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_EdgeSlab_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_EdgeSlab_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_EdgeSlab_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_EdgeSlab_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElecDistributionSys_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_ElecDistributionSys_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElecDistributionSys_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_ElecDistributionSys_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElectricalCircuit_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_ElectricalCircuit_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElectricalDemandFactor_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_ElectricalDemandFactor_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElectricalDemandFactor_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_ElectricalDemandFactor_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElectricalEquipment_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_ElectricalEquipment_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElectricalEquipment_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_ElectricalEquipment_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElectricalFixtures_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_ElectricalFixtures_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElectricalFixtures_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_ElectricalFixtures_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElectricalVoltage_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_ElectricalVoltage_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ElectricalVoltage_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_ElectricalVoltage_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FabricationParts_Instance {
            get {
                return ResourceManager.GetString("TabN_OST_FabricationParts_Instance", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FabricationParts_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_FabricationParts_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Fascia_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Fascia_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Fascia_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Fascia_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FireAlarmDevices_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_FireAlarmDevices_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FireAlarmDevices_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_FireAlarmDevices_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FireProtection_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_FireProtection_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FireProtection_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_FireProtection_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FlexDuctCurves_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_FlexDuctCurves_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FlexDuctCurves_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_FlexDuctCurves_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FlexPipeCurves_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_FlexPipeCurves_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FlexPipeCurves_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_FlexPipeCurves_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Floors_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Floors_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Floors_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Floors_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Fluids_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Fluids_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Fluids_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Fluids_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FoodServiceEquipment_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_FoodServiceEquipment_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FoodServiceEquipment_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_FoodServiceEquipment_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Furniture_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Furniture_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Furniture_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Furniture_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FurnitureSystems_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_FurnitureSystems_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_FurnitureSystems_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_FurnitureSystems_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_GenericAnnotation_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_GenericAnnotation_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_GenericAnnotation_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_GenericAnnotation_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_GenericModel_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_GenericModel_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_GenericModel_OST_Roofs {
            get {
                return ResourceManager.GetString("TabN_OST_GenericModel_OST_Roofs", resourceCulture);
            }
        }
        
        internal static string TabN_OST_GenericModel_OST_Walls {
            get {
                return ResourceManager.GetString("TabN_OST_GenericModel_OST_Walls", resourceCulture);
            }
        }
        
        internal static string TabN_OST_GenericModel_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_GenericModel_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Grids_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Grids_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Grids_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Grids_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Gutter_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Gutter_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Gutter_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Gutter_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Hardscape_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Hardscape_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Hardscape_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Hardscape_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_HVAC_Zones_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_HVAC_Zones_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_InternalAreaLoads_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_InternalAreaLoads_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_InternalLineLoads_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_InternalLineLoads_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_InternalPointLoads_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_InternalPointLoads_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Levels_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Levels_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Levels_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Levels_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_LightingDevices_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_LightingDevices_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_LightingDevices_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_LightingDevices_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_LightingFixtures_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_LightingFixtures_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_LightingFixtures_OST_Ceilings {
            get {
                return ResourceManager.GetString("TabN_OST_LightingFixtures_OST_Ceilings", resourceCulture);
            }
        }
        
        internal static string TabN_OST_LightingFixtures_OST_Walls {
            get {
                return ResourceManager.GetString("TabN_OST_LightingFixtures_OST_Walls", resourceCulture);
            }
        }
        
        internal static string TabN_OST_LightingFixtures_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_LightingFixtures_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_LineLoads_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_LineLoads_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_LineLoads_OST_StructuralFraming {
            get {
                return ResourceManager.GetString("TabN_OST_LineLoads_OST_StructuralFraming", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Mass_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Mass_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Mass_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Mass_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_MassAreaFaces_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_MassAreaFaces_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_MassAreaFaces_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_MassAreaFaces_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Materials_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Materials_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_MechanicalEquipment_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_MechanicalEquipment_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_MechanicalEquipment_OST_Walls {
            get {
                return ResourceManager.GetString("TabN_OST_MechanicalEquipment_OST_Walls", resourceCulture);
            }
        }
        
        internal static string TabN_OST_MechanicalEquipment_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_MechanicalEquipment_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_MedicalEquipment_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_MedicalEquipment_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_MedicalEquipment_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_MedicalEquipment_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_MEPSpaces_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_MEPSpaces_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_NurseCallDevices_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_NurseCallDevices_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_NurseCallDevices_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_NurseCallDevices_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Parking_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Parking_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Parking_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Parking_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PDFSettings_Instance {
            get {
                return ResourceManager.GetString("TabN_OST_PDFSettings_Instance", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Phases_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Phases_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeAccessory_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_PipeAccessory_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeAccessory_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_PipeAccessory_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeConnections_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_PipeConnections_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeConnections_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_PipeConnections_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeCurves_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_PipeCurves_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeCurves_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_PipeCurves_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeFitting_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_PipeFitting_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeFitting_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_PipeFitting_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeMaterials_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_PipeMaterials_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeMaterials_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_PipeMaterials_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeSchedules_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_PipeSchedules_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipeSchedules_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_PipeSchedules_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PipingSystem_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_PipingSystem_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Planting_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Planting_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Planting_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Planting_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PlumbingFixtures_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_PlumbingFixtures_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PlumbingFixtures_OST_Walls {
            get {
                return ResourceManager.GetString("TabN_OST_PlumbingFixtures_OST_Walls", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PlumbingFixtures_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_PlumbingFixtures_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PointLoads_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_PointLoads_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_PrintSettings_Instance {
            get {
                return ResourceManager.GetString("TabN_OST_PrintSettings_Instance", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ProfileFamilies_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_ProfileFamilies_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_ProjectInformation_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_ProjectInformation_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Ramps_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Ramps_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Ramps_SYMBOL {
            get {
                return ResourceManager.GetString("TabN_OST_Ramps_SYMBOL", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Rebar_INSTANCE {
            get {
                return ResourceManager.GetString("TabN_OST_Rebar_INSTANCE", resourceCulture);
            }
        }
        
        internal static string TabN_OST_Rebar_OST_Floors {
            get {
                return ResourceManager.GetString("TabN_OST_Rebar_OST_Floors", resourceCulture);
            }
        }

    }
}
