using System.IO;
using Autodesk.Revit.DB;

namespace Clarity.RevitTaskUtils
{
    public static class RevitFileUtils
    {
        /// <summary>
        /// The size in bytes of the model file a task runs on: the open document's file, else the task's model
        /// file; -1 when neither is on disk (a model opened from a server or the cloud without a local copy).
        /// </summary>
        public static long getFileSize(Document doc, Telsavia.PluginAPI.Task t)
        {
            foreach (var file in new[] { doc?.PathName, t?.OriginalPath, t?.AbsoluteTarget })
            {
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    return new FileInfo(file).Length;
                }
            }
            return -1;
        }
    }
}
