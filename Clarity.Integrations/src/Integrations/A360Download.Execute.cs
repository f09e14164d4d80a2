/*
 * Execute reads the task's configuration, connects to ProjectWise when the destination is one,
 * finds the project, and lists its files. It then downloads the files in parallel into a temporary
 * folder, optionally adding metadata files. The downloads are then reported as task output,
 * zipped, or uploaded to ProjectWise. Parallel workers share the downloaded list under a lock, and
 * its count decides success, partial failure or failure. The temporary folder is removed whatever
 * the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Clarity.BIM360Utils.Metadata;
using Clarity.ProjectWiseUtils;
using Clarity.SkyScraperApiProxy;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.Integrations
{
    // The run: the project's files (below the root download folder when one is given) that pass the name and date
    // filters are downloaded to the destination, one by one or into a zip, and put in ProjectWise when that is the destination.
    public partial class A360Download
    {
        public bool Execute(Task t)
        {
            // Starts empty so the finally block has a value even when a step before the folder is
            // created throws.
            string tmpFolder = "";
            try
            {
                _currentTask = t;
                getTaskConfig();
                validateTargetFolder();
                bool toProjectWise = ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath);
                if (toProjectWise)
                    _projectWiseConnection = SyncTargetFolder.Connect(_projectFileAccessor, _destinationPath, t);
                tmpFolder = TempLocationUtils.CreateTempLocation();

                _oAuthTokenAccess = OAuthFileAccessorTokenAccess.Get(t.Server, t.AddToLog, t.GetClarityProjectId(), "BIM360");
                _bim360Api = new BIM360Api(_oAuthTokenAccess) { DefaultLogFunction = t.AddToLog };
                var project = _bim360Api.GetOneProjectInHub(_projectDetails.HubId, _projectDetails.HubName, _projectDetails.ProjLookupInfo.Region,
                    _projectDetails.Name, _projectDetails.ProjLookupInfo.Id);
                // Throwing here ends the run through the catch block and TaskErrors.Fail.
                if (project == null)
                    throw new ApplicationException("Unable to find the " + BIM360Type + " project " + _projectDetails + "!");
                _projectDetails.SetProjectDetails(project);

                log("Retrieving File(s) from " + BIM360Type + " project " + project.Name);
                var search = SearchParameters.getBIM360Search();
                search.IncludeSubfolders = _includeSubfolders;
                var documents = new List<SkyScraperApiModel>();
                // A true result from the listing call is treated as a failure.
                if (_bim360Api.GetModelsInProjectWithPath(documents, project, search, _foldersPath, new CurrentSkyscraperModels()))
                    throw new ApplicationException("Unable to list the files of the " + BIM360Type + " project " + project.Name + ".");
                // postFilter narrows the listed files first, and validatedFiles then checks the
                // remainder.
                var files = validatedFiles(documents.Where(postFilter).ToList(), project.Region, tmpFolder);
                log("File(s) to download: " + files.Count);

                BIM360Metadata metadata = null;
                if (_createMetadata)
                {
                    metadata = new BIM360Metadata(_bim360Api, t.AddToLog);
                    metadata.PopulateMetadata(project.Id, project.Region, files);
                }

                string scopes = _bim360Api.GetProjectScopes(project.Id, project.HubId);
                var download = _bim360Api.GetDownloadUtil();
                var downloaded = new List<string>();
                int parallelThreads;
                // When getInParallel returns false, the degree is 1 and files are downloaded one
                // at a time.
                Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = getInParallel(out parallelThreads) ? parallelThreads : 1 }, file =>
                {
                    // Checked at the start of each file, so a kill request stops work before the
                    // next download begins.
                    checkTaskKilled();
                    string location = getDownloadLocation(file, tmpFolder);
                    // The location can sit in nested subfolders, so its parent directory is
                    // created first.
                    Directory.CreateDirectory(Path.GetDirectoryName(location));
                    log("=> Downloading " + file.FullName + " (v" + file.Version + ")");
                    var result = download.DownloadItem(project.Id, scopes, file.Urn, location, _unzipDestination, file.StorageLocation);
                    // A failed file is logged and skipped without throwing; the final counts
                    // report it.
                    if (!result.Item1)
                    {
                        log("Unable to download " + file.Name + ": " + result.Item2);
                        return;
                    }
                    location.SetLastWriteTimeUtcWithRetry(file.LastUpdated);
                    metadata?.GetMetadataFile(file, location, tmpFolder);
                    // Workers add to the list concurrently, and List<T> is not thread-safe.
                    lock (downloaded)
                        downloaded.Add(location);

                    // When a zip is requested, single-file uploads are skipped and the zip is
                    // uploaded instead.
                    if (toProjectWise && !_createZip)
                    {
                        var upload = new ProjectWiseUploadOptions.ClarityUploadParameters(location, getDestinationLocation(file), _createSubfolders, false, _versionedFile);
                        if (!_projectWiseConnection.doProjectWiseFileUpload(t.AddToLog, upload))
                            log("Unable to upload " + file.Name + " to ProjectWise.");
                    }
                });
                log("Downloaded: " + downloaded.Count + "/" + files.Count + " file(s) successfully");

                // When a zip is wanted but nothing was downloaded, control falls to the next
                // branch, which adds no files.
                if (_createZip && downloaded.Count > 0)
                {
                    // For ProjectWise the zip is built in the system temp folder and removed after
                    // upload. Slashes are stripped from the type so the file name contains no path
                    // separator, and the name carries today's date as yyyy-MM-dd.
                    string zipFile = Path.Combine(toProjectWise ? Path.GetTempPath() : _destinationPath, BIM360Type.Replace("/", "") + "Download-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip");
                    // ZipFile.CreateFromDirectory throws when the target file already exists, so
                    // any earlier zip is deleted first.
                    zipFile.DeleteFileImpersonating("pre-existing zip file", t.AddToLog, t.IsImpersonating());
                    // Everything under the temp folder goes into the zip, with entries relative to
                    // that folder rather than under its name.
                    ZipFile.CreateFromDirectory(tmpFolder, zipFile, CompressionLevel.Optimal, false);
                    if (toProjectWise)
                    {
                        var upload = new ProjectWiseUploadOptions.ClarityUploadParameters(zipFile, _destinationPath + Path.GetFileName(zipFile), _createSubfolders, true, _versionedFile);
                        if (!_projectWiseConnection.doProjectWiseFileUpload(t.AddToLog, upload))
                            log("Unable to upload " + Path.GetFileName(zipFile) + " to ProjectWise.");
                        zipFile.DeleteIfExists(m => log(m, false));
                    }
                    else
                        t.OutputFiles.Add(zipFile);
                }
                else if (!toProjectWise)
                {
                    // With subfolders, the destination is also reported as the output root.
                    if (_createSubfolders)
                        t.OutputFolderRoot = _destinationPath;
                    foreach (var file in downloaded)
                        t.OutputFiles.Add(file);
                }

                // When every file fails, the run fails. A partial failure only sets an error
                // message and still returns true; for example, 7 of 10 gives "3/10 files were not
                // downloaded".
                if (files.Count > 0 && downloaded.Count == 0)
                    throw new ApplicationException("None of the " + files.Count + " file(s) were downloaded!");
                if (downloaded.Count < files.Count)
                    t.SetErrorMessage((files.Count - downloaded.Count) + "/" + files.Count + " files were not downloaded", true);
                return true;
            }
            catch (Exception e)
            {
                // Any exception from the steps above ends up here, and TaskErrors.Fail decides the
                // return value.
                return TaskErrors.Fail(t, e);
            }
            finally
            {
                // Runs on success and on failure, so the temporary downloads never outlive the
                // run.
                TempLocationUtils.CleanupTemp(tmpFolder);
            }
        }
    }
}
