/*
 * Downloads one model from the BIM 360 cloud into a local file for a task and reports the result
 * as a FilesDownloaded list. Download finds the project through a per-accessor project cache,
 * takes the model id from the project data (or from the source path when there is none), turns it
 * into a URN and asks the API's download utility to write the file. The API client, its OAuth
 * token and the id validator are created lazily and kept in fields. They are rebuilt only when the
 * Clarity or platform project they were made for changes. The log function passed with a download
 * is kept in a field only for that call and cleared afterwards.
 */
using Telsavia.PluginAPI;
using Clarity.BIM360Utils;
using Clarity.BIM360Utils.Cache;
using Clarity.BIM360Utils.Models;
using Clarity.FileAccessor;
using Clarity.OAuth;
using Clarity.SkyScraperApiProxy;
using Clarity.SysUtils;
using Clarity.TaskServerCommon;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

namespace File_Accessors
{
    // ****************************************
    // BIM360 ACCESSOR
    // ****************************************
    [Export(typeof(IProjectFileAccessor))]
    [ExportMetadata("ProjectName", "BIM360")]
    internal class BIM360FileAccessor : FileAccessorBase, IProjectFileAccessor
    {
        /// <summary>
        /// Display name copied into _productName by Initialize() and used in the log messages of a
        /// download.
        /// </summary>
        protected String _pName = "BIM 360 Next Gen";
        private OAuthTokenAccess _oAuthTokenAccess = null;
        private BIM360Api _bim360Api = null;
        /// <summary>
        /// Folder of the current download's target file, set at the start of each Download.
        /// </summary>
        private String _targetFolder;
        private Boolean _enableVerboseLoggingOfRequestApis = false;
        /// <summary>
        /// Projects already built, looked up by platform project id so that repeated downloads from
        /// one project reuse the same BIM360Project.
        /// </summary>
        private BIM360ProjectCache _projectCache = new BIM360ProjectCache();
        /// <summary>
        /// Clarity project id the current _bim360Api and _folderUtil were made for; bim360Api() and
        /// getFolderUtil() compare it with the project data to decide whether to rebuild.
        /// </summary>
        private String _currentClarityProjectId = "";
        protected IValidateIds _fileAccessorValidateIds = null;
        /// <summary>
        /// Key the cached validator was built for, in the form "&lt;platform project
        /// id&gt;|&lt;region&gt;", e.g. "p1|US".
        /// </summary>
        private String _validatorProjectKey = null;

        private BIM360Folders _folderUtil = null;

        public BIM360FileAccessor()
        {
            // Sets the names the accessor reports before any settings are applied.
            Initialize();
        }

        #region IProjectFileAccessor
        // *************************************
        public Boolean Initialize()
        {
            _name = "BIM360DOCS";
            _productName = _pName;
            return true;
        }

        public Boolean Initialize(IDictionary<String, String> settings)
        {
            // The key is optional: when it is absent the flag keeps its current value (false
            // unless set before). The value is compared in lower case, so "True" and "TRUE" both
            // enable it, and anything else disables it.
            if (settings.Keys.Contains("EnableVerboseLoggingOfRequestApis"))
            {
                _enableVerboseLoggingOfRequestApis = settings.First(x => x.Key == "EnableVerboseLoggingOfRequestApis").Value.ToLower() == "true";
            }
            log("EnableVerboseLoggingOfRequestApis: " + _enableVerboseLoggingOfRequestApis.ToString(), false);
            return true;
        }

        public Boolean TestReady()
        {
            return true;
        }

        public Boolean TestReady2()
        {
            return false;
        }

