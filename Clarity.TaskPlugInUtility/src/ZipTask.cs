/*
 * Builds zip archives from a folder tree or an explicit file list, reporting sizes and target
 * paths through an optional caller-supplied logging callback. The folder-based CreateZip overloads
 * get the archive path from getZipName. For a normal run it expands placeholders in the task's
 * "ZIP Filename" parameter; for a backup it builds a timestamped name. After a normal run the
 * top-level non-zip files are deleted from the source folder. AddProjectParams has to be called
 * before CreateZip for [PROJECT:name] placeholders to be filled. IsZip and ZipFiles are static
 * helpers that use no instance state.
 */
using Telsavia.PluginAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Clarity.TaskPlugInUtility
{
    public class ZipTask
    {
        public bool LogSaveProgress { get; set; }
        /// <summary>
        /// When true, every CreateZip overload removes an existing file at the target path through
        /// the impersonating delete helper before the archive is written.
        /// </summary>
        public bool DeleteBeforeZip { get; set; }
        /// <summary>
        /// Receives the message and a flag that log passes through as toUI; it may be null, in
        /// which case log does nothing.
        /// </summary>
        Action<string, bool> _logFun { get; set; }

        /// <summary>
        /// Supplies the [document] placeholder; if empty, getZipName fills it from the task's
        /// TypeName and keeps that value for later calls.
        /// </summary>
        string _originalTitle { get; set; }

        /// <summary>
        /// Keys are matched case-insensitively against [PROJECT:key] placeholders; while null, such
        /// placeholders stay in the name as written.
        /// </summary>
        Dictionary<string, string> _projectParams { get; set; }

        public ZipTask(Action<string, bool> logFun)
        {
            _logFun = logFun;
            LogSaveProgress = true;

        }
        public ZipTask(Action<string, bool> logFun, bool logSave)
        {
            _logFun = logFun;
            LogSaveProgress = logSave;

        }

        /// <summary>
        /// Chains to the one-argument constructor, so LogSaveProgress starts as true here too.
        /// </summary>
        public ZipTask(Action<string, bool> logFun, string originalTitle) : this(logFun)
        {
            _originalTitle = originalTitle;
        }

        public ZipTask AddProjectParams(Dictionary<string, string> values)
        {
            _projectParams = values;
            return this;
        }

        /// <summary>
        /// Sums the lengths of all files in the folder and its subfolders; a missing folder gives
        /// 0. The total is only logged.
        /// </summary>
        long getFolderSize(string folder)
        {
            long totalSize = 0;
            if (!Directory.Exists(folder))
            {
                return 0;
            }
            DirectoryInfo mainFolder = new DirectoryInfo(folder);

            IEnumerable<FileInfo> f = from file in mainFolder.EnumerateFiles("*.*", SearchOption.AllDirectories)

                                      select file;
            foreach (FileInfo file in f)
            {

                totalSize += file.Length;
            }

            return totalSize;

        }
        /// <summary>
        /// Each path must name an existing file, because reading FileInfo.Length on a missing file
        /// throws.
        /// </summary>
        long getFilesSize(IList<string> files)
        {
            long totalSize = 0;
            foreach (string file in files)
            {
                FileInfo f = new FileInfo(file);
                totalSize += f.Length;
            }

            return totalSize;
        }

        /// <summary>
        /// Swaps spaces and characters not allowed in Windows file names for underscores, e.g.
        /// "North/Site A" becomes "North_Site_A".
        /// </summary>
        public static string cleanProjectName(string project)
        {
            return project.Replace(" ", "_").Replace("\\", "_").Replace("/", "_")
             .Replace(":", "_").Replace("*", "_")
              .Replace("?", "_").Replace("\"", "_")
              .Replace("<", "_").Replace(">", "_").Replace("|", "_");
        }
        /// <summary>
        /// For normal runs, expands placeholders in the task's zip name and deletes any file
        /// already at the result. For backups, ignores that parameter and builds the name from the
        /// task target.
        /// </summary>
        string getZipName(Telsavia.PluginAPI.Task t, string directory, bool isBackup)
        {

            if (!isBackup)
            {
                if (string.IsNullOrEmpty(_originalTitle))
                {
                    _originalTitle = t.TypeName;
                }
                var zipName = t.GetParameterValue("ZIP Filename");
                // Lower-casing comes first so ".RVT" is also stripped, e.g. title "Tower.RVT"
                // gives "tower".
                zipName = Clarity.SysUtils.TextReplace.ReplaceKeyword(zipName, "[document]", _originalTitle.ToLower().Replace(".rvt", ""));
                // Both date forms use local time; [fulldate] adds hour and minute, e.g.
                // "yyyy-MM-dd-HH-mm".
                zipName = Clarity.SysUtils.TextReplace.ReplaceKeyword(zipName, "[date]", DateTime.Now.ToString("yyyy-MM-dd"));
                zipName = Clarity.SysUtils.TextReplace.ReplaceKeyword(zipName, "[fulldate]", DateTime.Now.ToString("yyyy-MM-dd-HH-mm"));

                zipName = Clarity.SysUtils.TextReplace.ReplaceKeyword(zipName, "[project]", t.Project);

                // Custom date placeholders are handled by the shared helper; its messages go to
                // the UI log.
                zipName = Clarity.SysUtils.TextReplace.ReplaceCustomDate(zipName, msg => log(msg, true));
                 


                if (_projectParams != null)
                {
                    // Captures the text inside each bracket pair, e.g. "[PROJECT:Number]" yields
                    // group 1 "PROJECT:Number".
                    var rgx = new System.Text.RegularExpressions.Regex(@"\[([^\]]*?)\]");

                    foreach (System.Text.RegularExpressions.Match mh in rgx.Matches(zipName))
                    {
                        string txt = mh.Groups[1].Value;
                        if (txt.ToUpper().StartsWith("PROJECT:"))
                        {
                            // Drops the eight characters of "PROJECT:", leaving the key, e.g.
                            // "Number", which is then compared without regard to case.
                            txt = txt.Substring(8);

                            foreach (var parameter in _projectParams)
                            {
                                if (parameter.Key.ToUpper() == txt.ToUpper())
                                {

                                    // Replaces every occurrence of the whole bracketed placeholder
                                    // with the parameter value.
                                    zipName = zipName.Replace(mh.Groups[0].Value, parameter.Value);
                                }

                            }

                        }
                    }
                }

                // If the expanded name is itself a rooted path, Path.Combine returns it and the
                // directory is ignored.
                var zipPath = Path.Combine(directory, zipName);
                // This delete runs directly and without impersonation, whatever DeleteBeforeZip is
                // set to.
                if (File.Exists(zipPath))
                {
                    log("Removing existing zip file: " + zipPath, false);
                    File.Delete(zipPath);
                }

                return zipPath;
            }
            else
            {
                // Backup names are the cleaned target plus "-Backup-" and a local "yyyyMMdd.HHmm"
                // stamp.
                return Path.Combine(directory, cleanProjectName(t.Target) + "-Backup-" + DateTime.Now.ToString("yyyyMMdd.HHmm") + ".zip");
            }
        }

        /// <summary>
        /// In backup mode the archive goes into the parent of folderForZipFile; otherwise it goes
        /// into that folder itself.
        /// </summary>
        public string CreateZip(string folderOfFiles, string folderForZipFile, Telsavia.PluginAPI.Task t, bool isBackup = false)
        {

            DirectoryInfo zipFolder = null;
            if (isBackup)
            {
                zipFolder = Directory.GetParent(folderForZipFile);
            }
            else
            {
                zipFolder = new DirectoryInfo(folderForZipFile);
            }
            var zipPath = getZipName(t, zipFolder.FullName, isBackup);

            var totalSize = getFolderSize(folderOfFiles);
            log("Total uncompressed file size: " + totalSize.ToString("N0"), true);
            log("Target Zip File: " + zipPath, false);
            log("Target Zip File: " + Path.GetFileName(zipPath), true);

            if (DeleteBeforeZip)
            {
                Clarity.SysUtils.SysIOExtension.DeleteFileImpersonating(zipPath, "pre-existing zip file", log, false);
            }


            // The file list is taken before the archive stream is opened, so a new zip created
            // inside folderOfFiles is not added to itself.
            string[] Files = Directory.GetFiles(folderOfFiles, "*", SearchOption.AllDirectories);
            using (var fileStream = new FileStream(zipPath, FileMode.Create))
                using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
                {
                    foreach (string fileName in Files)
                    {
                        // The entry path is the file path with the source folder removed, e.g.
                        // folder "C:\in" and file "C:\in\sub\a.txt" give "sub\a.txt".
                        var pathInZip = fileName.Replace(folderOfFiles, "").TrimStart('\\');

                        ZipFileExtensions.CreateEntryFromFile(archive, fileName, pathInZip, System.IO.Compression.CompressionLevel.Optimal);

                    }
                }
            // The size is read after the using blocks have closed the archive, so it reflects the
            // finished file.
            FileInfo zfile = new FileInfo(zipPath);
            log("Zipped File Size: " + zfile.Length.ToString("N0"), true);
            if (!isBackup)
            {
                //don't delete the content of a backup folder.
                cleanupFiles(folderOfFiles, zipPath);
            }

            return zipPath;

        }
        /// <summary>
        /// Uses the caller's zipPath as given and deletes no source files. Entry paths are relative
        /// to mainFolder, so every file should lie beneath it.
        /// </summary>
        public string CreateZip(IList<string> listOfFiles, string mainFolder, string zipPath)
        {


            var totalSize = getFilesSize(listOfFiles);
            log("Total uncompressed file size: " + totalSize.ToString("N0"), true);
            log("Target Zip File: " + zipPath, false);
            log("Target Zip File: " + Path.GetFileName(zipPath), true);

            if (DeleteBeforeZip)
            {
                Clarity.SysUtils.SysIOExtension.DeleteFileImpersonating(zipPath, "pre-existing zip file", log, false);
            }

            using (var fileStream = new FileStream(zipPath, FileMode.Create))
            {
                using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
                {
                    foreach (string fileName in listOfFiles)
                    {
                        var pathInZip = fileName.Replace(mainFolder, "").TrimStart('\\');

                        ZipFileExtensions.CreateEntryFromFile(archive, fileName, pathInZip, System.IO.Compression.CompressionLevel.Optimal);

                    }
                }
            }
            FileInfo zfile = new FileInfo(zipPath);
            log("Zipped File Size: " + zfile.Length.ToString("N0"), true);

            return zipPath;

        }

        /// <summary>
        /// Like the first folder overload, but it skips files whose directory matches any exclusion
        /// pattern and makes sure the name ends in ".zip".
        /// </summary>
        public string CreateZip(string folderOfFiles, string folderForZipFile, Telsavia.PluginAPI.Task t, bool isBackup, List<string> excludeFoldersRegex)
        {

            DirectoryInfo zipFolder = null;
            if (isBackup)
            {
                zipFolder = Directory.GetParent(folderForZipFile);
            }
            else
            {
                zipFolder = new DirectoryInfo(folderForZipFile);
            }
            var zipPath = getZipName(t, zipFolder.FullName, isBackup);
            // Runs after getZipName, so its removal of an existing file applied to the name
            // without ".zip"; e.g. "report" becomes "report.zip".
            if (Path.GetExtension(zipPath).ToLower() != ".zip")
            {
                log("Adding .zip to file extension? Original: " + zipPath);
                zipPath = zipPath + ".zip";
            }

            if (DeleteBeforeZip)
            {
                // This delete is logged through the task's own log and uses the task's
                // impersonation state.
                Clarity.SysUtils.SysIOExtension.DeleteFileImpersonating(zipPath, "pre-existing zip file", t.AddToLog, t.IsImpersonating());
            }


            var totalSize = getFolderSize(folderOfFiles);
            log("Total uncompressed file size: " + totalSize.ToString("N0"), true);
            log("Target Zip File: " + zipPath, false);


            string[] Files = Directory.GetFiles(folderOfFiles, "*", SearchOption.AllDirectories);
            using (var fileStream = new FileStream(zipPath, FileMode.Create))
            using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
            {
                foreach (string file in Files)
                {
                    // Each pattern is tested case-insensitively against the file's full directory
                    // path. For example, @"\\temp$" excludes files sitting directly in a folder
                    // named temp but not in its subfolders.
                    if (!excludeFoldersRegex.Exists((f) => new System.Text.RegularExpressions.Regex(f, System.Text.RegularExpressions.RegexOptions.IgnoreCase).IsMatch(Path.GetDirectoryName(file))))
                    {
                        // Both separator kinds are trimmed, so entry names never start with a
                        // slash.
                        ZipFileExtensions.CreateEntryFromFile(archive, file, file.Replace(folderOfFiles, "").TrimStart('\\', '/'), System.IO.Compression.CompressionLevel.Optimal);
                    }

                }
            }
            FileInfo zfile = new FileInfo(zipPath);
            log("Zipped File Size: " + zfile.Length.ToString("N0"), true);
            if (!isBackup)
            {
                cleanupFiles(folderOfFiles, zipPath);
            }

            return zipPath;

        }

        /// <summary>
        /// Deletes only top-level files of the folder, leaving subfolders untouched, and keeps any
        /// file whose extension is .zip in any case.
        /// </summary>
        void cleanupFiles(string folderOfFiles, string zipPath)
        {
            log("Zip File: " + Path.GetFileName(zipPath) + " was created. Cleaning up other files.");
            string[] Files = Directory.GetFiles(folderOfFiles);
            int ercount = 0;

            foreach (string delfile in Files)
            {
                // The count is checked before each file, so the loop gives up after the 31st
                // failed delete.
                if (ercount > 30)
                {
                    break;
                }
                try
                {
                    if (Path.GetExtension(delfile).ToUpper() != ".ZIP")
                    {
                        File.Delete(delfile);
                    }
                }
                catch (Exception ex1)
                {
                    log("Unable to clean up file: " + delfile + "Error: " + ex1.GetType().Name + ": " + ex1.Message);

                    ercount++;
                }
            }

        }

        /// <summary>
        /// Detects whether a file is a .zip file using its magic bytes.
        /// </summary>
        public static bool IsZip(string fullFileName)
        {
            // Missing, unreadable or locked files all report false rather than throwing.
            try
            {
                if (!File.Exists(fullFileName))
                {
                    return false;
                }
                // ZIP local file header signature
                byte[] zipSig = new byte[] { 0x50, 0x4B, 0x03, 0x04 };
                using (var fs = new FileStream(fullFileName, FileMode.Open, FileAccess.Read))
                {
                    byte[] buffer = new byte[4];
                    // A single read can return fewer than four bytes; files shorter than the
                    // signature count as not zip.
                    if (fs.Read(buffer, 0, 4) < 4)
                        return false;

                    // Compare with signature
                    return buffer[0] == zipSig[0] &&
                           buffer[1] == zipSig[1] &&
                           buffer[2] == zipSig[2] &&
                           buffer[3] == zipSig[3];
                }
            }
            catch
            {
                // if file is locked or inaccessible
                return false;
            }
        }

        /// <summary>
        /// Callers that omit toUI send false, so the message is passed on without the UI flag.
        /// </summary>
        private void log(string v, bool toUI = false)
        {
            if (_logFun != null)
            {
                _logFun(v, toUI);
            }
        }
        /// <summary>
        /// Entries use only the file name, so two files with the same name from different folders
        /// produce two entries with the same name.
        /// </summary>
        public static void ZipFiles(IList<string> filenames, string zipPath, string comment)
        {
            using (var fileStream = new FileStream(zipPath, FileMode.Create))
            {
                using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
                {
                    foreach (string fileName in filenames)
                    {
                        var pathInZip = System.IO.Path.GetFileName(fileName);

                        ZipFileExtensions.CreateEntryFromFile(archive, fileName, pathInZip, System.IO.Compression.CompressionLevel.Optimal);

                    }
                }
            }

        }
    }
}
