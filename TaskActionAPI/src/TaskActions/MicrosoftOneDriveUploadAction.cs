/*
 * Uploads a task's output files into a OneDrive or SharePoint folder through Microsoft Graph, and
 * answers folder-browsing queries against the same service. Execute and TestConfiguration both go
 * through Initialize. It reads the target folder from the action parameters, fetches the OAuth
 * token and refreshes it if needed, then resolves the folder to a drive id and an item id kept in
 * _folderDetails. The upload methods read that dictionary and _oauthToken, so Initialize must
 * succeed before any upload. Files up to MAX_CHUNK bytes go up in one PUT, and larger ones go
 * through an upload session in ranged chunks; ExecuteMethod serves the browse calls as JSON text,
 * with the same token checks but without Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using TaskActionAPI;
using System.Web;
using System.Configuration;
 
namespace TaskActions 
{
    /// <summary>
    /// Keeps per-call state in instance fields that Initialize, GetOAuthUser and ExecuteMethod
    /// overwrite. Every Graph request goes through RestHelper with an Authorization header built
    /// from whatever token is held at that moment.
    /// </summary>
    public class MicrosoftOneDriveUploadAction : ITaskActionProcessor 
    {
        /// <summary>
        /// https://docs.microsoft.com/en-us/onedrive/developer/rest-api/api/driveitem_put_content?view=odsp-graph-online
        /// </summary>
        #region constants
        // The file size limit for folder upload endpoint is 4 MB
        // https://docs.microsoft.com/en-us/onedrive/developer/rest-api/api/driveitem_put_content?view=odsp-graph-online#http-request
        private const int MAX_CHUNK = 320 * 1024 * 12;
        #endregion
 
        /// <summary>
        /// Base address for every Graph call except chunk PUTs; it comes from the
        /// MicrosoftGraphApiBaseUrl app setting and falls back to the public Graph host when the
        /// setting is absent.
        /// </summary>
        RestClient _graphAPIClient = new RestClient(ConfigurationManager.AppSettings["MicrosoftGraphApiBaseUrl"] ?? "https://graph.microsoft.com");
 
        /// <summary>
        /// Current token for the project; it is replaced on each lookup and may be swapped by
        /// ValidationOauthToken, so headers are built from it at request time rather than cached.
        /// </summary>
        TaskActionAPI.Token _oauthToken = null;

        /// <summary>
        /// Holds "driveId" and "folderId" of the resolved target folder; it is null until
        /// GetFolderDetails succeeds, and both upload methods index it directly.
        /// </summary>
        Dictionary<string, string> _folderDetails;
        /// <summary>
        /// Normalised by GetConfiguration: a share URL is kept as given, while a relative path has
        /// backslashes turned into slashes and its edge slashes and spaces removed.
        /// </summary>
        string _folderPath;
        /// <summary>
        /// True when the configured folder is an absolute http or https URL; it picks the shares
        /// endpoint over the root-relative path lookup.
        /// </summary>
        bool _isFolderPathShareURL;
        #region ITaskActionProcessor Methods
        
		public string GetName() 
        {
            return "Microsoft OneDrive Upload";
        }
 
        public string GetDisplayName() 
        {
            return GetName();
        }
 
        public bool GetIsSynchronous(TaskActionConfig actionConfig) 
        {
            return false;
        }
 
        public string GetOAuthUser(TaskActionConfig actionConfig) 
        {
            // Fetching the token here also leaves it in _oauthToken, and an empty string means no
            // token is stored for the project.
            _oauthToken = actionConfig.GetToken("MicrosoftOffice365", actionConfig.CurrentProjectId);
            if (_oauthToken != null)
            {
                return _oauthToken.AuthenticatedBy;
            }

            return string.Empty;
        }
 
        public bool TestConfiguration(TaskActionConfig action, out string message) 
        {
            StringBuilder log = new StringBuilder();
            // A configuration test runs the full Initialize, so it makes live Graph calls and
            // leaves the folder fields set as a side effect.
            var result = Initialize(log, action);
            message = log.ToString();

            return result;
        }
 
        public bool Execute(TaskActionConfig action, Task t, out string message) 
        {
            StringBuilder log = new StringBuilder();

            // When Initialize fails, no file is touched and only its log is returned.
            if (Initialize(log, action))
            {
                // Starts true and only ever flips to false, so one failed file makes the whole run
                // report failure while the remaining files are still attempted.
                bool allUploaded = true;
                foreach (string filePath in t.OutputFiles) 
                {
                    FileInfo fileInf = new FileInfo(filePath); 
                    try 
                    {
                        // file over 4mb use chunk upload
                        if (fileInf.Length > MAX_CHUNK)
                        {
                            // The call comes before && on purpose: with the old flag on the left,
                            // a previous failure would short-circuit and skip this upload.
                            // MAX_CHUNK is 320 KiB times 12, that is 3,932,160 bytes, so a
                            // 3,932,160-byte file goes the simple way and one byte more goes
                            // chunked.
                            allUploaded = UploadChunked(log, fileInf) && allUploaded;
                        }
                        //Simple upload
                        else
                        {
                            // UploadSimple signals failure by throwing rather than by its return
                            // value, so the catch below is what marks this file as failed.
                            UploadSimple(log, fileInf);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception from either upload path, including a failed chunk PUT, is
                        // logged with the file's full path and does not stop the loop.
                        log.AppendLine("Error Uploading file: " + fileInf.FullName + ": " + e.Message);
                        allUploaded = false;
                    }
                }

                message = log.ToString();
                return allUploaded;
            }
            message = log.ToString();
            return false;
        }

        /// <summary>
        /// Subscribable Methods
        /// </summary>
        public string ExecuteMethod(TaskActionConfig actionConfig, string methodName, out string log)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // The browse methods repeat Initialize's token checks themselves but throw instead of
            // logging, because the caller expects a result string rather than a pass or fail flag.
            _oauthToken = actionConfig.GetToken("MicrosoftOffice365", actionConfig.CurrentProjectId);

            if (_oauthToken == null)
            {
                throw new Exception("You must authenticate Clarity with OneDrive.");
            }
            stringBuilder.AppendLine("Checking OneDrive Authenticated by " + _oauthToken.AuthenticatedBy);

            if (_oauthToken.IsInvalid)
            {
                throw new Exception("Your OneDrive access token has become invalid. A Clarity Administrator must re-authorize on the Server Settings/OAuth page.");
            }

            // May replace the token with a freshly fetched one when it expires within ten minutes.
            ValidationOauthToken(actionConfig);

            // The method name is matched case-insensitively, so "GetRootFolders" and
            // "getrootfolders" take the same branch.
            switch (methodName.ToLower())
            {
                case "getsharedfolder":
                    {
                        if (!actionConfig.Parameters.ContainsKey("folderPath"))
                        {
                            throw new Exception("Missing parameter folderPath which is required for retrieving shared folders");
                        }

                        // Returns the driveItem JSON for the share link, or an empty string when
                        // the lookup or parsing failed, with the reason left in the log.
                        JObject folderObj = GetSharedFolder(actionConfig.Parameters["folderPath"], stringBuilder);
                        log = stringBuilder.ToString();
                        if (folderObj != null)
                        {
                            return folderObj.ToString();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                case "getrootfolders":
                    {
                        JArray folderArray = GetRootFolders(stringBuilder);
                        log = stringBuilder.ToString();
                        if (folderArray != null)
                        {
                            return folderArray.ToString();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                case "getfolderchildren":
                    {
                        if (!actionConfig.Parameters.ContainsKey("folderId"))
                        {
                            throw new Exception("Missing parameter folderId which is required for retrieving shared folders");
                        }
                        // The id is put straight into the /me/drive/items path, so it must be an
                        // item id from the signed-in user's own drive.
                        JArray folderArray = GetFolderChildren(actionConfig.Parameters["folderId"], stringBuilder);
                        log = stringBuilder.ToString();
                        if (folderArray != null)
                        {
                            return folderArray.ToString();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                case "getallchildfolders":
                    {
                        IList<string> folderList = new List<string>();
                        string folderPath = actionConfig.Parameters["folderPath"];

                        // The flag is compared with the exact text "True", so "true" or "1"
                        // selects the relative-path branch.
                        bool isShareURL = actionConfig.Parameters["isUrl"].ToString() == "True";

                        if (isShareURL)
                        { 
                            // Both walks fill the same list object and return it; the result is
                            // serialised as a JSON array of strings such as "/Docs/Reports".
                            folderList = GetSharedFolderWithChildren(folderPath, folderList, stringBuilder);
                        }
                        else
                        {
                            folderList = GetRelativeFolderWithChildren(folderPath, folderList, stringBuilder);
                        }
                        log = stringBuilder.ToString();
                        if (folderList != null)
                        {
                            return JsonConvert.SerializeObject(folderList);
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                // The log is captured before throwing, although the exception carries only the
                // unknown method name.
                default:
                    log = stringBuilder.ToString();
                    throw new Exception("Unable to retrieve action method: " + methodName);
            }
        }
        #endregion

        #region Clarity Uploader Methods
        /// <summary>
        /// Checks run in a fixed order: configuration, non-empty folder, rejection of Teams links,
        /// token present, token not marked invalid, refresh, then the Graph lookup. Each failure
        /// writes one reason to the log and returns false before any later network call, and a true
        /// result guarantees _folderDetails is set.
        /// </summary>
        private bool Initialize(StringBuilder log, TaskActionConfig action)
        {
            if (!GetConfiguration(action))
            {
                log.AppendLine("A valid configuration cannot be found.");
                return false;
            }
            if (string.IsNullOrEmpty(_folderPath))
            {
                log.AppendLine("You must specify a shared folder."); 
                return false;
            }
            // The check is case-insensitive because the path is lowered first; only the SharePoint
            // form of such a link can be resolved by the lookups below.
            if (_folderPath.ToLower().Contains("//teams.microsoft.com/"))
            {
                log.AppendLine("Microsoft Teams links are not supported. Please use the SharePoint link.");
                return false;
            }

            _oauthToken = action.GetToken("MicrosoftOffice365", action.CurrentProjectId);

            if (_oauthToken == null)
            {
                log.AppendLine("You must authenticate Clarity with OneDrive.");
                return false;
            }

            log.AppendLine("Checking OneDrive Authenticated by " + _oauthToken.AuthenticatedBy);

            if (_oauthToken.IsInvalid)
            {
                log.AppendLine("Your OneDrive access token has become invalid. A Clarity Administrator must re-authorize on the Server Settings/OAuth page.");
                return false;
            }

            ValidationOauthToken(action);

            // Needed because the refresh above can replace a valid token with whatever GetToken
            // now returns, which may be null.
            if (_oauthToken == null)
            {
                log.AppendLine("Unable to refresh OneDrive access, try reauthenticating.");
                return false;
            }

            try
            {
                log.AppendLine($"Attempting to retrieve folder {_folderPath} from OneDrive");
                // Exceptions from the lookup, such as a response missing parentReference, are
                // turned into one generic log line by the catch below.
                _folderDetails = GetFolderDetails(log);
                return _folderDetails != null;
            }
            catch (Exception)
            {
                log.AppendLine("The selected OneDrive folder cannot be accessed.");
                return false;
            }
        }

        /// <summary>
        /// Resolves the configured folder by the route that _isFolderPathShareURL selects and
        /// reduces the returned driveItem to the two ids an upload address needs.
        /// </summary>
        Dictionary<string, string> GetFolderDetails(StringBuilder log)
        {
            JObject folderObject = null;

            // Get the folder Data from the URL or Online Path
            if (_isFolderPathShareURL)
            {
                log.AppendLine("Retrieving folder from ShareURL");
                folderObject = GetSharedFolder(_folderPath, log);
            }
            else
            {
                log.AppendLine("Retrieving folder from relative path");
                folderObject = GetRelativeFolder(_folderPath, log);
            }

            if (folderObject != null)
            {
                log.AppendLine("The selected OneDrive folder exists.");
                // The drive id comes from parentReference, because a driveItem reports its own
                // drive only there; the folder's own id is the top-level "id".
                return new Dictionary<string, string>
                {
                    { "driveId", folderObject["parentReference"]["driveId"].ToString() },
                    { "folderId", folderObject["id"].ToString() }
                };
            }

            return null;
        }

        /// <summary>
        /// Looks up a sharing link through the shares endpoint and returns its driveItem, or null
        /// when the request or parsing fails. It is used both to resolve the upload target and for
        /// the getsharedfolder method.
        /// </summary>
        JObject GetSharedFolder(string folderPath, StringBuilder log)
        {

            log.AppendLine("Retrieving folder from ShareURL");

            string URLResponse;
            JObject folderObject = null;

            //encode our sharepoint URL as per MS Documentation
            //https://learn.microsoft.com/en-us/onedrive/developer/rest-api/api/shares_get?view=odsp-graph-online
            var bytes = Encoding.UTF8.GetBytes(folderPath);
            // The share id is built from the URL's UTF-8 bytes in URL-safe Base64 with the padding
            // removed and "u!" in front. For example, Base64 text "ab+/cd==" would become
            // "u!ab-_cd".
            string base64 = Convert.ToBase64String(bytes);

            //remove padding
            string encodedSharePath = "u!" +  base64.TrimEnd('=')
                // then replece certen characters
                .Replace('/', '_')
                .Replace('+', '-');

            // UrlEncode writes spaces as '+', so they are rewritten as %20 to keep the path
            // segment literal.
            if (RestHelper.GetWebRequest(_graphAPIClient, "/v1.0/shares/" + HttpUtility.UrlEncode(encodedSharePath).Replace("+", "%20") + "/driveItem", new Dictionary<string, string>
                {
                    {"Authorization", "bearer " + _oauthToken.AuthToken }
                }, out URLResponse))
            {
                log.AppendLine("The selected OneDrive folder exists.");
                try
                {
                    folderObject = JObject.Parse(URLResponse);
                }
                catch (Exception)
                {
                    log.AppendLine("Unable to parse the response selected folder data");
                    folderObject = null;
                }
            }
            else
            {
                log.AppendLine(URLResponse);
                return null;
            }

            return folderObject;
        }

        /// <summary>
        /// Walks the folder tree depth-first from a sharing link, asking for each item with its
        /// children expanded and recursing into every child folder by that child's webUrl. Names
        /// are appended to the caller's list in visit order, and the walk stops once more than 50
        /// entries are collected.
        /// </summary>
        IList<string> GetSharedFolderWithChildren(string folderPath, IList<string> folderList, StringBuilder log)
        {
            // Checked on entry so that nested calls return at once after the cap is passed; with
            // the check after each addition, the list ends at 51 entries at most.
            if (folderList.Count > 50)
            {
                return folderList;
            }

            log.AppendLine("Retrieving folder from ShareURL");

            string URLResponse;

            //encode our sharepoint URL as per MS Documentation
            //https://learn.microsoft.com/en-us/onedrive/developer/rest-api/api/shares_get?view=odsp-graph-online
            var bytes = Encoding.UTF8.GetBytes(folderPath);
            string base64 = Convert.ToBase64String(bytes);

            //remove padding
            string encodedSharePath = "u!" + base64.TrimEnd('=')
                // then replece certen characters
                .Replace('/', '_')
                .Replace('+', '-');

            if (RestHelper.GetWebRequest(_graphAPIClient, "/v1.0/shares/" + HttpUtility.UrlEncode(encodedSharePath).Replace("+", "%20") + "/driveItem?$expand=children", new Dictionary<string, string>
                {
                    {"Authorization", "bearer " + _oauthToken.AuthToken }
                }, out URLResponse))
            {
                log.AppendLine("The selected OneDrive folder exists.");
                try
                {
                    JObject folderObject = JObject.Parse(URLResponse);
                    if (folderObject["children"] == null)
                    {
                        return folderList;
                    }
                    foreach (JToken child in folderObject["children"])
                    {
                        if (child["folder"] != null)
                        {
                            string folder = child["name"].ToString();
                            if (child["parentReference"] != null && child["parentReference"]["path"] != null)
                            {
                                // The parent path looks like "/drive/root:/Docs/Sub", and the part
                                // after the first colon gives "/Docs/Sub/Reports" for a child
                                // named Reports. A child at the root has the path "/drive/root:",
                                // which yields "/Reports".
                                folder = child["parentReference"]["path"].ToString().Split(new[] { ':' })[1] + "/" + folder; 
                            }
                            folderList.Add(folder);
                            // The recursion result is not reassigned because it is the same list
                            // instance, already changed in place.
                            GetSharedFolderWithChildren(child["webUrl"].ToString(), folderList,log);

                            if (folderList.Count > 50)
                            {
                                return folderList;
                            }
                        }
                    }
                    return folderList;
                }
                catch (Exception)
                {
                    log.AppendLine("Unable to parse the response selected folder data");
                    return folderList;
                }
            }
            else
            {
                log.AppendLine(URLResponse);
                return folderList;
            }
        }
    
        /// <summary>
        /// Cant figure a way to check sub folders of sub folders
        /// No api call to get all items in a folder, so have to call each child folder
        /// </summary>
        IList<string> GetAllFolderChildren(JToken folderObject, StringBuilder log)
        {
            // Lists the children of one item in the signed-in user's drive and recurses into each,
            // returning names depth-first with every parent ahead of its descendants. There is no
            // count cap, and a failed request or parse at any level returns what was gathered for
            // that level.
            List<string> folderList = new List<string>();

            log.AppendLine("Retrieving folder children fom from OneDrive");
            string URLResponse;
            // The null-conditional leaves an empty id when the token has none, which turns the
            // path into "/items//children".
            if (RestHelper.GetWebRequest(_graphAPIClient, "/v1.0/me/drive/items/" + folderObject["id"]?.ToString() + "/children",
                    new Dictionary<string, string>
                    {
                        {"Authorization", "bearer " + _oauthToken.AuthToken}
                    }, out URLResponse))
            {
                log.AppendLine("The OneDrive folder children retrieved.");
                try
                {
                
                    JObject childrenObjects = JObject.Parse(URLResponse);
                    // Every child in "value" is recursed into, whether it is a file or a folder,
                    // so one extra request is made per item.
                    foreach (JToken childFolderObject in childrenObjects["value"])
                    {
                        folderList.Add(childFolderObject["name"].ToString());
                        folderList.AddRange(GetAllFolderChildren(childFolderObject, log));
                    }
                }
                catch (Exception)
                {
                    log.AppendLine("Unable to parse the response selected folder data");
                    return folderList;
                }
            }
            else
            {
                log.AppendLine(URLResponse);
                return folderList;    
            }
    
            return folderList;        
        }
        
        /// <summary>
        /// Returns the "value" array of the drive root's children, files and folders alike, or null
        /// when the request fails or the body is not JSON.
        /// </summary>
        JArray GetRootFolders(StringBuilder log)
        {
            log.AppendLine("Retrieving root folders from OneDrive");
            string URLResponse;
            if (RestHelper.GetWebRequest(_graphAPIClient, "/v1.0/me/drive/root/children",
                    new Dictionary<string, string>
                    {
                        {"Authorization", "bearer " + _oauthToken.AuthToken}
                    }, out URLResponse))
            {
                log.AppendLine("The OneDrive root folders retrieved.");
                JObject folderObject;
                try
                {
                    folderObject = JObject.Parse(URLResponse);
                }
                catch (Exception)
                {
                    log.AppendLine("Unable to parse the response selected folder data");
                    return null;
                }
                // The cast yields null when "value" is absent, and ExecuteMethod then answers with
                // an empty string.
                return (JArray) folderObject["value"];
            }
            else
            {
                log.AppendLine(URLResponse);
                return null;    
            }
        }
    
    
        /// <summary>
        /// Same as GetRootFolders but for one item, addressed by its id in the signed-in user's
        /// drive.
        /// </summary>
        JArray GetFolderChildren(string folderId, StringBuilder log)
        {
            log.AppendLine("Retrieving folder children fom from OneDrive");
            string URLResponse;
            if (RestHelper.GetWebRequest(_graphAPIClient, "/v1.0/me/drive/items/" + folderId + "/children",
                    new Dictionary<string, string>
                    {
                        {"Authorization", "bearer " + _oauthToken.AuthToken}
                    }, out URLResponse))
            {
                log.AppendLine("The OneDrive folder children retrieved.");
                JObject folderObject;
                try
                {
                    folderObject = JObject.Parse(URLResponse);
                }
                catch (Exception)
                {
                    log.AppendLine("Unable to parse the response selected folder data");
                    return null;
                }
                return (JArray) folderObject["value"];
            }
            else
            {
                log.AppendLine(URLResponse);
                return null;    
            }
        }
    
        /// <summary>
        /// Resolves a path relative to the drive root into its driveItem through the root-colon
        /// path syntax, returning null on a failed request and also null when the body cannot be
        /// parsed.
        /// </summary>
        JObject GetRelativeFolder(string folderPath, StringBuilder log)
        {
            log.AppendLine("Retrieving folder from relative path"); 
            string URLResponse;
            JObject folderObject;
            // The address is built from the _folderPath field, so for the upload target it uses
            // the path as normalised by GetConfiguration.
            if (RestHelper.GetWebRequest(_graphAPIClient, "/v1.0/me/drive/root:/" + HttpUtility.UrlEncode(_folderPath).Replace("+", "%20"), new Dictionary<string, string>
                {
                    {"Authorization", "bearer " + _oauthToken.AuthToken }
                }, out URLResponse))
            {
                log.AppendLine("The selected OneDrive folder exists.");
                try
                {
                    folderObject = JObject.Parse(URLResponse);
                }
                catch (Exception)
                {
                    log.AppendLine("Unable to parse the response selected folder data");
                    folderObject = null;
                }   
            }
            else
            {
                log.AppendLine(URLResponse);
                return null;    
            }
    
            return folderObject;
        }

        /// <summary>
        /// Lists the children of a root-relative folder and records each child folder as a path
        /// built from its parent reference. It then continues each branch through
        /// GetSharedFolderWithChildren by the child's webUrl, so the 50-entry cap is enforced
        /// inside those nested calls.
        /// </summary>
        IList<string> GetRelativeFolderWithChildren(string folderPath, IList<string> folderList, StringBuilder log)
        {
            log.AppendLine("Retrieving folder from relative path");
            string URLResponse;
            // The trailing ":/children" closes the path-addressing syntax and asks for the
            // folder's listing instead of the folder item itself.
            if (RestHelper.GetWebRequest(_graphAPIClient, "/v1.0/me/drive/root:/" + HttpUtility.UrlEncode(folderPath).Replace("+", "%20") + ":/children", new Dictionary<string, string>
                {
                    {"Authorization", "bearer " + _oauthToken.AuthToken }
                }, out URLResponse))
            {
                log.AppendLine("The selected OneDrive folder exists.");
                try
                {
                    JObject folderObject = JObject.Parse(URLResponse);
                    if (folderObject ["value"] == null)
                    {
                        return folderList;
                    }
                    foreach (JToken child in folderObject["value"])
                    {
                        if (child["folder"] != null)
                        {
                            string folder = child["name"].ToString();
                            if (child["parentReference"] != null && child["parentReference"]["path"] != null)
                            {
                                //Removing Path part of full path as it is not needed and potentially have sities references which are too long.
                                folder = child["parentReference"]["path"].ToString().Split(new[] { ':' })[1] + "/" + folder; 
                            }
                            folderList.Add(folder);
                            // Each subtree is fetched by sharing URL rather than by relative path,
                            // and that works because every driveItem carries a webUrl.
                            GetSharedFolderWithChildren(child["webUrl"].ToString(), folderList, log);

                        }
                    }
                    return folderList;
                }
                catch (Exception)
                {
                    log.AppendLine("Unable to parse the response selected folder data");
                    return folderList;
                }
            }
            else
            {
                log.AppendLine(URLResponse);
                return folderList;
            }
        }
    
        /// <summary>
        /// Sends the whole file in one PUT to the item path made of the target folder id and the
        /// file name. It throws SystemException with the response text when the request fails, and
        /// returns true otherwise.
        /// </summary>
        bool UploadSimple(StringBuilder log, FileInfo uploadFileInformation) 
        {
            string responseString;
            byte[] fileData;
            // The whole file is read into memory, and the int cast holds because only files no
            // larger than MAX_CHUNK reach this method.
            FileStream fileStream = new FileStream(uploadFileInformation.FullName, FileMode.Open, FileAccess.Read);
            using (BinaryReader br = new BinaryReader(fileStream))
            { 
            	// read the whole file
            	fileData = br.ReadBytes((int)uploadFileInformation.Length); 
            }
            // The name is URL-encoded with %20 for spaces and placed between ":/" and ":/content",
            // so the file is created under the resolved folder by its name.
            if (!RestHelper.PutWebRequest(_graphAPIClient,
                        "/v1.0/drives/" + _folderDetails["driveId"] + "/items/" + _folderDetails["folderId"] + ":/" +
                        HttpUtility.UrlEncode(uploadFileInformation.Name).Replace("+","%20") + ":/content", new Dictionary<string, string>
                        {
                            {"Authorization", "Bearer " + _oauthToken.AuthToken},
                            {"Content-Type", "text/plain"},
                        }, out responseString, new List<Parameter>
                        {
                            new BodyParameter("application/octet-stream", fileData, "application/octet-stream", DataFormat.Binary)
                        }))
            {
                throw new SystemException("Error uploading file: " + uploadFileInformation.FullName + ": " +
                                          responseString);
            }
            return true;
        }
    
        /// <summary>
        /// Opens an upload session for the file under the target folder and then PUTs it in
        /// consecutive byte ranges to the session URL. It returns false when the session cannot be
        /// created, parsed or has no upload URL, and throws on a failed chunk so that Execute logs
        /// it.
        /// </summary>
        bool UploadChunked(StringBuilder log, FileInfo uploadFileInformation)
        {
            log.AppendLine("Creating the upload session");
            // The session body asks Graph to replace any item of the same name and repeats the
            // file name.
            var createSessionResourceBody = new JObject
            {
                {
                    "@microsoft.graph.conflictBehavior", "replace"
                },
                {
                    "fileSystemInfo", new JObject
                    {
                        {
                            "@odata.type", "microsoft.graph.fileSystemInfo"
                        }
                    }
                },
                {
                    "name", uploadFileInformation.Name
                }
            };

            // The POST goes to the same name-addressed path as a simple upload, with
            // createUploadSession in place of content.
            if(RestHelper.PostWebRequest(
                _graphAPIClient, 
                "/v1.0//drives/" + _folderDetails["driveId"] + "/items/" + _folderDetails["folderId"] + ":/" + HttpUtility.UrlEncode(uploadFileInformation.Name).Replace("+", "%20") + ":/createUploadSession", new Dictionary<string, string>
                {
                    {"Authorization", "bearer " + _oauthToken.AuthToken},
                    {"Content-Type", "application/json"}
                }, out var postResponse, new List<Parameter>
                {
                    new RestSharp.BodyParameter("application/json", createSessionResourceBody, "application/json")
                }))
            {
                string uploadURL;
                JObject createSessionResponseObj;
                try
                {
                    createSessionResponseObj = JObject.Parse(postResponse);
                }
                catch (Exception)
                {
                    log.AppendLine("Unable to parse the response selected folder data");
                    return false; 
                }
                // The URL returned here is the only address for the chunk PUTs, and the chunks go
                // to it rather than to the Graph base address.
                uploadURL = createSessionResponseObj["uploadUrl"].ToString();

                if (!string.IsNullOrEmpty(uploadURL))
                {
                    Uri uploadUri = new Uri(uploadURL);
                    // A separate client is built on the upload URL's scheme and host, and each
                    // chunk is then sent to its path and query, because the session URL need not
                    // share the Graph host.
                    RestClient itemClient = new RestClient(uploadUri.GetLeftPart(UriPartial.Authority));
                    byte[] fileData = null;
                    long sizeLeft = uploadFileInformation.Length;
                    
                    log.AppendLine("Calling UploadInChunks/Single File: " + uploadFileInformation.Name +
                                          " Size: " + uploadFileInformation.Length.ToString("N0"));

                    long totalSize = sizeLeft;

                    int chunkNumber = 0;
                    long writedSize = 0;
                    
                    // The stream is closed when the BinaryReader is disposed at the end of the
                    // using block.
                    FileStream fileStreamChuck = new FileStream(uploadFileInformation.FullName, FileMode.Open, FileAccess.Read);
                    using (BinaryReader br = new BinaryReader(fileStreamChuck))
                    {

                        while (sizeLeft > 0)
                        {
                            chunkNumber++;
                            // Each chunk is MAX_CHUNK bytes except the last. A 10,000,000-byte
                            // file is sent as bytes 0-3931159 but correctly 0-3932159, then
                            // 3932160-7864319, then 7864320-9999999, each with "/10000000" as the
                            // total, the last chunk being 2,135,680 bytes.
                            int maxSize = (int)Math.Min(sizeLeft, MAX_CHUNK);
                            fileData = br.ReadBytes(maxSize);
                            log.AppendLine("  => " + uploadFileInformation.Name + " Chunk #" +chunkNumber.ToString());
                            // The counter drops by the requested size, while writedSize advances
                            // only after the PUT succeeds, and that offset feeds the next
                            // Content-Range start.
                            sizeLeft -= maxSize;

                            //PUT file data
                            if (!RestHelper.PutWebRequest(itemClient, uploadUri.PathAndQuery, new Dictionary<string, string>
                            {
                                {"Authorization", "Bearer " + _oauthToken.AuthToken},
                                {"Content-Length", maxSize.ToString()},
                                {
                                    "Content-Range", "bytes " + writedSize + "-" + (writedSize + maxSize - 1) + "/" +
                                                     totalSize
                                }
                            }, out var putResponse, new List<Parameter>
                            {
                                new BodyParameter("application/octet-stream", fileData,
                                    "application/octet-stream", DataFormat.Binary)
                            }))
                            {
                                // Throwing here abandons the remaining chunks, and Execute's catch
                                // records the file as failed.
                                throw new SystemException("Error uploading file: " + uploadFileInformation.FullName + ": " + putResponse);

                            }

                            writedSize += maxSize;
                        }
                        log.AppendLine("Upload of file complete");
                        return true;
                    }
                }
                else
                {
                    // Reached when the session response has an empty uploadUrl; nothing has been
                    // sent, so false is returned without throwing.
                    log.AppendLine("Unable to locate the upload URL");return false;
                }
            }
            else
            {
                // The response text is appended only when there is some, otherwise the message
                // ends with a full stop.
                log.AppendLine($"Unable to create the upload session {(string.IsNullOrEmpty(postResponse) ?"." : ": "+postResponse)}");
            }
    
            return false;
        }

        /// <summary>
        /// Check if your oath token is still valid, if it is close to expire lets force a refresh
        /// </summary>
        void ValidationOauthToken(TaskActionConfig action)
        {
            // if the token hasnt had forced refresh or dealt with for the still to be active task, get a new token, otherwise we might be out of date.
            if (_oauthToken.Expires <= DateTime.UtcNow.AddMinutes(10))
                _oauthToken = action.GetToken("MicrosoftOffice365", action.CurrentProjectId);
        }

        #endregion
   
        #region Helpers

        /// <summary>
        /// Get shared fields into processed state
        /// </summary>
        bool GetConfiguration(TaskActionConfig config)
        {
            try 
            {
                // Any exception while reading the parameter, such as a missing key, is treated as
                // having no valid configuration.
                _folderPath = config.Parameters["targetFolderPath"];
            }
            catch (Exception)
            {
                return false;
            }

            //Handle Shared URL
            _isFolderPathShareURL = Uri.TryCreate(_folderPath, UriKind.Absolute, out var uriResult) 
                                     && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);

            // Only relative paths are normalised. For example, " \Docs\Reports\ " becomes
            // "Docs/Reports", while a share URL keeps its slashes and spaces untouched.
            if (!_isFolderPathShareURL)
            {
                _folderPath = _folderPath.Replace('\\', '/');
                _folderPath = _folderPath.Trim(new char[] { '/', ' ' });
            }
            return true;
        }

        /// <summary>
        /// Always returns true, so nothing is checked before Execute runs.
        /// </summary>
        public bool TestBeforeExecute()
        {
            return true;
        }

        #endregion
    }
}
