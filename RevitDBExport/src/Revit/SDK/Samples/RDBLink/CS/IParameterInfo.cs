using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// A parameter definition with the categories it is bound to.
    /// </summary>
    public interface IParameterInfo
    {
        bool ParameterIsProject { get; set; }
        bool ParameterForType { get; set; }
        string ParameterName { get; set; }
        ForgeTypeId ParameterGroup { get; set; }
        ForgeTypeId ParameterType { get; set; }
        CategorySet Categories { get; set; }
    }
}
