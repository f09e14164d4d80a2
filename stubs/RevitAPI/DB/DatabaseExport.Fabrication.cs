// Stand-in for the BIM modeller's API: fabrication parts (their properties are the part's parameters of the same
// name in the model file) and the fabrication configuration's part statuses.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum FabricationPartDomainType { Undefined, Ductwork, Pipework, Electrical }

    public enum FabricationPartValidationStatus { Valid, Invalid }

    public partial class FabricationPartType : ElementType
    {
    }

    public partial class FabricationPart : Element
    {
        private string S(string name) => Value(name) ?? "";
        private int I(string name) => int.TryParse(Value(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
        private bool B(string name) => string.Equals(Value(name), "true", StringComparison.OrdinalIgnoreCase);

        public string Alias => S("Alias");
        public int CutType => I("CutType");
        public FabricationPartDomainType DomainType => Enum.TryParse(S("DomainType"), true, out FabricationPartDomainType d) ? d : FabricationPartDomainType.Undefined;
        public string FreeSize => S("FreeSize");
        public int HangerRodKit => I("HangerRodKit");
        public bool HasDoubleWall => B("HasDoubleWall");
        public bool HasInsulation => B("HasInsulation");
        public bool HasLining => B("HasLining");
        public bool IsBoughtOut => B("IsBoughtOut");
        public int ItemCustomId => I("ItemCustomId");
        public string ItemNumber => S("ItemNumber");
        public bool IsAHanger() => B("IsAHanger");
        public bool IsAStraight() => B("IsAStraight");
        public bool IsATap() => B("IsATap");
        public int LiningType => I("LiningType");
        public int Material => I("Material");
        public double MaterialThickness => Number("MaterialThickness");
        public string Notes => S("Notes");
        public string OverallSize => S("OverallSize");
        public Guid PartGuid => Guid.TryParse(Value("PartGuid"), out var g) ? g : Guid.Empty;
        public int PartStatus => I("PartStatus");
        public string ProductCode => S("ProductCode");
        public string ProductDataRange => S("ProductDataRange");
        public string ProductFinishDescription => S("ProductFinishDescription");
        public string ProductInstallType => S("ProductInstallType");
        public int ProductListEntry => I("ProductListEntry");
        public string ProductLongDescription => S("ProductLongDescription");
        public string ProductMaterialDescription => S("ProductMaterialDescription");
        public string ProductName => S("ProductName");
        public string ProductOriginalEquipmentManufacture => S("ProductOriginalEquipmentManufacture");
        public string ProductShortDescription => S("ProductShortDescription");
        public string ProductSizeDescription => S("ProductSizeDescription");
        public string ProductSpecificationDescription => S("ProductSpecificationDescription");
        public string ServiceAbbreviation => S("ServiceAbbreviation");
        public int ServiceId => I("ServiceId");
        public string ServiceName => S("ServiceName");
        public int ServiceType => I("ServiceType");
        public double SheetMetalArea => Number("SheetMetalArea");
        public string Size => S("Size");
        public double Slope => Number("Slope");
        public int Specification => I("Specification");
        public string SpoolName => S("SpoolName");
        /// <summary>
        /// Fixed at Valid in this stub, so no part is ever reported invalid; Revit reports each
        /// part's own validation result.
        /// </summary>
        public FabricationPartValidationStatus ValidationStatus => FabricationPartValidationStatus.Valid;
        public string Vendor => S("Vendor");
        public string VendorCode => S("VendorCode");
        public double Weight => Number("Weight");
        public double CenterlineLength => Number("CenterlineLength");
        public ulong? GeometryChecksum => ulong.TryParse(Value("GeometryChecksum"), out var c) ? c : null;
    }

    public partial class FabricationConfiguration
    {
        private FabricationConfiguration() { }

        public static FabricationConfiguration GetFabricationConfiguration(Document document) => new FabricationConfiguration { _document = document };

        /// <summary>
        /// The text is made up here, "Design" for status 0 and "Status " plus the number otherwise;
        /// Revit reads the description from the loaded fabrication configuration.
        /// </summary>
        public string GetPartStatusDescription(int statusId) => statusId == 0 ? "Design" : "Status " + statusId.ToString(CultureInfo.InvariantCulture);
    }
}

namespace Autodesk.Revit.DB.Fabrication
{
    public partial class FabricationItemFile
    {
    }
}
