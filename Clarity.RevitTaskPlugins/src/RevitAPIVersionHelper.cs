/*
 * Small wrappers over the Revit API that fetch the host element of a hosted area or line load, and
 * read the data type of a global or ordinary parameter definition.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Autodesk.Revit.DB.Structure;

namespace Telsavia.RevitTaskPlugins
{
    internal static class RevitAPIVersionHelper
    {
        /// <summary>
        ///     Gets the host element of the load, if it is hosted
        /// </summary>
        /// <returns>The host element or null</returns>
        internal static Element GetHostedElement(AreaLoad areaLoad)
        {
            // Returns null without any lookup when the load is not hosted; otherwise the host is
            // resolved by id in the load's own document.
            return areaLoad.IsHosted ? areaLoad.Document.GetElement(areaLoad.HostElementId) : null;
        }

        internal static Element GetHostedElement(LineLoad lineLoad)
        {
            return lineLoad.IsHosted ? lineLoad.Document.GetElement(lineLoad.HostElementId) : null;
        }
        /// <summary>
        /// Returns the definition's data type identifier as an object; nothing here turns it into
        /// text.
        /// </summary>
        internal static object GetParameterTypeAsString(GlobalParameter gp)
        {
            return gp.GetDefinition().GetDataType();
        }

        internal static object GetParameterTypeAsString(Parameter gp)
        {
            return gp.Definition.GetDataType();
        }

    }
}
