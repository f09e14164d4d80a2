/*
 * Adds nothing to ElementList; the lists that derive from it supply their own CanAppend and
 * PopulateDbRow.
 */
using Autodesk.Revit.DB;
using RevitLinkAPI = Revit.SDK.Samples.RDBLink.CS;

namespace RevitDBExport.Objects
{
    /// <summary>
    /// Used as a common base for all Element lists that are parsed differently from the standard Revit Element model.
    /// </summary>
    public abstract class AlternateElementList : RevitLinkAPI.ElementList
    {
        protected AlternateElementList()
            : base()
        {
        }
    }
}
