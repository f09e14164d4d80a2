/*
 * Copies the source folder's files that pass the wildcard check. It either hands them to post-task
 * actions or sends each one to a target folder, with File.Copy on disk or an upload to
 * ProjectWise. Each file that succeeds is counted. The count decides the end state: an exception
 * when files were found but none were copied, an error message with a true result when only some
 * were, and a plain true result otherwise.
 */
using System;
using System.IO;
using System.Linq;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;

namespace Clarity.Integrations
{
    // The copy: the source folder's files that match the wildcards go to the target folder (on disk or in ProjectWise),
    // or, with "Direct to Post Action", become the task's output for its post-task actions.
    public partial class FileCopy
    {
        public bool Execute(Task t)
        {
            _t = t;
            try
            {
                string source = t.GetParameterValue("Source Folder");
                if (!Directory.Exists(source))
                    throw new ApplicationException("Source folder '" + source + "' does not exist!");

                // A missing wildcard parameter means every file, and an empty list also admits
                // every file through the Count check below.
                var wildcards = t.GetParamStringList("File Wildcards") ?? new[] { "*.*" };
                bool includeSubfolders = t.GetParameterBool("Include Subfolders", false);
                bool createSubFolders = t.GetParameterBool("Create Subfolders", false);
                // Every file is listed with "*" and then matched by file name alone, so a pattern
                // never sees the folder part of the path; with subfolders on, the search covers
                // all levels.
                string[] files = Directory.GetFiles(source, "*", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(f => wildcards.Count == 0 || FindFilesByRegex.MatchesName(Path.GetFileName(f), wildcards)).ToArray();
                log("Found " + files.Length + " file(s) to copy in " + source, true);

                // Only the exact value "Folder" copies; a missing parameter or any other value
                // sends the found files to post-task actions and ends the run.
                if (t.GetParameterValue("Destination", "Direct to Post Action") != "Folder")
                {
                    TaskOutput.ProcessOutputFilesForPostTaskAction(t, _artifactFolder, files);
                    return true;
                }

                _destinationPath = t.GetParameterValue("Target Folder");
                // The %TEMP% check ignores case through ToUpper; any other value is resolved by
                // ParseFolder against the task and the artifact folder.
                _destinationPath = _destinationPath.ToUpper() == "%TEMP%" ? Path.GetTempPath() : _destinationPath.ParseFolder(t, _artifactFolder);
                ProjectWiseConnection projectWise = null;
                if (ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath))
                    projectWise = SyncTargetFolder.Connect(_projectFileAccessor, _destinationPath, t);
                else
                    Directory.CreateDirectory(_destinationPath);

                int copied = 0;
                foreach (string file in files)
                {
                    checkTaskKilled();
                    string target = getDestinationLocation(file, source, createSubFolders);
                    if (projectWise != null)
                    {
                        var upload = new ProjectWiseUploadOptions.ClarityUploadParameters(file, target, createSubFolders, false, t.GetParameterBool("Versioned File", false));
                        // A failed upload is skipped without being counted, so it shows up in the
                        // shortfall checked after the loop.
                        if (!projectWise.doProjectWiseFileUpload(t.AddToLog, upload))
                            continue;
                    }
                    else
                    {
                        File.Copy(file, target, true);
                        t.OutputFiles.Add(target);
                    }
                    copied++;
                    logWithoutHost("Copied " + file + " to " + target);
                }

                log("Copied " + copied + "/" + files.Length + " file(s) to " + _destinationPath, true);
                // Example: 5 files found and 0 copied throws; 3 copied sets "2/5 files were not
                // copied" yet still returns true; 0 found returns true with no message.
                if (files.Length > 0 && copied == 0)
                    throw new ApplicationException("None of the files were copied!");
                if (copied < files.Length)
                    t.SetErrorMessage((files.Length - copied) + "/" + files.Length + " files were not copied");
                return true;
            }
            catch (Exception e)
            {
                return TaskErrors.Fail(t, e);
            }
        }
    }
}
