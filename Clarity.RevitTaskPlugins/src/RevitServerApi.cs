/*
 * Lists the Revit models stored under a Revit Server folder through the server's admin REST
 * service. GetAllDocumentsInProject splits an RSN path into host and folder, builds the service
 * base URL from the host and version, and hands off to recurseGetAllDocumentsInProject. That
 * method requests each folder's contents, collects sub-folders and models, and calls
 * getModelDetails once per model to learn its path. JSON responses are read as XML through
 * JsonReaderWriterFactory. Found models are appended to the caller's list, and the LogFunction
 * given to GetAllDocumentsInProject is kept in _log for all later logging by this instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Runtime.Serialization.Json;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;

namespace Telsavia.RevitTaskPlugins
{
    internal class RevitServerApi
    {
        /// <summary>
        /// Set from the log argument of GetAllDocumentsInProject; until then it is null and logInfo
        /// and logInfoNoTaskLog write nothing.
        /// </summary>
        private LogFunction _log;

        public bool EnableVerboseLoggingOfRequestApis { get; set; }

        public int RequestTimeout { get; internal set; }

        /// <summary>
        /// Only the two-argument constructor sets the token and user id; when the token is null or
        /// empty, requests go out without the ClarityUserId, MachineName and SecurityToken headers.
        /// </summary>
        private readonly string _token;
        private readonly string _revitUserId;

        /// <summary>
        /// Initializes a new instance of the <see cref="RevitServerApi"/> class.
        /// </summary>
        public RevitServerApi()
        {
            RequestTimeout = 3;
        }

        /// <summary>
        /// Extends the "RevitServerExtendedAPI" class
        /// </summary>
        /// <param name="token">The security token.</param>
        /// <param name="revitUserId">The rev it user identifier.</param>
        public RevitServerApi(string token, string revitUserId)
        {
            _token = token;
            _revitUserId = revitUserId;
        }

        /// <summary>
        /// Recursively gather all Revit Files on the folder.
        /// </summary>
        /// <param name="workingDir">The Revit Server file structure</param>
        /// <param name="version">The Revit version</param>
        /// <param name="files">The list of Revit files</param>
        /// <param name="log">The log function</param>
        /// <returns>True, if all files on the folder should be uploaded in Telsavia</returns>
        public bool GetAllDocumentsInProject(string workingDir, string version, List<string> files, LogFunction log)
        {
            try
            {
                _log = log;
                logInfo("Getting All Documents in Project " + workingDir, true);

                var re = new Regex(@"RSN://([^/]+)/(.*)", RegexOptions.IgnoreCase);
                if (!re.IsMatch(workingDir))
                {
                    throw new ApplicationException("Bad format for Revit Server Path!");
                }
                var revitServer = re.Match(workingDir).Groups[1].Value;
                var modelFolder = re.Match(workingDir).Groups[2].Value;
                // Each missing or bad piece is logged on its own before the single throw below, so
                // the log shows every reason at once.
                if (string.IsNullOrEmpty(revitServer))
                {
                    logInfo("Remote project host is not in the database!");
                }
                if (string.IsNullOrEmpty(version))
                {
                    logInfo("Remote project version is not in the database!");
                }
                double d;
                if (!double.TryParse(version, out d))
                {
                    logInfo($"Remote project version ({version}) is not numeric!");
                }

                if (string.IsNullOrEmpty(revitServer) || string.IsNullOrEmpty(version) || !double.TryParse(version, out d))
                {
                    throw new ApplicationException("Unable to initialize external Remote project datasource.  Missing REST API information.");
                }
                // The version is appended straight to the service name, so version "2022" selects
                // the RevitServerAdminRESTService2022 endpoint on the given host.
                var baseUrl = string.Format("http://{0}/RevitServerAdminRESTService{1}/AdminRESTService.svc", revitServer, version);
                // An empty folder becomes "|", used as the root; it is passed as both mainFolder
                // and folder so the recursion can tell its top-level call.
                if (string.IsNullOrWhiteSpace(modelFolder) || string.IsNullOrEmpty(modelFolder))
                {
                    modelFolder = "|";
                }
                return recurseGetAllDocumentsInProject(baseUrl, modelFolder, modelFolder /* start at root */, files);
            }
            catch (Exception exc)
            {
                // Any failure, including a web request error or a failed model lookup deep in the
                // recursion, ends the whole scan here with false; files already added stay in the
                // list.
                logInfo("Exception getting Revit Server Structure : " + workingDir + "Exception : " + exc.Message, true);
            }
            return false;
        }

        /// <summary>
        /// Logs the information.
        /// </summary>
        /// <param name="v">The v.</param>
        /// <param name="addToTaskLog">if set to <c>true</c> [add to task log].</param>
        private void logInfo(string v, bool addToTaskLog = false)
        {
            _log?.Invoke(v, addToTaskLog);
        }

        /// <summary>
        /// Logs the information no task log.
        /// </summary>
        /// <param name="v">The v.</param>
        private void logInfoNoTaskLog(string v)
        {
            _log?.Invoke(v, false);
        }

        /// <summary>
        /// A delegate used to update log file information
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">if set to <c>true</c> [y].</param>
        public delegate void LogFunction(string x, bool y);

        /// <summary>
        /// Iterates throw Revit Server file structure 
        ///  and gather all Revit files
        /// </summary>
        /// <param name="url">Revit Sever URL</param>
        /// <param name="mainFolder">Main folder</param>
        /// <param name="folder">working folder</param>
        /// <param name="files">list of files on folder</param>
        /// <returns>True, if all files on the folder should be uploaded in Telsavia</returns>
        private bool recurseGetAllDocumentsInProject(string url, string mainFolder, string folder, List<string> files)
        {
            logInfoNoTaskLog("recurseGetAllDocumentsInProject " + folder);
            // Never changed below, so every call that returns gives true; failures come back as
            // exceptions instead.
            var retValue = false; // there is no need to delete missing files
            // foldersContent counts models added from this folder only, not from its sub-folders.
            int modelCounter = 0, foldersContent = 0, modfiles = 0;

            // Paths use '|' as separator: "Projects/Tower" becomes "Projects|Tower" and is
            // requested as "Projects|Tower/Contents" under the base URL.
            string modelFolderWithSlashes = folder.Replace('/', '|');
            string modelsPath = string.Format("{0}/Contents", modelFolderWithSlashes);
            WebRequest wr = HttpWebRequest.Create(url + "/" + modelsPath);

            #region Clarity REVIT integration to read specific Revit Central Mode Path

            wr.Method = "GET";

            // Identity headers go only with a token; the user, machine and a fresh Operation-GUID
            // are sent on every request.
            if (!string.IsNullOrEmpty(_token))
            {
                wr.Headers.Add("ClarityUserId", _revitUserId);
                wr.Headers.Add("MachineName", Environment.MachineName);
                wr.Headers.Add("SecurityToken", _token);
            }

            wr.Headers.Add("User-Name", Environment.UserName);
            wr.Headers.Add("User-Machine-Name", Environment.MachineName);
            wr.Headers.Add("Operation-GUID", Guid.NewGuid().ToString());

            #endregion

            var subFolders = new List<string>();
            XmlDictionaryReaderQuotas readerQuotas = new XmlDictionaryReaderQuotas();
            // The JSON body is read as XML: object properties appear as elements of the same name,
            // so the Folders and Models arrays and each entry's Name can be found by element name.
            using (WebResponse response = wr.GetResponse())
            using (XmlDictionaryReader xmlReader = JsonReaderWriterFactory.CreateJsonReader(response.GetResponseStream(), readerQuotas))
            {

            while (xmlReader.Read())
            {
                // Inside Folders every Name element is a sub-folder, e.g. "Projects|Tower" plus
                // "Sub" gives "Projects|Tower|Sub"; reading stops at the matching end element so
                // the outer loop resumes with the next property.
                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Folders")
                {
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Folders")
                        {
                            break;
                        }

                        if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Name")
                        {
                            xmlReader.Read();
                            var content = xmlReader.ReadContentAsString();
                            subFolders.Add(folder + "|" + content);
                        }
                    }
                }
                else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Models")
                {
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Models")
                        {
                            break;
                        }

                        if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Name")
                        {
                            xmlReader.Read();
                            var m = xmlReader.Value;
                            logInfoNoTaskLog($"Examining file {modelCounter++} - {m}");
                            // now examine the model
                            string modelPath = System.IO.Path.Combine(folder.Replace("|", "\\"), m); //EDP name for getModelDetails
                            DateTime? lastModfiedDate = null;
                            string lastModifiedUser = string.Empty;
                            string modelId = string.Empty;

                            // Defaults to the bare model name; getModelDetails replaces it only
                            // when the service reports a non-empty Path.
                            string modPath = m;

                            // One extra request per model, made while the folder response is still
                            // open; an error from it propagates and stops the whole listing.
                            getModelDetails(url, modelPath,
                                ref modelId, ref lastModfiedDate,
                                ref lastModifiedUser,
                                ref modPath);

                            // Backslashes become slashes and the top-level folder is stripped,
                            // giving a path relative to where the scan began.
                            modelPath = formatModelPath(mainFolder, modPath.Replace('\\', '/'));
                            logInfoNoTaskLog("Detected new Revit Server model " + m + ".");

                            if (files == null)
                                files = new List<string>();
                            files.Add(modelPath);
                            foldersContent++;
                        }
                    }
                }
            }
            }

            // Recursion happens after the using block, so the parent response is closed first; the
            // shared files list gathers results and the return values are not used.
            foreach (var subFolder in subFolders)
            {
                recurseGetAllDocumentsInProject(url, mainFolder, subFolder, files);
            }

            // Only the top-level call (case-insensitive folder comparison) writes the empty-result
            // message; files.Count covers the whole shared list, so entries already in it before
            // the scan also suppress the message.
            if ((string.Compare(mainFolder, folder, StringComparison.InvariantCultureIgnoreCase) == 0) && files.Count == 0)
            {
                logInfo("No files/folders found to download. ");
            }
            else
            {
                if (modfiles > 0 || foldersContent > 0)
                {
                    logInfoNoTaskLog(string.Format("Folder {0} change summary: {1} added files and {2} modified files.", folder, foldersContent, modfiles));
                }
            }
            return !retValue;
        } // end recurse

        /// <summary>
        /// Removes the first ordinal occurrence of relativePath wherever it appears, then trims
        /// leading slashes. E.g. "Projects/Tower" and "Projects/Tower/Sub/A.rvt" give "Sub/A.rvt";
        /// with the root "|" nothing matches a slash path and modPath comes back unchanged.
        /// </summary>
        private string formatModelPath(string relativePath, string modPath)
        {
            string toRemove = relativePath.TrimStart('/');
            int index = modPath.IndexOf(toRemove, StringComparison.Ordinal);
            if (index <0)
            {
                return modPath;
            }
            return modPath.Remove(index, relativePath.Length).TrimStart('/');
        }

        /// <summary>
        /// Parses the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private DateTime ParseValue(string value)
        {
            // Handles the JSON date form "/Date(ms)/", milliseconds since the Unix epoch in UTC,
            // e.g. "/Date(86400000)/" is one day after the epoch. A suffix such as a time-zone
            // offset makes long.Parse throw; any other text gives DateTime.MinValue.
            if (value.StartsWith("/Date("))
            {
                value = value.Replace("/Date(", "").Replace(")/", "");
                var num = long.Parse(value);
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(num);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets the model details.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="relativePath">The relative path.</param>
        /// <param name="modelId">The model identifier.</param>
        /// <param name="lastModifiedDate">The last modified date.</param>
        /// <param name="lastModifiedUser">The last modified user.</param>
        /// <param name="modelPath">The model path.</param>
        private void getModelDetails(string url, string relativePath, ref string modelId, ref DateTime? lastModifiedDate, ref string lastModifiedUser, ref string modelPath)
        {
            // Any request or reading error other than date parsing reaches the caller unchanged.
            try
            {
                // E.g. "Projects\Tower\A.rvt" is requested as "||Projects|Tower|A.rvt/modelInfo"
                // under the base URL.
                string modelFolder = relativePath.Replace('\\', '|') + "/modelInfo";

                WebRequest wr = HttpWebRequest.Create(url + "/||" + modelFolder);
                wr.Method = "GET";

                if (!string.IsNullOrEmpty(_token))
                {
                    wr.Headers.Add("ClarityUserId", _revitUserId);
                    wr.Headers.Add("MachineName", Environment.MachineName);
                    wr.Headers.Add("SecurityToken", _token);
                }

                wr.Headers.Add("User-Name", Environment.UserName);
                wr.Headers.Add("User-Machine-Name", Environment.MachineName);
                wr.Headers.Add("Operation-GUID", Guid.NewGuid().ToString());

                XmlDictionaryReaderQuotas readerQuotas = new XmlDictionaryReaderQuotas();

                string aitpath = "";
                using (WebResponse response = wr.GetResponse())
                using (XmlDictionaryReader xmlReader = JsonReaderWriterFactory.CreateJsonReader(response.GetResponseStream(), readerQuotas))
                {
                // Each field takes the text node right after its element; if a name occurs more
                // than once, the last one wins.
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "LastModifiedBy")
                    {
                        xmlReader.Read();
                        lastModifiedUser = xmlReader.Value;
                    }

                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "DateModified")
                    {
                        xmlReader.Read();
                        var stringVal = xmlReader.ReadContentAsString();
                        // A date that fails to parse is ignored and lastModifiedDate keeps the
                        // caller's value.
                        try
                        {
                            lastModifiedDate = ParseValue(stringVal);
                        }
                        catch
                        {
                            //hope is the String.empty version 
                        }
                    }

                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "ModelGUID")
                    {
                        xmlReader.Read();
                        modelId = xmlReader.Value;
                    }

                    // Concatenates the Value of every node up to the closing Path element; element
                    // nodes have empty values, so only text contributes, and several pieces are
                    // joined with no separator.
                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Path")
                    {
                        while (xmlReader.Read())
                        {
                            if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Path")
                            {
                                break;
                            }

                            aitpath += xmlReader.Value;
                        }
                    }
                }
                }

                // An empty or missing Path leaves modelPath as the caller passed it.
                if (!string.IsNullOrEmpty(aitpath))
                {
                    modelPath = aitpath;
                } 
                
            }
            catch
            {
                throw;
            }
        }


    }
}
