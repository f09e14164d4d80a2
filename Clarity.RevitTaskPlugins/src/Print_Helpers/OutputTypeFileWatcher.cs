using System;
using System.IO;
using ceTe.DynamicPDF.Merger;
using ceTe.DynamicPDF;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using System.Drawing.Printing;
using Telsavia.RevitPluginAPI;
using Clarity.RevitTaskUtils;
using Clarity.PluginAPI;
using Clarity.DistributedTasks;
using Clarity.TaskPlugInUtility;
using static Telsavia.PluginAPI.Task;
using Clarity.FileAccessor;
using Autodesk.Revit.ApplicationServices;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.ProcessUtils;
using Autodesk.Revit.UI;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    /// <summary>
    /// monitors the given directory for changes and stops watching once the given output file shows up
    /// </summary>
    class OutputTypeFileWatcher : IDisposable
    {
        /// <summary>
        /// the watcher that monitors files inside the given folder
        /// </summary>
        private FileSystemWatcher _outputWatcher;
        private string _dirToWatch;
        private string _extensions;
        private Action<string> _log;
        private string _stopAtOutputFile;
        private bool _watchingAll = false;
        public TaskProgressStats ProgressStatCallback { get; set; }

        /// <summary>
        /// Constructor.  this constructor is used when there is no pdf output to merge.  By setting the _stopAtOutputFile
        /// to null, the OutputTypeFileWatcher will look for changes of any type in the folder being monitored.  this is the way it should be.
        /// Monitoring pdf files triggers too early when the file is still open in some other app
        /// </summary>
        internal OutputTypeFileWatcher(string dirToWatch,  Action<string> log, string extensions = "")
        {
            ProgressStatCallback = null;
            _dirToWatch = dirToWatch;
            _extensions = extensions;
            _log = log;
            _stopAtOutputFile = null;
            _watchingAll = false;
            if (string.IsNullOrEmpty(_extensions))
            {
                _watchingAll = true;
            }
            Init();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dirToWatch">the folder to watch for file output</param>
        /// <param name="stopAtOutputFile">the file to look for</param>
        internal OutputTypeFileWatcher(string dirToWatch, string stopAtOutputFile, Action<string> log, string extensions = "")
        {
            ProgressStatCallback = null;
            _dirToWatch = dirToWatch;
            _extensions = extensions;
            _log = log;
            _stopAtOutputFile = stopAtOutputFile;
            _watchingAll = false;
            if (string.IsNullOrEmpty(_extensions) && string.IsNullOrEmpty(_stopAtOutputFile))
            {
                _watchingAll = true;
            }
            Init();

        }

        /// <summary>
        /// Initializes the file watcher for the directory to watch
        /// </summary>
        internal void Init()
        {
            if (string.IsNullOrEmpty(this._dirToWatch))
            {
                this._log("No directory to watch specified.");
                return;
            }

            if (!Directory.Exists(_dirToWatch))
            {
                this._log("Directory to watch does not exist: " + this._dirToWatch);
                return;
            }
           
            string m_Path = File.Exists(this._dirToWatch) ? Path.GetDirectoryName(this._dirToWatch) : this._dirToWatch;
           
            if (m_Path == null)
            {
                this._log("Null directory to watch specified.");
                return;
            }
           
            if (m_Path == "")
            {
                this._log("Empty directory to watch specified.");
                return;
            }
        
            this._outputWatcher = new FileSystemWatcher(m_Path, string.IsNullOrEmpty(this._extensions) ? "*.*" : this._extensions);
            this._outputWatcher.Changed += fsw_Changed;
            this._outputWatcher.Created += _outputWatcher_Created;
            this._outputWatcher.EnableRaisingEvents = true;
        }

        void _outputWatcher_Created(object sender, FileSystemEventArgs e)
        {

            this._log("Created " + e.Name + (this._watchingAll ? " (watchingAll)" : "."));
            if (this.ProgressStatCallback != null)
            {
                ProgressStatCallback.SetProgressMessage("File created: " + e.Name);
            }
            if (this._watchingAll)
            {
                return;
            }
            if(string.IsNullOrEmpty(_stopAtOutputFile))
            {
                return;
            }
            if (e.FullPath.ToUpper() == this._stopAtOutputFile.ToUpper())
            {
                this._outputWatcher.EnableRaisingEvents = false;
            }
            else
            {
                this._log("(not the file we're looking for: " + this._stopAtOutputFile + ")");
            }
        }

        /// <summary>
        /// handles the changed event for the file system watcher
        /// </summary>
        /// <param name="sender">the instance of this object that raised the event</param>
        /// <param name="e">the arguments associated with this event</param>
        void fsw_Changed(object sender, FileSystemEventArgs e)
        {
            if (this._watchingAll)
            {
                return;
            }
            if (!string.IsNullOrEmpty(_stopAtOutputFile))
            {
                if (e.FullPath.ToUpper() == this._stopAtOutputFile.ToUpper())
                {
                    this._outputWatcher.EnableRaisingEvents = false;
                }
            }

        }

        #region IDisposable Members

        public void Dispose()
        {

            if (this._outputWatcher != null)
            {
                this._outputWatcher.Changed -= fsw_Changed;
                this._outputWatcher.Created -= _outputWatcher_Created;
                this._outputWatcher.Dispose();
            }

        }

        #endregion

    }
}
