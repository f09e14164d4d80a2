/*
 * Prepares the output workbook for a COBie export by copying it from a template, and logs where
 * the COBie extension's most recent log file is. In create-new mode, an existing output file is
 * deleted and then replaced by a copy of the template. In the other mode, the template is copied
 * only when the output file does not exist yet.
 */
using System;
using System.Linq;
using Telsavia.PluginAPI;
using System.IO;

namespace Telsavia.RevitTaskPlugins
{
    class XLFileWrapper
    {
        ITaskLogger _logger;
        public object _fileWrapper;

        public bool IsInitialized { get { return true; } }
        /// <summary>
        /// When createNew is true and the template is missing, the constructor logs the problem and
        /// returns without creating any file. If deleting an existing output file fails, that is
        /// logged and the original exception is rethrown.
        /// </summary>
        public XLFileWrapper(string filename, string templateName, ITaskLogger logger, bool createNew = true)
        {
            _logger = logger;
            outputCobieLogLocation();
            if (createNew)
            {
                if (!File.Exists(templateName))
                {
                    _logger.Log("Template not found to COBie Export :" + templateName, true);
                    return;
                }
                // File.Copy without the overwrite flag throws if the destination exists, so the
                // old file has to be removed before the copy below.
                if (File.Exists(filename))
                {
                    try
                    {
                        File.Delete(filename);
                    }
                    catch
                    {
                        _logger.Log("Unable to replace existing COBie Export file :" + filename, true);
                        throw;
                    }
                }

                File.Copy(templateName, filename);
                return;
            }
            if (!File.Exists(filename))
            { 
                File.Copy(templateName, filename);
            }
            return;
        }

        /// <summary>
        /// Looks in the COBie Extension folder under roaming application data and logs the file
        /// with the newest LastWriteTime. A missing folder is logged as a non-error, and an empty
        /// folder logs nothing.
        /// </summary>
        private void outputCobieLogLocation()
        {
            var localFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Autodesk",
                @"COBie Extension");

            if (!Directory.Exists(localFolder))
            {
                _logger.Log("Unable to find expected Cobie Logging directory here " + localFolder, false);
            }
            else
            {
                var d = new DirectoryInfo(@localFolder);
                var files = d.GetFiles()
                           .OrderByDescending(f => f.LastWriteTime);
                var file = files.FirstOrDefault();

                if (file != null)
                    _logger.Log("COBie Log File: " + file.FullName, true);
            }

        }
        public void close()
        {

        }
    }
}
