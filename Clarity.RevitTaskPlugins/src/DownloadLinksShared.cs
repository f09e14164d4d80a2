/*
 * Copies one external reference of a Revit model to a local target path, using the Revit
 * application and file-accessor utilities handed to the constructor and reporting through the
 * supplied log callback. downloadLinksInternal resolves the link's path, resolving relative paths
 * through getRelativePath against a base folder, and prefers an existing absolute path. It
 * downloads Revit Server paths through the accessor and otherwise tries CopyModel followed by a
 * plain file copy with retries.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Clarity.FileAccessor;
using System.IO;
using Telsavia.PluginAPI;
using System.Threading;

namespace Telsavia.RevitTaskPlugins
{
    internal class DownloadLinksShared
    {
        FileAccessorTaskUtils _fileAccessorUtils;
        string _downloadType;
        Action<string> _log;
        Autodesk.Revit.ApplicationServices.Application _app;

        public DownloadLinksShared(string downloadT, FileAccessorTaskUtils faUtils, Action<string> log, Autodesk.Revit.ApplicationServices.Application app)
        {
            _fileAccessorUtils = faUtils;
            _downloadType = downloadT;
            _log = log;
            _app = app;

        }

        /// <summary>
        /// Resolves a relative link against basePath: for example, base C:\Work\A and link
        /// ..\Links\B.rvt give C:\Work\Links\B.rvt. A path that is already rooted is returned
        /// unchanged.
        /// </summary>
        internal ModelPath getRelativePath(string basePath, ModelPath mp)
        {
            string origRelative = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
            _log("original relative path: " + origRelative);

            if (Path.IsPathRooted(origRelative))
            {
                _log("     Model Path: " + origRelative + " claims to be relative, but is not.");
                return mp;
            }
            string relToTar = Path.GetFullPath(Path.Combine(basePath, origRelative));
          
            _log("     Changed link path: " + origRelative + " to " + relToTar);
            return ModelPathUtils.ConvertUserVisiblePathToModelPath(relToTar);
        }

        internal ModelPath getRelativePath(Task t, ModelPath mp)
        {
            try
            {
                // With no AbsoluteTarget the base is empty, so GetFullPath resolves the link
                // against the process's current directory; any failure is logged and yields null
                // instead of an exception.
                string basePath = string.IsNullOrEmpty(t.AbsoluteTarget) ? "" : Path.GetDirectoryName(t.AbsoluteTarget);
                return getRelativePath(basePath, mp);
            }catch(Exception ex)
            {
                _log("Exception getting relative path for linK: " + ex.Message);
                return null;
            }

        
        }

        internal int downloadLinksInternal(ExternalFileReference link, string basePath, string target, FilesDownloaded filesDownloaded)
        {
            // Stays 0 unless the Revit Server branch runs; the method returns the AddRange value
            // only when that download yields files, and 1 on every other path.
            int retType = 0;
            string absPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(link.GetAbsolutePath());
            ModelPath toUse = link.PathType == PathType.Relative ? getRelativePath(basePath, link.GetPath()) : link.GetAbsolutePath();

            string xfer = ModelPathUtils.ConvertModelPathToUserVisiblePath(toUse);
            string xferUc = xfer.ToUpper();
            //try the absolute path first, since there is a good chance it's good
            if (Path.IsPathRooted(absPath) && File.Exists(absPath))
            {
                // An absolute path that exists on disk takes precedence for the RSN: check and for
                // the fallback file copy, while CopyModel still uses toUse.
                _log(string.Format("  => Link exists in absolute path {0}", xfer));
                xfer = absPath;
            }

            //if the link is on a Revit Server, download it with the Revit Server accessor
            if (xfer.ToUpper().StartsWith("RSN:"))
            {
                DownloadData linkData = new DownloadData(xfer, target, new FileDependenciesNullObject(), false, false,
                                                 _app.VersionNumber.ToString(), null, (m, b) => _log(m));
                // If the server returns no files, control falls through to the copy step rather
                // than failing.
                FilesDownloaded downloads = _fileAccessorUtils.GetRevitServerProjectAccessorTypeNull().Download(linkData);
                retType = filesDownloaded.AddRange(downloads);
                if (downloads.Count > 0) return retType;
                _log(string.Format("  => Link not downloaded with task type, trying CopyModel {0}", Path.GetFileName(xferUc)));
            }

            //otherwise copy the file ourselves, with a retry loop
            switch (link.ExternalFileReferenceType)
            {
                // Only these four reference types are copied; any other type copies nothing yet
                // still returns 1.
                case ExternalFileReferenceType.DWFMarkup:
                case ExternalFileReferenceType.DecalReference:
                case ExternalFileReferenceType.KeynoteTable:
                case ExternalFileReferenceType.RevitLink:
                    // CopyModel errors are ignored; a target that still does not exist triggers
                    // the plain copy, which throws if the source path is missing.
                    try
                    {
                        _app.CopyModel(toUse, target, true);
                    }
                    catch { }
                    if (!File.Exists(target))
                        copyFileWithRetry(xfer, target, 3, 1000);
                    break;

            }
            return 1;
        }

        private void copyFileWithRetry(string fromFile, string toFile, int retries, int waitBetween)
        {

            // A missing source is reported at once rather than retried.
            if (!File.Exists(fromFile))
                throw new FileNotFoundException("     Reference file: " + fromFile + " not found.");

            // With retries set to 3, the copy is attempted up to four times (i = 0 to 3) with 1000
            // ms between attempts; a failure on the last attempt rethrows the original exception.
            for (int i = 0; ; ++i)
            {
                try
                {
                    // A failed delete of the old target is logged and the copy still runs, since
                    // File.Copy is told to overwrite.
                    if (File.Exists(toFile)) File.Delete(toFile);
                }
                catch (Exception ex)
                {
                    _log("     Exception deleting existing file: " + toFile + " msg: " + ex.Message);
                    if (i >= retries)
                    {
                        _log("     Giving up!");
                        throw;
                    }
                }

                try
                {
                    File.Copy(fromFile, toFile, true);
                    break;
                }
                catch(Exception ex)
                {
                    _log("     Error copying " + fromFile + " to " + toFile + " msg: " + ex.Message);
                    if (i >= retries)
                    {
                        _log("     Giving up!");
                        throw;
                    }
                }
                Thread.Sleep(waitBetween);
                continue;

            }

        }

    }

}
