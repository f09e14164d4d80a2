using IMAGINiT.ViewAndData;
using Newtonsoft.Json;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// A node of the viewables tree of a translated file: its role (e.g. "3d", "graphics") and its children.
    /// </summary>
    internal class ViewableNode : ErrorResponse
    {
        public string Name { get; set; }
        public string Role { get; set; }
        public string Urn { get; set; }
        public System.Collections.Generic.List<ViewableNode> Children { get; set; }
    }
}
