// Stand-in for the BIM modeller's API: model paths (a file, a model-server path, a cloud model).
using System;

namespace Autodesk.Revit.DB
{
    public abstract partial class ModelPath
    {
        // The path as the user sees it: a file path, RSN://server/path, or cloud://region/project/model.
        internal abstract string UserVisiblePath { get; }

        public override string ToString() => UserVisiblePath;
    }

    public partial class FilePath : ModelPath
    {
        private readonly string _path;

        public FilePath(string path) { _path = path; }

        internal override string UserVisiblePath => _path;
    }

    public partial class ServerPath : ModelPath
    {
        public ServerPath(string centralServerName, string path)
        {
            CentralServerName = centralServerName;
            PathOnServer = path;
        }

        public string CentralServerName { get; }

        public string PathOnServer { get; }

        internal override string UserVisiblePath => "RSN://" + CentralServerName + "/" + PathOnServer.TrimStart('/');
    }

    // A cloud model, by its project's and its own GUID (CloudPath.Models.cs: the model in the document store's stand-in).
    internal partial class CloudPath : ModelPath
    {
        internal CloudPath(string region, Guid project, Guid model)
        {
            Region = region;
            Project = project;
            Model = model;
        }

        internal string Region { get; }
        internal Guid Project { get; }
        internal Guid Model { get; }

        internal override string UserVisiblePath => $"cloud://{Region}/{Project}/{Model}";
    }
}
