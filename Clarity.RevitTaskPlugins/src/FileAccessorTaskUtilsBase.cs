/*
 * Holds a task and a project file accessor for derived task helpers, and provides a file copy that
 * retries on failure.
 */
using Telsavia.PluginAPI;
using Clarity.FileAccessor;
using System.IO;
using System.Threading;
using System;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Guaranteed to have the latest File Accessors
    /// </summary>
    public class FileAccessorTaskUtilsBase
    {        
        /// <summary>
        /// Task whose log receives the copy and delete failures.
        /// </summary>
        protected Task _t;
        protected readonly IProjectFileAccessor _myFA;

        public FileAccessorTaskUtilsBase(Telsavia.PluginAPI.Task t, IProjectFileAccessor myFA)
        {
            _t = t;
            _myFA = myFA;
        }

        /// <summary>
        /// Each pass deletes an existing target, then copies with overwrite. A failure is rethrown
        /// once tryNo reaches retries, so retries = 2 allows three attempts and 0 allows one. The
        /// wait of waitBetween milliseconds follows only a failed copy, and a failed delete below
        /// the limit still goes on to the copy.
        /// </summary>
        protected void copyFileWithRetry(string fromFile, string toFile, int retries, int waitBetween)
        {
            int tryNo = 0;
            var success = false;
            while (!success)
            {
                try
                {
                    if (File.Exists(toFile)) File.Delete(toFile);
                }
                catch (Exception deleteException)
                {
                    _t.AddToLog("Exception deleting existing file: " + toFile + "Exception: " + deleteException.Message, false);
                    if (tryNo >= retries)
                    {
                        _t.AddToLog("Giving up!", false);
                        throw;
                    }
                }
                try
                {
                    File.Copy(fromFile, toFile, true);
                    success = true;
                }
                catch (Exception copyException)
                {
                    _t.AddToLog("Error copying " + fromFile + " to " + toFile + "Exception: " + copyException.Message, false);
                    if (tryNo >= retries)
                    {
                        _t.AddToLog("Giving up!", false);
                        throw;
                    }
                    else Thread.Sleep(waitBetween);
                }
                tryNo++;
            }
        }
    }
}
