/*
 * Sends commands over a named pipe to the running task tray process and waits for its single text
 * reply. Each public method first checks that a tray process exists, then opens a PipeClient on a
 * per-session pipe name and wires DataReceived to ProcessPipeMessage and PipeClosed to
 * ProcessPipeClosed. It then writes a delimited command and polls with ProgressiveWait until
 * _processedPipeReturnedMessage is set or the timeout runs out. The reply and the log label live
 * in instance fields that are reset at the start of every call, so overlapping calls on one
 * instance would overwrite each other's state.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using Clarity.Utilities;
using Clarity.TaskServerCommon;
using Clarity.SysUtils;
using Clarity.ProcessUtils;

namespace Clarity.TaskServerWinService
{
    class WindowsToTaskTrayPipeClient : ClarityPipeClient
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This is the return message from the pipe.
        /// item1 is the message, item2 is if it was successful or not.
        /// </summary>
        Tuple<string, bool> _processedPipeReturnedMessage;
        /// <summary>
        /// Yields the reply text only when a reply arrived and was not an error; with no reply yet,
        /// or with a reply such as "Error: not found", it returns string.Empty.
        /// </summary>
        public string DownloadedFile
        {
            get
            {
                if (_processedPipeReturnedMessage!= null && _processedPipeReturnedMessage.Item2)
                {
                    return _processedPipeReturnedMessage.Item1;
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        /// <summary>
        /// Timeout for DownloadFromDesktopConnector; with the default of 30 a single-file sync
        /// waits 30 s and a full project sync waits 300 s.
        /// </summary>
        public int WaitTimeInSeconds { get; set; } = 30;

        /// <summary>
        /// Fixed at 120 s with no setter, so the project selection timeout cannot be changed by
        /// callers.
        /// </summary>
        public int WaitTimeInSecondsSelectProjects { get { return 120; } }

        /// <summary>
        /// Label that prefixes the log lines of the current operation; ProcessPipeClosed resets it
        /// to empty.
        /// </summary>
        string _pipeInstanceTypeIdentifier = "";
        /// <summary>
        /// The base class receives a logging callback that writes the message and ignores its
        /// second argument.
        /// </summary>
        public WindowsToTaskTrayPipeClient() : base((m, b) => { log.Info(m); }) {  }

        /// <summary>
        /// This method performs a session in the desktop connect where you can select projects (within Autodesk Construction cloud), it's assumed this can take a long amount 
        /// of time but we give it up to 2 minutes. This relies on the Task Tray running already on the system.
        /// </summary>
        public bool SelectProjectFromDesktopConnector(string hubName, string projName)
        {
            log.Info($"Selecting project from desktop connector in pipe client");

            PipeClient _pipeClient = null;
            try
            {
                _pipeInstanceTypeIdentifier = "Select Project From Desktop Connector";
                // Clearing the previous reply makes the wait below end only on a reply to this
                // request; a leftover reply from an earlier call would end it at once.
                _processedPipeReturnedMessage = null;

                // A missing tray process is turned into an exception, which the catch block logs
                // before returning false, so no pipe is ever created in that case.
                if (Process.GetProcessesByName(Constants.TASKTRAY_NAME).Length == 0)
                {
                    //Just stop, don't send the pipe object error
                    throw new ApplicationException("No Clarity Task Tray instances running. Unable to send IPC message through pipe! (ClarityTaskTray2)");
                }

                log.Info($"[{_pipeInstanceTypeIdentifier}] Creating client pipe: {PipeName.GetPipeName(Constants.TASKTRAY_PIPE, Constants.TASKTRAY_NAME, PipeName.PipeNameSessionType.CurrentSession)}");
                string _pipeName = PipeName.GetPipeName(Constants.TASKTRAY_PIPE, Constants.TASKTRAY_NAME, PipeName.PipeNameSessionType.CurrentSession);
                _pipeClient = new PipeClient(".", _pipeName, (p => { p.ReadStringAsync(); }));
                // Both handlers are attached before Start and WriteString, so a reply that comes
                // straight after the write still reaches ProcessPipeMessage.
                _pipeClient.DataReceived += (sndr, args) => { ProcessPipeMessage(args.String); };
                _pipeClient.PipeClosed += (sndr, args) => { ProcessPipeClosed(args); };

                _pipeClient.Start();
                _pipeClient.WriteString($"DCSELECTPROJECTS{Constants.TASKTRAY_PIPE_DELIMITER}{hubName}{Constants.TASKTRAY_PIPE_DELIMITER}{projName}");
                log.Info($"[{_pipeInstanceTypeIdentifier}] Writing to pipe: DCSELECTPROJECTS{Constants.TASKTRAY_PIPE_DELIMITER}{hubName}{Constants.TASKTRAY_PIPE_DELIMITER}{projName}");

                //Convert to milliseconds
                ProgressiveWait.Wait(WaitTimeInSecondsSelectProjects * 1000, () => { return _processedPipeReturnedMessage != null; }, (m) => { log.Info(m); }, $"[{_pipeInstanceTypeIdentifier}] Desktop Connector select projects completed.", 2000);
                
                // This single check covers both failures: a null reply means the wait timed out,
                // and a false Item2 means the tray replied with an ERROR: message.
                if (_processedPipeReturnedMessage == null || !_processedPipeReturnedMessage.Item2)
                {
                    log.Info($"[{_pipeInstanceTypeIdentifier}] Unable to send message to Task Tray for Desktop Connector Select Projects. Files depending on Desktop connector project files syncing might not behave well.");
                }

                _pipeClient.Stop();                
                return _processedPipeReturnedMessage != null && _processedPipeReturnedMessage.Item2;

            }
            catch (Exception ex)
            {
                log.Info($"[{_pipeInstanceTypeIdentifier}] Error Connecting to Task Tray pipe server : " + ex.Message);
                // The null-conditional is needed because the exception can come before _pipeClient
                // is assigned, for example from the process check.
                _pipeClient?.Stop();

                return false;
            }
        }
        public bool DownloadFromDesktopConnector(string hubName, string projName, string pathToDownload, string targetFilename, bool downloadPublishedIfNoSync = false)
        {
            PipeClient _pipeClient = null;
            try
            {
                _pipeInstanceTypeIdentifier = "Download/Sync from Desktop Connector";

                log.Info($"Downloading from desktop connector: Will wait for {WaitTimeInSeconds}s to finish.");
                _processedPipeReturnedMessage = null;

                if (Process.GetProcessesByName(Constants.TASKTRAY_NAME).Length == 0)
                {
                    //Just stop, don't send the pipe object error
                    throw new ApplicationException("No Clarity Task Tray instances running. Unable to send IPC message through pipe! (ClarityTaskTray2)");
                }

                log.Info($"[{_pipeInstanceTypeIdentifier}] Creating client pipe: {PipeName.GetPipeName(Constants.TASKTRAY_PIPE, Constants.TASKTRAY_NAME, PipeName.PipeNameSessionType.CurrentSession)}");
                string _pipeName = PipeName.GetPipeName(Constants.TASKTRAY_PIPE, Constants.TASKTRAY_NAME, PipeName.PipeNameSessionType.CurrentSession);
            
                // Starts from the configurable timeout; an empty or null pathToDownload is treated
                // as a whole-project sync and scales it tenfold, so 30 becomes 300 s.
                int _waitTime = WaitTimeInSeconds;
                if (string.IsNullOrEmpty(pathToDownload))
                {
                    log.Info($"[{_pipeInstanceTypeIdentifier}] Full Project Desktop Connector Sync, wait time will be increased.");
                    _waitTime = WaitTimeInSeconds * 10;
                }

                _pipeClient = new PipeClient(".", _pipeName, (p => { p.ReadStringAsync(); }));
                _pipeClient.DataReceived += (sndr, args) => { ProcessPipeMessage(args.String); };
                _pipeClient.PipeClosed += (sndr, args) => { ProcessPipeClosed(args); };

                _pipeClient.Start();
                // The command fields are the sync command, hub, project, path, target file name
                // and the flag, all joined by the delimiter; the bool is written as "True" or
                // "False" through string interpolation.
                _pipeClient.WriteString($"{Constants.TASKTRAY_PIPE_DC_SYNC_CMD}{Constants.TASKTRAY_PIPE_DELIMITER}{hubName}{Constants.TASKTRAY_PIPE_DELIMITER}{projName}{Constants.TASKTRAY_PIPE_DELIMITER}{pathToDownload}{Constants.TASKTRAY_PIPE_DELIMITER}{targetFilename}{Constants.TASKTRAY_PIPE_DELIMITER}{downloadPublishedIfNoSync}");
                log.Info($"[{_pipeInstanceTypeIdentifier}] Writing to pipe: {Constants.TASKTRAY_PIPE_DC_SYNC_CMD}{Constants.TASKTRAY_PIPE_DELIMITER}{hubName}{Constants.TASKTRAY_PIPE_DELIMITER}{projName}{Constants.TASKTRAY_PIPE_DELIMITER}{pathToDownload}{Constants.TASKTRAY_PIPE_DELIMITER}{targetFilename}{Constants.TASKTRAY_PIPE_DELIMITER}{downloadPublishedIfNoSync}");

                //Convert to milliseconds
                ProgressiveWait.Wait(_waitTime * 1000, () => { return _processedPipeReturnedMessage != null; }, (m) => { log.Info(m); }, $"[{_pipeInstanceTypeIdentifier}] Desktop Connector file sync completed.", 2000);
                
                // There are three outcomes: a success reply, an error reply, or no reply within
                // the wait. Only the first makes the method return true.
                if (_processedPipeReturnedMessage != null)
                {
                    if (_processedPipeReturnedMessage.Item2)
                    {
                        log.Info($"[{_pipeInstanceTypeIdentifier}] Waiting on reply from Task Tray for Desktop Connector sync for file: " + _processedPipeReturnedMessage.Item1);
                    }
                    else
                    {
                        log.Info($"[{_pipeInstanceTypeIdentifier}] Desktop Connector Sync returned a failure. Will try to use the local file");
                    }
                }
                else
                {
                    log.Info($"[{_pipeInstanceTypeIdentifier}] Unable to send message to Task Tray for Desktop Connector sync");
                }

                _pipeClient.Stop();
                return _processedPipeReturnedMessage != null && _processedPipeReturnedMessage.Item2;
            }
            catch (Exception ex)
            {
                log.Info($"[{_pipeInstanceTypeIdentifier}] Error Connecting to Task Tray pipe server : " + ex.Message);
                _pipeClient?.Stop();
            }

            // Reached only from the catch block, since the try block always returns.
            return false;
        }

       
        private void ProcessPipeClosed(EventArgs args)
        {
            // After this reset, any later log line in the same call shows an empty label.
            log.Info($"Windows Pipe Closed '{ _pipeInstanceTypeIdentifier }'");
            _pipeInstanceTypeIdentifier = String.Empty;
        }

        private void ProcessPipeMessage(string stringReturned)
        {
            log.Info("Returned from pipe ClarityTaskTrayPipe");
            // The check is case-insensitive because of ToUpper: "error: busy" becomes "ERROR:
            // BUSY" and is marked as failed, while any other text, a file path for example, is
            // marked as successful. Setting the tuple is what ends the ProgressiveWait poll.
            _processedPipeReturnedMessage = new Tuple<string, bool>(stringReturned, !stringReturned.ToUpper().StartsWith("ERROR:"));
        }
    }
}
