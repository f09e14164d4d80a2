using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Telsavia.PluginAPI;
using Clarity.FileAccessor;
using DalviVia;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;

namespace Telsavia.RevitTaskPlugins
{
    internal class RevitProjectTaskOpenUtils
    {
        public Clarity.FileAccessor.FilesDownloaded FilesDownloaded { get { return _filesDownloaded; } }

        public string NewPath { get; set; }

        private Clarity.FileAccessor.FilesDownloaded _filesDownloaded = new Clarity.FileAccessor.FilesDownloaded();

        private readonly Telsavia.PluginAPI.Task _t;

        /// <summary>
        /// Constructor for the Open Utils Task
        /// </summary>
        /// <param name="t">The task object</param>
        /// <param name="app">the revit Application System object.</param>
        /// <param name="projectFileAccessor">The prooject filed accessor object(s)</param>
        public RevitProjectTaskOpenUtils(Telsavia.PluginAPI.Task t, Autodesk.Revit.ApplicationServices.Application app, System.Collections.Generic.IDictionary<string, Clarity.FileAccessor.IProjectFileAccessor> projectFileAccessor)
        {
            _t = t;
            _projectFileAccessor = projectFileAccessor;
            _app = app;
        }

        private System.Collections.Generic.IDictionary<string, Clarity.FileAccessor.IProjectFileAccessor> _projectFileAccessor = null;

        private Autodesk.Revit.ApplicationServices.Application _app = null;

        /// <summary>
        /// Open a Revit Project and return the document object
        /// </summary>
        /// <returns></returns>
        public Autodesk.Revit.DB.Document Open(Telsavia.RevitTaskPlugins.ProjectTaskModelTargetEx file, string outputFolder)
        {
            var useMakeLocal = true;   // create a copy of the model
            NewPath = string.Empty;
            var isBim360Document = 1;
            var isDocument = false;
            
            var msgDownloadedLabel = "Downloaded";

            if (isBim360Document == 0 || file.NeedsDownload(_t) )
            {
                isDocument = true;
                //If is a BIM360 Doc, the MSG should be slightly different:
                msgDownloadedLabel = Telsavia.PluginAPI.TaskExtension.IsBIM360DocTarget(_t) ? "BIM360 Downloaded" : _t.TargetType + " Downloaded";
              
                NewPath = FileAccessorTaskUtils.GetFileAccessorUtils(_t, _projectFileAccessor, _app.VersionNumber).CopyFile(file, ref _filesDownloaded, outputFolder, false, false);   
            }
            else
            {
                //If is a BIM360 Doc, the MSG should be slightly different:
                if (Telsavia.PluginAPI.TaskExtension.IsBIM360DocTarget(_t))
                {
                    msgDownloadedLabel = "BIM360 Live";
                }
                useMakeLocal = false;
            }
            
            _t.AddToLog($"Opening File: ({msgDownloadedLabel }){file.Name}", true);

            var docMPath = DalviVia.BIM360ModelPathUtils.GetModelPath(
                _t,
                new DalviVia.BIM360ModelPathUtils.ModelDownloadDetails
                {
                    Path = NewPath,
                    ModelGuid = file.Guid,
                    ProjectGuid = "",
                    Region = _t.GetParameterValue("CLARITY.BIM360REGION", "US")
                },
                _app.LoginUserId,
                !isDocument
            );

            Action<string> logger = (msg) => _t.AddToLog(msg, false);
            if (_filesDownloaded.Count > 1)
            {
                logger = (msg) => { };
            }
            WorkSharingUtilsExt ospts = null;
            var worksetsString = "";   // default worksets to empty
            worksetsString = TaskParameterUtilities.GetTaskParameterValue(_t, "WORKSETS", worksetsString);
            if (isBim360Document == 1)
            {
                // Work around for Issue 2044 - Always open to the last version on BIM360 and don't attempt to preserve
                // the version the model was in when the task ran
                _t.AddToLog("Overriding model open options for BIM360 live document...", false);
                var wsm =
                    DistributedTasksFactory.GetWorksetManager(_t.Server,
                        TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer);
                if (wsm == null)
                {
                    throw new SystemException("Unable to get the WorksetManager for " + _t.Server);
                }

                ospts = new WorkSharingUtilsExt(
                    wsm.GetWorksets(TaskParameterUtilities.GetTaskParameterValue(_t, "Clarity.ProjectExternalID"), System.IO.Path.GetFileName(file.Name)),
                    worksetsString, logger
                );
            }
            else
            {
                ospts = new WorkSharingUtilsExt(docMPath, worksetsString, logger);
            }

            var openOpts = RevitOpenUtils.GetRevitOpenOptionsForTask(ospts, false, useMakeLocal);
            _t.AddToLog("Opening with OpenAndActivate instead of just Open...", false);
            var uidoc = new UIApplication(_app).OpenAndActivateDocument(docMPath, openOpts, false);
            if (uidoc == null)
            {
                throw new Telsavia.PluginAPI.ClarityException("Unable to open BIM360 document " + file.Name,
                    Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.FileOpenError,
                    Telsavia.PluginAPI.Task.TargetErrorType.Project);
            }
            var v35Model = uidoc.Document;
            if (v35Model == null)
            {
                throw new Telsavia.PluginAPI.ClarityException("Unable to open BIM360 document " + file.Name,
                    Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.FileOpenError,
                    Telsavia.PluginAPI.Task.TargetErrorType.Project);
            }

            return v35Model;
        }

        /// <summary>
        /// Revit BUG - you MUST open the new doc, make it active, and THEN close at least ONE of the others or new doc becomes inactive(!)
        /// </summary>
        /// <param name="current">The document to close</param>
        /// <param name="originalDoc">The original document to reload</param>
        /// <param name="lookForStart">Look for a "start" document when the original cannot be found</param>
        public void CloseAndResetDocumentToOriginal(Autodesk.Revit.DB.Document current, Autodesk.Revit.DB.Document originalDoc, bool lookForStart = true)
        {
            try
            {
                _app.WriteJournalComment("Reloading/Closing Process...", false);
                string orgFilePath = null;
                string origFileName = null;

                //need the original task file, might be a "start.rfa" file
                if (originalDoc != null && originalDoc.IsValidObject)
                {
                    origFileName = originalDoc.PathName;
                }
                foreach (Document d in _app.Documents)
                {
                    if (!string.IsNullOrEmpty(origFileName) && d.PathName.ToUpper() == origFileName.ToUpper())
                    {
                        orgFilePath = origFileName;
                    }
                }
                //try looking with start
                if (orgFilePath == null && lookForStart)
                {
                    foreach (Document d in _app.Documents)
                    {
                        if (d.PathName.ToUpper().Contains("START"))
                        {
                            orgFilePath = d.PathName;
                        }
                    }
                }
                //still nothing!
                if (orgFilePath == null)
                {
                    throw new System.ApplicationException(
                        "Cannot determine the original model to reload from the documents in memory?");
                }
                _app.WriteJournalComment("Reloading original document: " + orgFilePath, false);

                new Autodesk.Revit.UI.UIApplication(_app).OpenAndActivateDocument(orgFilePath);
                _app.WriteJournalComment("Reload/activate complete?", false);

                _app.WriteJournalComment("Now closing the current document: " + current.Title, false);
                // close the current hogging doc
                try
                {
                    current.Close(false);
                }
                catch
                {
                }
            }
            catch (System.Exception exc)
            {
                _app.WriteJournalComment( 
                    "An error occurred while trying to reset the active document: "
                    + exc.GetType().Name + ": " + exc.Message, false);
            }

        }


    }
}
