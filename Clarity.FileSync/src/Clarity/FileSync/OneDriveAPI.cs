/*
 * Wraps Microsoft Graph REST endpoints for OneDrive, SharePoint and Teams drives so the sync
 * engine can list, create, upload, download and delete items through one class. Each public call
 * first refreshes the OAuth token if needed. It then turns a folder string, either a share URL or
 * a path below the drive root, into a small dictionary of drive and item IDs with
 * getFolderDetails, and passes that dictionary to the enumeration or upload helpers. Resolved
 * folders are cached per instance in _foldersFound, and each Graph request path is pushed onto
 * _UNIQUE_REQ for counting. Uploads use a single PUT up to 50 MB and a chunked upload session
 * above that, with retries on throttling and connectivity errors.
 */
using Telsavia.PluginAPI;
using Clarity.FileAccessor;
using Clarity.OAuth;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Clarity.FileSync.SyncModels;
using Clarity.FileSync.Engine.Providers.Exceptions;
using System.Threading;
using Clarity.FileSync.Engine.CheckSumHashing;
using Dalrafen.FileSync;
using utilities;


namespace Clarity.FileSync
  {
  /// <summary>
  /// Instances hold mutable state that the public methods read and update: the token, the folder
  /// cache, the request log and the one-time logging flags.
  /// </summary>
  public class OneDriveApi : IFileSyncProviderApi, IFileSyncProviderByteTransferApi, IFileSyncApi
    {
    public enum OneDriveFolderType
            {
            RelativeToHome = 0,
            OneDriveFolderURL = 1
            }

    public enum Office365Type
      {
      OneDrive = 0,
      Sharepoint = 1,
      Teams = 2
      }

    /// <summary>
    /// Holds the optional IDs from the sharepointIds facet that getFolderDetails asks for with
    /// expand=sharepointIds. Any of the four stays null when the response omits it.
    /// </summary>
    protected class SharepointIds
      {
      public String ListId { get; internal set; }
      public String ListItemId { get; internal set; }
      public String SiteId { get; internal set; }
      public String WebId { get; internal set; }
      }

    protected static readonly int RequestTimeout = RestApiConsts.RA_REQUESTTIMEOUT;

    /// <summary>
    /// Supplies the token at construction and the refreshed tokens in validateToken.
    /// </summary>
    protected ITokenDataAccess _oAuthTokenAccess = null;
    /// <summary>
    /// Every request reads AccessToken from here when it is built, so a refresh by validateToken
    /// applies to all requests created after it.
    /// </summary>
    public IToken Token { get; private set; }
    /// <summary>
    /// Reports OneDrive whatever Office365Type the instance was built with.
    /// </summary>
    public FileSyncLocationConsts.LocationType Type => FileSyncLocationConsts.LocationType.OneDrive;

    private Action<string, bool> _LogFunc;

    /// <summary>
    /// Set on the first share-URL lookup so that its progress message is written only once per
    /// instance.
    /// </summary>
    protected bool _loggedOnce = false;
    /// <summary>
    /// Shared client for the Graph calls, whose paths start at /v1.0. Only the chunk PUTs of an
    /// upload session use a separate client, built from the session's upload URL.
    /// </summary>
    protected RestClient _graphAPIClient = new RestClient(RestApiConsts.RA_ONEDRIVE);

    /// <summary>
    /// 52428800 is 50 * 1024 * 1024. Files larger than this go through an upload session and are
    /// sent in pieces of at most this size. Files up to this size are sent in one PUT.
    /// </summary>
    protected const int MAX_CHUNK = 52428800; // 50 MB
    /// <summary>
    /// Counts pushes, so a path requested twice counts twice. Most methods push after the
    /// RetryOnException call, so a retried request is counted once, but the download loop pushes on
    /// every pass.
    /// </summary>
    public int _REQ_COUNT => _UNIQUE_REQ.Count;
    /// <summary>
    /// Entries take the form METHOD::path, for example
    /// GET::/v1.0/drives/{driveId}/items/{id}/children. Nothing in this class pops them.
    /// </summary>
    public Stack<String> _UNIQUE_REQ = new Stack<string>();
    /// <summary>
    /// Folder cache shared by both getFolderDetails overloads. Top-level lookups use the raw folder
    /// string as the key; subfolder lookups use the normalised key from getLookup. Values are the
    /// detail dictionaries (driveId, folderId, id, name, fullName and more) that other methods
    /// index into. Entries are never removed, so a folder deleted remotely stays cached for the
    /// life of the instance.
    /// </summary>
    private Dictionary<String, Dictionary<String, String>> _foldersFound = new Dictionary<String, Dictionary<String, String>>();
    /// <summary>
    /// These three flags limit diagnostic logging to the first call on this instance: the
    /// page-by-page enumeration detail, the first file found and the first folder found.
    /// </summary>
    private bool _hasLoggedEnumerate = false;
    private bool _hasLoggedOneFile = false;
    private bool _hasLoggedOneFolder = false;
    /// <summary>
    /// Used in this class only to name the service in error messages.
    /// </summary>
    protected Office365Type _office365Type = Office365Type.OneDrive;
    private readonly bool _enableVerboseLogging = false;

    /// <summary>
    /// Fetches a token at once, so construction fails with ApplicationException when the token
    /// store cannot supply one. A token close to expiry is not refreshed here; that waits for
    /// validateToken.
    /// </summary>
    public OneDriveApi(ITokenDataAccess oAuthTokenAccess, Office365Type office365Type, Action<String, bool> log)
      {
      this._oAuthTokenAccess = oAuthTokenAccess;
      this._office365Type = office365Type;
      this._LogFunc = log;

      var tokenResult = this._oAuthTokenAccess.GetAuthToken();
      if (!tokenResult.Success)
        {
        throw new ApplicationException("Unable to get OneDrive Token! Check logs.");
        }
      this.Token = tokenResult.Token;
      }

    /// <summary>
    /// Same as the other constructor, and also stores the verbose logging flag.
    /// </summary>
    public OneDriveApi(ITokenDataAccess oAuthTokenAccess, Office365Type office365Type, bool enableVerboseLogging, Action<String, bool> log)
    {
      this._oAuthTokenAccess = oAuthTokenAccess;
      this._office365Type = office365Type;
      this._LogFunc = log;

      var tokenResult = this._oAuthTokenAccess.GetAuthToken();
      if (!tokenResult.Success)
      {
        throw new ApplicationException("Unable to get OneDrive Token! Check logs.");
      }
      this.Token = tokenResult.Token;
      _enableVerboseLogging = enableVerboseLogging;
    }

    /// <summary>
    /// Forwards the search's folder string (a share URL or a root-relative path) and its recursion
    /// flag.
    /// </summary>
    public List<IFileSync> GetFiles(IFileSyncSearchParameters searchParameters)
      {
           return GetFiles(searchParameters.FolderOrId, searchParameters.Recurse);
      }
    

    /// <summary>
    /// Resolves the folder, then fills filesFound depth-first through visitFilesFromFolder. It
    /// starts with an empty relative folder, so top-level files get their bare name as relative
    /// path. Throws when the folder cannot be resolved; errors during enumeration are logged and
    /// rethrown by the visitor.
    /// </summary>
    public List<IFileSync> GetFiles(String folder, Boolean includeSubfolders)
      {
      this.validateToken();
      List<OneDriveSyncFile> filesFound = new List<Clarity.FileSync.SyncModels.OneDriveSyncFile>();

      Dictionary<String, String> folderDetails = getFolderDetails(folder);
      if (folderDetails == null)
        {
        throw new ApplicationException($"Unable to get {_office365Type} folder information for input folder. Verify that the registered OAuth in Clarity has permission to the folder and the URL is still available");
      }

      visitFilesFromFolder(folderDetails, "", includeSubfolders, filesFound);

      // The flag is set even when the list is empty, so an empty first call means no example file
      // is ever logged.
      if(!_hasLoggedOneFile)
      {
        _hasLoggedOneFile = true;

        var exampleFile = filesFound.FirstOrDefault();
        if(exampleFile != null)
        {
          log("First File Found: " + exampleFile.PrettyPrint(), false);
        }
      }

      return filesFound.Cast<IFileSync>().ToList();
      }

    /// <summary>
    /// Same resolution and depth-first walk as GetFiles, but collects folders. With
    /// includeSubfolders false, only the direct child folders of the resolved folder are returned.
    /// </summary>
    public List<IFolderSync> GetFolders(String oneDriveFolder, Boolean includeSubfolders) 
      {
      this.validateToken();
      List<OneDriveFolder> foldersFound = new List<OneDriveFolder>();

      Dictionary<String, String> folderDetails = getFolderDetails(oneDriveFolder);
      if (folderDetails == null)
        {
        throw new ApplicationException($"Unable to get {_office365Type} folder information for input folder. Verify that the registered OAuth in Clarity has permission to the folder and the URL is still available");
        }

      visitFolders(folderDetails, "", includeSubfolders, foldersFound);

      if(!_hasLoggedOneFolder)
      {
        _hasLoggedOneFolder = true;

        var exampleFolder = foldersFound.FirstOrDefault();
        if(exampleFolder != null)
        {
          log("First Folder Found: " + exampleFolder.PrettyPrint(), false);
        }
      }

      return foldersFound.ToList<IFolderSync>();
      }

    /// <summary>
    /// Walks relativePath one segment at a time from the resolved parent, looking up each subfolder
    /// and creating it when missing; each result becomes the parent of the next segment. For
    /// relativePath '\Alpha/Beta', the leading backslash is trimmed and 'Alpha' then 'Beta' are
    /// resolved or created. Returns false only when the parent itself cannot be resolved; a segment
    /// that can be neither found nor created throws.
    /// </summary>
    public Boolean CheckAndCreateFolder(String oneDriveFolderParent, String relativePath)
      {
      this.validateToken();

      var baseFolderInfo = getFolderDetails(oneDriveFolderParent);
      if (baseFolderInfo == null)
        {
        return false;
        }

      if (!String.IsNullOrEmpty(relativePath))  // we're looking for a subfolder.
        {
        relativePath = relativePath.TrimStart('\\');
        // Both separators are accepted, so Windows-style and URL-style paths split the same way.
        String[] paths = relativePath.Split(new String[] { @"\", @"/" }, StringSplitOptions.None);
        foreach (String s in paths)
          {
          Dictionary<String, String> mayBeNewFolder = this.getFolderDetails(baseFolderInfo, s, true);
          if (mayBeNewFolder == null)
            {
            throw new ApplicationException("Unable to find/create target folder?");
            }
          baseFolderInfo = mayBeNewFolder;
          }
        }

      return true;
      }

    /// <summary>
    /// Only OneDriveSyncFile carries the driveId and id that the content request needs; any other
    /// type becomes null through the as cast.
    /// </summary>
    public Boolean DownloadFile(IFileSync file, String targetFilename)
      {
      return this.downloadFileInternal(file as OneDriveSyncFile, targetFilename);
      }

    /// <summary>
    /// The DELETE request is built from the driveId and id of the OneDriveSyncFile.
    /// </summary>
    public Boolean DeleteFile(IFileSync file)
      {
      return this.deleteFileInternal(file as OneDriveSyncFile);
       }

    /// <summary>
    /// Uploads straight into the folder with an empty relative path. Success is a non-null result
    /// from the richer overload, which logs and returns null on any failure.
    /// </summary>
    public Boolean UploadNewFile(string folder, IFileSync toUpload, bool createSubfolder = false)
      {
      return this.UploadNewFile(folder, new UploadNewFileDetails(toUpload.fullPath, toUpload.modified_at), new FileSyncRelativeFilePath("")) != null;
      }

    /// <summary>
    /// Resolves the target folder and, if needed, descends into the directory part of
    /// uploadRelativePath. It then uploads with one PUT or an upload session, depending on the
    /// local file size. The whole upload is repeated when RESTTooManyCallsException or
    /// RESTConnectivityException escapes from it. Any other failure is logged and returned as null
    /// rather than thrown.
    /// </summary>
    public IFileSync UploadNewFile(string oneDriveFolder, UploadNewFileDetails uploadFileDetails, FileSyncRelativeFilePath uploadRelativePath)
    {
      try
      {

        DateTime requestStart = DateTime.Now;
        // FileInfo reads the length lazily, so a missing local file surfaces later at fi.Length
        // inside the retry block and ends in the catch.
        FileInfo fi = new FileInfo(uploadFileDetails.FullFilenameToUpload);
      validateToken();
      string ParentFolderUrl = oneDriveFolder;
      var folderDetails = getFolderDetails(ParentFolderUrl);

      // The directory part is first created segment by segment by CheckAndCreateFolder. It is then
      // resolved from the parent as one multi-segment name, whose getLookup key splits it into the
      // same segments.
      if (uploadRelativePath != null && !String.IsNullOrEmpty(uploadRelativePath.PathWithoutFileName))
      {

        string RelativePath = uploadRelativePath.PathWithoutFileName;

        if (!String.IsNullOrEmpty(RelativePath))
        {
          CheckAndCreateFolder(oneDriveFolder, RelativePath);
          folderDetails = getFolderDetails(folderDetails, RelativePath, true);
        }
                if (folderDetails == null)
                {
                    throw new ApplicationException($"Unable to get {_office365Type} folder information for relative input folder : " + RelativePath);
                }
            }

            // A parent that cannot be resolved reaches this throw without the subfolder step, and
            // the call ends in the catch with a null result.
            if (folderDetails == null)
            {
                throw new ApplicationException($"Unable to get {_office365Type} folder information for parent input folder : " + ParentFolderUrl);
            }

            IFileSync uploadedFile = null;
            // Above 50 MB the file goes through an upload session; otherwise it is read fully into
            // memory and sent in one PUT. RetryOnException is given 3 attempts, a 4-second delay
            // and the two exception types listed, so any other exception goes straight to the
            // catch.
            RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
            {
              if (fi.Length > MAX_CHUNK)
                uploadedFile = uploadChunkedInternal(folderDetails, fi);
              else
                uploadedFile = uploadSimpleInternal(folderDetails, fi);

            }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });


            // Throughput is kilobytes per second over the whole call, folder resolution included.
            // The duration check avoids dividing by zero. Example: 2048 KB in 4 seconds logs 512.
            TimeSpan requestDuration = DateTime.Now - requestStart;

          if(requestDuration.TotalMilliseconds > 0)
          {
                double kbSec = ((double)fi.Length / 1024) / requestDuration.TotalSeconds;
                logWithMemory(String.Format("Uploaded file {0} in {1} kbps",uploadFileDetails.FileName, kbSec), false);
          }

            // ParseFileItemFromResponse leaves the relative path unset and fills fullPath with the
            // item's webUrl. Both are replaced here: the relative path with the caller's, and
            // fullPath with the folder's fullName joined to the file name.
            if (uploadedFile != null)
            {
                uploadedFile.fileRelativePath = uploadRelativePath;
                if (folderDetails.ContainsKey("fullName")) // the way this upload is done, we need to fix up the fullName when we get back the upload
                {
                    uploadedFile.fullPath = folderDetails["fullName"] + "//" + uploadFileDetails.FileName;
                }
            }
            return uploadedFile;

        }
        catch(Exception e)
        {
            // Dictionary.Add throws an ArgumentException whose message contains 'same key' when
            // the key is already present, as with the _foldersFound.Add calls in folder
            // resolution. That case is logged as a file already added in this task.
            if (e.Message.ToLower().Contains("same key"))
            {
                log($"Unable to upload file: {uploadFileDetails.FileName} because it has already been added in this task", true);
            }
            else
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error Uploading file: '{uploadFileDetails.FileName}'", e, log);
            }
            return null;

        }
    }

        /// <summary>
        /// Byte-array counterpart of UploadNewFile: same folder resolution and size switch. It
        /// creates missing subfolders only when createSubfolder is true, and returns the parsed
        /// item without rewriting its paths. toUpload must not be null because its Path is read
        /// directly.
        /// </summary>
        public IFileSync UploadNewFilesInBytes(string oneDriveFolder, string fileName, byte[] bytes, FileSyncRelativeFilePath toUpload, bool createSubfolder)
        {
            try
            {


                DateTime requestStart = DateTime.Now;
                validateToken();
                string ParentFolderUrl = oneDriveFolder;
                var folderDetails = getFolderDetails(ParentFolderUrl);

                // An empty Path skips the subfolder step and uploads into the resolved parent
                // folder.
                if (!String.IsNullOrEmpty(toUpload.Path))
                {

                    string RelativePath = toUpload.PathWithoutFileName;

                    if (!String.IsNullOrEmpty(RelativePath))
                    {
                        if (createSubfolder)
                        {
                            CheckAndCreateFolder(oneDriveFolder, RelativePath);
                        }
                        folderDetails = getFolderDetails(folderDetails, RelativePath, true);
                    }
                    if (folderDetails == null)
                    {
                        throw new ApplicationException($"Unable to get {_office365Type} folder information for relative input folder : " + RelativePath);
                    }
                }

                if (folderDetails == null)
                {
                    throw new ApplicationException($"Unable to get {_office365Type} folder information for parent input folder : " + ParentFolderUrl);
                }

                IFileSync uploadedFile = null;
                RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
                {
                    // bytes.Length decides the route; both helpers wrap the array in a
                    // MemoryStream.
                    if (bytes.Length > MAX_CHUNK)
                        uploadedFile = uploadChunkedInternal(folderDetails, fileName, bytes);
                    else
                        uploadedFile = uploadSimpleInternal(folderDetails, fileName, bytes);

                }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });

                TimeSpan requestDuration = DateTime.Now - requestStart;

                if (requestDuration.TotalMilliseconds > 0)
                {
                    double kbSec = ((double)bytes.Length / 1024) / requestDuration.TotalSeconds;
                    logWithMemory(String.Format("Uploaded file {0} in {1} kbps", fileName, kbSec), false);
                }

                return uploadedFile;

            }
            catch (Exception e)
            {
                if (e.Message.ToLower().Contains("same key"))
                {
                    log($"Unable to upload file: {fileName} because it has already been added in this task", true);
                }
                else
                {
                    ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error Uploading file: {fileName}", e, log);
                }
                return null;

            }
        }

        /// <summary>
        /// Replaces the content of an existing item. Only the driveId and id of the existing
        /// OneDriveSyncFile are needed. newVersion=true makes the helpers address that item itself
        /// rather than a child name under a folder. Returns null after logging when the details are
        /// invalid, the existing file is of another type, or the upload fails.
        /// </summary>
        public IFileSync UploadNewVersion(IFileSync originalFile, UploadExistingFileDetails uploadFileDetails)
      {

      try
        {
        if (!uploadFileDetails.IsValid)
            throw new ClarityException("Not a new version!", ClarityErrorCode.INVALID_INPUT);

                DateTime requestStart = DateTime.Now;
            validateToken();
            OneDriveSyncFile o = uploadFileDetails.ExistingfileSync as OneDriveSyncFile;
            if (o == null) throw new InvalidCastException($"Unable to cast to {_office365Type} File!");

            FileInfo fi = new FileInfo(uploadFileDetails.FullFilenameToUpload);

            // With newVersion true, the upload helpers read only the driveId and id keys. They
            // address /drives/{driveId}/items/{id}/content or /createUploadSession on that item.
            Dictionary<String, String> fileDetails = new Dictionary<string, string> { { "driveId", o.driveId }, { "id", o.id } }; // we need these 2 pieces

            IFileSync newFile = null;
            RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
            {
              if (fi.Length > MAX_CHUNK)
                newFile = uploadChunkedInternal(fileDetails, fi, true);
              else
                newFile = uploadSimpleInternal(fileDetails, fi, true);

            }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });

            TimeSpan requestDuration = DateTime.Now - requestStart;

            if (requestDuration.TotalMilliseconds > 0)
            {
                double kbSec = ((double)fi.Length / 1024) / requestDuration.TotalSeconds;
                logWithMemory(String.Format("Uploaded file {0} in {1} kbps", uploadFileDetails.FileName, kbSec), false);
            }

            return newFile;

      }
      catch (Exception e)
        {
        ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error Uploading file: {uploadFileDetails.FileName}", e, log);
        return null;

      }

    }

    /// <summary>
    /// Sends GET /v1.0/drives/{driveId}/root:/{newPath} and turns the item into the folder detail
    /// dictionary used elsewhere. folderId and id both hold the item ID, and fullName holds newPath
    /// as given. newPath is appended unchanged, so callers encode it first. Returns null when the
    /// request fails or the item lacks parentReference.driveId, name or id. showError only controls
    /// whether the failing response body is logged.
    /// </summary>
    private Dictionary<String, String> LookupFolder(String newPath, String driveId, Boolean showError = false)
      {
      Boolean requestComplete = false;
      Dictionary<String, String> response = null;
      String lookupReq = @"/v1.0/drives/" + driveId + "/root:/" + newPath;
      log("=> Looking up NewPath: " + lookupReq, false);
      String folderResponse = "";
      RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
      {
        RestRequest folderRequest = new RestRequest(lookupReq, Method.Get)
          .AddHeader("Authorization", "Bearer " + Token.AccessToken);
        requestComplete = RestHelper.ExecuteRequest(_graphAPIClient, folderRequest, out folderResponse);
      }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });

      // Pushed once per lookup, after any retries.
      _UNIQUE_REQ.Push("GET::" + lookupReq);
      if (requestComplete)
        {
        log("The selected OneDrive folder exists: " + newPath, false);
        JObject folderDetails;
        try
          {
          folderDetails = JObject.Parse(folderResponse);
          }
        catch (Exception)
          {
          log("Unable to parse the response selected folder data: " + folderResponse, false);
          return response;
          }

        if (folderDetails["parentReference"] == null)
          {
          log("No Parent Reference in " + folderResponse, false);
          return response;
          }
        else if (folderDetails["parentReference"]["driveId"] == null)
          {
          log("No DriveId reference in " + folderResponse, false);
          return response;
          }
        else if (folderDetails["name"] == null)
          {
          log("No name reference in " + folderResponse, false);
          return response;
          }
        else if (folderDetails["id"] == null)
          {
          log("No id reference in response: " + folderResponse, false);
          return response;
          }

        response = new Dictionary<string, string>
          {
          { "driveId", folderDetails["parentReference"]["driveId"].ToString() },
          { "folderId", folderDetails["id"].ToString() },
          { "fullName", newPath },
          { "name", folderDetails["name"].ToString() },
          { "id", folderDetails["id"].ToString() }
          };
        return response;
      }
      else
        {
        if (showError)
            {
          log("Looking up OneDrive folder path, request complete returned error: " + folderResponse, false);
        }

        return null;
        }
      }

    /// <summary>
    /// Unlike DownloadFile, nothing here catches exceptions from the download, so they reach the
    /// caller.
    /// </summary>
    public Byte[] DownloadFileBytes(IFileSync file)
      {
      return this.downloadFileBytesInternal(file as OneDriveSyncFile);
      }


    /// <summary>
    /// Byte-array form of the new-version upload. New-version URLs address the item by its ID, so
    /// fileName only feeds the session body on the chunked route and the log messages.
    /// </summary>
    public IFileSync UploadNewVersion(String oneDriveFolder, Byte[] bytes, String fileName, IFileSync fileSync, Boolean createSubfolder)
      {
      try
        {
        DateTime requestStart = DateTime.Now;
        validateToken();
        OneDriveSyncFile o = fileSync as OneDriveSyncFile;
        if (o == null) throw new InvalidCastException($"Unable to cast to {_office365Type} File!");

        Dictionary<String, String> fileDetails = new Dictionary<string, string> { { "driveId", o.driveId }, { "id", o.id } }; // we need these 2 pieces

                IFileSync newFile = null;
                RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
                {
                  if (bytes.Length > MAX_CHUNK)
                        newFile = uploadChunkedInternal(fileDetails, fileName, bytes, true);
                    else
                        newFile = uploadSimpleInternal(fileDetails, fileName, bytes, true);

                }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });

                TimeSpan requestDuration = DateTime.Now - requestStart;

                if (requestDuration.TotalMilliseconds > 0)
                {
                    double kbSec = ((double)bytes.Length / 1024) / requestDuration.TotalSeconds;
                    logWithMemory(String.Format("Uploaded file {0} in {1} kbps", fileName, kbSec), false);
                }

                return newFile;

      }
      catch (Exception e)
        {
        ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error Uploading file: {fileName}", e, log);
        return null;

      }
      }


    /// <summary>
    /// Uploads the local file at df.fullPath as new content for fileSync and reports success as a
    /// Boolean. Above 50 MB it uses uploadChunked, which returns true once every chunk is accepted.
    /// Otherwise any parsed item counts as success.
    /// </summary>
    public Boolean UploadNewVersion(IFileSync fileSync, IFileSync df)
      {
      try
        {
        DateTime requestStart = DateTime.Now;
        validateToken();
        OneDriveSyncFile o = fileSync as OneDriveSyncFile;
        if (o == null) throw new InvalidCastException($"Unable to cast to {_office365Type} File!");

        FileInfo fi = new FileInfo(df.fullPath);

        Dictionary<String, String> fileDetails = new Dictionary<string, string> { { "driveId", o.driveId }, { "id", o.id } }; // we need these 2 pieces

          Boolean uploadSuccess = false;

            RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
            {
              if (fi.Length > MAX_CHUNK)
                uploadSuccess = this.uploadChunked(fileDetails, fi, true);
              else
                uploadSuccess = this.uploadSimpleInternal(fileDetails, fi, true) != null;
            }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });




        TimeSpan requestDuration = DateTime.Now - requestStart;

            if (requestDuration.TotalMilliseconds > 0)
            {
                double kbSec = ((double)fi.Length / 1024) / requestDuration.TotalSeconds;
                logWithMemory(String.Format("Uploaded file {0} in {1} kbps",  df.name, kbSec), false);
            }
            return uploadSuccess;

            }
      catch (Exception e)
        {
        ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error Uploading file: {df.name}", e, log);
        return false;

      }

    }

    /// <summary>
    /// Resolves child s, which may be one name or a path with separators, below a folder that is
    /// already resolved. It tries _foldersFound first, then a lookup on Graph, and creates the
    /// folder when createSub is true. The cache key comes from getLookup on the parent's
    /// lookupName, or on its fullName when the parent has none. Created folders also record this
    /// key as lookupName, so their own children build keys the same way.
    /// </summary>
    private Dictionary<String, String> getFolderDetails(Dictionary<String, String> oneDriveFolderParent, String s, Boolean createSub)
      {
      String folderRequestString = "";
      String folderResponse = "";
      Dictionary<String, String> response = null;
            // For a parent fullName '/Shared Documents/Reports' and s 'New Folder', the key is
            // 'Shared_Documents/reports/new_folder'. Folders returned by LookupFolder carry no
            // lookupName, so their children's keys start from their fullName instead.
            String lookupString = getLookup((oneDriveFolderParent.ContainsKey("lookupName")? oneDriveFolderParent["lookupName"] : oneDriveFolderParent["fullName"]).Trim('/'), s);
            if (_foldersFound.ContainsKey(lookupString))
            {
                return _foldersFound[lookupString]; // we have seen this folder before!
            }
            

      // Characters not allowed in Office 365 names become '_' before the name is used in the
      // lookup URL and the create body, so a created folder's name can differ from s.
      foreach (Char c in FileSyncRelativePathBase.InvalidOffice365Chars)
        {
        s = s.Replace(c, '_');
        }
      // HttpUtility.UrlEncode writes spaces as '+', which would stay literal in a path segment,
      // hence the switch to %20: 'New Folder' becomes 'New%20Folder'. The parent's fullName is
      // joined as stored, with only its outer slashes trimmed.
      String lookupPath = oneDriveFolderParent["fullName"].Trim('/') + "/" + HttpUtility.UrlEncode(s).Replace("+", "%20");
      response = this.LookupFolder(@lookupPath, oneDriveFolderParent["driveId"]);

      if (response != null)
        {
        log("Returning existing folder: " + s, false);
               if (!_foldersFound.ContainsKey(lookupString))  // odds are we'll have multiple tasks, and one will beat the other.
                {
                    _foldersFound.Add(lookupString, response);
                }
        return response;
        }
      else
        {
        if (createSub)  // we only want to create subfolders, not create OneDrive folders.  OneDriveSync might be doing some interesting things.
          {
          String folderUrl = @"/v1.0/drives/" + oneDriveFolderParent["driveId"] + "/items/" + oneDriveFolderParent["id"] + "/children";
          // conflictBehavior 'fail' makes an existing name come back as an error instead of a
          // renamed copy.
          Dictionary<string, object> mkdirData = new Dictionary<String, Object>
            {
            ["name"] = s,
            ["folder"] = new Telsavia.PluginAPI.OfficeAPI.Onedrive.Folder(),
            ["@microsoft.graph.conflictBehavior"] = "fail"
            };
          log($"Creating subfolder: {s}", false);
          RestRequest folderRequest = new RestRequest(folderUrl, Method.Post)
            .AddHeader("Authorization", "Bearer " + Token.AccessToken)
            .AddJsonBody(mkdirData, "application/json");
          // Sent once, with no RetryOnException wrapper, unlike the lookup above.
          Boolean folderCreated = RestHelper.ExecuteRequest(_graphAPIClient, folderRequest, out folderResponse);
          _UNIQUE_REQ.Push("POST::" + folderUrl);
          if (folderCreated)
            {
            log("The selected OneDrive folder was created.", false);
            JObject folderDetails;
            try
              {
              folderDetails = JObject.Parse(folderResponse);
              }
            catch (Exception)
              {
              log($"Unable to parse the response selected folder data", false);
              return response;
              }

            // If the response lacks parentReference, id or name, indexing throws into the catch
            // below. The catch checks for a nameAlreadyExists error code and then falls back to
            // looking the folder up.
            try
              {
              response = new Dictionary<string, string>
                {
                { "driveId", folderDetails["parentReference"]["driveId"].ToString() },
                { "folderId", folderDetails["id"].ToString() },
                { "fullName", lookupPath },
                            { "lookupName", lookupString },
                { "name", folderDetails["name"].ToString() },
                { "id", folderDetails["id"].ToString() }
                };

              _foldersFound.Add(lookupString, response);
              return response;
              }
            catch
              {
                if (JSONLookup.GetJSONValue(folderDetails, "error.code") == "nameAlreadyExists")
                  {
                  log($"Folder name {s} already exists. Trying to lookup full path {lookupPath}", false);
                  // The folder found by this fallback lookup is returned without being added to
                  // the cache.
                  response = this.LookupFolder(lookupPath, oneDriveFolderParent["driveId"], true);
                  if (response != null)
                    {
                    log($"Found folder '{s}' in OneDrive folder lookup", false);
                    return response;
                    }
                  else
                    {
                    log($"Unable to find folder '{s}' in OneDrive folder lookup", false);
                    return null;
                    }
                  }
                else
                  {
                  log($"Unable to find created folder data in response. Details: {folderResponse}", false);
                  return null;
                  }
              }
              
            }
          else
            {
            log($"Error attempting to create folder {s}: {folderResponse}", false);

            // A forbidden response is also written as a prominent log before the throw, so the
            // permission hint reaches the user. Any other failure throws with the raw response.
            if (folderResponse.ToLower().Contains("forbidden"))
              {
              log($"Error attempting to create folder {s}. Verify that the OAuth Access if valid and you have permission to this area of Office 365", true);
              throw new ApplicationException($"Error attempting to create folder {s}. Verify that the OAuth Access if valid and you have permission to this area of Office 365");
              } 
            else
              {
              throw new ApplicationException($"Error when attempting to create subfolder: {s}: {folderResponse}");
              }
            }
          }
        else
          {
          // Without createSub, a missing child only logs and returns null.
          log("Error getting the folder from OneDrive " + folderRequestString, true);
          return response;
          }
        }
      }

    /// <summary>
    /// Builds the cache key for child s under parent path p. Both are split on separators, each
    /// part passes through cleanUpUrlPart, and every part except the parent's first is lowercased
    /// before joining with '/'. For p 'Shared Documents/Reports' and s 'Archive\Q1' the result is
    /// 'Shared_Documents/reports/archive/q1'. Differences in case or spacing in those later parts
    /// therefore map to the same key.
    /// </summary>
    private String getLookup(String p, String s)
      {
      String lookupString = "";
      s = s.TrimStart('\\');
      p = p.Replace('/', '\\').TrimStart();

      // we need to clean up the prefix

      String[] parents = p.Split(new String[] { @"\" }, StringSplitOptions.None);
      foreach (String parent in parents)
        {
        if (String.IsNullOrEmpty(lookupString))
          {
          lookupString = cleanUpUrlPart(parent).Trim('/');
          }
        else  // we're piece wisin
          {

          lookupString = lookupString.Trim('/') + "/" + cleanUpUrlPart(parent).ToLower();
          }
        }

      // A single child part takes the short return; both branches append the same cleaned,
      // lowercased parts.
      String[] children = s.Split(new String[] { @"\", @"/" }, StringSplitOptions.None);
      if (children.Length == 1)
        {
        return lookupString.Trim('/') + "/" + cleanUpUrlPart(s).ToLower();
        }

      String myLookupString = lookupString;
      foreach (String s2 in children)
        {
        myLookupString = myLookupString.Trim('/') + "/" + cleanUpUrlPart(s2).ToLower();
        }

      return myLookupString;
        }

    /// <summary>
    /// Makes one key part from a name: '%20', a literal space and each character in
    /// InvalidOffice365Chars all become '_'. So 'My%20Files' and 'My Files' both give 'My_Files'.
    /// </summary>
    private String cleanUpUrlPart(String urlPart)
      {
      String cleanPart = urlPart.Replace("%20", "_").Replace(" ", "_");
      foreach (Char c in FileSyncRelativePathBase.InvalidOffice365Chars)
        {
        cleanPart = cleanPart.Replace(c, '_');
        }

      return cleanPart;
      }

    /// <summary>
    /// Resolves a top-level folder string to its detail dictionary. An http or https URL is
    /// resolved through the shares endpoint. Anything else is treated as a path below the root of
    /// /drive, and then of /me/drive if that fails. Results are cached under the exact input
    /// string, so the same folder written two ways is looked up twice. Returns null on failure,
    /// after logging hints for itemNotFound and accessDenied responses.
    /// </summary>
    protected Dictionary<String, String> getFolderDetails(String oneDriveFolder)
      {
      String folderResponse = "";
      Boolean requestComplete = false;
      Dictionary<String, String> response = null;

      if (_foldersFound.ContainsKey(oneDriveFolder))
        {
        return _foldersFound[oneDriveFolder];
        }

      Boolean isFolderPathShareURL;
      // getFolderPath decides whether the input is an absolute http or https URL.
      this.getFolderPath(oneDriveFolder, out isFolderPathShareURL);
      // Use this API call here: https://docs.microsoft.com/en-us/onedrive/developer/rest-api/api/shares_get?view=odsp-graph-online
      if (isFolderPathShareURL)  // we're given a shared URL.
        {
        Action<String> loggingFunc = (msg) => { this.log(msg, false); };
        // After the first share lookup, the message goes to an empty action and is dropped.
        if (_loggedOnce)
          {
          loggingFunc = (msg) => { };
          }
        _loggedOnce = true;

        loggingFunc("Retrieving folder from Top Level ShareURL");

        // Graph's share ID form: base64 of the UTF-8 URL, with padding removed, '/' turned to '_'
        // and '+' to '-', prefixed with 'u!'. expand=sharepointIds requests the SharePoint IDs
        // facet read further down.
        var base64Value = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(oneDriveFolder));
        var encodedUrl = "u!" + base64Value.TrimEnd('=').Replace('/', '_').Replace('+', '-');
        var apiUrl = $"/v1.0/shares/{HttpUtility.UrlEncode(encodedUrl).Replace("+", "%20")}/driveItem?expand=sharepointIds";
        RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
        {
          RestRequest folderRequest = new RestRequest(apiUrl, Method.Get)
            .AddHeader("Authorization", "Bearer " + Token.AccessToken);
          requestComplete = RestHelper.ExecuteRequest(_graphAPIClient, folderRequest, out folderResponse);

        }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });

        _UNIQUE_REQ.Push("GET::" + apiUrl);



        }
      else
        {
        log("Retrieving folder from top level relative path", false);
        // The path goes into the root:/path: form. UrlEncode also turns '/' into %2F, so a nested
        // path is sent as one encoded segment.
        String lookupUrl = "/v1.0/drive/root:/" + HttpUtility.UrlEncode(oneDriveFolder).Replace("+", "%20") + ":?expand=sharepointIds";
        RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
        {
          RestRequest folderRequest = new RestRequest(lookupUrl, Method.Get)
            .AddHeader("Authorization", "Bearer " + this.Token.AccessToken);
          requestComplete = RestHelper.ExecuteRequest(this._graphAPIClient, folderRequest, out folderResponse);
        }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });

        _UNIQUE_REQ.Push("GET::/v1.0/drive/root:/" + HttpUtility.UrlEncode(oneDriveFolder).Replace("+", "%20"));

        // Second attempt against the signed-in user's own drive, made only when the /drive form
        // fails.
        if (!requestComplete)
        {
            RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
            {
              RestRequest folderRequest = new RestRequest("/v1.0/me/drive/root:/" + HttpUtility.UrlEncode(oneDriveFolder).Replace("+", "%20") + ":?expand=sharepointIds", Method.Get)
                .AddHeader("Authorization", "Bearer " + this.Token.AccessToken);
              requestComplete = RestHelper.ExecuteRequest(this._graphAPIClient, folderRequest, out folderResponse);
            }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });

            _UNIQUE_REQ.Push("GET::/v1.0/me/drive/root:/" + HttpUtility.UrlEncode(oneDriveFolder).Replace("+", "%20"));
          }
       
        }

      if (requestComplete)
        {
        log("The selected OneDrive folder exists.", false);
        JObject folderDetails;
        try
          {
          folderDetails = JObject.Parse(folderResponse);
          }
        catch (Exception ex)
          {
          log("Unable to parse the response selected folder data: " + ex.GetType().Name + " : " + ex.Message + " Folder Response: " + folderResponse, false);
          return response;
          }

        // webUrl is optional and stays empty when the response has none; the four required fields
        // above end the method with null instead.
        var webUrl = "";
        if (folderDetails["parentReference"] == null)
          {
          log($"Unable to successfully parse folderResponse (did not find parentReference): " + folderResponse, false);
          return null;
          }
        else if (folderDetails["parentReference"]["driveId"] == null)
          {
          log($"Unable to successfully parse folderResponse: did not find parentReference.driveId: " + folderResponse, false);
          return null;
          }
        else if (folderDetails["id"] == null)
          {
          log($"Unable to successfully parse folderResponse: did not find id: " + folderResponse, false);
          return null;
          }
        else if (folderDetails["name"] == null)
          {
          log($"Unable to successfully parse folderResponse: did not find name: " + folderResponse, false);
          return null;
          }
        else if (folderDetails["webUrl"] != null)
          { 
          webUrl = folderDetails["webUrl"].ToString();
          }

        SharepointIds sharepointIds = null;
        if(folderDetails["sharepointIds"] != null)
        {
          sharepointIds = new SharepointIds();
          if(folderDetails["sharepointIds"]["listId"] != null)
          {
            sharepointIds.ListId = folderDetails["sharepointIds"]["listId"].ToString();
          }
          if (folderDetails["sharepointIds"]["listItemId"] != null)
          {
            sharepointIds.ListItemId = folderDetails["sharepointIds"]["listItemId"].ToString();
          }
          if (folderDetails["sharepointIds"]["siteId"] != null)
          {
            sharepointIds.SiteId = folderDetails["sharepointIds"]["siteId"].ToString();
          }
          if (folderDetails["sharepointIds"]["webId"] != null)
          {
            sharepointIds.WebId = folderDetails["sharepointIds"]["webId"].ToString();
          }
        }

        // parentReference.path looks like '/drive/root:/Docs/Team'. The part after the last ':'
        // with slashes trimmed gives 'Docs/Team', so a folder named 'Specs' gets fullName
        // 'Docs/Team/Specs'.
        String parentPath = "";
        if(folderDetails["parentReference"]["path"] != null)
        {
          parentPath = folderDetails["parentReference"]["path"].ToString().Split(':').Last();
        }
        parentPath = parentPath.Trim('/');

        String folderName = folderDetails["name"].ToString();

        // The drive root has no parent path and is named 'root', so its fullName becomes '/', and
        // later joins do not add a 'root' segment. The name key still keeps the original name.
        if (string.IsNullOrEmpty(parentPath) && folderName.ToUpper() == "ROOT")
        {
          log("Believe that we are in the root folder. Adjust folder names...", false);
          folderName = ""; //we don't really want to add the root folder to the path
        }

        response = new Dictionary<string, string>
                {
                { "driveId", folderDetails["parentReference"]["driveId"].ToString() },
                { "folderId", folderDetails["id"].ToString() },
          { "fullName", parentPath + "/" + folderName },  // not that this is "FullName" as the C:/holder/yyy/xxx/zzz folder name, so would be C:/folder/xxx/zzz
          { "name", folderDetails["name"].ToString() },
          { "id", folderDetails["id"].ToString() },
          { "webUrl", webUrl }
          };
        // The four SharePoint keys are added only when the facet was present, and their values may
        // be null.
        if (sharepointIds != null)
        {
          response.Add("Sharepoint_SiteId", sharepointIds.SiteId);
          response.Add("Sharepoint_ListId", sharepointIds.ListId);
          response.Add("Sharepoint_ListItemId", sharepointIds.ListItemId);
          response.Add("Sharepoint_WebId", sharepointIds.WebId);
        }

        // Cached under the caller's original string, not the normalised path.
        _foldersFound.Add(oneDriveFolder, response);

        return response;
        }
      else
        {
        log("Error getting the folder from OneDrive " + folderResponse, true);
        // The itemNotFound hint concerns relative paths only; share URLs get their own access hint
        // below.
        if (folderResponse.ToLower().Contains("itemnotfound") && !isFolderPathShareURL)
          {
          log("Error getting the relative folder from OneDrive.  Verify that the relative folder is from the root URL and is still available.", true);
          }
        if (folderResponse.ToLower().Contains("accessdenied"))
          {
          if (isFolderPathShareURL)
            {
            log("Error getting the folder from OneDrive.  Verify that the registered OAuth in Clarity has permission to the folder and the URL is still available.", true);
            }
          else
            {
            log("Error getting the folder from OneDrive.  Verify that the registered OAuth in Clarity has permission to the folder path.", true);
            }
          }
        return response;
        }
      }

    /// <summary>
    /// Collects the child folders of one folder and, when recurse is true, descends into those with
    /// a childCount above zero. Child dictionaries carry only driveId, folderId and a fixed name,
    /// which is all getFolderItems reads. Relative paths are built by joining strings: a top-level
    /// folder 'A' gets 'A', its child is reached with relativeFolder '/A', and so a child 'B' gets
    /// '/A/B'.
    /// </summary>
    private void visitFolders(Dictionary<String, String> folderDetails, String relativeFolder, Boolean recurse, List<Clarity.FileSync.SyncModels.OneDriveFolder> foldersFound)
      {

      try
        {
        log("Retrieving folders inside  " + relativeFolder + " / Id: " + folderDetails["folderId"], false);
        IList<OneDriveItem> items = null;
        items = this.getFolderItems(folderDetails, relativeFolder);

        // The type strings are the ones getFolderItems assigns to folders.
        foreach (OneDriveFolder f in items.Where(i => i.type == "FolderWithChildren" || i.type == "FolderWithoutChildren").Cast<OneDriveFolder>().ToList())
          {
          f.folderRelativePath = new FileSyncRelativeDirectoryPath(String.IsNullOrEmpty(relativeFolder) ? f.name : relativeFolder + "/" + f.name);
          foldersFound.Add(f);
          }

        if (recurse == true)
          {
          foreach (OneDriveItem i in items.Where(i => i.type == "FolderWithChildren"))
            {
            Dictionary<String, String> newFolderDetails = new Dictionary<string, string> { { "driveId", i.driveId }, { "folderId", i.id }, { "name", "ROOT" } };
            this.visitFolders(newFolderDetails, relativeFolder + "/" + i.name, recurse, foldersFound);
            }
          }
        }
      catch (Exception e)
        {
        ApiExceptionHandling.LogExceptionAndSimpleVisible("Error during visiting of folder contents", e, log);
        // Rethrows after logging, so a failure at any depth aborts the whole listing.
        throw;
        }

      }

    /// <summary>
    /// File counterpart of visitFolders. Child dictionaries also carry the child folder's webUrl,
    /// which getFolderItems uses to rebuild each file's fullPath below that folder.
    /// </summary>
    private void visitFilesFromFolder(Dictionary<String, String> folderDetails, String relativeFolder, Boolean recurse, IList<OneDriveSyncFile> files)
      {
      try
        {
        IList<OneDriveItem> items = this.getFolderItems(folderDetails, relativeFolder);
        // Everything that is not one of the two folder types is treated as a file and cast to
        // OneDriveSyncFile.
        List<OneDriveSyncFile> filesFound = items.Where(i => i.type != "FolderWithChildren" && i.type != "FolderWithoutChildren").Cast<OneDriveSyncFile>().ToList<OneDriveSyncFile>();
        foreach (OneDriveSyncFile odsf in filesFound)
          {
          odsf.fileRelativePath = new FileSyncRelativeFilePath(String.IsNullOrEmpty(relativeFolder) ? odsf.name : relativeFolder + "/" + odsf.name);
          files.Add(odsf);
          }

        if (recurse == true)
          {
          foreach (OneDriveItem i in items.Where(i => i.type == "FolderWithChildren"))
            {
            Dictionary<String, String> newFolderDetails = new Dictionary<string, string> { {"webUrl",  i.fullPath}, { "driveId", i.driveId }, { "folderId", i.id }, { "name", i.fullPath } };
            this.visitFilesFromFolder(newFolderDetails, relativeFolder + "/" + i.name, recurse, files);
            }
          }
        }
      catch (Exception e)
        {
        ApiExceptionHandling.LogExceptionAndSimpleVisible("Error during visiting of folder contents", e, log);
        throw;
        }
      }

    private IList<OneDriveItem> getFolderItems(Dictionary<String, String> folderDetails, String relativeFolder)
      {
      Int32 pages = 0;
      String childrenResponse = "";
      IList<OneDriveItem> response = new List<OneDriveItem>();
      validateToken();
      Boolean chidren = false;
      String childrenUrl = @"/v1.0/drives/" + folderDetails["driveId"] + "/items/" + folderDetails["folderId"] + "/children";
      List<String> requests = new List<String>();
      List<String> responses = new List<String>();
      List<String> deletedItems = new List<String>();

      // The first URL is relative to the Graph client; the URLs after it are the nextLink values
      // taken from each response.
      while (!String.IsNullOrEmpty(childrenUrl))
        {
        pages++;
        if(!_hasLoggedEnumerate)  // we're calling this a couple of times
        {
          log($"Retrieving  page# {pages} of children for folder:  {folderDetails["name"]} : {folderDetails?["folderId"]}", false);
        }
        requests.Add(childrenUrl);
        RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
        {
          RestRequest childrenRequest = new RestRequest(childrenUrl, Method.Get)
            .AddHeader("Authorization", "Bearer " + this.Token.AccessToken);
          chidren = RestHelper.ExecuteRequest(_graphAPIClient, childrenRequest, out childrenResponse);
        }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });
        // The same children path is pushed for every page, not the nextLink actually fetched.
        _UNIQUE_REQ.Push("GET::" + @"/v1.0/drives/" + folderDetails["driveId"] + "/items/" + folderDetails["folderId"] + "/children");
        if (!chidren)
          {
          throw new SystemException($"Error finding children for item: {folderDetails["folderId"]}: {childrenResponse}");
          }

        JObject childrenDetails;
        JArray childrenValues;
        JValue nextLink;

        try
          {
          childrenDetails = JObject.Parse(childrenResponse);
          responses.Add(childrenResponse);
          }
        catch (Exception ex)
          {
          ApiExceptionHandling.LogExceptionAndSimpleVisible($"Unable to parse the response selected children data '{childrenResponse}'", ex, log);
          return null;
          }

        childrenValues = (JArray)childrenDetails["value"];
        nextLink = (JValue)childrenDetails["@odata.nextLink"];
        childrenUrl = (nextLink != null) ? (String)(nextLink) : "";
        foreach (JObject jo in childrenValues)
          {
          // Items without a 'file' facet are treated as folders and must have folder.childCount.
          if (jo.SelectToken("file") == null)  // it's a folder
            {
            if (jo["deleted"] != null)
              {
              deletedItems.Add("Folder: " + jo["name"].ToString());
              }
            else
              {
              int childCount = 0;
              // A childCount that fails to parse stays 0. That marks the folder as having no
              // children and keeps the visitors from descending into it.
              Int32.TryParse(jo["folder"]["childCount"].ToString(), out childCount);

              response.Add(new OneDriveFolder
                {
                id = jo["id"].ToString(),
                driveId = jo["parentReference"]["driveId"].ToString(),
                type = childCount > 0 ? "FolderWithChildren" : "FolderWithoutChildren",
                childCount = childCount,
                name = jo["name"].ToString(),
                folderRelativePath = new FileSyncRelativeDirectoryPath(relativeFolder + "/" + jo["name"].ToString()),
                fullPath = jo["webUrl"]?.ToString()
                });
              }
            }
          else // it's a file
            {
            if (jo["deleted"] != null)
              {
              deletedItems.Add("File: " + jo["name"].ToString());
              }
            else
              {


              string quickXORHash = "";
              string sha1Hash = "";

              if (jo["file"] != null)
              {
                if (jo["file"]["hashes"] != null)
                {
                  if (jo["file"]["hashes"]["quickXorHash"] != null)
                  {
                    quickXORHash = jo["file"]["hashes"]["quickXorHash"].ToString();
                  }
                  if (jo["file"]["hashes"]["sha1Hash"] != null)
                  {
                    sha1Hash = jo["file"]["hashes"]["sha1Hash"].ToString();
                  }
                }
              }

              var hashesCollection = new HashCollection()
              {
                quickXorHash = quickXORHash,
                sha1 = sha1Hash
              };


              // When the parent dictionary has a webUrl, the file's fullPath is rebuilt as that
              // URL plus '/' plus the file name, compared case-insensitively. For a parent URL P
              // and file 'a.txt' the result is P + '/a.txt', whatever the item's own webUrl is.
              var webUrl = jo["webUrl"].ToString();
              var rootUrl = folderDetails.ContainsKey("webUrl") ? folderDetails["webUrl"] + "/" + jo["name"].ToString() : webUrl;
              if (webUrl.ToLower() != rootUrl.ToLower())
                  webUrl = rootUrl;

              OneDriveSyncFile downloadedFile = new OneDriveSyncFile
                {
                id = jo["id"]?.ToString(),
                size = Int64.Parse(jo["size"].ToString()),
                driveId = jo["parentReference"]["driveId"].ToString(),
                fileRelativePath = new FileSyncRelativeFilePath(relativeFolder + "/" + jo["name"].ToString()),
                modified_at = jo["lastModifiedDateTime"].Value<DateTime>(),
                name = jo["name"].ToString(),
                hashes = hashesCollection,
                                fullPath = webUrl
                };
              response.Add(downloadedFile);
              }
            }
          }
        }
      // The summary is logged only on the first call per instance; after it, the per-page messages
      // in the loop stop as well.
      if (!_hasLoggedEnumerate)
      {
        _hasLoggedEnumerate = true;
        if (deletedItems.Count > 0)
        {
          log("The following files and folders were deleted from OneDrive/Sharepoint and skipped by the sync: ", false);
          int i = 0;
          foreach (String deletedItem in deletedItems)
          {
            log($"[{++i}] => {deletedItem}", false);
          }
        }

        log($"Retrieved {pages} pages of children for folder: " + folderDetails["folderId"], false);
        log($" => {response.Count} files and folders found", false);
        if (pages > 0)
        {
          log($" => {requests.Count} urls called", false);
          int i = 0;
          foreach (String request in requests)
          {
            log($"[{++i}/{pages}] => {request}", false);
          }
          i = 0;
        }

        // responses holds at least one entry here, since the first URL is never empty and a parse
        // failure returns early.
        log($"First Reponse Content: " + responses.First(), false);
      }


      return response;
      }


    /// <summary>
    /// Turns a single item response, such as the body of a content PUT or of the last chunk of an
    /// upload session, into a OneDriveSyncFile. Returns null when the body is not JSON, the item is
    /// deleted, or it has no file facet. fullPath is the item's webUrl and fileRelativePath is left
    /// unset.
    /// </summary>
    private IFileSync ParseFileItemFromResponse(String response)
    {
      JObject jo;
      JToken file;

      try
      {
        jo = JObject.Parse(response);
      }
      catch (Exception ex)
      {
        ApiExceptionHandling.LogExceptionAndSimpleVisible($"Unable to parse the response selected children data '{response}'", ex, log);
        return null;
      }

      file = jo.SelectToken("file");
      if (jo["deleted"] != null)
      {
        return null; // it is deleted
      }
      else if (file == null)
      {
        return null;
      }

                // Hashes that the response omits stay as empty strings in the collection.
                string quickXORHash = "";
                string sha1Hash = "";

                if (jo["file"] != null)
                {
                    if (jo["file"]["hashes"] != null)
                    {
                        if (jo["file"]["hashes"]["quickXorHash"] != null)
                        {
                            quickXORHash = jo["file"]["hashes"]["quickXorHash"].ToString();
                        }
                        if (jo["file"]["hashes"]["sha1Hash"] != null)
                        {
                            sha1Hash = jo["file"]["hashes"]["sha1Hash"].ToString();
                        }
                    }
                }

                var hashesCollection = new HashCollection()
                {
                    quickXorHash = quickXORHash,
                    sha1 = sha1Hash
                };

      OneDriveSyncFile downloadedFile = new OneDriveSyncFile
      {
        id = jo["id"].ToString(),
        size = Int64.Parse(jo["size"].ToString()),
        driveId = jo["parentReference"]["driveId"].ToString(),
        modified_at = jo["lastModifiedDateTime"].Value<DateTime>(),
        name = jo["name"].ToString(),
        hashes = hashesCollection,
                fullPath = jo["webUrl"].ToString()
            };
      return downloadedFile;
    }

    /// <summary>
    /// Opens the local file read-only and passes its length as an int. This holds because the
    /// public callers take this route only for files up to MAX_CHUNK.
    /// </summary>
    private IFileSync uploadSimpleInternal(Dictionary<String, String> uploadDetails, FileInfo uploadFileInformation, Boolean newVersion = false)
      {
      using (FileStream fs = new FileStream(uploadFileInformation.FullName, FileMode.Open, FileAccess.Read))//open file for reading
        {
        return this.uploadSimpleInternal(uploadDetails, uploadFileInformation.Name, fs, (int)uploadFileInformation.Length, newVersion);
        }
      }

    private IFileSync uploadSimpleInternal(Dictionary<String, String> uploadDetails, String name, Byte[] uploadFileInformation, Boolean newVersion = false)
    {
      using (MemoryStream ms = new MemoryStream(uploadFileInformation))
      {
        return this.uploadSimpleInternal(uploadDetails, name, ms, uploadFileInformation.Length, newVersion);
      }
    }

    /// <summary>
    /// Reads length bytes from the stream into memory and sends them in one PUT. New files go to
    /// {parentId}:/{encoded name}:/content under the parent folder; new versions go to the item's
    /// own /content. Disposing the BinaryReader also closes the stream. A successful response is
    /// parsed into the returned item.
    /// </summary>
    private IFileSync uploadSimpleInternal(Dictionary<String, String> uploadDetails, String name, Stream fs, Int32 length, Boolean newVersion = false)
    {
      String response = "";
      string addFileRequestString;
      using (BinaryReader br = new BinaryReader(fs))//create the reader
        {
        Byte[] data = br.ReadBytes(length); //read the file's data in.
        addFileRequestString = @"/v1.0/drives/" + uploadDetails["driveId"] + "/items/" + uploadDetails["id"] + ":/" + HttpUtility.UrlEncode(name).Replace("+", "%20") + ":/content";
        if (newVersion)  // this will upload a newer version?
          {
          addFileRequestString = @"/v1.0/drives/" + uploadDetails["driveId"] + "/items/" + uploadDetails["id"] + "/content";
          }

        Boolean uploadSuccessful = false;
        RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
        {
          RestRequest addFileRequest = new RestRequest(addFileRequestString, Method.Put)
              .AddHeader("Authorization", "Bearer " + Token.AccessToken)
              .AddHeader("Content-Type", "text/plain")   // needs to be text/plain to prevent OneDrive from given "415 Unsupported Media Type"
              .AddParameter("application/octet-stream", data, ParameterType.RequestBody);

          uploadSuccessful = RestHelper.ExecuteRequest(this._graphAPIClient, addFileRequest, out response);

        }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });


        // Pushed only on failure. A response with the temporary-issue text is rethrown as
        // RESTConnectivityException, so the outer RetryOnException in the public upload method
        // runs the whole upload again. Any other failure throws SystemException, which is not
        // among the retried types.
        if (!uploadSuccessful)
          {
          _UNIQUE_REQ.Push("PUT::" + addFileRequestString);
          if (response.Contains("This is a temporary issue, so try again in a few minutes"))
          {
            throw new RESTConnectivityException("This is a temporary issue, so try again in a few minutes");
          }
          else
          {
              throw new SystemException($"Error uploading file: {name}: {response}");
            }
          }
        else
          {
          return ParseFileItemFromResponse(response);
          }
        }
      }

    /// <summary>
    /// Boolean form of the session upload, called here only by UploadNewVersion(IFileSync,
    /// IFileSync). It creates an upload session, then streams the local file in MAX_CHUNK pieces to
    /// the returned upload URL. Returns false when the session cannot be created or parsed or has
    /// no upload URL, and true after the last chunk is accepted. A rejected chunk throws
    /// SystemException.
    /// </summary>
    private Boolean uploadChunked(Dictionary<String, String> uploadDetails, FileInfo uploadFileInformation, Boolean newVersion = false)
      {
      this.validateToken();
      log($"Creating the upload session", false);

      // conflictBehavior 'replace' overwrites an existing item of the same name instead of
      // failing.
      JObject createSessionBody = new JObject
        {
        { "@microsoft.graph.conflictBehavior", "replace" },
        { "fileSystemInfo", new JObject {
            { "@odata.type", "microsoft.graph.fileSystemInfo" }
          }
        },
        { "name", uploadFileInformation.Name }
        };
      String createSessionResponse;
      String createSessionRequestString = @"/v1.0//drives/" + uploadDetails["driveId"] + "/items/" + uploadDetails["id"] + ":/" + HttpUtility.UrlEncode(uploadFileInformation.Name).Replace("+", "%20") + ":/createUploadSession";
      if (newVersion) // this will upload a new version...
        {
        createSessionRequestString = @"/v1.0//drives/" + uploadDetails["driveId"] + "/items/" + uploadDetails["id"] + "/createUploadSession";
        }
      RestRequest createSessionRequest = new RestRequest(createSessionRequestString, Method.Post)
          .AddHeader("Authorization", "Bearer " + Token.AccessToken)
          .AddHeader("Content-Type", "application/json")
          .AddParameter("application/json", createSessionBody, ParameterType.RequestBody);
      bool success = RestHelper.ExecuteRequest(this._graphAPIClient, createSessionRequest, out createSessionResponse);
      _UNIQUE_REQ.Push("POST::" + createSessionRequestString);

      if (success)
        {
        JObject createSessionDetails;
        try
          {
          createSessionDetails = JObject.Parse(createSessionResponse);
          }
        catch (Exception ex)
          {
          ApiExceptionHandling.LogExceptionAndSimpleVisible($"Unable to parse the response selected children data '{createSessionResponse}'", ex, log);
          return false;
          }

        String uploadURL = createSessionDetails["uploadUrl"].ToString();

        if (!String.IsNullOrEmpty(uploadURL))
          {
          Uri myUri = new Uri(uploadURL);
          // The upload URL is absolute and may point to another host, so a separate client is
          // built from its scheme and authority, and requests use its path and query.
          RestClient client = new RestClient($"{myUri.Scheme}://{myUri.Authority}");
          Byte[] data = null;
          long fileSize = uploadFileInformation.Length;

          log($"Calling UploadInChunks/Single File: {uploadFileInformation.Name} Size: {uploadFileInformation.Length:N0}", false);
          long totalBytesRemaining = fileSize;
          int chunkNumber = 0;
          long currentBytePosition = 0;

          using (FileStream fs = new FileStream(uploadFileInformation.FullName, FileMode.Open, FileAccess.Read))//open file for reading
          using (BinaryReader br = new BinaryReader(fs))//create the reader
                  {
            while (totalBytesRemaining > 0)
              {
              chunkNumber++;
              // For a 125829120-byte file the chunks are 52428800, 52428800 and 20971520 bytes.
              // They are sent with Content-Range 'bytes 0-52428799/125829120', 'bytes
              // 52428800-104857599/125829120' and 'bytes 104857600-125829119/125829120'.
              int nextChunkSize = (int)Math.Min(totalBytesRemaining, MAX_CHUNK);
              data = br.ReadBytes(nextChunkSize); //read the file's data in.
              log($"  => {uploadFileInformation.Name} Chunk #{chunkNumber}", false);

              totalBytesRemaining -= nextChunkSize;


              createSessionRequest = new RestRequest(myUri.PathAndQuery, Method.Put)
                .AddHeader("Authorization", "Bearer " + this.Token.AccessToken)
                .AddHeader("Content-Length", nextChunkSize.ToString())
                .AddHeader("Content-Range", "bytes " + currentBytePosition.ToString() + "-" + (currentBytePosition + nextChunkSize - 1).ToString() + "/" + fileSize)
                .AddParameter("application/octet-stream", data, ParameterType.RequestBody);

              if (!RestHelper.ExecuteRequest(client, createSessionRequest, out createSessionResponse))
                {
                throw new SystemException($"Error uploading file: {uploadFileInformation.FullName}: {createSessionResponse}");
                }
              currentBytePosition += nextChunkSize;
              }
            }
          log($"Upload of file complete", false);

          return true;
          }
        else
          {
          log($"Unable to locate the upload URL", false);
          return false;
          }
        }
      else
        {
        log($"Unable to create the upload session", false);
        return false;
        }
      }

    private IFileSync uploadChunkedInternal(Dictionary<String, String> uploadDetails, FileInfo uploadFileInformation, Boolean newVersion = false)
    {
      using (FileStream fs = new FileStream(uploadFileInformation.FullName, FileMode.Open, FileAccess.Read))//open file for reading
      {
        return this.uploadChunkedInternal(uploadDetails, uploadFileInformation.Name, fs, uploadFileInformation.Length, newVersion);
      }
    }

    private IFileSync uploadChunkedInternal(Dictionary<String, String> uploadDetails, String fileName, Byte[] uploadFileInformation, Boolean newVersion = false)
    {
      using (MemoryStream ms = new MemoryStream(uploadFileInformation))
      {
        return this.uploadChunkedInternal(uploadDetails, fileName, ms, uploadFileInformation.Length, newVersion);
      }
    }

    /// <summary>
    /// Same session protocol as uploadChunked, but over any stream, and it returns the item parsed
    /// from the last chunk's response, the one that completes the upload. Returns null when the
    /// session cannot be set up and throws when a chunk is rejected. length must match the bytes
    /// the stream can supply, since the Content-Range totals are computed from it.
    /// </summary>
    private IFileSync uploadChunkedInternal(Dictionary<String, String> uploadDetails, String name, Stream fs, Int64 length, Boolean newVersion = false)
    {
      this.validateToken();
      log($"Creating the upload session", false);

      JObject createSessionBody = new JObject
        {
        { "@microsoft.graph.conflictBehavior", "replace" },
        { "fileSystemInfo", new JObject {
            { "@odata.type", "microsoft.graph.fileSystemInfo" }
          }
        },
        { "name", name }
        };
      String createSessionResponse;
      String createSessionRequestString = @"/v1.0//drives/" + uploadDetails["driveId"] + "/items/" + uploadDetails["id"] + ":/" + HttpUtility.UrlEncode(name).Replace("+", "%20") + ":/createUploadSession";
      if (newVersion) // this will upload a new version...
      {
        createSessionRequestString = @"/v1.0//drives/" + uploadDetails["driveId"] + "/items/" + uploadDetails["id"] + "/createUploadSession";
      }
      RestRequest createSessionRequest = new RestRequest(createSessionRequestString, Method.Post)
        .AddHeader("Authorization", "Bearer " + Token.AccessToken)
        .AddHeader("Content-Type", "application/json")
        .AddParameter("application/json", createSessionBody, ParameterType.RequestBody);
      bool success = RestHelper.ExecuteRequest(this._graphAPIClient, createSessionRequest, out createSessionResponse);
      _UNIQUE_REQ.Push("POST::" + createSessionRequestString);

      if (!success)
      {
        log($"Unable to create the upload session", false);
        return null;
      }
      
        JObject createSessionDetails;
        try
        {
          createSessionDetails = JObject.Parse(createSessionResponse);
        }
        catch (Exception ex)
        {
          ApiExceptionHandling.LogExceptionAndSimpleVisible($"Unable to parse the response selected children data '{createSessionResponse}'", ex, log);
          return null;
        }

        String uploadURL = createSessionDetails["uploadUrl"].ToString();

        if (String.IsNullOrEmpty(uploadURL))
        {
          log($"Unable to locate the upload URL", false);
          return null;
        }

        Uri myUri = new Uri(uploadURL);
        RestClient client = new RestClient($"{myUri.Scheme}://{myUri.Authority}");
        Byte[] data = null;
        long fileSize = length;

        log($"Calling UploadInChunks/Single File: {name} Size: {length:N0}", false);
        long totalBytesRemaining = fileSize;
        int chunkNumber = 0;
        long currentBytePosition = 0;
        String fileResponse = "";

        using (BinaryReader br = new BinaryReader(fs))//create the reader
        {
          while (totalBytesRemaining > 0)
          {
            chunkNumber++;
            // MAX_CHUNK caps each piece, so the cast to int cannot overflow even when the total
            // length does not fit in an int.
            int nextChunkSize = (int)Math.Min(totalBytesRemaining, MAX_CHUNK);
            data = br.ReadBytes(nextChunkSize); //read the file's data in.
            log($"  => {name} Chunk #{chunkNumber}", false);

            totalBytesRemaining -= nextChunkSize;


            createSessionRequest = new RestRequest(myUri.PathAndQuery, Method.Put)
              .AddHeader("Authorization", "Bearer " + this.Token.AccessToken)
              .AddHeader("Content-Length", nextChunkSize.ToString())
              .AddHeader("Content-Range", "bytes " + currentBytePosition.ToString() + "-" + (currentBytePosition + nextChunkSize - 1).ToString() + "/" + fileSize)
              .AddParameter("application/octet-stream", data, ParameterType.RequestBody);


            if (!RestHelper.ExecuteRequest(client, createSessionRequest, out fileResponse))
            {
              throw new SystemException($"Error uploading file: {name}: {fileResponse}");
            }

            currentBytePosition += nextChunkSize;
          }
        }

        log($"Upload of file complete", false);


        // fileResponse holds only the last chunk's response. With a zero length no chunk runs, and
        // parsing the empty string logs and returns null.
        return ParseFileItemFromResponse(fileResponse);
    }

    /// <summary>
    /// Downloads into memory first, then writes the bytes to targetFilename with SaveAs. Any
    /// exception is logged and reported as false.
    /// </summary>
    private Boolean downloadFileInternal(OneDriveSyncFile f, String targetFilename)
      {

      try
        {
        Byte[] downloadedFile = downloadFileBytesInternal(f);
        if (downloadedFile != null)
          {
          downloadedFile.SaveAs(targetFilename);
          return true;
          }
        else
          {
          this.log($"No data downloaded for file: {f.name}", true);
          return false;
          }

        }
      catch (Exception e)
        {
        ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error Downloading file: '{f.name}'", e, log);
        return false;
        }
      }

    /// <summary>
    /// Downloads a file from OneDrive/SharePoint Online with support for async file preparation and retry logic.
    /// 
    /// This method handles the asynchronous file preparation model used by Microsoft 365 when handling large files:
    /// - When a file needs preparation (e.g., during indexing or scanning), OneDrive returns HTTP 202 Accepted
    /// - The method automatically waits for the specified time and retries until the file is ready or max retries is exceeded
    /// </summary>
    /// <param name="f">File to download from OneDrive/SharePoint Online</param>
    /// <returns>File content as byte array, or null if download fails</returns>
    private Byte[] downloadFileBytesInternal(OneDriveSyncFile f)
    {
      // The argument checks run before the token check, so bad input fails without any network
      // call.
      if (f == null)
        throw new ArgumentNullException(nameof(f));
        
      if (string.IsNullOrEmpty(f.driveId))
        throw new ArgumentException("Drive ID is required", nameof(f));
        
      if (string.IsNullOrEmpty(f.id))
        throw new ArgumentException("File ID is required", nameof(f));

      validateToken();

      // MAX_RETRIES caps only the waits on 202 responses; throttling and connectivity errors go to
      // RetryOnException instead. Because retryCount lives inside the lambda, each outer attempt
      // starts counting again at zero.
      const int MAX_RETRIES = 10;
      
      String downloadFileRequest = @"/v1.0/drives/" + f.driveId + "/items/" + f.id + "/content";
      Byte[] downloadedData = null;

      RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
      {
        int retryCount = 0;
        
        while (retryCount < MAX_RETRIES)
        {
          // same as what OneDriveSync supports
          RestRequest downloadFileRequestResponse = new RestRequest(downloadFileRequest, Method.Get)
          {
            Timeout = RestApiConsts.RA_REQUESTTIMEOUT
          };
          downloadFileRequestResponse.AddHeader("Authorization", "Bearer " + this.Token.AccessToken);
          downloadFileRequestResponse.AddHeader("Accept-Encoding", "gzip-deflate");
          
          // The status comes from Execute; on 200 the bytes are then fetched with DownloadData on
          // the same request object.
          RestResponse downloadFileResponse = _graphAPIClient.Execute(downloadFileRequestResponse);
          _UNIQUE_REQ.Push("GET::" + downloadFileRequest);
          
          if (downloadFileResponse == null)
          {
            throw new SystemException($"Error downloading file: {f.name}");
          }
          
          if (downloadFileResponse.StatusCode == System.Net.HttpStatusCode.OK)
          {
            // File is ready for download
            downloadedData = _graphAPIClient.DownloadData(downloadFileRequestResponse);
            return;
          }
          else if (downloadFileResponse.StatusCode == System.Net.HttpStatusCode.Accepted)
          {
            // File is not yet ready (Per Microsoft: HTTP 202 indicates the file is still being prepared/processed)
            var retryAfterHeader = downloadFileResponse.Headers.FirstOrDefault(h => 
              h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));
              
            int retrySeconds;
            // A Retry-After of '5' waits 5000 ms before the next pass. A missing, non-numeric or
            // zero value throws ApplicationException, which is not among the exception types given
            // to RetryOnException.
            if (retryAfterHeader != null && int.TryParse(retryAfterHeader.Value.ToString(), out retrySeconds) && retrySeconds > 0)
            {
              log($"OneDrive file not ready. Waiting {retrySeconds} seconds before retry (attempt {retryCount + 1}/{MAX_RETRIES})...", true);
              System.Threading.Thread.Sleep(retrySeconds * 1000);
              retryCount++;
              continue;
            }
            else
            {
              // HTTP 202 must have Retry-After per Microsoft documentation - throw exception if missing or invalid
              if (retryAfterHeader == null)
              {
                throw new ApplicationException($"OneDrive indicated file not ready but didn't specify Retry-After header for: {f.name}");
              }
              else
              {
                throw new ApplicationException($"Invalid Retry-After value '{retryAfterHeader.Value}' for file: {f.name}");
              }
            }
          }
          else if (downloadFileResponse.StatusCode == (HttpStatusCode)429) // Rate limiting/Throttling
          {
            // Thrown as RESTTooManyCallsException so the surrounding RetryOnException handles it.
            throw new RESTTooManyCallsException(downloadFileResponse.StatusCode, $"Too many requests (429) when downloading file: {f.name}");
          }
          else
          {
            // Other error codes
            throw new ApplicationException($"Error downloading file: {f.name} / {f.id} - {downloadFileResponse.StatusCode}: {downloadFileResponse.StatusDescription}");
          }
        }
        
        // Reached only after ten 202 responses in a row.
        throw new ApplicationException($"File download exceeded maximum retry attempts ({MAX_RETRIES}) for file: {f.name}");
        
      }, new List<Type>() { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });
              
      return downloadedData;
    }
        

        /// <summary>
        /// Sends DELETE for the item and loops until Graph answers 204. A 202 waits the Retry-After
        /// seconds and tries again, with no limit. A 429 waits Retry-After, or 5 seconds without
        /// it, and gives up on the sixth one. Any other status, a missing Retry-After on a 202, or
        /// an unparsable header throws, and the catch turns every exception into a logged false.
        /// </summary>
        private Boolean deleteFileInternal(OneDriveSyncFile f)
      {
      this.validateToken();
      try
        {
        Int32 tryAgainCOnftooMany = 0; // let spin through this loop 5 times..
        while (true)
          {
          RestRequest getRDownloadLink = new RestRequest(@"/v1.0/drives/" + f.driveId + "/items/" + f.id, Method.Delete)
            {
              Timeout = RestApiConsts.RA_REQUESTTIMEOUT
            }
            .AddHeader("Authorization", "Bearer " + this.Token.AccessToken);
          RestResponse downloadLinkResposne = _graphAPIClient.Execute(getRDownloadLink);
          _UNIQUE_REQ.Push("DELETE::" + @"/v1.0/drives/" + f.driveId + "/items/" + f.id);
          if (downloadLinkResposne == null)
            {
            throw new SystemException($"Error finding file to delete: {f.name}");
            }

          if (downloadLinkResposne.StatusCode == System.Net.HttpStatusCode.NoContent) // it was deleted
            {
            return true;
            }
          else if (downloadLinkResposne.StatusCode == System.Net.HttpStatusCode.Accepted) // we expect this, but we need to check again. Sharepoint may return this faster/more reliably
            {
            var retryAfterHeaders = downloadLinkResposne.Headers.Where(h => h.Name.ToUpper() == "RETRY-AFTER");
            var retryAfterHeader = retryAfterHeaders.FirstOrDefault();
            if (retryAfterHeader == null) throw new ApplicationException("OneDrive told us that the file was not ready yet, but didn't specify how long to wait.");
            int seconds = int.Parse(retryAfterHeader.Value.ToString());
            log($"OneDrive told us the file is not ready. Wait for {seconds.ToString()} seconds and try again...", true);
            Thread.Sleep(seconds * 1000);
            }
          else if (downloadLinkResposne.StatusCode == (HttpStatusCode)429) // Always 429 too many requests...
            {
            var retryAfterHeaders = downloadLinkResposne.Headers.Where(h => h.Name.ToUpper() == "RETRY-AFTER");
            var retryAfterHeader = retryAfterHeaders.FirstOrDefault();
            int seconds = retryAfterHeader != null ? int.Parse(retryAfterHeader.Value.ToString()) : 5;
            log($"Received 429 Too Many Requests. Waiting for {seconds.ToString()} seconds before retrying...", true);
            Thread.Sleep(seconds * 1000);

            tryAgainCOnftooMany++;
            // The sixth 429 in one call still waits before the exception, so five retries follow
            // the first request.
            if (tryAgainCOnftooMany > 5)
              {
              throw new ApplicationException($"Too many requests (429) received repeatedly when deleting file: {f.name}");
              }
            }
          else
            {
            throw new ApplicationException($"Error trying to delete file: {f.name} / {f.id} {downloadLinkResposne.StatusCode.ToString()}: {downloadLinkResposne.StatusDescription}");
            }


          }


        }
      catch (Exception e)
        {
        ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error Downloading file: '{f.name}'", e, log);
        return false;
        }
      }

    /// <summary>
    /// Refreshes when the token expires within ten minutes of the current UTC time, so a token with
    /// 9 minutes left is refreshed and one with 11 is kept. The refresh takes its input from a
    /// fresh GetAuthToken call rather than the held Token. A failed refresh throws
    /// ApplicationException.
    /// </summary>
    protected void validateToken()
      {
      if (this.Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
        {
        var refreshResult = this._oAuthTokenAccess.RefreshAuthToken(this._oAuthTokenAccess.GetAuthToken().Token);
        if (!refreshResult.Success)
          {
          throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
          }
        this.Token = refreshResult.Token;
        }
      }

    /// <summary>
    /// Only absolute http or https URIs count as share URLs. Anything else is normalised:
    /// '\Docs\Team\' becomes 'Docs/Team'.
    /// </summary>
    private String getFolderPath(String oneDriveFolder, out Boolean isFolderPathShareURL)
      {
      Uri myUri;

      String tempFolderPath = oneDriveFolder;
      isFolderPathShareURL = Uri.TryCreate(tempFolderPath, UriKind.Absolute, out myUri)
            && (myUri.Scheme == Uri.UriSchemeHttp || myUri.Scheme == Uri.UriSchemeHttps);

      if (isFolderPathShareURL == false)
        {
        tempFolderPath = tempFolderPath.Replace('\\', '/');
        tempFolderPath = tempFolderPath.Trim('/', ' ');
        }

      return tempFolderPath;
      }

    /// <summary>
    /// Appends the available, total and usage figures from PerformanceInfo. Any exception from
    /// those probes is swallowed, so the upload that called this is never affected by it.
    /// </summary>
    private void logWithMemory(String msg, Boolean isProminent = false)
      {
      try
        {
        log($"{msg} : (Memory: {PerformanceInfo.GetPhysicalAvailableMemoryInMiB()}/{PerformanceInfo.GetTotalMemoryInMiB()} MB - {PerformanceInfo.GetProcessorMemoryConsumption()}% Used)", isProminent);
        }
      catch { }
      }

    /// <summary>
    /// When no log function was given, messages are dropped.
    /// </summary>
    protected void log(String msg, Boolean isProminent)
    {
      _LogFunc?.Invoke(msg, isProminent);
    }

    /// <summary>
    /// Prominent messages carry only the exception type and message; non-prominent ones are
    /// followed by the stack trace as a second entry.
    /// </summary>
    protected void log(String msg, Boolean isProminent, Exception ex)
      {
      log($"{msg}: {ex.GetType().Name}: {ex.Message}", isProminent);
      if (!isProminent)
        {
        log(ex.StackTrace, false);
        }
      }
    }
}
