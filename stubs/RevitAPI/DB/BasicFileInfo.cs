// Stand-in for the BIM modeller's API: what can be read from a model file without opening it.
namespace Autodesk.Revit.DB
{
    public partial class BasicFileInfo
    {
        private readonly ModelFile _model;

        private BasicFileInfo(ModelFile model) { _model = model; }

        public static BasicFileInfo Extract(string file) => new BasicFileInfo(ModelFile.Read(file));

        public bool IsWorkshared => _model.IsWorkshared;

        public string CentralPath => _model.CentralPath;

        // The release the model was last saved in, e.g. "2026".
        public string Format => _model.Version;

        public DocumentVersion GetDocumentVersion() => new DocumentVersion(_model.Version, _model.Saves);
    }

    // How often, and in which release, a model was saved.
    public partial class DocumentVersion
    {
        private readonly string _format;
        private readonly int _saves;

        internal DocumentVersion(string format, int saves)
        {
            _format = format;
            _saves = saves;
        }

        public override string ToString() => $"{_format} ({_saves} saves)";
    }
}
