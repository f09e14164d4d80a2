// Stand-in for the BIM modeller's API: structural loads; a load is hosted when its "Host" parameter holds the host's id.
namespace Autodesk.Revit.DB.Structure
{
    public abstract partial class LoadBase : Element
    {
        public ElementId HostElementId =>
            ParameterValues.TryGetValue("Host", out var host) && long.TryParse(host, out var id) ? new ElementId(id) : ElementId.InvalidElementId;

        public bool IsHosted => HostElementId != ElementId.InvalidElementId;
    }

    public partial class AreaLoad : LoadBase
    {
    }

    public partial class LineLoad : LoadBase
    {
    }
}
