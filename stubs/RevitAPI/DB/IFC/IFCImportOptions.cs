// Stand-in for the BIM modeller's API: the options of an IFC import.
namespace Autodesk.Revit.DB.IFC
{
    public enum IFCImportAction { Open, Link }

    public enum IFCImportIntent { Reference, Parametric }

    public class IFCImportOptions
    {
        public IFCImportAction Action { get; set; } = IFCImportAction.Open;

        public bool AutoJoin { get; set; }

        public bool AutocorrectOffAxisLines { get; set; }

        public IFCImportIntent Intent { get; set; } = IFCImportIntent.Reference;
    }
}
