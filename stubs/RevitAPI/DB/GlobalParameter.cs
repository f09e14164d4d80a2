// Stand-in for the BIM modeller's API: global parameters and parameter data types (named after the storage:
// "autodesk.spec:spec.string", "...int", "...double", "...reference"). A global parameter's type follows its "Value".
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        public string TypeId { get; }

        public override string ToString() => TypeId;
    }

    public partial class Definition
    {
        internal StorageType StorageType { get; set; } = StorageType.String;

        public ForgeTypeId GetDataType() => new ForgeTypeId("autodesk.spec:spec."
            + (StorageType == StorageType.ElementId ? "reference" : StorageType == StorageType.Integer ? "int" : StorageType.ToString().ToLowerInvariant()));
    }

    public partial class GlobalParameter : Element
    {
        public Definition GetDefinition()
        {
            var value = ParameterValues.TryGetValue("Value", out var v) ? v : "";
            return new Definition(Name)
            {
                StorageType = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ? StorageType.Integer
                    : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? StorageType.Double : StorageType.String,
            };
        }
    }
}
