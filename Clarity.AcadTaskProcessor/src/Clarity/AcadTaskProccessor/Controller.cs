/*
 * Runs one distributed task inside the CAD host and reports its result back through files. The
 * constructor fixes where the task input JSON lives. Validate checks that file and, when a params
 * file is present, a security token. Process deserializes the task, finds its processor through
 * TypeLoader, initializes it with an output folder, runs it on the active document and writes the
 * updated task as taskOutput.json. Cloud tasks also write open metrics and zip the output and
 * metrics folders; other tasks log through a task manager whose cancel callback ends this process.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Helpers;
using Clarity.DistributedTasks.Interfaces;
using Clarity.ForgeTaskProcessor;
using Telsavia.PluginAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using utilities;

namespace Clarity.AcadTaskProccessor
{
    class Controller
    {
        /// <summary>
        /// Default input name, read relative to the current directory whenever the constructor was
        /// not given an existing file path.
        /// </summary>
        private const string TASK_JSON_FILE = "taskInput.json";
        /// <summary>
        /// Its presence in the current directory is what makes Validate compare security tokens.
        /// </summary>
        private const string PARAM_JSON_FILE = "params.json";
        /// <summary>
        /// Holds the raw constructor argument, or the directory of the input file when an existing
        /// file was passed.
        /// </summary>
        private string _taskSettingsDir;
        private string _taskSettingsName;
        /// <summary>
        /// Stays null unless an existing file was passed with forgeDA false; Process then falls
        /// back to _taskSettingsName.
        /// </summary>
        private string _taskSettingsFullPath;
        /// <summary>
        /// Processor type name handed to the task manager factory in getTaskMgr.
        /// </summary>
        private readonly string PROCESSORNAME = TaskManagerConsts.TaskServerProcessingTypes.FILE_ACCESSOR.ToString();
        private Document _doc;
        private bool _forgeDA;
        /// <summary>
        /// Only ExternalId and Size are filled here; the object is serialized only for cloud tasks.
        /// </summary>
        private ModelOpenMetrics _modelOpenMetrics = new ModelOpenMetrics();
        /// <summary>
        /// When forgeDA is false and taskSettings names an existing file, it is split into
        /// directory and name, e.g. "D:\work\in.json" gives "D:\work" and "in.json". Otherwise
        /// taskSettings is kept as a directory and the default name is used.
        /// </summary>
        public Controller(Document doc, string taskSettings, bool forgeDA = false)
        {
            _taskSettingsDir = taskSettings;
            _taskSettingsName = TASK_JSON_FILE;
            _doc = doc;
            _forgeDA = forgeDA;
            if (!_forgeDA && File.Exists(taskSettings))
            {
                _taskSettingsDir = Path.GetDirectoryName(taskSettings);
                _taskSettingsName = Path.GetFileName(taskSettings);
                // Process-wide: later relative names (params.json, taskOutput.json, the zips) and
                // Environment.CurrentDirectory in Process and MetricsHelper resolve from here.
                Directory.SetCurrentDirectory(_taskSettingsDir);
                _taskSettingsFullPath = taskSettings;
            }
            // Reading the system variable can throw, so the startup logging is wrapped and any
            // failure is ignored.
            try
            {
                log($"Starting Autocad Task on {DateTime.Now.ToString("G")}");
				var logFile = Application.GetSystemVariable("LOGFILENAME") as string;
                log($"Logging to file: {logFile}");
            }
            catch { }
        }
        /// <summary>
        /// Returns the processor's result. It throws when no input file can be read or the task has
        /// Id 0.
        /// </summary>
        internal bool Process()
        {
            log("Loading Task Json Data");
            Clarity.DistributedTasks.Task taskInput = null;
            // File.Exists(null) is false, so a constructor that kept no full path falls through to
            // the name in the current directory.
            if (File.Exists(_taskSettingsFullPath))
            {
                log("Loading Full Path Task Json Data: " + _taskSettingsFullPath);
                taskInput = TaskSerializer.DeSerialize(File.ReadAllText(_taskSettingsFullPath));
            }
            else if (File.Exists(_taskSettingsName))
            {
                log("Loading Task Settings Json Data: " + _taskSettingsName);
                taskInput = TaskSerializer.DeSerialize(File.ReadAllText(_taskSettingsName));
            }
            if (taskInput == null || taskInput.Id == 0)
            {
                throw new Exception("Unable to read task input IPC file");
            }
            log($"Is From ClarityCloud Host: {isClarityOnTheCloud(taskInput)}");
            log($"Task Server: " + taskInput.Server);
            // A cloud task is one whose server equals the cloud name, compared in lower case,
            // while its hostserverlocation parameter is not "cloud".
            var isClarityCloudTask = (taskInput.Server.ToLower() == "claritycloud" && !isClarityOnTheCloud(taskInput));

            //if a parameter named modelExternalId is added to the taskInput, add it to the metrics file
            if (_modelOpenMetrics != null)
            {
                // Matches the first parameter named modelexternalid in any letter case.
                if (taskInput.Parameters.FirstOrDefault(x => x.Name.ToLower() == "modelexternalid") != null)
                {
                    _modelOpenMetrics.ExternalId = taskInput.Parameters.FirstOrDefault(x => x.Name.ToLower() == "modelexternalid").Value;
                    log("Adding model external id - " + _modelOpenMetrics.ExternalId);
                }

            }

            log($"Get task class: " + taskInput.TypeName + " Id: " + taskInput.Id);
            // Resolves the processor by TypeName; the bool passed to the log callback is ignored.
            var taskProc = TypeLoader.GetTaskProc(taskInput.TypeName, (string msg, bool b) => log(msg));
            if (taskProc == null)
            {
                log("No task processor found! for task " + taskInput.TypeName);
                return false;
            }
            log("Initialize task");
            // Initialize is called through this cast, so the processor must also implement
            // IWindowsPlugIn.
            var plugin = taskProc as IWindowsPlugIn;

            var taskExtraData = new PluginExtraData(new Dictionary<string, Clarity.FileAccessor.IProjectFileAccessor>(), null);
            // Cloud tasks use "Output" under the current directory; other tasks use "output"
            // beside the input file. A DrawingTaskProcessor takes this path as its OutputFolder.
            var outputFolder = Path.Combine(Environment.CurrentDirectory,"Output");
            if(!isClarityCloudTask)
            {
                outputFolder = Path.Combine(_taskSettingsDir,"output");
            }
            if(!Directory.Exists(outputFolder))
            {
                log("Creating output folder: " + outputFolder);
                Directory.CreateDirectory(outputFolder);
            }
            var eContext = new ExecuteContext(outputFolder, "");
            plugin.Initialize(eContext, taskExtraData);

            // These two fields are zeroed on the task object that is later serialized back as the
            // output.
            taskInput.FileLoadTime = 0;
            taskInput.TaskProcessId = 0;

            log("Wrapping task");
            TaskLogger logger = null;
            // Non-cloud tasks get a manager-backed logger when the service config and factory
            // yield one. Without a manager, or for cloud tasks, the logger is built from the cloud
            // flag alone.
            if (!isClarityCloudTask)
            {
                var taskmgr = getTaskMgr(taskInput.Server);
                if (taskmgr == null)
                {
                    logger = new TaskLogger(isClarityCloudTask) { Id = taskInput.Id, Prefix = taskInput.TypeName };
                }
                else
                {
                    logger = new TaskLogger(taskmgr) { Id = taskInput.Id, Prefix = taskInput.TypeName };
                }
            }
            else
            {
                logger = new TaskLogger(isClarityCloudTask) { Id = taskInput.Id, Prefix = taskInput.TypeName };
            }


            // The document name becomes OriginalPath, which DrawingTaskProcessor logs and writes
            // as the metrics ModelId.
            var task = new Telsavia.PluginAPI.Task(taskInput, logger, Telsavia.PluginAPI.Task.EnvironmentType.EDM) { OriginalPath = _doc.Name };

            log("Executing task");
            log("Executing Plugin: " + task.ToString());

            // A DrawingTaskProcessor catches its own exceptions and returns false with
            // ErrorMessage set, so errors reach the copy below.
            var result = taskProc.Execute(task);
            log("Result: " + result.ToString());
            if (!result)
            {
                log("Error: " + task.ErrorMessage);
                taskInput.ErrorMessage = task.ErrorMessage;
                taskInput.ErrorNumber = task.ErrorNumber;
            }
            taskInput.Status = result ? TaskManagerConsts.TaskStatusEnum.Completed : TaskManagerConsts.TaskStatusEnum.Error;

            if (isClarityCloudTask)
            {
                if (_modelOpenMetrics != null)
                {
                    try
                    {
                        // A size failure is only logged, and the metrics file is still written.
                        _modelOpenMetrics.Size = getFileSize(_doc);
                    }
                    catch (Exception e)
                    {
                        log($"Error getting file size for dwg: {e.Message}");
                    }
                    var fname = Path.Combine(MetricsHelper.GetMetricsFolder(), "taskGeneralMetrics.json");
                    log($"Writing out the open metrics to JSON : {_modelOpenMetrics.Serialize()} to file: {fname}");
                    File.WriteAllText(fname, _modelOpenMetrics.Serialize());
                }
                else
                {
                    log($"Can not write out the open metrics to JSON");
                }

                // Only warns when the output folder is empty while the task lists output files;
                // processing continues.
                if (Directory.GetFiles(outputFolder,"*.*", SearchOption.AllDirectories).Length == 0 && taskInput.OutputFiles.Count > 0)
                {
                    log($"The Task {taskInput.OutputFiles.Count} output files were not found in the output directory.");
                }
                // This must come before the output zip. It moves every *metrics.json out of the
                // output folder and drops those files from taskInput.OutputFiles before the task
                // is serialized.
                MetricsHelper.MoveMetricsFiles(taskInput, outputFolder, log);
                // zip the files in output folder
                zipFiles(outputFolder, "outputFiles.zip");
                //zip the files in the metrics folder
                MetricsHelper.PrintMetricsFolder(log);
                // The zip is created in the current directory, beside the metrics folder rather
                // than inside it.
                zipFiles(MetricsHelper.GetMetricsFolder(), MetricsHelper.MetricsZipFile);
                //finally write out the task outpute which is the response file
                File.WriteAllText("taskOutput.json", TaskSerializer.Serialize(taskInput));
            }
            else
            {
                File.WriteAllText(Path.Combine(outputFolder, "taskOutput.json"), TaskSerializer.Serialize(taskInput));
            }


            return result;
        }
        
        /// <summary>
        /// First asks the host to find the drawing, but only when DWGTITLED is above 0. A zero
        /// result from an untitled drawing, a failure or an empty file falls back to
        /// Database.Filename. It returns 0 when both attempts fail.
        /// </summary>
        private long getFileSize(Document doc)
        {
            long fileSize = 0;
            try
            {
                log("Retrieving FileSize from host application services...");
                var HostAppServices = HostApplicationServices.Current;
                if (Convert.ToInt32(Application.GetSystemVariable("DWGTITLED")) > 0)
                {
                    var fi = new FileInfo(HostAppServices.FindFile(doc.Name, doc.Database, FindFileHint.Default));
                    fileSize = fi.Length;
                } else
                {
                    log("File is not titled. Unable to get file size this way.");
                }
                
            }
            catch(Exception e)
            {
                log($"Error getting file size from host application services for dwg: {e.GetType()} - {e.Message}");
            }
            if(fileSize ==0)
            {
                try
                {
                    log("Retrieving FileSize from database...");
                    fileSize = new FileInfo(doc.Database.Filename).Length;
                }
                catch(Exception e)
                {
                    log($"Error getting file size from database for dwg: {e.GetType()} - {e.Message}");
                }
            }
            return fileSize;
        }

        /// <summary>
        /// Without a hostserverlocation parameter, in any letter case, the host is taken as not
        /// cloud.
        /// </summary>
        private bool isClarityOnTheCloud(Clarity.DistributedTasks.Task task)
        {
            //Used to find if Cloud or not. This is orinally set by the Task Service, and always send to the Task Processor.
            if (task.Parameters.FirstOrDefault(x => x.Name.ToLower() == "hostserverlocation") != null)
            {
                return task.Parameters.FirstOrDefault(x => x.Name.ToLower() == "hostserverlocation").Value.ToLower() == "cloud";
            }
            return false;
        }

        /// <summary>
        /// Returns null on any factory exception. The cancel callback receives the task id and
        /// shuts this process down.
        /// </summary>
        ITaskManager getTaskMgr(string server)
        {
            try
            {
                return DistributedTasksFactory.GetTaskManager(readTaskServiceConfig(), server, PROCESSORNAME, t => selfShutdownOverTaskCancel(t)); 
            }
            catch (Exception ex)
            {
                log("getTaskMgr Error: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Looks for ClarityTaskService.config under common application data, in a fixed vendor
        /// folder and a subfolder named after this assembly's major version; version 5.2 gives
        /// "Clarity Task Server 5". Returns null when the file is missing or deserialization throws
        /// or yields null.
        /// </summary>
        internal TaskConfiguration readTaskServiceConfig()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string pgmDataSubFolder = $"Clarity Task Server {version.Major}";
            var pgmDataFullFolder = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"VelbeDor Technologies"), pgmDataSubFolder);
            var cfgFilePath = Path.Combine(pgmDataFullFolder, "ClarityTaskService.config");
            if (!File.Exists(cfgFilePath)) return null;
            try
            {
                var config = TaskConfiguration.Deserialize(cfgFilePath);
                if (config != null)
                {
                    return config;
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Writes zipFilename relative to the current directory, with entry names relative to
        /// outputFolder. For example, "C:\w\Output\sub\a.txt" loses the folder prefix and its
        /// leading separator to become "sub\a.txt". An empty folder yields a zero-byte file of that
        /// name instead of an archive.
        /// </summary>
        private void zipFiles(string outputFolder, string zipFilename)
        {
            if(string.IsNullOrEmpty(zipFilename))
            {
                log("No Zip filename found!");
                return;
            }
            // zip all files from the output folder
            var files = Directory.GetFiles(outputFolder,"*.*", SearchOption.AllDirectories);
            log("Found " + files.Length + " file(s).");
            for(int i=0;i<files.Length;i++)
            {
                var df = new FileInfo(files[i]);
                log("  => " + files[i] + " Size:  " + PerformanceInfo.BytesToString(df.Length));
            }
            if(files.Length > 0)
            {
                log($"Making zip file : {zipFilename}...");
                // FileMode.Create replaces any existing file of that name.
                using (var zip = new FileStream(zipFilename, FileMode.Create))
                {
                    using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
                    {
                        for (int i = 0; i < files.Length; i++)
                        {
                            //just strip to the output folder
                            var f = files[i].Replace(outputFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            archive.CreateEntryFromFile(files[i], f, CompressionLevel.Optimal);
                        }
                    }
                }
                log($"Zip file {zipFilename} completed...");
            } else
            {
                log($"No output files to zip. Creating empty {zipFilename}");
                CreateEmptyFile(zipFilename);
            }
           
        }
        /// <summary>
        /// Produces a zero-byte file, truncating an existing one; failures are logged, not thrown.
        /// </summary>
        public void CreateEmptyFile(string filename)
        {
            try
            {
                File.Create(filename).Close();
            }
            catch (Exception e)
            {
                log($"Unable to create empty file: {filename}. Details: {e.Message}({e.GetType()})");
            }
        }
        /// <summary>
        /// The input file is looked up by name in the current directory. A params.json turns on the
        /// check: a token generated from the input JSON must equal the params token. A mismatch
        /// throws, unless a debugger is attached, in which case it is only logged.
        /// </summary>
        internal void Validate()
        {
            if (!File.Exists(_taskSettingsName))
                throw new ApplicationException("The required taskInput file : " + _taskSettingsName +
                                               " is not present!");
            var taskJson = File.ReadAllText(_taskSettingsName);
            var securityToken = TaskSerializer.GenerateDASecurityToken(taskJson);
            if(File.Exists(PARAM_JSON_FILE))
            {
                    _forgeDA = true;
            }
            if (File.Exists(PARAM_JSON_FILE) && _forgeDA)
            {
                var cloudData = File.ReadAllText(PARAM_JSON_FILE);
                var secTok = TaskSerializer.DeSerializeParams(cloudData);
                if (securityToken != secTok.Token)
                {
                    if (Debugger.IsAttached)
                        log("The required security token is invalid!");
                    else
                        throw new ApplicationException("The required security token is invalid!");
                }
            }
        }

        /// <summary>
        /// Writes to the active document's command line. Without an active document nothing is
        /// written, and any exception is swallowed.
        /// </summary>
        static public void LogTrace(string format, params object[] args)
        {
            try
            {
                if (Application.DocumentManager.MdiActiveDocument != null && Application.DocumentManager.MdiActiveDocument.Editor != null)
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(format, args);
            }
            catch
            {
            }

        }

        private void log(string message)
        {
            // The leading newline starts each message on its own command-line line.
            LogTrace("\nClarityAutoCADTask:{0}", message);
        }

        void selfShutdownOverTaskCancel(int taskId)
        {
            log("Received notice to shutdown over task cancellation: " + taskId);
            selfShutdown();
        }
        /// <summary>
        /// Asks the main window to close, waits six seconds, then kills the current process. Errors
        /// from either step are ignored.
        /// </summary>
        void selfShutdown()
        {
            log("Shutting this application down (the hard way)");
            var p = System.Diagnostics.Process.GetCurrentProcess();
            log("Shutting down process: " + p.Id + ": " + p.ProcessName);
            try
            {
                p.CloseMainWindow();
            }
            catch { }
            try
            {
                Thread.Sleep(6000);
                p.Kill();
            }
            catch { }
        }

    }
}
