using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Clarity.FileAccessor;

namespace Telsavia.RevitTaskPlugins
{
    public partial class PublishRevitModel
    {
        /// <summary>
        /// Copies the model links of a model file into the folder, and theirs in turn (each file once: filesDownloaded
        /// remembers them). Relative links are found beside the model file.
        /// </summary>
        private void includeLinks(string modelFile, FilesDownloaded filesDownloaded, string folder)
        {
            try
            {
                var transmission = TransmissionData.ReadTransmissionData(ModelPathUtils.ConvertUserVisiblePathToModelPath(modelFile));
                var links = transmission.GetAllExternalFileReferenceIds()
                    .Select(id => transmission.GetLastSavedReferenceData(id))
                    .Where(r => r != null && r.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink)
                    .ToList();
                if (links.Count == 0)
                {
                    log("  => No links in " + Path.GetFileName(modelFile), false);
                    return;
                }
                _task.AddToLog("Including " + links.Count + " link(s) of " + Path.GetFileName(modelFile), true);
                downloadLinks(Path.GetDirectoryName(modelFile), folder, links, filesDownloaded, folder);
            }
            catch (Exception exc)
            {
                log("  Unable to read the links of " + modelFile + ": " + exc.GetType().Name + ": " + exc.Message, false);
            }
        }
    }
}
