/*
 * Packs a task's output files into one zip, then deletes the packed files. CreateZip resolves the
 * zip name through RevitUtils.ParseFileName, deletes any existing zip at the target path, and
 * writes the archive with ZipOptions.Comment; on failure it logs context and rethrows, building a
 * new exception when duplicate entries are the cause.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using Telsavia.RevitPluginAPI;
using Clarity.RevitTaskUtils;
using Clarity.TaskPlugInUtility;
using Clarity.SysUtils;
using Clarity.FileAccessor;
using Clarity.ProcessUtils;
using System.Security.Principal;
using Clarity.PluginAPI.TaskErrorCodes;
using Autodesk.Revit.DB;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    internal static class TaskOutputZip
    {
        internal static string CreateZip(ZipOptions zipOptions, IList<string> filenames, Document doc = null)
        {
            string parentDir = zipOptions.ZipFolder;

            // The document's original file name is passed only when a document is given; otherwise
            // null.
            string zipFileName = RevitUtils.ParseFileName(zipOptions.ZipFilename, doc, doc != null ? Path.GetFileName(zipOptions.CurrentTask.OriginalPath) : null, true, zipOptions.CurrentTask);
            zipOptions.CurrentTask.AddToLog("Creating zip file: " + zipFileName, true);
            string targetZipPath = Path.Combine(parentDir, zipFileName);
            
            // The result records whether the old zip was removed, which changes the duplicate
            // error message below.
            bool deleted = SysIOExtension.DeleteFileImpersonating(targetZipPath, "pre-existing zip file", zipOptions.CurrentTask.AddToLog,
                zipOptions.CurrentTask.IsImpersonating());
            try
            {
                Clarity.TaskPlugInUtility.ZipTask.ZipFiles(filenames, targetZipPath, zipOptions.Comment);
            }
            catch (Exception ex)
            {
                // With a user SID set, any zip error gets an access hint and is rethrown
                // unchanged.
                if (!string.IsNullOrEmpty(zipOptions.CurrentTask.ClarityWindowsUserSid))
                {
                    zipOptions.CurrentTask.AddToLog("Error zipping file " + targetZipPath + ". The task is running in a user security context. Verify the user has access to the path.", true);
                }
                else
                {
                    // tool to figure out duplicates
                    if (ex is ArgumentException && ex.Message.ToLower().Contains("same key"))
                    {
                        // An ArgumentException mentioning "same key" is read as two inputs mapping
                        // to one zip entry; GetDuplicates lists the repeated names, and when none
                        // repeat the whole input list is logged instead.
                        IList<string> itemDuplicates = SysIOExtension.GetDuplicates(filenames).ToList();
                        string duplicatesSummary = "Duplicates: " + string.Join(",", itemDuplicates);
                        if (itemDuplicates.Count() == 0)
                        {
                            duplicatesSummary = "Items Added: " + string.Join(",", filenames);
                        }
                        zipOptions.CurrentTask.AddToLog(string.Format("Error zipping file {0}. Details {1}. {2}", targetZipPath, ex, duplicatesSummary), true);

                        string message = $"{ex.GetType()} : {ex.Message}. {duplicatesSummary}";
                        if (deleted == false)
                        {
                            message = $"The existing ZIP file '{targetZipPath}' could not be deleted. Please check access permissions on the file. Duplicate items failed to add to the existing ZIP file: {ex.GetType()} : {ex.Message}. {duplicatesSummary}";
                        }

                        // Replaces the original exception with one carrying the summary, so its
                        // stack trace is not kept.
                        throw new ArgumentException(message);
                    }

                    zipOptions.CurrentTask.AddToLog(string.Format("Error zipping file {0}. Details {1}", targetZipPath, ex), true);
                }
                // Other errors rethrow the original exception with its stack.
                throw;
            }
            // After a short pause each source file is deleted, with impersonation chosen by a
            // non-empty SID rather than by IsImpersonating.
            Thread.Sleep(100);

            foreach (string fileName in filenames)
            {
               SysIOExtension.DeleteFileImpersonating(fileName, "Created PDF", zipOptions.CurrentTask.AddToLog, !string.IsNullOrEmpty(zipOptions.CurrentTask.ClarityWindowsUserSid));
            }

            return targetZipPath;
        }
   }
}
