// Stand-in for the BIM modeller's API: conversions between model paths and the paths users see.
using System;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public static partial class ModelPathUtils
    {
        private static readonly Regex ServerPathPattern = new Regex(@"^RSN://([^/\\]+)[/\\](.+)$", RegexOptions.IgnoreCase);

        // a cloud path as the stand-in shows it (CloudPath): cloud://<region>/<project GUID>/<model GUID>
        private static readonly Regex CloudPathPattern = new Regex(@"^cloud://([^/]*)/([0-9a-f-]{36})/([0-9a-f-]{36})$", RegexOptions.IgnoreCase);

        public static string ConvertModelPathToUserVisiblePath(ModelPath path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            return path.UserVisiblePath;
        }

        public static ModelPath ConvertUserVisiblePathToModelPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("The path is empty.", nameof(path));
            }
            var match = ServerPathPattern.Match(path);
            if (match.Success)
            {
                return new ServerPath(match.Groups[1].Value, match.Groups[2].Value.Replace('\\', '/'));
            }
            var cloud = CloudPathPattern.Match(path);
            if (cloud.Success)
            {
                return new CloudPath(cloud.Groups[1].Value, new Guid(cloud.Groups[2].Value), new Guid(cloud.Groups[3].Value));
            }
            return new FilePath(path);
        }

        public static bool IsValidUserVisibleFullServerPath(string path)
        {
            return path != null && ServerPathPattern.IsMatch(path);
        }

        public static ModelPath ConvertCloudGUIDsToCloudPath(string region, Guid projectId, Guid modelId)
        {
            if (projectId == Guid.Empty || modelId == Guid.Empty)
            {
                throw new ArgumentException("The project and model ids of a cloud model may not be empty.");
            }
            return new CloudPath(region, projectId, modelId);
        }
    }
}
