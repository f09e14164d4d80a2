/*
 * Lists the external file references of a saved model in the log. It reads the transmission data
 * stored in the model's file on disk rather than the open document, then logs the count and one
 * line for each link with its reference type, linked-file status, path type and user-visible path.
 */
using System;
using Autodesk.Revit.DB;

namespace DalviVia
{
    /// <summary>
    /// Reports the links (external file references) of an opened model.
    /// </summary>
    internal static class RevitLinks
    {
        internal static void OutputLinkDetails(Document doc, Action<string, bool> log)
        {
            // An unsaved document has no path to read, so it is skipped without a log line.
            if (doc == null || string.IsNullOrEmpty(doc.PathName))
            {
                return;
            }

            try
            {
                var td = TransmissionData.ReadTransmissionData(new FilePath(doc.PathName));
                var ids = td?.GetAllExternalFileReferenceIds();
                if (ids == null || ids.Count == 0)
                {
                    log("The model has no links.", false);
                    return;
                }

                log($"The model has {ids.Count} link(s):", false);
                foreach (var id in ids)
                {
                    var reference = td.GetLastSavedReferenceData(id);
                    log($"  {reference.ExternalFileReferenceType} ({reference.GetLinkedFileStatus()}, {reference.PathType}): " +
                        ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetPath()), false);
                }
            }
            catch (Exception ex)
            {
                // A read failure is logged rather than thrown to the caller.
                log("Unable to list the links of " + doc.PathName + ": " + ex.Message, false);
            }
        }
    }
}
