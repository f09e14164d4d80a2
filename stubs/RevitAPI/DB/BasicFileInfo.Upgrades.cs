// Stand-in for the BIM modeller's API: what the upgrade tasks read of a model file before opening it.
using System.IO;

namespace Autodesk.Revit.DB
{
    public enum LanguageType { Unknown = -1, English_USA = 0 }

    public partial class BasicFileInfo
    {
        // Saved by the stand-in session's release (Application.VersionNumber).
        public bool IsSavedInCurrentVersion => _model.Version == "2026";

        // The stand-in's model files record no user and are written in one language.
        public string Username => "";

        public LanguageType LanguageWhenSaved => LanguageType.English_USA;
    }

    public partial class Document
    {
        // A family (.rfa) or family template (.rft).
        public bool IsFamilyDocument =>
            string.Equals(Path.GetExtension(PathName), ".rfa", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(PathName), ".rft", System.StringComparison.OrdinalIgnoreCase) || IsEditedFamily;
    }
}
