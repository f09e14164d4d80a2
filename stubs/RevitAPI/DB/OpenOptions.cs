// Stand-in for the BIM modeller's API: how a model is opened and saved.
namespace Autodesk.Revit.DB
{
    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets, ClearTransmittedSaveAsNewCentral }

    public partial class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; } = DetachFromCentralOption.DoNotDetach;

        public bool AllowOpeningLocalByWrongUser { get; set; }

        public bool Audit { get; set; }

        internal WorksetConfiguration WorksetConfiguration { get; private set; }

        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) { WorksetConfiguration = config; }
    }

    public partial class SaveAsOptions
    {
        public bool Compact { get; set; }

        public bool OverwriteExistingFile { get; set; }

        internal WorksharingSaveAsOptions WorksharingOptions { get; private set; }

        public void SetWorksharingOptions(WorksharingSaveAsOptions options) { WorksharingOptions = options; }
    }

    public partial class SynchronizeWithCentralOptions
    {
        public string Comment { get; set; }

        internal RelinquishOptions RelinquishOptions { get; private set; }

        public void SetRelinquishOptions(RelinquishOptions options) { RelinquishOptions = options; }
    }

    public partial class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
    }

    public enum UnitSystem { Imperial, Metric }
}
