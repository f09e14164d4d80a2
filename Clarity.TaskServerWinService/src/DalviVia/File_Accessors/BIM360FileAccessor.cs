/*
 * Downloads a single BIM 360 model to a local path for a task, and is exported through MEF as an
 * IProjectFileAccessor with project name "BIM360". InitializeProjectData must be called before
 * Download, because it stores the project data and builds the id validator that Download relies
 * on. Initialize only reads the verbose-logging switch. Download gets a Clarity OAuth token,
 * resolves the model id, clears any old target file, downloads through BIM360Api, and then opens
 * up permissions and attributes on the new file. Failures are returned as entries in
 * FilesDownloaded, except AccessTokenException, which is rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Dynamic;
using Clarity.BIM360Utils;
using Clarity.BIM360Utils.Models;
using Clarity.FileAccessor;
using Clarity.ProcessUtils;
using Clarity.SkyScraperApiProxy;
using Clarity.TaskServerCommon;

namespace DalviVia.File_Accessors
{
    [Export(typeof(IProjectFileAccessor))]
    [ExportMetadata("ProjectName", "BIM360")]
    class BIM360FileAccessor : IProjectFileAccessor
    {
        /// <summary>
        /// Set by InitializeProjectData, and expected to be a BIM360FileAccessorProjectData because
        /// getBIM360ProjectData casts it to that type.
        /// </summary>
        protected FileAccessorProjectData _projectData;
        private bool _enableVerboseLoggingOfRequestApis;
        /// <summary>
        /// Download can swap this for the caller's dData.Log for the length of one call, and puts
        /// the previous value back in its finally block.
        /// </summary>
        private Action<String, bool> _logFunction;
        /// <summary>
        /// Built in InitializeProjectData and used by Download without any check, so initialization
        /// has to come first.
        /// </summary>
        protected IValidateIds _fileAccessorValidateIds;
        protected string _pName = "BIM 360 Next Gen";

        public string ProductName { get { return _pName; } }
        
        public string Name { get { return "BIM360DOCS"; } }

        public bool HasServerSettings { get {return false; } }

        public string LastErrorMsg { get; set; }
        public Action<string, bool> DefaultLogFunction { get { return _logFunction; } set { _logFunction = value; } }

        public FilesDownloaded Download(DownloadData dData)
        {
            // Saved so the per-call log override is undone in finally, whether Download returns
            // normally, returns early or throws.
            var previousLogFunction = _logFunction;
            if (dData.Log != null)
                _logFunction = dData.Log;
            if(_logFunction != null)
                _logFunction(string.Format("Starting {0} download command", ProductName), false);
            FilesDownloaded downloadedFiles = new FilesDownloaded();
            try
            {
                var dt = DateTime.Now;
                string targetFolder = Path.GetDirectoryName(dData.FileTo);
                if(string.IsNullOrEmpty(targetFolder))
                    throw new ApplicationException("Unable to get target folder from file accessor " + dData.FileTo);
                
                // The log lambda reads _logFunction when it is invoked, not when it is created, so
                // token messages go to whatever log is current during this call.
                var oAuthTokenManager = new Clarity.TaskServerCommon.OAuthTokenAccess(_projectData.Server, (m) => _logFunction?.Invoke(m, false), _projectData.ClarityProjectId);
                if(oAuthTokenManager == null)
                    throw new ApplicationException("Error accessing Clarity oAuth Api.");
                var cToken = oAuthTokenManager.GetAuthToken();
                if(!cToken.Success)
                    throw new ApplicationException("No BIM360 token in database.");
                var dl = new BIM360Api(oAuthTokenManager);
                dl.DefaultLogFunction = _logFunction;
                dl.EnableVerboseLoggingOfRequestApis = _enableVerboseLoggingOfRequestApis;
                if(!dl.Token.IsValid)
                    throw new ApplicationException("No valid oAuth token for BIM360 Api!");
                // FileFrom is only a fallback. Whenever project data is present, its ModelId
                // replaces it.
                string urn = dData.FileFrom; 
                if(_projectData != null)
                {
                    var mData = getBIM360ProjectData();
                    urn = mData.ModelId;
                }
                if(string.IsNullOrEmpty(urn))
                    throw new ApplicationException("Unable to get model Id from inputted extra information in file accessor!");
                // The value returned by the validator, not the raw id, is what gets downloaded.
                urn = _fileAccessorValidateIds.ValidateModelUrn(urn, true);
                string tryDownloadTo = Path.Combine(targetFolder, Path.GetFileName(dData.FileTo));
                if (!Directory.Exists(targetFolder))
                    Directory.CreateDirectory(targetFolder);
                // A delete that fails is only logged. The download still goes ahead and writes to
                // the same path.
                if(File.Exists(tryDownloadTo))
                {
                    dData.Log?.Invoke("Cleaning up existing target: " + tryDownloadTo, false);
                    try
                    {
                        File.Delete(tryDownloadTo);
                    }
                    catch(Exception ex)
                    {
                        dData.Log?.Invoke("Unable to delete existing model: " + tryDownloadTo + " Exception: " + ex.ToString(), false);
                    }
                }
                Tuple<bool,String> result = dl.GetDownloadUtil().DownloadItem(_projectData.PlatFormProjectId, null, urn, tryDownloadTo, default(BIM360Download.UnzipOptions), "");
                // Success is judged by whether the file exists afterwards, not by result.Item1. On
                // failure result.Item2 is logged and the returned collection stays empty rather
                // than holding a failed entry.
                if (File.Exists(tryDownloadTo))
                {
                    setWriteableAfterDownload(tryDownloadTo);
                    downloadedFiles.Add(tryDownloadTo, true);
                }
                else
                {
                    _logFunction("File: " + Path.GetFileName(dData.FileTo) + " did not download correctly! " + result.Item2, true);
                    return downloadedFiles;
                }
                var tt = DateTime.Now - dt;
                _logFunction?.Invoke("Download completed", false);
            }
            catch (AggregateException ex)
            {
                // The target is recorded as failed, and each inner exception is logged on its own
                // line so the real causes are visible.
                downloadedFiles.Add(dData.FileTo, false);
                _logFunction?.Invoke("Failed to download BIM360 document:  " + Path.GetFileName(dData.FileFrom) + " to folder " + dData.FileTo + "."+ ex.GetType().Name + ": " + ex.Message, true);
                foreach(var iEx in ex.InnerExceptions)
                {
                    _logFunction?.Invoke("  ==> Inner Exception: " + iEx.GetType().Name + ": " + iEx.Message, true);
                }
                _logFunction?.Invoke("StackTrace: " + ex.StackTrace, false);
                return downloadedFiles;
            }
            catch (AccessTokenException ex)
            {
                // Token problems are passed up to the caller instead of being recorded as a failed
                // file.
                throw ex;
            }
            catch (Exception ex)
            {
                downloadedFiles.Add(dData.FileTo, false);
                if(_logFunction != null)
                    _logFunction("Failed to download BIM360 document:  " + Path.GetFileName(dData.FileFrom) + " to folder " + dData.FileTo + ".." + ex.GetType().Name + ": " + ex.Message, true);
                if(_logFunction != null)
                    _logFunction("StackTrace: " + ex.StackTrace, false);
                return downloadedFiles;
            }
            finally
            {
                _logFunction = previousLogFunction;
            }
            return downloadedFiles;
        }

        private BIM360FileAccessorProjectData getBIM360ProjectData()
        {
            // A direct cast throws InvalidCastException for any other project data type. The null
            // check only catches an unset _projectData.
            var pData = (BIM360FileAccessorProjectData)_projectData;
            if(pData == null)
                throw new ApplicationException("Invalid BIM360 Project data object!");
            return pData;
        }

        private bool removeReadOnly(string filename)
        {
            if (!File.Exists(filename))
                return false;
            try
            {
                var fAtt = File.GetAttributes(filename);
                // If the Normal flag is already set, there is nothing to change and the method
                // reports success.
                if (fAtt.HasFlag(FileAttributes.Normal))
                    return true;
                File.SetAttributes(filename, FileAttributes.Normal);
                return true;
            }
            catch (Exception ex)
            {
                if (_logFunction != null)
                    _logFunction("Unable to set File Attributes to 'Normal' " + ex.GetType().Name + ": " + ex.Message, false);
            }
            return false;
        }

        /// <summary>
        /// The permission grant is wrapped separately, so if it fails, clearing read-only still
        /// runs. The outer catch handles anything that escapes.
        /// </summary>
        private void setWriteableAfterDownload(string newLocation)
        {
            try
            {
                try
                {
                    // WorldSid resolves to the Everyone group, so any account running the later
                    // task steps can use the file.
                    var securityId = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null); //refers to local authority's "everyone"
                    GrantAccessToSecurableObjects.GrantSidAccessToFileObject(newLocation, securityId.ToString(), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
                }
                catch (Exception ex)
                {
                    _logFunction?.Invoke(String.Format("Unable to give EVERYONE ({0}) access to path {1} needed for tasks. Details: {2}", System.Security.Principal.WellKnownSidType.WorldSid, newLocation, ex.Message), false);
                }
                removeReadOnly(newLocation);
            }
            catch (Exception ex)
            {
                if (_logFunction != null)
                    _logFunction("Unable to set file attributes to normal for downloaded file: " + newLocation + " : " + ex.GetType().Name + ": " +ex.Message, false);
            }
        }

        public bool InitializeProjectData(FileAccessorProjectData d)
        {
            var bim360Data = (BIM360FileAccessorProjectData)d;
            _projectData = bim360Data;
            // The validator is built from the project lookup for this platform project id and
            // region, and Download uses it to check model ids.
            _fileAccessorValidateIds = new IdtoUrnValidator(BIM360ProjectLookup.Get(d.PlatFormProjectId, bim360Data.Region));
            return true;
        }

        public bool Initialize(IDictionary<string, string> settings)
        {
            // Only the value "true", in any letter case, turns verbose logging on, and any other
            // value turns it off. If the key is absent, the previous setting is kept.
            if (settings.Keys.Contains("EnableVerboseLoggingOfRequestApis"))
            {
                var val = settings.First(x => x.Key == "EnableVerboseLoggingOfRequestApis").Value;
                _enableVerboseLoggingOfRequestApis = val.ToLower() == "true" ? true : false;
            }
            if (_logFunction != null)
                _logFunction("EnableVerboseLoggingOfRequestApis: " + _enableVerboseLoggingOfRequestApis, false);
            return true;
        }

        /// <summary>
        /// There is nothing to check up front, so this always reports ready.
        /// </summary>
        public bool TestReady()
        {
            return true;
        }
    }
}
