using System.Data;
using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// The types (symbols) of a category; each column of the table is read from the type.
    /// </summary>
    public class SymbolList : ElementList
    {
        protected override bool CanAppend(Element element)
        {
            return element is ElementType;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            PopulateColumns(element, row);
        }
    }
}