        public Clarity.FileAccessor.FilesDownloaded Download(Clarity.FileAccessor.DownloadData dData)
        {
            // The caller's log function replaces _logFunction only for this call; the finally
            // block clears it, so later calls log with their own function.
            if (dData.Log != null) { _logFunction = dData.Log; }

            log(String.Format( "Starting {0} download command", _productName));

            Clarity.FileAccessor.FilesDownloaded retVal = new Clarity.FileAccessor.FilesDownloaded();
            try
            {
                DateTime t1 = DateTime.Now;

                _targetFolder = Path.GetDirectoryName(dData.FileTo);
                if (String.IsNullOrEmpty(_targetFolder)) { throw new ApplicationException("Unable to get target folder from file accessor " + dData.FileTo); }

                // Runs before the model id is read: on a cache miss this builds the API client and
                // token, and a token failure ends the download here with an AccessTokenException.
                BIM360Project proj = getBIM360Project();

                string modelToDownload = dData.FileFrom; 
                // Project data, when present, wins over dData.FileFrom as the source of the model
                // id.
                if (_projectData != null)
                {
                    modelToDownload = getBIM360ProjectData().ModelId;
                }

                if (string.IsNullOrEmpty(modelToDownload))
                {
                    throw new ApplicationException(
                        "Unable to get model information from inputted extra information in file accessor!");
                }

                // The validator is built for the project's platform id and region and cached by
                // that pair, so ids are checked against the project being downloaded from.
                modelToDownload = getIdValidator().ValidateModelUrn(modelToDownload, true);

                var localFilePath = Path.Combine(_targetFolder, Path.GetFileName(dData.FileTo));

                if (!Directory.Exists(_targetFolder)) { Directory.CreateDirectory(_targetFolder); }

                // An existing file is removed first, so the File.Exists check after the download
                // cannot pass on a stale copy; a failed delete is only logged, and the download
                // still goes ahead.
                if (File.Exists(localFilePath)) 
                {
                    dData.Log?.Invoke("Cleaning up existing target: " + localFilePath, false);
                    try {File.Delete(localFilePath);} catch(Exception e) { dData.Log?.Invoke("Unable to delete existing model: " + localFilePath + " Exception: " + e.ToString(), false); } 
                }

                Tuple<bool, string> resultr = bim360Api().GetDownloadUtil().DownloadItem(proj.GetID(), proj.GetAsApiProject().Scopes, modelToDownload, localFilePath);

                // Success needs both the API's flag and the file on disk. On failure the message
                // from the API (or UNKNOWN) is logged as an error and the result is returned
                // without an entry for this file.
                if (resultr.Item1 && File.Exists(localFilePath))
                {
                    retVal.Add(localFilePath, true);
                }
                else
                {
                    log("File " + Path.GetFileName(dData.FileTo) + " did not download correctly! " + (!String.IsNullOrEmpty(resultr.Item2) ? resultr.Item2 : "UNKNOWN"), true, true);
                    return retVal;
                }    

                TimeSpan ts = DateTime.Now - t1;
                log("Download completed" + TimeSpanForHumans.ShowTimespan(ts));
            }

            catch (AggregateException ag)
            {
                // The target path is recorded as failed, and each inner exception is logged on its
                // own line.
                retVal.Add(dData.FileTo, false);
                log("Failed to download  " + _productName + "  document:  " + Path.GetFileName(dData.FileFrom) +
                    " to folder " + dData.FileTo + "." + ag.GetType().Name + ": " + ag.Message, true, true);
                foreach (Exception a in ag.InnerExceptions)
                {
                    log("  ==> Inner Exception: " + a.GetType().Name + ": " + a.Message, true, true);
                }
                log("StackTrace: " + ag.StackTrace, false);
                return retVal;
            }
            catch (AccessTokenException at) { throw at; } //for the task to see and create a LARGE error response
            catch (Exception e)
            {
                retVal.Add(dData.FileTo, false);

                log("Failed to download  " + _productName + "  document:  " + Path.GetFileName(dData.FileFrom) +
                    " to folder " + dData.FileTo + ".." + e.GetType().Name + ": " + e.Message, true, true);

                log("StackTrace: " + e.StackTrace, false);
                return retVal;
            }
            finally
            {
                _logFunction = null;
            }
            return retVal;
        }
      
#endregion

        #region protected helpers

