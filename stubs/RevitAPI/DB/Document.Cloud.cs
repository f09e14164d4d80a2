// Stand-in for the BIM modeller's API: cloud models. The stand-in reaches no cloud: its documents are never
// cloud models, and saving to the cloud fails as an unreachable model does.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public string GetCloudModelUrn() => throw new InvalidOperationException("The document is not a cloud model: " + Title);

        public ModelPath GetCloudModelPath() => throw new InvalidOperationException("The document is not a cloud model: " + Title);

        public bool CanEnableCloudWorksharing() => IsModelInCloud && !IsWorkshared;

        public void EnableCloudWorksharing() => throw new InvalidOperationException("The document is not a cloud model: " + Title);

        public void SaveAsCloudModel(Guid accountId, Guid projectId, string folderId, string modelName)
        {
            if (string.IsNullOrEmpty(folderId))
            {
                throw new Exceptions.ArgumentException("The folder id may not be empty.") { ParamName = "folderId" };
            }
            throw new Exceptions.RevitServerUnauthorizedException($"The cloud project {projectId} cannot be reached from this session: {modelName}");
        }
    }

    public abstract partial class ModelPath
    {
        public Guid GetProjectGUID() => (this as CloudModelPath)?.Project ?? Guid.Empty;

        public Guid GetModelGUID() => (this as CloudModelPath)?.Model ?? Guid.Empty;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ArgumentException
    {
        public string ParamName { get; internal set; } = "";
    }
}
