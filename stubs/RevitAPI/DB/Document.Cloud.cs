// Stand-in for the BIM modeller's API: cloud models. A document opened from a cloud path, or saved as a cloud model,
// is a local copy of a model of the document store's stand-in (CloudPath.Models.cs); its model file says it is one.
using System;
using System.IO;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        // The cloud model that the document is a copy of; null for any other document.
        internal CloudPath CloudModel { get; set; }

        public string GetCloudModelUrn() => CloudModel?.Urn ?? throw new InvalidOperationException("The document is not a cloud model: " + Title);

        public ModelPath GetCloudModelPath() => CloudModel ?? throw new InvalidOperationException("The document is not a cloud model: " + Title);

        public bool CanEnableCloudWorksharing() => IsModelInCloud && !IsWorkshared;

        // The cloud model becomes workshared, in the cloud.
        public void EnableCloudWorksharing()
        {
            if (!CanEnableCloudWorksharing())
            {
                throw new InvalidOperationException("The document is not a cloud model without worksharing: " + Title);
            }
            Model.IsWorkshared = true;
            SaveCloudModel();
        }

        // Puts the model into the folder of the account's project as a new cloud model, which the document then is.
        public void SaveAsCloudModel(Guid accountId, Guid projectId, string folderId, string modelName)
        {
            if (string.IsNullOrEmpty(folderId))
            {
                throw new Exceptions.ArgumentException("The folder id may not be empty.") { ParamName = "folderId" };
            }
            var local = Path.Combine(Path.GetTempPath(), "CloudModels", Guid.NewGuid().ToString("N"), modelName);
            var wasCloud = Model.IsCloud;
            Model.IsCloud = true;
            try
            {
                write(local);
                CloudModel = CloudPath.Create(accountId, projectId, folderId, modelName, local);
            }
            catch
            {
                Model.IsCloud = wasCloud;
                throw;
            }
            PathName = local;
        }
    }

    public abstract partial class ModelPath
    {
        public Guid GetProjectGUID() => (this as CloudPath)?.Project ?? Guid.Empty;

        public Guid GetModelGUID() => (this as CloudPath)?.Model ?? Guid.Empty;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ArgumentException
    {
        public string ParamName { get; internal set; } = "";
    }
}
