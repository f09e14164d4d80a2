using Clarity.DistributedTasks.Interfaces;

using Clarity.SysUtils;

using Clarity.TaskServerCommon;
using Clarity.TaskServerCommon.Interfaces;

using System;
using System.Collections.Generic;
using System.IO;

namespace DalviVia
{

    internal sealed class TaskResultsCollection : IDisposable
    {
        readonly Action<string, bool> _log;
        private bool disposedValue;
        private string _taskId = string.Empty;

        private bool _cleanTaskOutputZip = true;


        /// <summary>
        /// Where the output zip is placed before being moved to the cloud
        /// </summary>
        public string ZipCloudOutputFile { get; set; }

        /// <summary>
        /// Tracks if any task ever actually reported results to the cloud
        /// </summary>
        public bool ResultsSent { get; set; }

        public TaskResultsCollection(bool cleanTaskOutputZip, Action<string,bool> log)
        {
            _log = log;
            ZipCloudOutputFile = "";
            ResultsSent = false;
            _cleanTaskOutputZip = cleanTaskOutputZip;
        }

        /// <summary>
        /// Compresses the output from this task
        /// </summary>
        /// <param name="collectors">List of objects that know about compressing output</param>
        /// <param name="taskId">Identifier for the task</param>
        /// <param name="artifactPath">Local temporary directory where this task did its work</param>
        internal void CollectTaskOutput(IList<IOutputCollector> collectors, string taskId, string artifactPath)
        {

            //
            // Task output will be written to a temp directory with an appended unique id
            //            
            var tempOutputDirectory = TempLocationUtils.CreateTempLocation("TaskOut_" + taskId);

            //
            // Generate a temporary file to hold the compressed output before moving it to the cloud
            //
            var tempSendFilePath = Path.GetTempPath().CombinePathWithCatch("HybridTaskOutput_" + taskId + ".zip");
            try
            {
                //
                // This is put at the end because it takes some time.
                //
                log("Collecting " + taskId + " task output");

                //
                // Track the task ID in case we need it under a function with different arguments
                //
                _taskId = taskId;

                if (File.Exists(tempSendFilePath))
                {
                    File.Delete(tempSendFilePath);
                }

                //
                // Create subdirectories for the specific types of output materials
                //
                string logs = tempOutputDirectory.CombineAndCreate("logs");
                string outputs = tempOutputDirectory.CombineAndCreate("outputs");

                //
                // Pull together the output from the job and the log files
                //
                foreach (var matchingCollector in collectors)
                {
                    try
                    {
                        log($"{taskId}: Collecting output: {matchingCollector.Name}");
                        matchingCollector.Collect(logs, outputs);
                    }
                    catch (Exception pe)
                    {
                        log($"Failed to collect output for {matchingCollector.Name}: {pe.GetType()} -- {pe.Message}");
                    }
                }

                //
                //
                // Zip up whatever got collected for transmission back to the requester
                //
                //
                // 1) Create the zip file from the temp directory
                // 2) Return the path to the caller for uploading and eventual deletion
                //
                tempOutputDirectory.ZipFolder(tempSendFilePath, (m, bToUI) => log(m, bToUI));


                ZipCloudOutputFile = tempSendFilePath;

            }
            catch (Exception e)
            {
                log($"Failed to send upload output files to the cloud: {e.GetType()} -- {e.Message}");

            }
            finally
            {

                tempOutputDirectory.DeleteDirectory();
            }
        }

        /// <summary>
        /// Sends data to the server. There are 2 options: upload in chunks (async) or all at once.
        /// </summary>
        /// <param name="mgr">Object to report results to the cloud</param>
        /// <param name="processInChunks">Process the data as chunks</param>
        /// <returns>If the upload succeeded</returns>
        public bool SendOutputToCloud(ITaskManager mgr, bool processInChunks)
        {
            try
            { 
                //
                //
                // Check that we did actually produce an output file
                //
                if (!File.Exists(ZipCloudOutputFile))
                {
                    if (ResultsSent)
                        //
                        // Our results were sent inside the task
                        //
                        log("Unable to find the cloud upload file: " + ZipCloudOutputFile + " because Results were sent");
                    else
                        throw new ApplicationException("Unable to find the cloud upload file: " + ZipCloudOutputFile);
                }
                else if (processInChunks || new FileInfo(ZipCloudOutputFile).Length > 4000000)
                {

                    //
                    // Upload the file to the cloud
                    // This will move the results from the task server to cloud store where the requester can retrieve them.
                    //      This has a default chunk size of 4,000,000 bytes if not specified in an override
                    //
                    ((mgr as IUploadCloud)).UploadFilesInChunks(_taskId, ZipCloudOutputFile);
                }
                else
                {
                        
                    //
                    // Upload the file to the cloud
                    //
                    ((mgr as IUploadCloud)).UploadFiles(_taskId, ZipCloudOutputFile);
                }

                ResultsSent = true;
                return true;
            }
            catch (Exception e)
            {
                log($"Failed to send upload output files to the cloud: {e.GetType()} -- {e.Message}");
            }

            return false;
        }

        private void log(string msg, bool toUI = true)
        {
            _log?.Invoke(msg, toUI);
        }


        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    //
                    // Make sure we removed this file
                    //
                    if (_cleanTaskOutputZip)
                        ZipCloudOutputFile.DeleteIfExists((m) => log(m));
                    else
                        log($"Task output zip file not deleted: {ZipCloudOutputFile}");
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
