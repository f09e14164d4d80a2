/*
 * Replaces models in a Revit project with files downloaded from an FTP folder, as a task plugin.
 * The host registers it through GetPlugInOptions, supplies the document and accessors in
 * Initialize, and then calls Execute. Execute reads the server, credentials and folder, lists the
 * FTP folder and hands replacement to an UpdateRevitFile helper. FILE scope downloads the one
 * matching file to the temp path, replaces the target and deletes the download. PROJECT scope
 * pulls every listed file into a temporary folder, replaces each one, can run a link-update and
 * publish phase, and then removes the folder. An AssemblyResolve handler is attached for the
 * duration of Execute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Clarity.FileAccessor;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using WorksharingUtils = Autodesk.Revit.DB.WorksharingUtils;
using DalviVia;
using System.Drawing;
using System.Reflection;
using Telsavia.Tasks;
using Clarity.TaskPlugInUtility;

namespace Telsavia.RevitTaskPlugins
{
    public class UpdateRevitFileFromFTP : ITaskProcessor, IRevitPlugin
    {
        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Unlike the disk task, this one also passes a platform parameter block that defines a
            // Worksets text box with the default ALL.
            plugIn.Set(GetCapabilities(),
                GetConfiguration(),
                GetSupportedScopes(),
                _configXMLHeader,
                GetHelpURL(),
                false,
                "",
                "<PlatformParameters><PlatformParameter type=\"Textbox\" " +
                " name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\" " +
                " />\u00A0 </PlatformParameters>",
                "",
                "Collaboration",
                "Update Revit Model From FTP",
                false,
                "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FUpdate_Revit_File_From_FTP.htm";
        }
        private string _configXMLHeader = "Please use this task with caution. This task is intended to replace existing models in your project" +
            " with an updated copy from another incoming location.";

        /// <summary>
        /// Filled by CurrentDomain_AssemblyResolve with assemblies loaded from the Collaboration
        /// for Revit folder, keyed by the upper-cased simple name.
        /// </summary>
        private Dictionary<string, System.Reflection.Assembly> _loadedAssemblies = new Dictionary<string, System.Reflection.Assembly>();
        private Document _doc;
        private Task _currentTask;
        /// <summary>
        /// Static, so it is shared across instances and replaced on each Initialize.
        /// </summary>
        private static RevitApplication _revitApp;
        /// <summary>
        /// Reset from the task parameter on each Execute.
        /// </summary>
        private bool _remapLinks = false;
        private IDictionary<string, Clarity.FileAccessor.IProjectFileAccessor> _projectFileAccessor;
        /// <summary>
        /// A field rather than a local, so it keeps any value from an earlier Execute on the same
        /// instance; it is set only for workshared documents that are not detached.
        /// </summary>
        private ModelPath originalPath;
        #region Overrides
        public bool CanProcess(string taskType)
        {
            // Case-insensitive match through upper-casing; a null taskType throws.
            return taskType.ToUpper() == "UPDATEREVITFILEFROMFTP";
        }

        public bool CanProcessTask(PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        public bool Execute(PluginAPI.Task t)
        {
            // Detached in the finally block, so resolution through this handler happens only while
            // the task runs.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            try
            {
                _currentTask = t;

                // The original file name is what the FTP listing is searched for in FILE scope.
                string file = Path.GetFileName(t.OriginalPath);
                string server = TaskParameterUtilities.GetTaskParameterValue(t, "FTP Server");
                string userName = TaskParameterUtilities.GetTaskParameterValue(t, "User Name");
                string password = TaskParameterUtilities.GetTaskParameterValue(t, "Password");
                string folder = TaskParameterUtilities.GetTaskParameterValue(t, "Folder");
                _remapLinks = TaskParameterUtilities.GetTaskParameterBool(t, "Re-map Links", false);
                string recordCopyPath = TaskParameterUtilities.GetTaskParameterValue(t, "Optional Record Copy Path", "").Trim().TrimEnd('\\');
                List<LinkRemapInstruction> remapLinkInstructions = null;

                if (_doc.IsWorkshared && !_doc.IsDetached)
                {
                    originalPath = _doc.GetWorksharingCentralModelPath();
                    log("NOTE: current modelPath is: " + ModelPathUtils.ConvertModelPathToUserVisiblePath(originalPath));
                }

                // BIM 360 targets are accepted only in FILE scope, and this check runs before any
                // FTP connection is made.
                if (t.IsBIM360DocTarget() && t.Scope != Task.TaskScopeEnum.FILE)
                {
                    t.ErrorMessage = "BIM 360 Next Gen is only supported for File-based versions of this task.";
                    return false; //the task was not performed;
                }

                UpdateRevitFile updater = new UpdateRevitFile(t, _projectFileAccessor, _revitApp);

                log("Checking FTP location: " + server);
                FTPClient client = new FTPClient(server, userName, password);

                // A missing folder fails the task for both scopes.
                if (!client.DirectoryExists(folder))
                    throw new ApplicationException("The specified FTP folder does not exist: " + folder);

                log("Getting FTP contents of " + folder);
                string[] files;
                string[] dirs;
                // Only the file list is used from here on.
                client.GetFolderContents(folder, out dirs, out files);

                // An empty listing stops the task in both scopes.
                if (files == null || files.Length == 0)
                    throw new ApplicationException("There are no files in the FTP folder: " + folder);

                // new IFC import options for each revit file that gets imported
                IFCImportOptions options = null;
                // The options are built once and reused for every ReplaceModel call; null when not
                // defined.
                if (t.GetParameterBool("Define IFC Options", false))
                {
                    log(@"With IFC Import Options Set...");
                    options = new IFCImportOptions();
                    options.Action = IFCImportAction.Open;
                    options.AutoJoin = t.GetParameterBool("IFC Autojoin", false);
                    options.AutocorrectOffAxisLines = t.GetParameterBool("IFC AutoCorrect OffAxis Lines", false);
                    options.Intent = t.GetParameterEnum<IFCImportIntent>("IFC Intent", IFCImportIntent.Reference);
                }

                if (t.Scope == Task.TaskScopeEnum.FILE)
                {
                    bool found = false;
                    // Matching ignores case and does not stop at the first hit, so the last
                    // matching entry wins. Its exact spelling, such as "Model.RVT" for a task file
                    // "model.rvt", is what gets downloaded.
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (files[i].ToUpper() == file.ToUpper())
                        {
                            found = true;
                            file = files[i];
                        }
                    }
                    if (!found)
                    {
                        throw new ApplicationException("The FTP location did not contain a file called " + file);
                    }

                    log("Downloading " + file);
                    // The file is downloaded into the system temp path, and the local path that
                    // comes back is what gets replaced.
                    string downloadedFile = client.DownloadFile(folder, file, Path.GetTempPath());
                    FileInfo fileInfo = new FileInfo(downloadedFile);
                    log("Downloaded to " + downloadedFile + " Size: " + fileInfo.Length.ToString() + " bytes");

                    string[] completedFiles = new string[] { downloadedFile };
                    if (!File.Exists(downloadedFile))
                        throw new ApplicationException("The specified replacement file: " + downloadedFile + " does not exist.");

                    if (!String.IsNullOrEmpty(recordCopyPath))
                        updater.MakeRecordCopy(t, completedFiles, recordCopyPath);

                    string targetFilename = String.IsNullOrEmpty(t.AbsoluteTarget) ? t.Target : t.AbsoluteTarget;
                    if (_remapLinks)
                        remapLinkInstructions = updater.GetAllRemapInstructions(t, targetFilename, new string[] {downloadedFile}, null);

                    log("Replacing " + t.OriginalPath + " with " + downloadedFile);

                    // The finally block deletes the temporary download whether ReplaceModel
                    // returns or throws.
                    try
                    {
                        return updater.ReplaceModel(t, _doc, downloadedFile, targetFilename, remapLinkInstructions, options);
                    }
                    finally
                    {
                        if (File.Exists(downloadedFile))
                            File.Delete(downloadedFile);
                    }
                }

                if (t.Scope == Task.TaskScopeEnum.PROJECT)
                {
                    string targetFolder = String.Empty;
                    string message = "Found ";
                    log(message + files.Length.ToString() + " file(s) to add/replace in the project");

                    int errorCount = 0;

                    // The tick count gives each run its own local folder.
                    string guid = "UpdateTask" + DateTime.Now.Ticks.ToString();
                    string root = Path.GetTempPath();
                    string localFolder = Path.Combine(root, guid);

                    // The updater is given the client, the listing and the local folder, and
                    // returns the local paths that are then replaced.
                    string[] completedFiles = updater.GetAllFTPFiles(client, folder, files, localFolder);
                    if (!String.IsNullOrEmpty(recordCopyPath))
                        updater.MakeRecordCopy(t, completedFiles, recordCopyPath);

                    // targetFolder stays empty unless links are remapped, and GetFileTarget
                    // receives it as the folder either way.
                    if (_remapLinks)
                    {
                        targetFolder = localFolder;
                        string[] fileList = updater.GetAllFiles(localFolder);
                        // The remap instructions are built from a fresh listing of the local
                        // folder, with that folder as both source and new location.
                        remapLinkInstructions = updater.GetAllRemapInstructions(t, localFolder, fileList, localFolder);
                    }
                    int index = 0;

                    // Each file is replaced on its own; failures are counted and the loop
                    // continues.
                    foreach (string fileName in completedFiles)
                    {
                        string fileTarget = updater.GetFileTarget(t, targetFolder, fileName);
                        log(String.Format("[{0}/{1}] Adding/Replacing {2} from {3}", ++index, files.Length, fileTarget, fileName));

                        if (!updater.ReplaceModel(t, _doc, fileName, fileTarget, remapLinkInstructions, options))
                            errorCount++;
                    }

                    // The failure count goes in front of any message already on the task.
                    if (errorCount > 0)
                        t.ErrorMessage = errorCount.ToString() + " model(s) could not be added/updated in the project. " + t.ErrorMessage;

                    // A null result skips the link-update phase. When the phase runs, it receives
                    // the FTP listing names rather than the local paths.
                    if (updater.getA360Update(t) != null)
                    {
                        string A360ErrorMessage = "";
                        int updateError = updater.getA360Update(t).UpdateA360ModelLinksAndPublish(files, A360ErrorMessage, updater.UploadedModels);
                        if (updateError > 0)
                            t.ErrorMessage = t.ErrorMessage + updateError.ToString() + " model(s) could not update links and publish to BIM360. ";

                        if (!String.IsNullOrEmpty(A360ErrorMessage))
                            t.ErrorMessage += A360ErrorMessage;
                    }

                    // cleanup temporary folder
                    {
                        // Removes the locally downloaded copies after the replacement loop and
                        // Phase 2 finish.
                        log("Cleaning up temporary folder...");
                        UpdateRevitFile.CleanFolder(localFolder, _currentTask.TaskLogger);
                    }

                    // return true if no errors encountered.
                    return errorCount == 0;
                }

                // A scope other than FILE or PROJECT reaches this line and returns true.
                return true;

            }
            catch (ClarityException ex)
            {
                // The error type and code come from the ClarityException itself.
                t.ErrorMessage = ex.Message;
                t.ErrorType = ex.ErrorType;
                t.ErrorNumber = (int)ex.ClarityErrorCode;
                return false;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) //needed in case the exception is thrown from within Revit.
            {
                t.ErrorType = PluginAPI.Task.TargetErrorType.APPLICATION;
                t.ErrorMessage = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                t.ErrorType = PluginAPI.Task.TargetErrorType.UNKNOWN;
                _currentTask.AddToLog("Exception: " + ex.GetType().Name + ": " + ex.Message, false);
                _currentTask.AddToLog("StackTrace: " + ex.StackTrace, false);
                // Refers the user to the Revit journal file of the static application wrapper.
                t.ErrorMessage = "An unexpected error occurred: " + ex.GetType().Name + ": " + ex.Message + ": See journal file " + _revitApp.RecordingJournalFilename + " for more information";
                return false;
            }
            finally
            {
                // A fresh delegate instance still detaches the handler, because delegate equality
                // compares target and method.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }
        }

        /// <summary>
        /// called when an Assembly reference is not found by the runtime
        /// looks for the assembly in the Collaboration for Revit folder, then next to this assembly.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Element 0 of the split display name is the simple assembly name.
            string[] assemblyName = args.Name.Split(',');
            string fileName;

            try
            {
                //THIS IS JUST FOR C4R!!!!! not BIM 360, different path
                fileName = Path.Combine(BIM360Utils.GetCollaborationForRevitDirectory(),
                    assemblyName[0].Trim() + ".dll");

                logFunc("BIM360 AssemblyResolve loading: " + fileName, false);

                if (File.Exists(fileName))
                {
                    Assembly assembly = Assembly.LoadFrom(fileName);
                    //store the loaded assembly in the dictionary
                    _loadedAssemblies[assemblyName[0].Trim().ToUpper()] = assembly;
                    // Only assemblies found in the Collaboration for Revit folder are cached.
                    return assembly;
                }
            }
            catch
            {
                // Any exception in the first lookup is swallowed, and the search falls through to
                // the plugin's folder.
                logFunc("ignore load error", false);
            }

            // The fallback looks beside the executing assembly; what it loads is not cached.
            fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + assemblyName[0].Trim() + ".dll";
            if (File.Exists(fileName))
            {
                logFunc("BIM360 AssemblyResolve returning " + fileName + args.Name, false);
                return Assembly.LoadFrom(fileName);
            }

            // Null tells the runtime that resolution failed here.
            return null;
        }


        public string[] GetCapabilities()
        {
            return new string[] { "UpdateRevitFileFromFTP" };
        }

        public string GetConfiguration()
        {
            try
            {
                string resource = "Telsavia.RevitTaskPlugins.UpdateRevitFileFromFTP-Config.xml";
                // A missing resource gives a null stream, StreamReader then throws, and the catch
                // returns null.
                Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                string output = null;
                using (StreamReader reader = new StreamReader(source))
                {
                    output = reader.ReadToEnd();
                }
                return output;
            }
            catch
            {
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            return "FILE,PROJECT";
        }
        #endregion

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _revitApp = new DalviVia.RevitApplication(doc.Application);
            _projectFileAccessor = extraData?.ProjectFileAccessor;
        }

        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            // Uses the host's default opening options, whereas the disk task asks for a detached
            // model.
            return OpeningOptions.DefaultOpeningOptions();
        }

        private void log(String msg)
        {
            // Writes with false as AddToLog's second argument.
            _currentTask.AddToLog(msg, false);
        }

        /// <summary>
        /// Passes the opposite of toScreen to AddToLog: true becomes false, and false becomes true.
        /// </summary>
        private void logFunc(String msg, bool toScreen)
        {
            if (toScreen)
                _currentTask.AddToLog(msg, false);
            else
                _currentTask.AddToLog(msg, true);
        }
    }
}
