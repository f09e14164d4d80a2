using System.Data;
using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// The instances of a category; each column of the table is read from the element.
    /// </summary>
    public class InstanceList : ElementList
    {
        protected override bool CanAppend(Element element)
        {
            return !(element is ElementType);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            PopulateColumns(element, row);
        }
    }
}
