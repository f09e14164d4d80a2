namespace RevitDBExport {
    internal partial class RevitDBExport {

        internal static string ColN_BP_ROOM_ACTUAL_LIGHTING_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_ACTUAL_LIGHTING_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_ACTUAL_MECHANICAL_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_ACTUAL_MECHANICAL_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_ACTUAL_OTHER_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_ACTUAL_OTHER_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_ACTUAL_POWER_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_ACTUAL_POWER_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_ACTUAL_POWER_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_ACTUAL_POWER_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_ACTUAL_RETURN_AIRFLOW_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_ACTUAL_RETURN_AIRFLOW_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_AREA {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_AREA", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_AREA_PER_PERSON_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_AREA_PER_PERSON_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_BASE_HEAT_LOAD_ON_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_BASE_HEAT_LOAD_ON_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_CALCULATED_COOLING_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_CALCULATED_COOLING_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_CALCULATED_COOLING_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_CALCULATED_COOLING_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_CALCULATED_HEATING_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_CALCULATED_HEATING_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_CALCULATED_HEATING_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_CALCULATED_HEATING_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_CALCULATED_SUPPLY_AIRFLOW_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_CALCULATED_SUPPLY_AIRFLOW_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_CALCULATED_SUPPLY_AIRFLOW_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_CALCULATED_SUPPLY_AIRFLOW_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_COMPUTATION_HEIGHT {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_COMPUTATION_HEIGHT", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_CONDITION_TYPE_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_CONDITION_TYPE_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_CONSTRUCTION_SET_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_CONSTRUCTION_SET_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DEPARTMENT {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DEPARTMENT", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_COOLING_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_COOLING_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_EXHAUST_AIRFLOW_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_EXHAUST_AIRFLOW_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_HEATING_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_HEATING_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_LIGHTING_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_LIGHTING_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_LIGHTING_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_LIGHTING_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_MECHANICAL_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_MECHANICAL_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_OTHER_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_OTHER_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_POWER_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_POWER_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_POWER_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_POWER_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_RETURN_AIRFLOW_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_RETURN_AIRFLOW_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_FINISH_BASE {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_FINISH_BASE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_FINISH_CEILING {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_FINISH_CEILING", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_FINISH_FLOOR {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_FINISH_FLOOR", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_FINISH_WALL {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_FINISH_WALL", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_HEIGHT {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_HEIGHT", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_LEVEL_ID {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_LEVEL_ID", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_LOWER_OFFSET {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_LOWER_OFFSET", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_NAME {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_NAME", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_NUMBER {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_NUMBER", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_NUMBER_OF_PEOPLE_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_NUMBER_OF_PEOPLE_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_OCCUPANCY {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_OCCUPANCY", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_PEOPLE_LATENT_HEAT_GAIN_PER_PERSON_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_PEOPLE_LATENT_HEAT_GAIN_PER_PERSON_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_PEOPLE_SENSIBLE_HEAT_GAIN_PER_PERSON_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_PEOPLE_SENSIBLE_HEAT_GAIN_PER_PERSON_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_PEOPLE_TOTAL_HEAT_GAIN_PER_PERSON_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_PEOPLE_TOTAL_HEAT_GAIN_PER_PERSON_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_PERIMETER {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_PERIMETER", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_PHASE_ID {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_PHASE_ID", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_SERVICE_TYPE_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_SERVICE_TYPE_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_SPACE_TYPE_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_SPACE_TYPE_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_UPPER_LEVEL {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_UPPER_LEVEL", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_UPPER_OFFSET {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_UPPER_OFFSET", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ROOM_VOLUME {
            get {
                return ResourceManager.GetString("ColN_BP_ROOM_VOLUME", resourceCulture);
            }
        }
        
        internal static string ColN_BP_RVT_LINK_INSTANCE_NAME {
            get {
                return ResourceManager.GetString("ColN_BP_RVT_LINK_INSTANCE_NAME", resourceCulture);
            }
        }
        
        internal static string ColN_BP_RVT_LINK_REFERENCE_TYPE {
            get {
                return ResourceManager.GetString("ColN_BP_RVT_LINK_REFERENCE_TYPE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_RVT_WALL_ATTR_ROOM_BOUNDING {
            get {
                return ResourceManager.GetString("ColN_BP_RVT_WALL_ATTR_ROOM_BOUNDING", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SCHEDULE_BASE_LEVEL_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_SCHEDULE_BASE_LEVEL_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SCHEDULE_LEVEL_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_SCHEDULE_LEVEL_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_APPROVED_BY {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_APPROVED_BY", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_CHECKED_BY {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_CHECKED_BY", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_CURRENT_REVISION {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_CURRENT_REVISION", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_CURRENT_REVISION_DATE {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_CURRENT_REVISION_DATE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_CURRENT_REVISION_DESCRIPTION {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_CURRENT_REVISION_DESCRIPTION", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_CURRENT_REVISION_ISSUED {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_CURRENT_REVISION_ISSUED", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_CURRENT_REVISION_ISSUED_BY {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_CURRENT_REVISION_ISSUED_BY", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_CURRENT_REVISION_ISSUED_TO {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_CURRENT_REVISION_ISSUED_TO", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_DATE {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_DATE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_DESIGNED_BY {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_DESIGNED_BY", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_DRAWN_BY {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_DRAWN_BY", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_HEIGHT {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_HEIGHT", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_ISSUE_DATE {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_ISSUE_DATE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_NAME {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_NAME", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_NUMBER {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_NUMBER", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_SCALE {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_SCALE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_SCHEDULED {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_SCHEDULED", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SHEET_WIDTH {
            get {
                return ResourceManager.GetString("ColN_BP_SHEET_WIDTH", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SLAB_EDGE_PROFILE_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_SLAB_EDGE_PROFILE_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SPACE_ASSOC_ROOM_NAME {
            get {
                return ResourceManager.GetString("ColN_BP_SPACE_ASSOC_ROOM_NAME", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SPACE_ASSOC_ROOM_NUMBER {
            get {
                return ResourceManager.GetString("ColN_BP_SPACE_ASSOC_ROOM_NUMBER", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SPACE_IS_OCCUPIABLE {
            get {
                return ResourceManager.GetString("ColN_BP_SPACE_IS_OCCUPIABLE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SPACE_IS_PLENUM {
            get {
                return ResourceManager.GetString("ColN_BP_SPACE_IS_PLENUM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SPACE_ZONE_NAME {
            get {
                return ResourceManager.GetString("ColN_BP_SPACE_ZONE_NAME", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_ACTUAL_NUM_RISERS {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_ACTUAL_NUM_RISERS", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_ACTUAL_RISER_HEIGHT {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_ACTUAL_RISER_HEIGHT", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_ATTR_TREAD_THICKNESS {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_ATTR_TREAD_THICKNESS", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_ATTR_TREAD_WIDTH {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_ATTR_TREAD_WIDTH", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_BASE_LEVEL_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_BASE_LEVEL_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_BASE_OFFSET {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_BASE_OFFSET", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_MULTISTORY_TOP_LEVEL_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_MULTISTORY_TOP_LEVEL_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_RAILING_BASE_LEVEL_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_RAILING_BASE_LEVEL_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_RAILING_HEIGHT_OFFSET {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_RAILING_HEIGHT_OFFSET", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_TOP_LEVEL_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_TOP_LEVEL_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STAIRS_TOP_OFFSET {
            get {
                return ResourceManager.GetString("ColN_BP_STAIRS_TOP_OFFSET", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STRUCTURAL_ANALYZES_AS {
            get {
                return ResourceManager.GetString("ColN_BP_STRUCTURAL_ANALYZES_AS", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STRUCTURAL_FLOOR_ANALYZES_AS {
            get {
                return ResourceManager.GetString("ColN_BP_STRUCTURAL_FLOOR_ANALYZES_AS", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STRUCTURAL_FOOTING_BOTTOM_ELEVATION {
            get {
                return ResourceManager.GetString("ColN_BP_STRUCTURAL_FOOTING_BOTTOM_ELEVATION", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STRUCTURAL_FOUNDATION_LENGTH {
            get {
                return ResourceManager.GetString("ColN_BP_STRUCTURAL_FOUNDATION_LENGTH", resourceCulture);
            }
        }
        
        internal static string ColN_BP_STRUCTURAL_FRAME_CUT_LENGTH {
            get {
                return ResourceManager.GetString("ColN_BP_STRUCTURAL_FRAME_CUT_LENGTH", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SURFACE_AREA {
            get {
                return ResourceManager.GetString("ColN_BP_SURFACE_AREA", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SYMBOL_FAMILY_NAME_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_SYMBOL_FAMILY_NAME_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SYMBOL_ID_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_SYMBOL_ID_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_SYMBOL_NAME_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_SYMBOL_NAME_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_TEXT_SIZE {
            get {
                return ResourceManager.GetString("ColN_BP_TEXT_SIZE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_TextFont {
            get {
                return ResourceManager.GetString("ColN_BP_TextFont", resourceCulture);
            }
        }
        
        internal static string ColN_BP_UNIFORMAT_CODE {
            get {
                return ResourceManager.GetString("ColN_BP_UNIFORMAT_CODE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_VOLUME_CUT {
            get {
                return ResourceManager.GetString("ColN_BP_VOLUME_CUT", resourceCulture);
            }
        }
        
        internal static string ColN_BP_VOLUME_FILL {
            get {
                return ResourceManager.GetString("ColN_BP_VOLUME_FILL", resourceCulture);
            }
        }
        
        internal static string ColN_BP_VOLUME_NET {
            get {
                return ResourceManager.GetString("ColN_BP_VOLUME_NET", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_ATTR_ROOM_BOUNDING {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_ATTR_ROOM_BOUNDING", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_ATTR_WIDTH_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_ATTR_WIDTH_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_BASE_CONSTRAINT {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_BASE_CONSTRAINT", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_BASE_OFFSET {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_BASE_OFFSET", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_HEIGHT_TYPE {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_HEIGHT_TYPE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_STRUCTURAL_USAGE_TEXT_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_STRUCTURAL_USAGE_TEXT_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_SWEEP_PROFILE_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_SWEEP_PROFILE_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_SWEEP_WALL_SUBCATEGORY_ID {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_SWEEP_WALL_SUBCATEGORY_ID", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_TOP_OFFSET {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_TOP_OFFSET", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WALL_USER_HEIGHT_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_WALL_USER_HEIGHT_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WINDOW_CONSTRUCTION_TYPE {
            get {
                return ResourceManager.GetString("ColN_BP_WINDOW_CONSTRUCTION_TYPE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WINDOW_HEIGHT {
            get {
                return ResourceManager.GetString("ColN_BP_WINDOW_HEIGHT", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WINDOW_OPERATION_TYPE {
            get {
                return ResourceManager.GetString("ColN_BP_WINDOW_OPERATION_TYPE", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WINDOW_THICKNESS {
            get {
                return ResourceManager.GetString("ColN_BP_WINDOW_THICKNESS", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WINDOW_TYPE_ID {
            get {
                return ResourceManager.GetString("ColN_BP_WINDOW_TYPE_ID", resourceCulture);
            }
        }
        
        internal static string ColN_BP_WINDOW_WIDTH {
            get {
                return ResourceManager.GetString("ColN_BP_WINDOW_WIDTH", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_AREA {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_AREA", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_AREA_GROSS {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_AREA_GROSS", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_CALCULATED_COOLING {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_CALCULATED_COOLING", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_CALCULATED_COOLING_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_CALCULATED_COOLING_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_CALCULATED_COOLING_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_CALCULATED_COOLING_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_CALCULATED_HEATING_LOAD_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_CALCULATED_HEATING_LOAD_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_CALCULATED_HEATING_LOAD_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_CALCULATED_HEATING_LOAD_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_CALCULATED_SUPPLY_AIRFLOW_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_CALCULATED_SUPPLY_AIRFLOW_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_CALCULATED_SUPPLY_AIRFLOW_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_CALCULATED_SUPPLY_AIRFLOW_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_COOLING_AIR_TEMPERATURE_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_COOLING_AIR_TEMPERATURE_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_COOLING_SET_POINT_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_COOLING_SET_POINT_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_DEHUMIDIFICATION_SET_POINT_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_DEHUMIDIFICATION_SET_POINT_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_HEATING_AIR_TEMPERATURE_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_HEATING_AIR_TEMPERATURE_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_HEATING_SET_POINT_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_HEATING_SET_POINT_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_HUMIDIFICATION_SET_POINT_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_HUMIDIFICATION_SET_POINT_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_LEVEL_ID {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_LEVEL_ID", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_NAME {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_NAME", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_OA_RATE_PER_ACH_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_OA_RATE_PER_ACH_PARAM", resourceCulture);
            }
        }
    }
}
