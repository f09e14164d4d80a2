// Stand-in for the BIM modeller's API: making a model workshared, and saving to a model path.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        // The model gets the two user worksets the modeller starts with: levels and grids, and the rest.
        public void EnableWorksharing(string worksetNameGridLevel, string worksetName)
        {
            if (IsWorkshared)
            {
                throw new InvalidOperationException("The document is already workshared: " + Title);
            }
            Model.IsWorkshared = true;
            Model.Worksets.Add(new Workset(new WorksetId(1), worksetNameGridLevel, WorksetKind.UserWorkset, true));
            Model.Worksets.Add(new Workset(new WorksetId(2), worksetName, WorksetKind.UserWorkset, true));
            IsModified = true;
        }

        public void SaveAs(ModelPath path, SaveAsOptions options) => SaveAs(LocalPath(path), options);
    }

    public partial class SaveAsOptions
    {
        public WorksharingSaveAsOptions GetWorksharingOptions() => WorksharingOptions;
    }
}
