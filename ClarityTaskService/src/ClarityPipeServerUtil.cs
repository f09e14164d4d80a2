/*
 * Runs a chain of named-pipe servers that take string commands from pipe clients and act on them
 * by prefix. The commands clear the Desktop Connector restoration state, sync a Desktop Connector
 * folder and reply with a local file path, select a hub/project and reply with the outcome, or
 * close the task tray dialog. CreateServer makes one PipeServer and, each time a client connects,
 * makes the next one, so a later client can also connect. Every received string goes through
 * PipesMessageHandler, which classifies it with getMessageType and routes it. The sync and select
 * handlers clear IsProcessing when they finish, and Cleanup kills the delegate processes only
 * while that flag is false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Clarity.BIM360Utils.DesktopConnector.SelectSyncProjects;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.ProcessUtils;
using System.Reflection;
using System.Collections.Generic;
using Clarity.DistributedTasks;
using log4net;

namespace ClarityTaskService
{
    /// <summary>
    /// One instance serves one process. The tray builds it with a configuration and a close
    /// callback; the delegate process builds it with neither, so select and close commands there
    /// have no configuration or callback to use.
    /// </summary>
    internal class ClarityPipeServerUtil
    {
        /// <summary>
        /// Command kinds recognized from the start of a message. Unknown covers any message
        /// matching none of the four prefixes, and the handler ignores it.
        /// </summary>
        internal enum MessageType
        {
            Unknown,
            DesktopConnectorDestroy,
            DesktopConnectorSync,
            DesktopConnectorSelectProjects,
            TaskTrayClose
        }
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Servers made by CreateServer that have not yet disconnected or been trimmed. The connect
        /// handler drops the entry at index 0 once more than one is held, and the disconnect
        /// handler removes the server that fired.
        /// </summary>
        private readonly IList<PipeServer> _serverPipes = new List<PipeServer>();
        /// <summary>
        /// Holds the server made by the most recent connect event, which is the one waiting for the
        /// next client.
        /// </summary>
        private PipeServer _nextPipeServer;
        /// <summary>
        /// Assigned only by the tray constructor. The parameterless constructor leaves it null.
        /// </summary>
        private readonly TaskConfiguration config;
        /// <summary>
        /// Invoked for a TASK_TRAY_CLOSE message. The call is null-conditional, so without a
        /// callback the message does nothing.
        /// </summary>
        private readonly Action closeTaskTrayDialog;
        /// <summary>
        /// Made on the first select-project command that arrives while project adjustment is
        /// enabled, then reused for later commands.
        /// </summary>
        private AutodeskSelectProjectManager _selectProjectManager;
        // A ctor for the BIM360Delegate process, where this class will get instantiated.
        public ClarityPipeServerUtil()
        {
            // Listening starts at construction: the first server is made here, and each further
            // server comes from a connect event.
            IsProcessing = false;
            var pipeServer = CreateServer();
            _log.Info($"Started Server pipe: {pipeServer}");
        }

        // Ctor for the task tray process.
        public ClarityPipeServerUtil(TaskConfiguration config, Action closeTaskTrayDialog) : this()
        {
            // Runs after the parameterless constructor, so the first pipe server already exists
            // before these two fields are set.
            this.config = config;
            this.closeTaskTrayDialog = closeTaskTrayDialog;
        }


        /// <summary>
        /// Set true by the sync handler just before the Desktop Connector call, and set false in
        /// the finally of both the sync and select handlers. Controller reads it to hold back
        /// dialog killing, and Cleanup reads it before killing delegate processes.
        /// </summary>
        public bool IsProcessing { get; internal set; }

        /// <summary>
        /// Builds a server on the computed pipe name and hooks its three events. The connect event
        /// calls this method again, so after each connection a fresh server waits for the next
        /// client.
        /// </summary>
        private PipeServer CreateServer()
        {
            // The first callback starts an async string read on the server it receives; the second
            // sends the server's own messages to the log.
            var serverPipe = new PipeServer(PipeName.GetPipeName("ClarityTaskTrayPipe", "ClarityTaskTray"), (p) => { p.ReadStringAsync(); }, m => _log.Info(m));
            _serverPipes.Add(serverPipe);

            // Passes each received string to PipesMessageHandler together with the server that
            // received it, so any reply goes back over the same pipe.
            serverPipe.DataReceived += delegate (object sndr, PipeEventArgs args)
            {
                PipesMessageHandler((PipeServer)sndr, args.String);
            };

            serverPipe.ClientConnectedEvent += delegate (object sndr, ClientConnectedEventArgs args)
            {
                _log.Info("PipeConnected event");
                // Recursive creation, so another client can connect in future
                _nextPipeServer = CreateServer();
                // Once the new server is in the list, the oldest tracked entry (index 0) is
                // removed from tracking. A failure here is only logged.
                if (_serverPipes.Count > 1)
                {
                    try
                    {
                        var server = _serverPipes[0];
                        _serverPipes.Remove(server);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn($"Error cleaning up pipe server: {ex.Message}");
                    }
                }

            };
            // On disconnect, the server is untracked and stopped. No replacement is made here,
            // because replacement happens on connect.
            serverPipe.ClientDisconnectedEvent += delegate (object sndr, ClientDisconnectedEventArgs args)
            {
                _log.Info($"ClientDisconnectedEvent Event {sndr.ToString()}");
                var server = (PipeServer)sndr;
                if (server != null)
                {
                    if (_serverPipes.Contains(server))
                        _serverPipes.Remove(server);
                    server.Stop();
                }
            };
            return serverPipe;
        }

        /// <summary>
        /// Any exception from a handler is logged as a warning and swallowed, so a bad message ends
        /// only that message. An IOException is logged with its type.
        /// </summary>
        private void PipesMessageHandler(PipeServer server, string message)
        {
            try
            {
                if (server == null)
                {
                    _log.Info("PipesMessageHandler input server is null!");
                    return;
                }

                // A connection-test message is only logged and gets no reply. ToUpper makes the
                // prefix match case-insensitive.
                if (message.ToUpper().StartsWith("TEST_CLARITYTASK_PIPE_CONNECTION"))
                {
                    _log.Info("Test Connection message from pipe client received.");
                    return;
                }
                // Routes by the leading command word. For example,
                // "DCSYNC___HubA___Proj1___Models___Model.rvt" becomes DesktopConnectorSync.
                switch (getMessageType(message))
                {
                    case MessageType.DesktopConnectorDestroy:
                        // This command reads no further fields. It only clears the restoration
                        // manager state.
                        DesktopConnectionRestorationManager.Clear();
                        break;
                    case MessageType.DesktopConnectorSync:
                        syncDesktopConnector(server, message);
                        break;
                    case MessageType.DesktopConnectorSelectProjects:
                        selectProjectsDesktopConnector(server, message);
                        break;
                    case MessageType.TaskTrayClose:
                        closeTaskTrayDialog?.Invoke();
                        break;
                    default:
                        break;
                }
            }
            catch (IOException ex)
            {
                _log.Warn($"Pipe message received error: {ex.GetType()} : {ex.Message}");
            }
            catch (Exception ex)
            {
                _log.Warn($"Pipe message received error: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up and, if needed, changes the selected hub/project. It replies
        /// "projselected___hub___project" on success and "ERROR:..." on failure or exception. It
        /// sends nothing when no change is needed, when adjustment is off, or when the format is
        /// wrong.
        /// </summary>
        private void selectProjectsDesktopConnector(PipeServer server, string message)
        {
            var projectSelected = false;
            // INPUT = TASK NAME, hub name, project name
            // OUTPUT = hub name, project name
            //select the project
            var parameters = message.Split(new string[] { "___" }, StringSplitOptions.None);
            // The split must give exactly three fields: the command word, the hub and the project.
            // For example, "DCSELECTPROJECTS___HubA___Proj1" gives parameters[1]="HubA" and
            // parameters[2]="Proj1", while a fourth field makes the method return without a reply.
            if (parameters.Length != 3)
            {
                _log.Warn($"Format is incorrect for desktop connector Select Project UI parameters {message}");
                return;
            }

            try
            {
                // With AdjustDesktopConnectorProjects off, nothing is selected and no reply is
                // written, but the 20-second sleep below still runs.
                if (config.AdjustDesktopConnectorProjects)
                {
                    //when called we can be sure that we can select projects. The call only needs to happen one time
                    if (_selectProjectManager == null)
                    {
                        // The factory flag is passed as true, and the (message, flag) callback
                        // logs only the message.
                        _selectProjectManager = AutodeskSelectProjectManager.Factory.getTaskExecuteSelectProjectMgr(true, (m, b) => _log.Info(m));
                    }
                    // SelectProject runs only after both the static capability check and the
                    // per-pair NeedsUISelectionChanges check pass.
                    if (AutodeskSelectProjectManager.CanSelectProjects(_log.Info))
                    {
                        if (_selectProjectManager.NeedsUISelectionChanges(parameters[1], parameters[2])){
                            _log.Info($"Select ACC Project In Revit:  HUB={parameters[1]}  PROJECT={parameters[2]}.");

                            if (!_selectProjectManager.SelectProject(parameters[1], parameters[2], true))
                            {
                                _log.Info($"Unable to select BIM360/ACC project {parameters[2]} needed for task to run! BIM360 files might not resolve correctly.");
                            }
                            else
                            {
                                projectSelected = true;
                                // The success reply echoes the input names, joined by "___" after
                                // the projselected tag. For example, HubA/Proj1 gives
                                // "projselected___HubA___Proj1".
                                server.WriteString($"projselected___{parameters[1]}___{parameters[2]}");
                            }
                            if (!projectSelected)
                            {
                                server.WriteString($"ERROR:Unable to select BIM360/ACC project {parameters[2]} needed for task to run! BIM360 files might not resolve correctly.");
                            }

                            _log.Info($"FINISHED Selecting Projects in Desktop Connector : {parameters[1]}, {parameters[2]}");


                        }
                        else
                        {
                            _log.Info($"No need to select project:  HUB={parameters[1]}  PROJECT={parameters[2]}.");
                        }
                    }
                }

                // Every path through the try that does not throw blocks for 20 seconds before
                // returning.
                Thread.Sleep(20000);
                return;
            }
            catch (Exception ex)
            {
                server.WriteString($"ERROR:{ex.Message}");
                _log.Info($"Desktop connector api did not select project. Error: {ex.Message}");
            }
            finally
            {
                this.IsProcessing = false;
            }
        }
        /// <summary>
        /// Kills every process with the delegate executable's name, whichever process started it.
        /// Within this class only Cleanup calls it, and only when no sync is in progress.
        /// </summary>
        private void cleanDelegate()
        {
            _log.Info($"Cleaning up delegate processes.");
            var pList = Process.GetProcessesByName("Clarity.BIM360Utils.Delegate");
            foreach (var process in pList)
            {
                process.Kill();
            }
        }
        /// <summary>
        /// Syncs a Desktop Connector folder and replies with the local path of the requested file.
        /// It reads field [1] as the hub, [2] as the project, [3] as the project-relative folder
        /// (may be empty), [4] as the requested file name, and an optional [5] "true" that turns
        /// off the local-path fallback.
        /// </summary>
        private void syncDesktopConnector(PipeServer server, string message)
        {
            // INPUT = CLEAR____PROJECT-HUB-NAME____PROJECT-NAME____RELATIVE-FOLDER-IN-PROJECT[OPTIONAL]____FILENAME-WE-ARE-DOWNLOADING[OPTIONAL]"
            // OUTPUT = Local Path To File Downloaded
            var parameters = message.Split(new[] { "___" }, StringSplitOptions.None);
            // Fewer than five fields, or a Desktop Connector that is missing or not running,
            // return from the method without any reply to the client.
            if (parameters.Length < 5)
            {
                _log.Warn($"Format is incorrect for desktop connector sync parameters {message}");
                return;
            }
            string hubName = parameters[1], projectName = parameters[2], projectRelativeFolder = parameters[3];
            if (!DesktopConnectorWrapper.IsDesktopConnectorInstalled())
            {
                _log.Warn($"Desktop connector is not installed. Using Forge API to get a published model downloaded");
                return;
            }
            if (!DesktopConnUtils.IsMyDesktopConnectorRunning())
            {
                _log.Warn($"Desktop connector is not running. Using Forge API to get a published model downloaded");
                return;
            }
            try
            {
                var wrapper = new DesktopConnectorWrapper(m => _log.Info(m));
                _log.Info($"Sending to DC Sync : {hubName}, {projectName}, {projectRelativeFolder}");
                _log.Info(
                    $"Desktop connector api downloading {(string.IsNullOrEmpty(projectRelativeFolder) ? "All of Project" : "Current Project")} files.");
                var syncFolder = projectRelativeFolder;
                var fileWeAreDownloading = parameters[4];
                // The flag is raised only after the early returns, so format or installation
                // failures never mark the util as busy.
                this.IsProcessing = true;
                // Passes parameters[3] as the folder when it is non-empty and "" otherwise. The
                // requested file's extension (".rvt" for "Model.rvt") narrows the sync, and the
                // returned entries are used below as local file paths.
                var filesDownloaded =
                    wrapper.EnsureFolderIsSynced(DesktopConnectorWrapper.DriveType.BIM360,
                        hubName,
                        projectName,
                        string.IsNullOrEmpty(syncFolder) ? "" : parameters[3],
                    true, Path.GetExtension(fileWeAreDownloading));
                _log.Info(
                    $"Desktop connector api downloaded {filesDownloaded.Count} files: {string.Join(",", filesDownloaded)}");
                var fileFoundString = "";
                // A single downloaded file is taken as the answer without comparing names.
                // Otherwise the first path whose file name matches the request, ignoring case,
                // wins; for example, "...\\Proj1\\MODEL.RVT" matches "Model.rvt".
                if (filesDownloaded.Count == 1)
                {
                    fileFoundString = filesDownloaded[0];
                }
                else
                {
                    foreach (var file in filesDownloaded)
                    {
                        if (Path.GetFileName(file).ToUpper() == fileWeAreDownloading.ToUpper())
                        {
                            fileFoundString = file;
                            break;
                        }
                    }
                }
                // A sixth field counts as true only when it equals "true" ignoring case; any other
                // value, or no sixth field, means false.
                var bForceLoadWorkspaceDCFile = parameters.Length > 5 ? parameters[5].ToLower() == "true" : false;
                // The fallback applies only when no file matched and a folder was given. With an
                // empty folder and no match, the reply is an empty string.
                if (string.IsNullOrEmpty(fileFoundString) &&
                    !string.IsNullOrEmpty(parameters[3]))
                {
                    if (!bForceLoadWorkspaceDCFile)
                    {
                        // fallback if all failes - go find the file at the path specified (like if the spec is filename in workspace. We don't need a sync in that case.
                        var fullFilePath = Path.Combine(parameters[3], fileWeAreDownloading);
                        // Joins folder and file name, e.g. "Models" and "Model.rvt" into
                        // "Models\\Model.rvt". That path is resolved through
                        // GetDesktopConnectorPath with the current Windows user, hub and project,
                        // and the result becomes the reply.
                        _log.Info(
                            $"Sync with desktop connector failed, will try to find and load local workspace Desktop Connector File: {fullFilePath}");
                        fileFoundString = wrapper.GetDesktopConnectorPath(DesktopConnectorWrapper.DriveType.BIM360,
                            Environment.UserName, hubName, projectName, fullFilePath);
                    }
                    else
                    {
                        _log.Info($"Sync with desktop connector failed for: {fileWeAreDownloading}.");
                    }
                }

                _log.Info($"Sending file back to last pipe client: {fileFoundString}");
                // A null result is sent as an empty string, so this path always writes exactly one
                // reply before the 20-second sleep.
                server.WriteString(fileFoundString ?? "");

                Thread.Sleep(20000);
            }
            catch (Exception ex)
            {
                // Errors reply with "ERROR:" followed by the exception message, the same
                // convention the select handler uses.
                server.WriteString($"ERROR:{ex.Message}");
                _log.Info(
                    $"Desktop connector api did not download. Using Forge API to get a published model downloaded: Details {ex.Message}");
            }
            finally
            {
                this.IsProcessing = false;
            }
        }


        /// <summary>
        /// Checks the prefixes in a fixed order and returns the first match. None of the four
        /// prefixes begins with another, so the order does not change the result.
        /// </summary>
        private MessageType getMessageType(string message)
        {
            if (isMessageType(message, "CLEAR_DESKTOP_CONNECTOR")) return MessageType.DesktopConnectorDestroy;
            if (isMessageType(message, "DCSYNC")) return MessageType.DesktopConnectorSync;
            if (isMessageType(message, "DCSELECTPROJECTS")) return MessageType.DesktopConnectorSelectProjects;
            if (isMessageType(message, "TASK_TRAY_CLOSE")) return MessageType.TaskTrayClose;
            return MessageType.Unknown;
        }

        /// <summary>
        /// Only the message is upper-cased, so every type name passed in must already be
        /// upper-case. For example, "dcsync___..." matches "DCSYNC".
        /// </summary>
        private bool isMessageType(string message, string pipeMessageTypeName)
        {
            return message.ToUpper().StartsWith(pipeMessageTypeName);
        }

        /// <summary>
        /// While a sync is marked in progress, the delegate processes are left running.
        /// </summary>
        internal void Cleanup()
        {
            if (!this.IsProcessing)
            {
                cleanDelegate();
            }
        }
    }
}
