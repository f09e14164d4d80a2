/*
 * Replaces models in a Revit project with copies taken from a folder on disk, as a task plugin.
 * The host registers it through GetPlugInOptions, hands over the open document, the Revit
 * application wrapper and the project file accessors in Initialize, and then calls Execute.
 * Execute reads the task parameters and passes the real work to an UpdateRevitFile helper. FILE
 * scope replaces one target with a matching RVT or IFC file. PROJECT scope replaces every file the
 * helper finds in the folder and can follow that with a link-update and publish phase. While
 * Execute runs, an AssemblyResolve handler is attached so that dependent assemblies can be loaded
 * from the Collaboration for Revit folder or from beside this assembly.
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
using System.Drawing;
using System.Reflection;
using Document = Autodesk.Revit.DB.Document;
using Clarity.TaskPlugInUtility;
using DalviVia;
using Schema = Autodesk.Revit.DB.ExtensibleStorage.Schema;

namespace Telsavia.RevitTaskPlugins
{
    public class UpdateRevitFileFromDisk : ITaskProcessor, IRevitPlugin
    {
        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Hands the host this task's capability name, its embedded XML configuration, the FILE
            // and PROJECT scopes, the caution header and the help page, together with its category
            // and display name.
            plugIn.Set(GetCapabilities(),
                GetConfiguration(),
                GetSupportedScopes(),
                _configXMLHeader,
                GetHelpURL(),
                false,
                "",
                null,
                "",
                "Collaboration",
                "Update Revit Model From Disk",
                false,
                "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FUpdate_Revit_File_From_Disk.htm";
        }

        /// <summary>
        /// Filled only by currentDomain_AssemblyResolve after a successful load from the
        /// Collaboration for Revit folder, keyed by the upper-cased simple assembly name.
        /// </summary>
        private Dictionary<string, System.Reflection.Assembly> _loadedAssemblies = new Dictionary<string, System.Reflection.Assembly>();
        private readonly string _configXMLHeader = "Please use this task with caution. This task is intended to replace existing models in your project" +
            " with an updated copy from another incoming location.";
        /// <summary>
        /// Set by Initialize; Execute reads it without a null check, so Initialize must run first.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Static, so every instance shares one wrapper, and each call to Initialize replaces it.
        /// </summary>
        private static RevitApplication _revitApp;
        /// <summary>
        /// Assigned at the start of Execute; log and the resolve handler both write through it.
        /// </summary>
        private Task _currentTask;
        private IDictionary<string, Clarity.FileAccessor.IProjectFileAccessor> _projectFileAccessor;
        #region Overrides
        public bool CanProcess(string taskType)
        {
            // Upper-casing makes the match case-insensitive; a null taskType would throw a
            // NullReferenceException.
            return taskType.ToUpper() == "UPDATEREVITFILEFROMDISK";
        }

        public bool CanProcessTask(PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        public bool Execute(PluginAPI.Task t)
        {
            // Attached for the duration of Execute only; the finally block detaches it again.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
            string folderForPaths = null;
            try
            {
                _currentTask = t;
                
                string folder = TaskParameterUtilities.GetTaskParameterValue(t, "From Folder");
                folder = Clarity.TaskPlugInUtility.TaskUtilities.ParseFolder(folder, t, String.Empty);
                bool remapLinks = TaskParameterUtilities.GetTaskParameterBool(t, "Re-map Links", false);

                // The message names the Windows account the task runs under, so a permissions
                // problem can be told apart from a folder that does not exist.
                if (!Directory.Exists(folder))
                    throw new ApplicationException("The specified folder: " + folder + " does not exist (or may not be accessible by " +
                        WindowsIdentity.GetCurrent().Name + ")");

                // store the original model path (when the model is opened)
                ModelPath originalPath = null;
                // Only a workshared document that is not detached records its central path; in
                // every other case the updater receives null.
                if (_doc.IsWorkshared && !_doc.IsDetached)
                {
                    originalPath = _doc.GetWorksharingCentralModelPath();
                    log("NOTE: current modelPath is: " + ModelPathUtils.ConvertModelPathToUserVisiblePath(originalPath));
                }

                UpdateRevitFile updater = new UpdateRevitFile(t, _projectFileAccessor, _revitApp);
                updater.OriginalModelPath = originalPath;

                // new IFC import options for each revit file that gets imported
                IFCImportOptions options = null;
                // Built once and shared by every ReplaceModel call; when the option is off, null
                // is passed.
                if (t.GetParameterBool("Define IFC Options", false))
                {
                    log(@"With IFC Import Options Set...");
                    options = new IFCImportOptions();
                    options.Action = IFCImportAction.Open;
                    options.AutoJoin = t.GetParameterBool("IFC Autojoin", false);
                    options.AutocorrectOffAxisLines = t.GetParameterBool("IFC AutoCorrect OffAxis Lines", false);
                    options.Intent = t.GetParameterEnum<IFCImportIntent>("IFC Intent", IFCImportIntent.Reference);
                }
                List<LinkRemapInstruction> remapLinkInstructions = null;

                // Trailing backslashes are trimmed, so "D:\Records\" and "D:\Records" behave
                // alike; an empty value skips the record copy.
                string recordCopyPath = TaskParameterUtilities.GetTaskParameterValue(t, "Optional Record Copy Path", "").Trim().TrimEnd('\\');
                if (t.Scope == Task.TaskScopeEnum.FILE)
                {
                    string mergeFile = Path.GetFileName(t.OriginalPath);

                    // when models are exported out of Revit they can be either RVT or IFC, we don't know which, so if we don't
                    // find the exact file, try looking for an IFC file instead of an RVT
                    string newModelLocationMod = Path.Combine(folder, mergeFile);
                    if (!File.Exists(newModelLocationMod))
                    {
                        // Example: for "Tower.RVT" the fallback looked for is "tower.ifc", because
                        // the whole name is lower-cased before ".rvt" is replaced.
                        string altFileName = Path.Combine(folder, mergeFile.ToLower().Replace(".rvt", ".ifc"));
                        if (File.Exists(altFileName))
                        {
                            newModelLocationMod = altFileName;
                        }
                    }

                    string [] completedFiles = new string[] { newModelLocationMod };
                    // Checked again after the fallback, so this throws only when neither file
                    // exists; the message then shows the RVT path.
                    if (!File.Exists(newModelLocationMod))
                        throw new ApplicationException("The specified replacement file: " + newModelLocationMod + " does not exist.");

                    if (!String.IsNullOrEmpty(recordCopyPath)) 
                        updater.MakeRecordCopy(t, completedFiles, recordCopyPath);

                    // AbsoluteTarget wins when it is non-empty, otherwise Target is used.
                    string targetFilename = String.IsNullOrEmpty(t.AbsoluteTarget) ? t.Target : t.AbsoluteTarget;
                    if (remapLinks)
                        remapLinkInstructions = updater.GetAllRemapInstructions(t, targetFilename, completedFiles, folder);

                    _currentTask.AddToLog("Replacing " + targetFilename + " with " + newModelLocationMod, true);

                    // The result of ReplaceModel becomes the task result directly.
                    return updater.ReplaceModel(t, _doc, newModelLocationMod, targetFilename, remapLinkInstructions, options);
                }
                if (t.Scope == Task.TaskScopeEnum.PROJECT)
                {
                    string[] completedFiles = updater.GetAllFiles(folder);
                    // A null list and an empty list both stop the task before anything is
                    // replaced.
                    if (completedFiles == null || completedFiles.Length == 0)
                        throw new ApplicationException("There are no RVT files in the specified folder: " + folder);
                    
                    log("Found " + completedFiles.Length.ToString() + " file(s) to add/replace in the project");

                    int errorCount = 0;
                    if (!String.IsNullOrEmpty(recordCopyPath)) 
                        updater.MakeRecordCopy(t, completedFiles, recordCopyPath);

                    folderForPaths = null;
                    // Remapping rewrites files, so the work runs on a temporary copy rather than
                    // on the source folder.
                    if (remapLinks)
                    {
                        // 1. first copy the folder to a special temp folder for when we are remapping links (because we need write access to the files)
                        // 2. then call getallremapinstructions and pass the copyheld files and the temp folder as the new folder
                        string root = Path.GetTempPath();
                        // The tick count keeps the folder name unique for each run.
                        string dir = "UpdateTask" + DateTime.Now.Ticks.ToString();

                        // From here on, a non-null folderForPaths tells the finally block to
                        // delete the copy if an exception skips the normal cleanup.
                        folderForPaths = Path.Combine(root, dir);

                        log("NOTE: because remapping links requires changing the files on disk, we will copy them to temp folder.");
                        log("Temp Folder: " + folderForPaths);

                        // Only *.rvt and *.ifc files are copied. The list is then read again from
                        // the copy, so the replaced files and the remap instructions both point at
                        // the writable copies.
                        Clarity.TaskPlugInUtility.TaskUtilities.CopyFolderOnDisk(folder, folderForPaths, "*.rvt;*.ifc");
                        // modify the target folder to be our new copied one.
                        folder = folderForPaths;
                        completedFiles = updater.GetAllFiles(folderForPaths);
                        remapLinkInstructions = updater.GetAllRemapInstructions(t, folder, completedFiles, folder);
                    }

                    _currentTask.AddToLog("***** Phase 1 -- Updating " + completedFiles.Length.ToString() + " models *****",true);
                    int index = 0;

                    // Each file is replaced on its own; a failure is counted and the loop moves
                    // on.
                    foreach (string file in completedFiles)
                    {
                        // The target is worked out against the current folder, which is the
                        // temporary copy when remapping.
                        string fileTarget = updater.GetFileTarget(t, folder, file);
                        log(String.Format("[{0}/{1}] Adding/Replacing {2} from {3}", ++index, completedFiles.Length, fileTarget, file));

                        if (!updater.ReplaceModel(t, _doc, file, fileTarget, remapLinkInstructions, options))
                            errorCount++;
                    }

                    t.AddToLog("***** Phase 1 Complete *****", true);

                    // The failure count goes in front of any message already set on the task.
                    if (errorCount > 0)
                        t.ErrorMessage = errorCount.ToString() + " model(s) could not be added/updated in the project. " + t.ErrorMessage;

                    //Check to see if A360 Model Update is enabled for this task
                    if (updater.getA360Update(t) != null)
                    {
                        t.AddToLog("***** Phase 2 -- Updating links *****", true);

                        string A360ErrorMessage = "";
                        // Works on the files processed in Phase 1 plus the models the updater
                        // recorded as uploaded; a positive return value is a count of failed
                        // models.
                        int updateError = updater.getA360Update(t).UpdateA360ModelLinksAndPublish(completedFiles, A360ErrorMessage, updater.UploadedModels);
                        if (updateError > 0)
                            t.ErrorMessage = t.ErrorMessage + updateError.ToString() + " model(s) could not update links and publish to BIM360. ";

                        if (!String.IsNullOrEmpty(A360ErrorMessage))
                            t.ErrorMessage += A360ErrorMessage;

                        t.AddToLog("***** Phase 2 -- Updating links Complete *****", true);
                    }

                    // cleanup temporary folder
                    if (remapLinks)
                    {
                        // This is the normal-path cleanup. The variable is reset afterwards so
                        // that the finally block does not delete the folder a second time.
                        log("Cleaning up temporary folder...");
                        UpdateRevitFile.CleanFolder(folderForPaths, t.TaskLogger);
                        folderForPaths = null;
                    }

                    // return true if no errors encountered.
                    return errorCount == 0;
                }
                // A scope other than FILE or PROJECT returns false without doing any work.
                return false;

            }
            catch (ClarityException ex)
            {
                // ClarityException carries its own error type and code, and both are copied onto
                // the task.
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
                log("Exception: " + ex.GetType().Name + ": " + ex.Message);
                log("StackTrace: " + ex.StackTrace);
                // Points the user to the Revit journal file of the application wrapper set in
                // Initialize.
                t.ErrorMessage = "An unexpected error occurred: " + ex.GetType().Name + ": " + ex.Message + ": See journal file " + _revitApp.RecordingJournalFilename + " for more information";
                return false;
            }
            finally
            {
                // A new delegate instance detaches the handler because delegates compare equal by
                // target and method.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(currentDomain_AssemblyResolve);
                // cleanup temporary folder if it was not cleaned on the normal path
                if (folderForPaths != null)
                    UpdateRevitFile.CleanFolder(folderForPaths, t.TaskLogger);
            }
        }

        /// <summary>
        /// called when an Assembly reference is not found by the runtime
        /// looks for the assembly in the Collaboration for Revit folder, then next to this assembly.
        /// </summary>
        private Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // args.Name is a full display name such as "Name, Version=..., Culture=..."; element 0
            // is the simple name.
            string[] assemblyName = args.Name.Split(',');

            string fileName;

            try
            {
                //THIS IS JUST FOR C4R!!!!! not BIM 360, different path
                fileName = Path.Combine(BIM360Utils.GetCollaborationForRevitDirectory(), assemblyName[0].Trim() + ".dll");

                _currentTask.AddToLog("C4R AssemblyResolve loading: " + fileName, false);

                if (File.Exists(fileName))
                {
                    Assembly assembly = Assembly.LoadFrom(fileName);
                    //store the loaded assembly in the dictionary
                    _loadedAssemblies[assemblyName[0].Trim().ToUpper()] = assembly;
                    return assembly;
                }
            }
            catch
            {
                // Any exception in the first lookup is swallowed, and the search falls through to
                // the plugin's own folder.
                _currentTask.AddToLog("ignore load error", false);
            }

            // The second lookup looks beside the executing assembly; what it loads is not cached.
            fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + assemblyName[0].Trim() + ".dll";
            if (File.Exists(fileName))
            {
                _currentTask.AddToLog("C4R AssemblyResolve returning " + fileName + args.Name, false);
                return Assembly.LoadFrom(fileName);
            }

            // Returning null tells the runtime that this handler could not resolve the assembly.
            return null;
        }


        public string[] GetCapabilities()
        {
            return new string[] { "UpdateRevitFileFromDisk" };
        }

        public string GetConfiguration()
        {
            try
            {
                string resource = "Telsavia.RevitTaskPlugins.UpdateRevitFileFromDisk-Config.xml";
                string output = null;
                // If the resource is missing, the stream is null and StreamReader throws; the
                // catch then returns null.
                using (StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)))
                {
                    output = sr.ReadToEnd();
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
            // Comma-separated list matching the two scopes Execute handles.
            return "FILE,PROJECT";
        }

        #endregion

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _revitApp = new DalviVia.RevitApplication(doc.Application);
            // If extraData is null, the accessor dictionary is null too.
            _projectFileAccessor = extraData?.ProjectFileAccessor;
        }

        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            // Asks the host to open the model detached and to treat the task as one that changes
            // it.
            return new OpeningOptions
            {
                ChangesTheModel = true,
                DetachModel = true
            };
        }

        private void log(string msg)
        {
            // Every message from this helper goes through AddToLog with false as the second
            // argument.
            _currentTask.AddToLog(msg, false);
        }

    }
}
