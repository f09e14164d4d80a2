namespace RevitDBExport {
    internal partial class RevitDBExport {
        
        internal static string ColN_BP_ZONE_OUTSIDE_AIR_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_OUTSIDE_AIR_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_OUTSIDE_AIR_PER_PERSON_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_OUTSIDE_AIR_PER_PERSON_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_PERIMETER {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_PERIMETER", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_PHASE_ID {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_PHASE_ID", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_SERVICE_TYPE_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_SERVICE_TYPE_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_USE_AIR_CHANGES_PER_HOUR_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_USE_AIR_CHANGES_PER_HOUR_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_USE_DEHUMIDIFICATION_SETPOINT_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_USE_DEHUMIDIFICATION_SETPOINT_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_USE_HUMIDIFICATION_SETPOINT_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_USE_HUMIDIFICATION_SETPOINT_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_USE_OUTSIDE_AIR_PER_AREA_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_USE_OUTSIDE_AIR_PER_AREA_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_USE_OUTSIDE_AIR_PER_PERSON_PARAM {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_USE_OUTSIDE_AIR_PER_PERSON_PARAM", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_VOLUME {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_VOLUME", resourceCulture);
            }
        }
        
        internal static string ColN_BP_ZONE_VOLUME_GROSS {
            get {
                return ResourceManager.GetString("ColN_BP_ZONE_VOLUME_GROSS", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Alias {
            get {
                return ResourceManager.GetString("ColN_CST_Alias", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Angle {
            get {
                return ResourceManager.GetString("ColN_CST_Angle", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AngleDisplay {
            get {
                return ResourceManager.GetString("ColN_CST_AngleDisplay", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AppGuid {
            get {
                return ResourceManager.GetString("ColN_CST_AppGuid", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Area {
            get {
                return ResourceManager.GetString("ColN_CST_Area", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AreaBoundaryLocation {
            get {
                return ResourceManager.GetString("ColN_CST_AreaBoundaryLocation", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AreaGraphics {
            get {
                return ResourceManager.GetString("ColN_CST_AreaGraphics", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AreaId {
            get {
                return ResourceManager.GetString("ColN_CST_AreaId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AreaLoadId {
            get {
                return ResourceManager.GetString("ColN_CST_AreaLoadId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AreaNoPaint {
            get {
                return ResourceManager.GetString("ColN_CST_AreaNoPaint", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AssemblyCode {
            get {
                return ResourceManager.GetString("ColN_CST_AssemblyCode", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AssemblyDescription {
            get {
                return ResourceManager.GetString("ColN_CST_AssemblyDescription", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AssemblyId {
            get {
                return ResourceManager.GetString("ColN_CST_AssemblyId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_AssociatedAsmId {
            get {
                return ResourceManager.GetString("ColN_CST_AssociatedAsmId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_BeamId {
            get {
                return ResourceManager.GetString("ColN_CST_BeamId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_BranchId {
            get {
                return ResourceManager.GetString("ColN_CST_BranchId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Category {
            get {
                return ResourceManager.GetString("ColN_CST_Category", resourceCulture);
            }
        }
        
        internal static string ColN_CST_CategoryId {
            get {
                return ResourceManager.GetString("ColN_CST_CategoryId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_CategoryName {
            get {
                return ResourceManager.GetString("ColN_CST_CategoryName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_CategoryType {
            get {
                return ResourceManager.GetString("ColN_CST_CategoryType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_CeilingId {
            get {
                return ResourceManager.GetString("ColN_CST_CeilingId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_CenterlineLength {
            get {
                return ResourceManager.GetString("ColN_CST_CenterlineLength", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ClarityModelId {
            get {
                return ResourceManager.GetString("ColN_CST_ClarityModelId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ClaritySeverity {
            get {
                return ResourceManager.GetString("ColN_CST_ClaritySeverity", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Comments {
            get {
                return ResourceManager.GetString("ColN_CST_Comments", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ComputeVolumes {
            get {
                return ResourceManager.GetString("ColN_CST_ComputeVolumes", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ConditionTypeName {
            get {
                return ResourceManager.GetString("ColN_CST_ConditionTypeName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ConstructionTypeName {
            get {
                return ResourceManager.GetString("ColN_CST_ConstructionTypeName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Cost {
            get {
                return ResourceManager.GetString("ColN_CST_Cost", resourceCulture);
            }
        }
        
        internal static string ColN_CST_CutType {
            get {
                return ResourceManager.GetString("ColN_CST_CutType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DesignOptionId {
            get {
                return ResourceManager.GetString("ColN_CST_DesignOptionId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DesignOptionIsPrimary {
            get {
                return ResourceManager.GetString("ColN_CST_DesignOptionIsPrimary", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DesignOptionSet {
            get {
                return ResourceManager.GetString("ColN_CST_DesignOptionSet", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DetailGroupView {
            get {
                return ResourceManager.GetString("ColN_CST_DetailGroupView", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DetailLevel {
            get {
                return ResourceManager.GetString("ColN_CST_DetailLevel", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Details {
            get {
                return ResourceManager.GetString("ColN_CST_Details", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DirectionX {
            get {
                return ResourceManager.GetString("ColN_CST_DirectionX", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DirectionY {
            get {
                return ResourceManager.GetString("ColN_CST_DirectionY", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DirectionZ {
            get {
                return ResourceManager.GetString("ColN_CST_DirectionZ", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Discipline {
            get {
                return ResourceManager.GetString("ColN_CST_Discipline", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Distance {
            get {
                return ResourceManager.GetString("ColN_CST_Distance", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DistanceType {
            get {
                return ResourceManager.GetString("ColN_CST_DistanceType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Documentation {
            get {
                return ResourceManager.GetString("ColN_CST_Documentation", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DocumentVersion {
            get {
                return ResourceManager.GetString("ColN_CST_DocumentVersion", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DomainType {
            get {
                return ResourceManager.GetString("ColN_CST_DomainType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DoorId {
            get {
                return ResourceManager.GetString("ColN_CST_DoorId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DoorName {
            get {
                return ResourceManager.GetString("ColN_CST_DoorName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DoorX {
            get {
                return ResourceManager.GetString("ColN_CST_DoorX", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DoorY {
            get {
                return ResourceManager.GetString("ColN_CST_DoorY", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DoorZ {
            get {
                return ResourceManager.GetString("ColN_CST_DoorZ", resourceCulture);
            }
        }
        
        internal static string ColN_CST_DrawingId {
            get {
                return ResourceManager.GetString("ColN_CST_DrawingId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_EastWest {
            get {
                return ResourceManager.GetString("ColN_CST_EastWest", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ElementCount {
            get {
                return ResourceManager.GetString("ColN_CST_ElementCount", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ElementGuid {
            get {
                return ResourceManager.GetString("ColN_CST_ElementGuid", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ElementId {
            get {
                return ResourceManager.GetString("ColN_CST_ElementId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ElementName {
            get {
                return ResourceManager.GetString("ColN_CST_ElementName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Elevation {
            get {
                return ResourceManager.GetString("ColN_CST_Elevation", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ExternalModelId {
            get {
                return ResourceManager.GetString("ColN_CST_ExternalModelId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ExtRefModel {
            get {
                return ResourceManager.GetString("ColN_CST_ExtRefModel", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ExtRefPath {
            get {
                return ResourceManager.GetString("ColN_CST_ExtRefPath", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ExtRefStatus {
            get {
                return ResourceManager.GetString("ColN_CST_ExtRefStatus", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ExtRefType {
            get {
                return ResourceManager.GetString("ColN_CST_ExtRefType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_EyeElement {
            get {
                return ResourceManager.GetString("ColN_CST_EyeElement", resourceCulture);
            }
        }
        
        internal static string ColN_CST_FailureDefGuid {
            get {
                return ResourceManager.GetString("ColN_CST_FailureDefGuid", resourceCulture);
            }
        }
        
        internal static string ColN_CST_FailureDefName {
            get {
                return ResourceManager.GetString("ColN_CST_FailureDefName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_FailureDefShortName {
            get {
                return ResourceManager.GetString("ColN_CST_FailureDefShortName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_FamilyId {
            get {
                return ResourceManager.GetString("ColN_CST_FamilyId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_FamilyTypeHash {
            get {
                return ResourceManager.GetString("ColN_CST_FamilyTypeHash", resourceCulture);
            }
        }
        
        internal static string ColN_CST_FamilyTypeId {
            get {
                return ResourceManager.GetString("ColN_CST_FamilyTypeId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_FreeSize {
            get {
                return ResourceManager.GetString("ColN_CST_FreeSize", resourceCulture);
            }
        }
        
        internal static string ColN_CST_FromPhaseId {
            get {
                return ResourceManager.GetString("ColN_CST_FromPhaseId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_FromRoom {
            get {
                return ResourceManager.GetString("ColN_CST_FromRoom", resourceCulture);
            }
        }
        
        internal static string ColN_CST_GeoCoordSysDef {
            get {
                return ResourceManager.GetString("ColN_CST_GeoCoordSysDef", resourceCulture);
            }
        }
        
        internal static string ColN_CST_GeoCoordSysId {
            get {
                return ResourceManager.GetString("ColN_CST_GeoCoordSysId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_GeometryChecksum {
            get {
                return ResourceManager.GetString("ColN_CST_GeometryChecksum", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Graphics {
            get {
                return ResourceManager.GetString("ColN_CST_Graphics", resourceCulture);
            }
        }
        
        internal static string ColN_CST_GridType {
            get {
                return ResourceManager.GetString("ColN_CST_GridType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_GroupId {
            get {
                return ResourceManager.GetString("ColN_CST_GroupId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_HangerRodKit {
            get {
                return ResourceManager.GetString("ColN_CST_HangerRodKit", resourceCulture);
            }
        }
        
        internal static string ColN_CST_HasDoor {
            get {
                return ResourceManager.GetString("ColN_CST_HasDoor", resourceCulture);
            }
        }
        
        internal static string ColN_CST_HasDoubleWall {
            get {
                return ResourceManager.GetString("ColN_CST_HasDoubleWall", resourceCulture);
            }
        }
        
        internal static string ColN_CST_HasInsulation {
            get {
                return ResourceManager.GetString("ColN_CST_HasInsulation", resourceCulture);
            }
        }
        
        internal static string ColN_CST_HasLining {
            get {
                return ResourceManager.GetString("ColN_CST_HasLining", resourceCulture);
            }
        }
        
        internal static string ColN_CST_HasReflection {
            get {
                return ResourceManager.GetString("ColN_CST_HasReflection", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Height {
            get {
                return ResourceManager.GetString("ColN_CST_Height", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Host {
            get {
                return ResourceManager.GetString("ColN_CST_Host", resourceCulture);
            }
        }
        
        internal static string ColN_CST_HostId {
            get {
                return ResourceManager.GetString("ColN_CST_HostId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_HostName {
            get {
                return ResourceManager.GetString("ColN_CST_HostName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Id {
            get {
                return ResourceManager.GetString("ColN_CST_Id", resourceCulture);
            }
        }
        
        internal static string ColN_CST_InstanceId {
            get {
                return ResourceManager.GetString("ColN_CST_InstanceId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsActive {
            get {
                return ResourceManager.GetString("ColN_CST_IsActive", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsAHanger {
            get {
                return ResourceManager.GetString("ColN_CST_IsAHanger", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsAStraight {
            get {
                return ResourceManager.GetString("ColN_CST_IsAStraight", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsATap {
            get {
                return ResourceManager.GetString("ColN_CST_IsATap", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsBoughtOut {
            get {
                return ResourceManager.GetString("ColN_CST_IsBoughtOut", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsCurve {
            get {
                return ResourceManager.GetString("ColN_CST_IsCurve", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsDefault {
            get {
                return ResourceManager.GetString("ColN_CST_IsDefault", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsEditable {
            get {
                return ResourceManager.GetString("ColN_CST_IsEditable", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsInPlace {
            get {
                return ResourceManager.GetString("ColN_CST_IsInPlace", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsLinked {
            get {
                return ResourceManager.GetString("ColN_CST_IsLinked", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsLoaded {
            get {
                return ResourceManager.GetString("ColN_CST_IsLoaded", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsMonitoringLink {
            get {
                return ResourceManager.GetString("ColN_CST_IsMonitoringLink", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsOpen {
            get {
                return ResourceManager.GetString("ColN_CST_IsOpen", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsPerspective {
            get {
                return ResourceManager.GetString("ColN_CST_IsPerspective", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsPinned {
            get {
                return ResourceManager.GetString("ColN_CST_IsPinned", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsPlaceholder {
            get {
                return ResourceManager.GetString("ColN_CST_IsPlaceholder", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsTemplate {
            get {
                return ResourceManager.GetString("ColN_CST_IsTemplate", resourceCulture);
            }
        }
        
        internal static string ColN_CST_IsVisibleByDefault {
            get {
                return ResourceManager.GetString("ColN_CST_IsVisibleByDefault", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ItemCustomId {
            get {
                return ResourceManager.GetString("ColN_CST_ItemCustomId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ItemNumber {
            get {
                return ResourceManager.GetString("ColN_CST_ItemNumber", resourceCulture);
            }
        }
        
        internal static string ColN_CST_KeyName {
            get {
                return ResourceManager.GetString("ColN_CST_KeyName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Keynote {
            get {
                return ResourceManager.GetString("ColN_CST_Keynote", resourceCulture);
            }
        }
        
        internal static string ColN_CST_KeynoteText {
            get {
                return ResourceManager.GetString("ColN_CST_KeynoteText", resourceCulture);
            }
        }
        
        internal static string ColN_CST_KeySource {
            get {
                return ResourceManager.GetString("ColN_CST_KeySource", resourceCulture);
            }
        }
        
        internal static string ColN_CST_KeyValue {
            get {
                return ResourceManager.GetString("ColN_CST_KeyValue", resourceCulture);
            }
        }
        
        internal static string ColN_CST_KeyValues {
            get {
                return ResourceManager.GetString("ColN_CST_KeyValues", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Kind {
            get {
                return ResourceManager.GetString("ColN_CST_Kind", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LastExport {
            get {
                return ResourceManager.GetString("ColN_CST_LastExport", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LastExportVersion {
            get {
                return ResourceManager.GetString("ColN_CST_LastExportVersion", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LastLoadStatus {
            get {
                return ResourceManager.GetString("ColN_CST_LastLoadStatus", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Latitude {
            get {
                return ResourceManager.GetString("ColN_CST_Latitude", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Level {
            get {
                return ResourceManager.GetString("ColN_CST_Level", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LevelId {
            get {
                return ResourceManager.GetString("ColN_CST_LevelId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LevelName {
            get {
                return ResourceManager.GetString("ColN_CST_LevelName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LineColor {
            get {
                return ResourceManager.GetString("ColN_CST_LineColor", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LineId {
            get {
                return ResourceManager.GetString("ColN_CST_LineId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LineLoadId {
            get {
                return ResourceManager.GetString("ColN_CST_LineLoadId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LiningType {
            get {
                return ResourceManager.GetString("ColN_CST_LiningType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LinkedModelId {
            get {
                return ResourceManager.GetString("ColN_CST_LinkedModelId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LinkName {
            get {
                return ResourceManager.GetString("ColN_CST_LinkName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LinkTypeId {
            get {
                return ResourceManager.GetString("ColN_CST_LinkTypeId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LocationX {
            get {
                return ResourceManager.GetString("ColN_CST_LocationX", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LocationY {
            get {
                return ResourceManager.GetString("ColN_CST_LocationY", resourceCulture);
            }
        }
        
        internal static string ColN_CST_LocationZ {
            get {
                return ResourceManager.GetString("ColN_CST_LocationZ", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Longitude {
            get {
                return ResourceManager.GetString("ColN_CST_Longitude", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Manufacturer {
            get {
                return ResourceManager.GetString("ColN_CST_Manufacturer", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Mark {
            get {
                return ResourceManager.GetString("ColN_CST_Mark", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Material {
            get {
                return ResourceManager.GetString("ColN_CST_Material", resourceCulture);
            }
        }
        
        internal static string ColN_CST_MaterialId {
            get {
                return ResourceManager.GetString("ColN_CST_MaterialId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_MaterialThickness {
            get {
                return ResourceManager.GetString("ColN_CST_MaterialThickness", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Model {
            get {
                return ResourceManager.GetString("ColN_CST_Model", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ModelReferenceId {
            get {
                return ResourceManager.GetString("ColN_CST_ModelReferenceId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ModelRefId {
            get {
                return ResourceManager.GetString("ColN_CST_ModelRefId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Name {
            get {
                return ResourceManager.GetString("ColN_CST_Name", resourceCulture);
            }
        }
        
        internal static string ColN_CST_NorthSouth {
            get {
                return ResourceManager.GetString("ColN_CST_NorthSouth", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Notes {
            get {
                return ResourceManager.GetString("ColN_CST_Notes", resourceCulture);
            }
        }
        
        internal static string ColN_CST_NumAffectedElems {
            get {
                return ResourceManager.GetString("ColN_CST_NumAffectedElems", resourceCulture);
            }
        }
        
        internal static string ColN_CST_NumAffectedParams {
            get {
                return ResourceManager.GetString("ColN_CST_NumAffectedParams", resourceCulture);
            }
        }
        
        internal static string ColN_CST_NumElements {
            get {
                return ResourceManager.GetString("ColN_CST_NumElements", resourceCulture);
            }
        }
        
        internal static string ColN_CST_NumLabeledDims {
            get {
                return ResourceManager.GetString("ColN_CST_NumLabeledDims", resourceCulture);
            }
        }
        
        internal static string ColN_CST_NumMembers {
            get {
                return ResourceManager.GetString("ColN_CST_NumMembers", resourceCulture);
            }
        }
        
        internal static string ColN_CST_NumSaves {
            get {
                return ResourceManager.GetString("ColN_CST_NumSaves", resourceCulture);
            }
        }
        
        internal static string ColN_CST_NumViews {
            get {
                return ResourceManager.GetString("ColN_CST_NumViews", resourceCulture);
            }
        }
        
        internal static string ColN_CST_NumWarnings {
            get {
                return ResourceManager.GetString("ColN_CST_NumWarnings", resourceCulture);
            }
        }
        
        internal static string ColN_CST_OmniClassNumber {
            get {
                return ResourceManager.GetString("ColN_CST_OmniClassNumber", resourceCulture);
            }
        }
        
        internal static string ColN_CST_OmniClassTitle {
            get {
                return ResourceManager.GetString("ColN_CST_OmniClassTitle", resourceCulture);
            }
        }
        
        internal static string ColN_CST_OnView {
            get {
                return ResourceManager.GetString("ColN_CST_OnView", resourceCulture);
            }
        }
        
        internal static string ColN_CST_OverallSize {
            get {
                return ResourceManager.GetString("ColN_CST_OverallSize", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Owner {
            get {
                return ResourceManager.GetString("ColN_CST_Owner", resourceCulture);
            }
        }
        
        internal static string ColN_CST_OwnerView {
            get {
                return ResourceManager.GetString("ColN_CST_OwnerView", resourceCulture);
            }
        }
        
        internal static string ColN_CST_OwnerViewId {
            get {
                return ResourceManager.GetString("ColN_CST_OwnerViewId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ParameterName {
            get {
                return ResourceManager.GetString("ColN_CST_ParameterName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ParamName {
            get {
                return ResourceManager.GetString("ColN_CST_ParamName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ParamType {
            get {
                return ResourceManager.GetString("ColN_CST_ParamType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ParamValue {
            get {
                return ResourceManager.GetString("ColN_CST_ParamValue", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PartEndType {
            get {
                return ResourceManager.GetString("ColN_CST_PartEndType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PartGuid {
            get {
                return ResourceManager.GetString("ColN_CST_PartGuid", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PartId {
            get {
                return ResourceManager.GetString("ColN_CST_PartId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PartStatus {
            get {
                return ResourceManager.GetString("ColN_CST_PartStatus", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PartStatusText {
            get {
                return ResourceManager.GetString("ColN_CST_PartStatusText", resourceCulture);
            }
        }
        
        internal static string ColN_CST_Path {
            get {
                return ResourceManager.GetString("ColN_CST_Path", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PatternId {
            get {
                return ResourceManager.GetString("ColN_CST_PatternId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PatternName {
            get {
                return ResourceManager.GetString("ColN_CST_PatternName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PhaseCreatedId {
            get {
                return ResourceManager.GetString("ColN_CST_PhaseCreatedId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PhaseCreatedSeq {
            get {
                return ResourceManager.GetString("ColN_CST_PhaseCreatedSeq", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PhaseDemolishedId {
            get {
                return ResourceManager.GetString("ColN_CST_PhaseDemolishedId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PhaseDemolishedSeq {
            get {
                return ResourceManager.GetString("ColN_CST_PhaseDemolishedSeq", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PhaseFilter {
            get {
                return ResourceManager.GetString("ColN_CST_PhaseFilter", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PhaseId {
            get {
                return ResourceManager.GetString("ColN_CST_PhaseId", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PhaseName {
            get {
                return ResourceManager.GetString("ColN_CST_PhaseName", resourceCulture);
            }
        }
        
        internal static string ColN_CST_PNIDTag {
            get {
                return ResourceManager.GetString("ColN_CST_PNIDTag", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ProductCode {
            get {
                return ResourceManager.GetString("ColN_CST_ProductCode", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ProductDataRange {
            get {
                return ResourceManager.GetString("ColN_CST_ProductDataRange", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ProductFinishDescription {
            get {
                return ResourceManager.GetString("ColN_CST_ProductFinishDescription", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ProductInstallType {
            get {
                return ResourceManager.GetString("ColN_CST_ProductInstallType", resourceCulture);
            }
        }
        
        internal static string ColN_CST_ProductListEntry {
            get {
                return ResourceManager.GetString("ColN_CST_ProductListEntry", resourceCulture);
            }
        }
    }
}