        private void initBIM360ApiAndToken()
        {
            String server = "";
            // The server comes from the accessor's extra information; without it no token can be
            // requested.
            if (!getServer(ref server)) { throw new ApplicationException("Unable to get server information from inputted extra information in file accessor!"); }

            _oAuthTokenAccess = new OAuthTokenAccess(server, log, _projectData.ClarityProjectId);
            if (_oAuthTokenAccess == null) { throw new AccessTokenException("Error accessing Clarity oAuth Api."); }

            var tokenResult = _oAuthTokenAccess.GetAuthToken();

            if (!tokenResult.Success)
            {
                throw new AccessTokenException("Error accessing Clarity oAuth Saved token.");
            }

            // The verbose flag and the current log function are copied into the API, so its
            // requests log through the caller of the running download.
            _bim360Api = new BIM360Api(_oAuthTokenAccess);
            _bim360Api.EnableVerboseLoggingOfRequestApis = _enableVerboseLoggingOfRequestApis;
            _bim360Api.DefaultLogFunction = _logFunction; //make options get passed down to api connection

            if (!_bim360Api.Token.IsValid) { throw new AccessTokenException("No valid oAuth token for BIM360 Api!"); }
            // Recorded last, so the pair is marked current only after the token checks above have
            // passed; if any check throws, the next bim360Api() call tries again.
            _currentClarityProjectId = _projectData.ClarityProjectId;
        }

        private IValidateIds getIdValidator()
        {
            String key = _projectData.PlatFormProjectId + "|" + getBIM360ProjectData().Region;
            // Example: a previous call for "p1|US" is reused while the project stays p1 in US; a
            // change of project or region builds a new validator.
            if (_fileAccessorValidateIds != null && key == _validatorProjectKey) { return _fileAccessorValidateIds; }
            _fileAccessorValidateIds = new IdtoUrnValidator(BIM360ProjectLookup.Get(_projectData.PlatFormProjectId, getBIM360ProjectData().Region));
            _validatorProjectKey = key;
            return _fileAccessorValidateIds;
        }

        private BIM360FileAccessorProjectData getBIM360ProjectData()
        {
            BIM360FileAccessorProjectData retVal = (BIM360FileAccessorProjectData)_projectData;
            if (retVal == null) { throw new ApplicationException("Invalid BIM360 Project data object!"); }
            return retVal;
        }

        private BIM360ProjectDetails getBIM360ProjectDetails()
        {
            BIM360FileAccessorProjectData p = getBIM360ProjectData();
            if (p == null) { throw new ApplicationException("Invalid BIM360 Project data object!"); }
            // The hub type is fixed to the BIM 360 project type, and the lookup info is resolved
            // from the platform project id and region.
            return new BIM360ProjectDetails()
            {
                HubId = p.HubId,
                ProjLookupInfo = BIM360ProjectLookup.Get(p.PlatFormProjectId, p.Region),
                Name = p.Project,
                HubName = p.HubName,
                HubType = "projects:autodesk.bim360:Project"
            };
        }
        /// <summary>
        /// Returns the cached project for the platform project id, or builds one with the current
        /// API client and adds it to the cache so the next call finds it.
        /// </summary>
        private BIM360Project getBIM360Project()
        {
            // get cached or get and cache
            if (_projectCache != null)
            {
                BIM360Project cachedProject = _projectCache.Get(_projectData.PlatFormProjectId);
                if (cachedProject != null) return cachedProject;
            }
            else
            {
                _projectCache = new BIM360ProjectCache();
            }

            BIM360Project retVal = new BIM360Project(getBIM360ProjectDetails(), bim360Api(), _projectCache, (msg) => log(msg));
            _projectCache.Add(retVal);
            return retVal;
        }

        private BIM360Folders getFolderUtil()
        {
            // Same reuse rule as bim360Api(): an empty Clarity project id, or a different one from
            // the last initialization, fetches a new folder utility.
            if (_folderUtil != null && !String.IsNullOrEmpty(_projectData.ClarityProjectId) && _projectData.ClarityProjectId == _currentClarityProjectId)
            { return _folderUtil; }
            _folderUtil = bim360Api().GetFolderUtil();
            return _folderUtil;
        }


        private BIM360Api bim360Api()
        {
            // An empty Clarity project id never matches, so every call then starts a new token
            // request and client.
            if (_bim360Api != null && !String.IsNullOrEmpty(_projectData.ClarityProjectId) && _projectData.ClarityProjectId == _currentClarityProjectId)
            { return _bim360Api; }
            initBIM360ApiAndToken();
            return _bim360Api;
        }

        #endregion

    }
}
