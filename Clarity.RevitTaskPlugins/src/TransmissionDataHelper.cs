/*
 * Reads and rewrites the transmission data stored in a Revit file on disk. It can mark the file as
 * transmitted, optionally setting qualifying external references not to load, test the transmitted
 * flag, or clear it. Each method addresses the file by path through TransmissionData and catches
 * every exception, reporting it through the log callback instead of throwing.
 */
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using System;
using System.Linq;

namespace Telsavia.RevitTaskPlugins
{
    class TransmissionDataHelper
    {
        /// <summary>
        /// The file is rewritten only by the final WriteTransmissionData call. Any exception is
        /// logged and swallowed, so the caller cannot tell whether the write happened.
        /// </summary>
        internal static void transmitDocument(string newPath, bool forceUnload, Action<string, bool> log)
        {
            try
            {
                var filepath = new FilePath(newPath);
                var transData = TransmissionData.ReadTransmissionData(filepath);
                var allRefs = transData.GetAllExternalFileReferenceIds();

                if (forceUnload)
                {
                    foreach (var extrefId in allRefs)
                    {
                        var extRef = transData.GetDesiredReferenceData(extrefId);
                        // Only references whose path type is not absolute, and which are not point
                        // clouds, embedded CAD, in-place families, raster images or scheduling
                        // files, are changed. Their path and path type are kept; only the load
                        // flag is set to false.
                        if ((extRef.PathType != PathType.Absolute)
                            && (extRef.ExternalFileReferenceType != ExternalFileReferenceType.IndependentPointCloud)
                            && (extRef.ExternalFileReferenceType != ExternalFileReferenceType.EmbeddedCADFormat)
                            && (extRef.ExternalFileReferenceType != ExternalFileReferenceType.InPlaceFamily)
                            && (extRef.ExternalFileReferenceType != ExternalFileReferenceType.RasterImage)
                            && (extRef.ExternalFileReferenceType != ExternalFileReferenceType.SchedulingFile))
                        {
                            log("Resetting link load for: " + $"{extrefId}" + " : " + $"{extRef.ExternalFileReferenceType}" + " : " + ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetPath()) + " : " + extRef.PathType, false);
                            transData.SetDesiredReferenceData(extrefId, extRef.GetPath(), extRef.PathType, false);
                        }
                    }
                }

                // The transmitted flag and a note with the local time are written even when
                // forceUnload is false.
                transData.IsTransmitted = true;
                transData.UserData = "Transmitted by Clarity on " + DateTime.Now.ToString();
                TransmissionData.WriteTransmissionData(filepath, transData);
            }
            catch (Exception e)
            {
                log($"Exception during Transmit Process. Continuing. {e}", false);
            }
        }

        /// <summary>
        /// Returns false both when the flag is off and when reading fails.
        /// </summary>
        internal static bool hasTransmittedTurnedOn(string path, Action<string, bool> log)
        {
            try
            {
                var filepath = new FilePath(path);
                var transData = TransmissionData.ReadTransmissionData(filepath);
                return transData.IsTransmitted;
            }
            catch (Exception e)
            {
                log($"Exception querying transmit flag. {e}", false);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the read and any write succeed, including when the flag was already
        /// off, and false only after an exception. The file is rewritten only when the flag was
        /// set.
        /// </summary>
        internal static bool removeTransmitFromDocument(string path, Action<string, bool> log)
        {
            try
            {
                var filepath = new FilePath(path);
                var transData = TransmissionData.ReadTransmissionData(filepath);
                if (transData.IsTransmitted)
                {
                    transData.IsTransmitted = false;
                    log("Removed transmission from document", true);
                    TransmissionData.WriteTransmissionData(filepath, transData);
                }
                return true;
            }
            catch (Exception e)
            {
                log($"Exception during remove Transmit Process. Continuing.  {e}", false);
             }
            return false;
        }
    }
}
