/*
 * Reads and writes column values of documents in a SharePoint document library, building on
 * OneDriveApi's token handling, folder lookup and REST client. Each public call first goes through
 * initializeSharepoint. It resolves the library folder into site, web and list ids (InitSite,
 * parseWebUrl), loads the list's column definitions, and caches the list's document items in
 * spSiteUrlDetails. Later calls for the same folder reuse that cache unless a reset is asked for.
 * Documents are found by comparing relative web URLs in several escaped forms, then by file name
 * and path segments, and updates are sent as a PATCH of the item's fields. The cached details, the
 * current folder and the log-once flags are instance state, so one instance tracks one library at
 * a time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using Clarity.OAuth;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Clarity.SysUtils;
using Formatting = Newtonsoft.Json.Formatting;

namespace Clarity.FileSync
{
    public class SharepointApi : OneDriveApi
    {
        /// <summary>
        /// Cache for the library named by _currentSharepointFolder. parseWebUrl replaces it with a
        /// new object on every InitSite, which leaves Documents null and so forces a reload;
        /// initAllDocumentItems refills Documents.
        /// </summary>
        SharepointSiteDetails spSiteUrlDetails;

        private string _currentSharepointFolder;
        /// <summary>
        /// Set after the first failed direct lookup in FindSharepointDocument; it stops
        /// LogDocumentNotFound and findDocumentByName from repeating their diagnostics on later
        /// polls and calls.
        /// </summary>
        private bool _hasLoggedDocumentNotFound;
        /// <summary>
        /// Makes the cleaned-up relative path be logged only once per instance.
        /// </summary>
        private bool _hasLoggedRelativePath;
        /// <summary>
        /// Makes the sample document and its fields be logged only for the first document stored by
        /// this instance, even across reloads.
        /// </summary>
        private bool _hasLoggedFileXML;

        /// <summary>
        /// Composite site key "Site,SiteId,WebId" placed in the /sites/ segment of every list
        /// request. For example, Site "host.sharepoint.com", SiteId "S" and WebId "W" give
        /// "host.sharepoint.com,S,W". It throws if parseWebUrl has not yet filled the details.
        /// </summary>
        public string SiteTotalId
        {
            get 
            {
                if (spSiteUrlDetails == null) throw new ApplicationException("Sharepoint Site URL Details has not been initialized!");
                if (String.IsNullOrEmpty(spSiteUrlDetails.Site)) throw new ApplicationException("Sharepoint Site has not been initialized!");
                if (String.IsNullOrEmpty(spSiteUrlDetails.SiteId)) throw new ApplicationException("Sharepoint Site Id has not been initialized!");
                return spSiteUrlDetails.Site + "," + spSiteUrlDetails.SiteId + "," + spSiteUrlDetails.WebId;
            }
        }

        public SharepointApi(ITokenDataAccess oAuthTokenAccess, 
                    Office365Type office365Type, 
                    Action<string,bool> log) : base(oAuthTokenAccess, office365Type, log)
        {
            
        }


        /// <summary>
        /// Returns the number of cached documents; reset true forces initAllDocumentItems to reload
        /// the list first. A failed initialization also returns 0, so 0 does not tell an empty
        /// library from a failure.
        /// </summary>
        public int DocumentCount(string sharePointFolder, bool reset=false)
        {
            bool ready = initializeSharepoint(sharePointFolder, reset);
            if (!ready) return 0;
            return spSiteUrlDetails.Documents.Count;

        }

        /// <summary>
        /// Fetches the folder details through the base class and throws when none come back. The
        /// folder is recorded before parsing, so it stays set even when parseWebUrl returns false;
        /// initializeSharepoint clears it in that case so the next call retries.
        /// </summary>
        public bool InitSite(string sharePointFolder)
        {
            validateToken();

            var contents = getFolderDetails(sharePointFolder);

            if (contents == null)
                throw new ApplicationException($"Unable to get {_office365Type} folder information for input folder. Verify that the registered OAuth in Clarity has permission to the folder and the URL is still available");

            _currentSharepointFolder = sharePointFolder;

            return parseWebUrl(contents);
        }

        /// <summary>
        /// Used for setting additional sharepoint properties.
        /// </summary>
        /// <param name="sharePointFolder">The base URL of the Sharepoint Document Library</param>
        /// <param name="fileName"> The FULL path of the file being looked up.</param>
        /// <param name="fieldValues">A dictionary of field values the keys MUST match the internal name of the columns on your document library</param>
        public bool SetFieldValues(string sharePointFolder,  string fileName,  string relPath, Dictionary<string,string> fieldValues)
        {
            // Empty or null values are rejected before any network call, so an empty update never
            // initializes the site or loads documents.
            if (fieldValues == null || fieldValues.Count == 0)
            {
                log($"No Field Values were inputted to update on file {fileName}!", false);
                return false;
            }

            bool ready = initializeSharepoint(sharePointFolder);
            if (!ready) return false;

            // relPath is passed on so that files sharing a name can be told apart by folder when
            // the URL-based lookup fails.
            SharepointDocument docFound = FindSharepointDocument(fileName, relPath);
            // The PATCH runs only when a document was found; updateFieldValues throws on a failed
            // request rather than returning false.
            return docFound != null && updateFieldValues(docFound, fieldValues);
        }

        /// <summary>
        /// Same as the overload above, but without a caller-supplied relative path; ties between
        /// same-named files are then broken only by the directory taken from fileName.
        /// </summary>
        public bool SetFieldValues(string sharePointFolder, string fileName, Dictionary<string, string> fieldValues)
        {
            if (fieldValues == null || fieldValues.Count == 0)
            {
                log($"No Field Values were inputted to update on file {fileName}!", false);
                return false;
            }

            bool ready = initializeSharepoint(sharePointFolder);
            if (!ready) return false;

            SharepointDocument docFound = FindSharepointDocument(fileName);
            return docFound != null && updateFieldValues(docFound, fieldValues);
        }

        /// <summary>
        /// Returns the Fields dictionary cached when the documents were loaded, not a fresh read,
        /// and it is the cached instance itself, so changes by the caller alter the cache. Returns
        /// null when initialization fails or no document matches.
        /// </summary>
        public Dictionary<String, String> GetDocumentMetadata(string sharePointFolder, string fileName, string fileRelativePath)
        {
            if (!initializeSharepoint(sharePointFolder)) 
                return null;

            var document = FindSharepointDocument(fileName, fileRelativePath);

            return document?.Fields;
        }

        /// <summary>
        /// Finds a document among the loaded documents of a Sharepoint Document Library
        /// </summary>
        private SharepointDocument FindSharepointDocument(string fileName, string fileRelativePath = null)
        {
            SharepointDocument docFound = null;
            // The delegate searches only the cached Documents list and never reloads it; returning
            // true ends the wait as soon as a document is found.
            ProgressiveWait.Wait(400, () =>
            {
                // Work around Sharepoints perversion of URLs - when it normalizes them, characters such as & in the filename do not stay escaped on output
                // we make our own unescaped relPath for those fallback methods
                docFound = lookForEscapedDataFile(fileName);
                // A unique match on the escaped relative URL wins outright and skips the
                // name-based fallback.
                if (docFound != null) return true;

                if (docFound == null)
                {
                    LogDocumentNotFound(fileName);

                    string relPath = null;
                    //Let's check for relativepath - possibly it should be stripped in case we find it inside the webUrl
                    if (fileRelativePath != null)
                    {
                        // Strips the file name from the relative path to leave only its folder.
                        // For example, fileRelativePath "A/b&c.docx" with file name "b&c.docx"
                        // becomes "A/" and then "A" after trimming.
                        if (fileRelativePath.Contains(Path.GetFileName(fileName)))
                            relPath = fileRelativePath.Replace(Path.GetFileName(fileName), "");
                        
                        // Covers a relative path that carries the file name in its data-escaped
                        // form, such as "b%26c.docx".
                        if (fileRelativePath.Contains(Uri.EscapeDataString(Path.GetFileName(fileName))))
                            relPath = fileRelativePath.Replace(Path.GetFileName(Uri.EscapeDataString(Path.GetFileName(fileName))), "");
                        
                        // relPath stays null when the file name appears in neither form, and
                        // findDocumentByName then falls back to the directory of fileName.
                        relPath = relPath?.TrimEnd('/').TrimEnd('\\');

                        if (!_hasLoggedRelativePath && !String.IsNullOrEmpty(relPath))
                        {
                            _hasLoggedRelativePath = true;
                            log($"Passed in relative path {fileRelativePath} - cleaned up to {relPath}", false);
                            log($"Used File {fileName}, {Uri.EscapeDataString(Path.GetFileName(fileName))}", false);
                        }
                    }
                    //We didn't find the file by full path - let's try the name only - unfortunately we need some logic here to do it without confusion.
                    docFound = findDocumentByName(fileName, relPath);
                    // Set after the first pass so that repeated polling iterations do not log the
                    // sample WebUrl and the single-match message again.
                    _hasLoggedDocumentNotFound = true;
                }
                return docFound != null;
            }, m=>log(m,false), "sharepoint document to be available", 2000);
            
            // Logged once, after the wait has ended without a match.
            if (docFound == null)
                log($"No Sharepoint document found matching the full path {fileName}", false);

            return docFound;
        }

        /// <summary>
        /// Logs the first cached document's WebUrl as a sample of the URL shape, so a failed path
        /// match can be compared against it. It is suppressed once FindSharepointDocument has set
        /// the flag.
        /// </summary>
        private void LogDocumentNotFound(string fileName)
        {
            if (_hasLoggedDocumentNotFound) return;
            log($"No document found matching the full path {fileName}", false);
            log("Sample of one document WebUrl structure in case we need to parse differently at a different sharepoint: " + spSiteUrlDetails.Documents.FirstOrDefault()?.WebUrl, false);
        }


        private SharepointDocument findDocumentByName(string fileName, string fileRelativePath)
        {
            // Case-insensitive comparison of the leaf name with Name, which holds FileLeafRef or
            // the last URL segment.
            var docsFound = spSiteUrlDetails.Documents.Where(x => x.Name.ToLower() == Path.GetFileName(fileName).ToLower()).ToList();

            SharepointDocument docFound = null;
            if (docsFound.Count != 0)
            {

                // A single name match is returned without checking its folder.
                if (docsFound.Count == 1)
                {
                    if (!_hasLoggedDocumentNotFound)
                    {
                        log($"Found ONE file matching filename: {Path.GetFileName(fileName)}. Returning.", false);
                    }
                    docFound = docsFound[0];
                }
                else
                {
                    log($"Found Multiple '{docsFound.Count}' files matching filename: {Path.GetFileName(fileName)}. Checking the relative paths for a match.", false);
                    // For each candidate, the caller's relPath is tried first and then the
                    // directory derived from fileName. The first candidate that satisfies either
                    // one wins, so the load order of Documents settles any remaining ambiguity.
                    foreach (var doc in docsFound)
                    {
                        //got a rel path on the call and it matches?
                        if (fileRelativePath != null && matchedRelativePath(doc, fileRelativePath) )
                        {
                            docFound = doc;
                            break;
                        }
                        else if (matchedRelativePath(doc, getRelPath(fileName)))
                        {
                            docFound = doc;
                            break;
                        }
                    }
                }
            }
            else
                log($"No document is found matching filename: {Path.GetFileName(fileName)}", false);

            return docFound;
        }

        /// <summary>
        /// Compares path segments from the end, case-sensitively. Each segment of the document's
        /// directory must equal the matching trailing segment of relPath, so relPath may carry
        /// extra leading segments. For example, a document in "A\B" gives ["B","A"]. relPath
        /// "X/A/B" gives ["B","A","X"] and matches, while relPath "B" fails once index 1 exceeds
        /// its length.
        /// </summary>
        private bool matchedRelativePath(SharepointDocument fileNameToCheck, string relPath)
        {
            var relPathArray = relPath.Split(new char[] { '\\', '/' }).Reverse().ToArray();
            var docFoundPathArray = getRelPath(fileNameToCheck.WebUrl).Split(new char[] { '\\', '/' }).Reverse().ToArray();

            if (relPathArray.Length == 0 && docFoundPathArray.Length == 0)
            {
                return true;
            }

            var index = 0;
            foreach (string part in docFoundPathArray)
            {
                if (index >= relPathArray.Length || relPathArray[index] != part) return false;
                index++;
            }
            return true;
        }

        /// <summary>
        /// Runs three stages in order: site and columns, then the column check, then the documents.
        /// Each stage returns false and logs on failure, although InitSite and initAllDocumentItems
        /// can also throw.
        /// </summary>
        private bool initializeSharepoint(string sharePointFolder, bool reset = false)
        {
            // The site is re-resolved when nothing is cached or the folder differs, compared
            // without case. A failure clears the current folder so that the next call retries
            // instead of reusing stale details.
            if ((spSiteUrlDetails == null || !matchesCurrentFolder(sharePointFolder)) && !InitSite(sharePointFolder))
            {
                _currentSharepointFolder = null;
                log($"Unable to initialize the Sharepoint site for {sharePointFolder}", false);
                return false;
            }

            if (spSiteUrlDetails.Columns == null || spSiteUrlDetails.Columns.Count == 0)
            {
                log($"No columns are defined for this list {sharePointFolder}", false);
                return false;
            }

            // Documents are loaded lazily, once per resolved site, or again when reset is true.
            if ((spSiteUrlDetails.Documents == null || reset) && !initAllDocumentItems())
            {
                log($"Unable to find all documents in the list {sharePointFolder}", false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty current folder never matches, which forces InitSite on the first call.
        /// </summary>
        private bool matchesCurrentFolder(string sharePointFolder)
        {
            if (string.IsNullOrEmpty(_currentSharepointFolder))
                return false;

            return _currentSharepointFolder.ToLower() == sharePointFolder.ToLower();
        }

        private bool parseWebUrl(Dictionary<string, string> folderContents)
        {
            folderContents.TryGetValue("webUrl", out string webUrl);

            if (String.IsNullOrEmpty(webUrl))
                throw new ApplicationException("No valid webUrl for base folder!");

            var site = webUrl;

            if (webUrl.StartsWith("https://")) site = site.Substring(8);
            if (webUrl.StartsWith("http://")) site = site.Substring(7);
            
            var siteOnly = site.Split(new[] {'\\','/'})[0];
            if (!siteOnly.Contains("sharepoint.com"))
            {
                log($"Sharepoint web url doesn't contain a sharepoint.com address : {siteOnly}!",true);
                return false;
            }

            // spSiteUrlDetails must be assigned before getSharepointColumnsForList runs, because
            // that request builds its URL from SiteTotalId, which reads these fields.
            spSiteUrlDetails = new SharepointSiteDetails();
            spSiteUrlDetails.Site = siteOnly;
            spSiteUrlDetails.WebUrl = webUrl;

            // The ids come from the Sharepoint_* keys of the folder details; a missing key leaves
            // the matching property null.
            folderContents.TryGetValue("Sharepoint_SiteId", out string sharepointSiteId);
            spSiteUrlDetails.SiteId = sharepointSiteId;

            folderContents.TryGetValue("Sharepoint_ListId", out string sharepointListId);
            spSiteUrlDetails.ListId = sharepointListId;

            folderContents.TryGetValue("Sharepoint_ListItemId", out string sharepointListItemId);
            spSiteUrlDetails.ListItemId = sharepointListItemId;

            folderContents.TryGetValue("Sharepoint_WebId", out string sharepointWebId);
            spSiteUrlDetails.WebId = sharepointWebId;

            var siteColumns = getSharepointColumnsForList(sharepointSiteId, sharepointWebId,sharepointListId, siteOnly);
            // A list with no usable columns counts as a failed initialization, because nothing
            // could be set on it.
            if (siteColumns == null || siteColumns.Count == 0)
            {
                log($"Sharepoint list doesn't contain any properties to set!", true);
                return false;
            }
            spSiteUrlDetails.Columns = siteColumns;

            return true;
        }

        /// <summary>
        /// Removes the library WebUrl and returns the file's directory with backslashes trimmed
        /// from both ends; matchedRelativePath splits the result on either slash.
        /// </summary>
        private string getRelPath(string fileName)
        {
            return Path.GetDirectoryName(fileName.Replace(spSiteUrlDetails.WebUrl, "")).Trim('\\');
        }

        /// <summary>
        /// One list column as read by getSharepointColumnsForList. Name is the key written into
        /// PATCH bodies, DisplayName is also accepted as an input key, and ReadOnly columns are
        /// left out of updates.
        /// </summary>
        private class SharepointColumns
        {
            public string DisplayName { get; set; } = "";
            public string Name { get; set; } = "";
            public string Id { get; set; }
            public bool Required { get; set; }
            public bool ReadOnly { get; set; }
            public bool Hidden { get; set; }

            public override String ToString()
            {
                return $"DisplayName: {DisplayName}, Name: {Name}, Id: {Id}, Required: {Required}, ReadOnly: {ReadOnly}"; 
            }
        }

        /// <summary>
        /// One cached list item. Id is the list item id used in the fields PATCH URL.
        /// RelativeWebUrlEscaped is filled with EscapedType.None, which is WebUrl without the
        /// library prefix and leading slash. Fields maps column names to string values, plus the
        /// ModifiedBy/CreatedBy entries.
        /// </summary>
        private class SharepointDocument
        {
            public string Name { get; internal set; }
            public string Id { get; internal set; }
            public string WebUrl { get; internal set; }

            public string RelativeWebUrlEscaped { get; internal set; }
            public Dictionary<string, string> Fields { get; set; }
            public SharepointDocument()
            {
                Fields = new Dictionary<string, string>();
            }
        }

        private class SharepointSiteDetails
        {
            public string WebUrl { get; internal set; }
            public string Site { get; internal set; }
            public string SiteId { get; internal set; }
            public string ListId { get; internal set; }
            public string ListItemId { get; internal set; }
            public List<SharepointColumns> Columns { get; internal set; }
            public List<SharepointDocument> Documents { get; internal set; }
            public string WebId { get; internal set; }
        }

        /// <summary>
        /// PATCHes the item's fields with the body from getUpdateJsonBody. A failed request is
        /// logged with the sent JSON and then thrown as SystemException; a successful reply only
        /// has to parse as JSON, and a reply that does not parse returns false.
        /// </summary>
        private bool updateFieldValues(SharepointDocument docFound, Dictionary<string, string> fieldValues)
        {
            validateToken();

            var docPropertiesJSON = getUpdateJsonBody(fieldValues);
            var request = new RestRequest($"/v1.0/sites/{SiteTotalId}/lists/{spSiteUrlDetails.ListId}/items/{docFound.Id}/fields", Method.Patch)
                .AddHeader("Authorization", $"bearer {Token.AccessToken}")
                .AddHeader("Content-Type", "application/json")
                .AddHeader("Prefer", "HonorNonIndexedQueriesWarningMayFailRandomly")
                .AddJsonBody(docPropertiesJSON, "application/json");

            request.Timeout = RestApiConsts.RA_REQUESTTIMEOUT;
            var responseOk = RestHelper.ExecuteRequest(_graphAPIClient, request, out var response);

            if (!responseOk)
            {
                var resultsInfo = new StringBuilder();
                resultsInfo.AppendLine("Error updating Field Values for " + docFound.Name + ".");
                resultsInfo.AppendLine("Sent values => " + docPropertiesJSON);
                resultsInfo.AppendLine("Error Details: " + response);
                log(resultsInfo.ToString(), false);
                throw new SystemException("Error updating Field Values for " + docFound.Name + ". Sent Fields: " + docPropertiesJSON);
            }
            else
            {
                try
                {
                    var o = JObject.Parse(response);
                }
                catch (Exception e)
                {
                    ApiExceptionHandling.LogException("Unable to parse the response list item data, List Response: " + response, e, s => log(s,false));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps input keys to internal column names. For example, {"Status":"Done","Dept":"HR"},
        /// with a column DisplayName "Status"/Name "Status0" and another column DisplayName
        /// "Dept_0", yields {"Status0":"Done"}. Dept is skipped because some column's display name
        /// starts with "Dept_", the pattern of the hidden columns that getSharepointColumnsForList
        /// keeps. Keys matching no column are dropped without a log; read-only ones are logged
        /// together.
        /// </summary>
        private string getUpdateJsonBody(Dictionary<string, string> fieldValues)
        {
            var skipFields = new List<string>();
            var body = new JObject();
            foreach (var kvp in fieldValues)
            {
                var metadataFieldName = kvp.Key + "_";
                if (spSiteUrlDetails.Columns.FirstOrDefault(x => x.DisplayName.StartsWith(metadataFieldName)) != null)
                {
                    log("This is an unsupported metadata list type: " + kvp.Key + ". Skipping...", false);
                    continue;
                }


                var column = spSiteUrlDetails.Columns.FirstOrDefault(x => x.DisplayName == kvp.Key || x.Name == kvp.Key);
                if (column != null)
                {
                    if (column.ReadOnly)
                        skipFields.Add(kvp.Key);
                    else
                        body[column.Name] = kvp.Value;
                }
            }

            if (skipFields.Count > 0 )
                log($"Skipping field value set for because column is read-only Sharepoint list: " + string.Join(",", skipFields), false);

            return body.ToString(Formatting.None);
        }

        /// <summary>
        /// Tries three exact matches, compared without case, and accepts a result only when exactly
        /// one document matches. First, an absolute URI's AbsoluteUri, which percent-encodes
        /// characters such as spaces, with the library prefix removed. Then the per-segment
        /// data-escaped path. Then the EscapeUriString form. Zero or several matches fall through,
        /// and null sends the caller to the name-based search.
        /// </summary>
        private SharepointDocument lookForEscapedDataFile(string fileName)
        {
            // Backslashes are made forward slashes for the second and third attempts only; the
            // first uses the raw fileName.
            var cleanFullPath = fileName.Replace("\\", "/");

            List<SharepointDocument> filesFound;
            Uri cleanUri;
            if (Uri.TryCreate(fileName, UriKind.Absolute, out cleanUri))
            {
                filesFound = spSiteUrlDetails.Documents.Where(x => x.RelativeWebUrlEscaped.ToUpper() == removeSiteWebUrl(cleanUri.AbsoluteUri).TrimStart('/').ToUpper()).ToList();
                if (filesFound.Count == 1) return filesFound.First();
            } 
            else
                log($"Invalid URI: {fileName}", false);

            filesFound = spSiteUrlDetails.Documents.Where(x => x.RelativeWebUrlEscaped.ToUpper() == getEscapedRelativeWebUrl(cleanFullPath, EscapedType.DataEscaped).ToUpper()).ToList();
            if (filesFound.Count == 1) return filesFound.First();


            filesFound = spSiteUrlDetails.Documents.Where(x => x.RelativeWebUrlEscaped.ToUpper() == getEscapedRelativeWebUrl(cleanFullPath, EscapedType.UriEscaped).ToUpper()).ToList();
            if (filesFound.Count == 1) return filesFound.First();

            return null;
        }

        private string getEscapedRelativeWebUrl(string fileName, EscapedType escapedType = EscapedType.None)
        {
            if (String.IsNullOrEmpty(fileName)) return "";
            if (String.IsNullOrEmpty(spSiteUrlDetails.WebUrl)) return "";

            var   relativeSharepointPath = removeSiteWebUrl(fileName);
            relativeSharepointPath = relativeSharepointPath.TrimStart('/');

            if (String.IsNullOrEmpty(relativeSharepointPath)) return "";

            return escapedType == EscapedType.None
                ? relativeSharepointPath
                : escapedType == EscapedType.UriEscaped
                    ? Uri.EscapeUriString(relativeSharepointPath)
                    : EscapePathIgnoringSlashes(relativeSharepointPath);
        }

        /// <summary>
        /// Escapes each segment with Uri.EscapeDataString and rejoins them with '/'. So "a b\c"
        /// becomes "a%20b/c", and empty segments are kept, so "a//b" keeps its double slash.
        /// </summary>
        public string EscapePathIgnoringSlashes(string relPath)
        {
            if (String.IsNullOrEmpty(relPath)) return relPath;

            // split/rejoin ignoring slashes
            var parts = relPath.Split(new char[] { '/', '\\' }, StringSplitOptions.None).Select(Uri.EscapeDataString).ToArray();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Tests the raw, data-escaped and URI-escaped forms of the library WebUrl as a prefix,
        /// case-sensitively and in that order. Input with none of them as a prefix is returned
        /// unchanged.
        /// </summary>
        private string removeSiteWebUrl(string fileName)
        {
            if (fileName.StartsWith(spSiteUrlDetails.WebUrl))
            {
                return fileName.Replace(spSiteUrlDetails.WebUrl, "");
            }
                
            if (fileName.StartsWith(Uri.EscapeDataString(spSiteUrlDetails.WebUrl)))
            {
                return fileName.Replace(Uri.EscapeDataString(spSiteUrlDetails.WebUrl), "");
            }
            if (fileName.StartsWith(Uri.EscapeUriString(spSiteUrlDetails.WebUrl)))
            {
                return fileName.Replace(Uri.EscapeUriString(spSiteUrlDetails.WebUrl), "");
            }

            return fileName;
        }

        private enum EscapedType
        {
            None,
            DataEscaped,
            UriEscaped
        }


        private bool initAllDocumentItems()
        {

            validateToken();
            // Starting from a new list makes a reset replace the cache instead of appending
            // duplicates.
            spSiteUrlDetails.Documents = new List<SharepointDocument>();

            var itemsResponse = "";
            var requestComplete = false;
            var endpoint = $"/v1.0/sites/{SiteTotalId}/lists/{spSiteUrlDetails.ListId}/items?expand=fields,sharepointIds";
            while (!string.IsNullOrEmpty(endpoint))
            {

                // Retries are requested only for throttling and connectivity exceptions, with a
                // count of 3 and a 4-second interval.
                RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
                {

                    var request = new RestRequest(endpoint, Method.Get)
                        .AddHeader("Authorization", "Bearer " + Token.AccessToken);
                    requestComplete = RestHelper.ExecuteRequest(_graphAPIClient, request, out itemsResponse);
                }, new List<Type> { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });

                if (!requestComplete)
                {
                    throw new SystemException("Error finding documents for document list : " + itemsResponse);
                }

                JObject itemsRoot;

                try
                {
                    itemsRoot = JObject.Parse(itemsResponse);
                }
                catch (Exception e)
                {
                    ApiExceptionHandling.LogException("Unable to parse the response list item data, List Response: " + itemsResponse, e, s => log(s, false));
                    return false;
                }

                // The endpoint is cleared before reading nextLink, so a page without one ends the
                // loop.
                endpoint = null;
                
                if (itemsRoot.TryGetValue("@odata.nextLink", out var nextLink))
                {
                    // nextLink is absolute, so the base address RA_ONEDRIVE is removed to get a
                    // path relative to _graphAPIClient.
                    endpoint = nextLink.ToString()?.Replace(RestApiConsts.RA_ONEDRIVE, "");

                }
                var items = (JArray)itemsRoot["value"];


                foreach (var url in items)
                {

                    var doc = new SharepointDocument();
                    try
                    {
                        // Items whose content type name is not "document" (folders, for example)
                        // are skipped; items with no content type are kept.
                        if (url["contentType"] != null &&
                            url["contentType"]["name"] != null)
                            if (url["contentType"]["name"].ToString().ToLower() != "document")
                                continue;

                        if (url["webUrl"] != null)
                            doc.WebUrl = url["webUrl"].ToString();
                        // Only items under the library's own WebUrl are cached. An item with no
                        // webUrl leaves WebUrl null, so this call throws and the catch below logs
                        // and skips it.
                        if (!doc.WebUrl.StartsWith(spSiteUrlDetails.WebUrl ?? ""))
                            continue;

                        if (url["id"] != null)
                            doc.Id = url["id"].ToString();

                        // FileLeafRef supplies the stored file name; without it the last URL
                        // segment is used.
                        if (url["fields"] != null && url["fields"]["FileLeafRef"] != null)
                            doc.Name = url["fields"]["FileLeafRef"].ToString();
                        else
                            doc.Name = Path.GetFileName(doc.WebUrl);

                        doc.RelativeWebUrlEscaped = getEscapedRelativeWebUrl(doc.WebUrl, EscapedType.None);

                        if (url["lastModifiedBy"] != null)
                        {
                            if (url["lastModifiedBy"]["user"] != null && url["lastModifiedBy"]["user"]["displayName"] != null)
                                doc.Fields.Add("ModifiedBy", url["lastModifiedBy"]["user"]["displayName"].ToString());
                            if (url["lastModifiedBy"]["user"] != null && url["lastModifiedBy"]["user"]["email"] != null)
                                doc.Fields.Add("ModifiedByEmail", url["lastModifiedBy"]["user"]["email"].ToString());
                        }

                        if (url["createdBy"] != null)
                        {
                            if (url["createdBy"]["user"] != null && url["createdBy"]["user"]["displayName"] != null)
                                doc.Fields.Add("CreatedBy", url["createdBy"]["user"]["displayName"].ToString());
                            if (url["createdBy"]["user"] != null && url["createdBy"]["user"]["email"] != null)
                                doc.Fields.Add("CreatedByEmail", url["createdBy"]["user"]["email"].ToString());
                        }

                        // Converts each field to a string. An object value contributes its "Label"
                        // and is otherwise logged and left out. String, date, number and boolean
                        // values are stored with ToString, and any other token type, such as null
                        // or an array, is logged and left out.
                        if (url["fields"] != null)
                            foreach (JProperty field in url["fields"])
                            {
                                if (field.Value is JObject)
                                {
                                    var lookupValue = (field.Value as JObject)["Label"];
                                    if (lookupValue != null)
                                        doc.Fields.Add(field.Name, lookupValue?.ToString() ?? "");
                                    else
                                    {
                                        log("Unable to find the correct value for this JSON: " + field.Name + " - " + field.Value, false);
                                    }
                                }
                                else if (field.Value as JValue != null &&
                                        ((JValue)field.Value).Type == JTokenType.String)
                                    doc.Fields.Add(field.Name, field.Value?.ToString() ?? "");
                                else if (field.Value as JValue != null &&
                                        ((JValue)field.Value).Type == JTokenType.Date)
                                    doc.Fields.Add(field.Name, field.Value?.ToString() ?? "");
                                else if (field.Value as JValue != null &&
                                        (((JValue)field.Value).Type == JTokenType.Float || ((JValue)field.Value).Type == JTokenType.Integer))
                                    doc.Fields.Add(field.Name, field.Value?.ToString() ?? "");
                                else if (field.Value as JValue != null &&
                                        ((JValue)field.Value).Type == JTokenType.Boolean)
                                    doc.Fields.Add(field.Name, field.Value?.ToString() ?? "");
                                else
                                    log("Unhandled Token Type - Name: " + field.Name + ", Value: " + field.Value, false);
                            }


                        spSiteUrlDetails.Documents.Add(doc);

                        // Logs the first stored document as a sample of the field names available
                        // for mapping.
                        if (!_hasLoggedFileXML)
                        {
                            _hasLoggedFileXML = true;
                            log(
                                $"Found {spSiteUrlDetails.Documents.Count} documents in the Sharepoint List: {spSiteUrlDetails.ListId} - {spSiteUrlDetails.ListItemId}",
                                false);
                            log("Sample Document: " + doc.Name + " - " + doc.WebUrl, false);
                            int count = 0;
                            foreach (var kvp in doc.Fields)
                                log($"{++count} Fields for Mapping XML {kvp.Key}={kvp.Value}", false);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any error on one item is logged and that item is skipped, so one bad
                        // item does not stop the load.
                        ApiExceptionHandling.LogException("Unable to get properties for one column on list, skipping", e, s=>log(s,false));
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Retrieves all the metadata columns defined in Sharepoint for a document library
        /// </summary>
        private List<SharepointColumns> getSharepointColumnsForList(string siteId, string webId, string listId, string site)
        {

            // The request URL uses SiteTotalId, so parseWebUrl must have filled spSiteUrlDetails
            // before this runs.
            validateToken();
            var foundColumns = new List<SharepointColumns>();

            var subSitesResponse = "";
            var requestComplete = false;
            RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
            {

                var request = new RestRequest($"/v1.0/sites/{SiteTotalId}/lists/{listId}/columns?expand=hidden", Method.Get)
                    .AddHeader("Authorization", "Bearer " + Token.AccessToken);
                requestComplete = RestHelper.ExecuteRequest(_graphAPIClient, request, out subSitesResponse);
            },new List<Type> { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException)});
           
            // A failed request after the retries throws; an unparsable reply returns null, which
            // parseWebUrl treats as no columns.
            if (!requestComplete)
            {
                throw new SystemException("Error finding columns for list : " + subSitesResponse);
            }

            JObject rootSubSitesObject;

            try
            {
                rootSubSitesObject = JObject.Parse(subSitesResponse);
            }
            catch (Exception e)
            {
                ApiExceptionHandling.LogException("Unable to parse the response selected root site data, Site Response: " + subSitesResponse, e, s=>log(s,false));
                return null;
            }


            var fields = (JArray) rootSubSitesObject["value"];

            log("******** Sharepoint List Column Details ************",false);
            foreach (JObject child in fields)
            {
                var cCol = new SharepointColumns();
                try
                {
                    var name = child["name"]?.ToString();
                    var displayName = child["displayName"]?.ToString();
                    var id = child["id"].ToString();

                    // Hidden columns are kept only when the display name has exactly one
                    // underscore. "Dept_0" is kept, while "Dept" or "a_b_c" is logged and dropped;
                    // getUpdateJsonBody later uses that prefix to skip such keys.
                    if (child["hidden"] != null)
                    {
                        if (String.Equals(child["hidden"].ToString(), "true", StringComparison.OrdinalIgnoreCase))
                            if (!displayName.Contains("_") || displayName.Split('_').Count() != 2)
                            {
                                log($"Hidden field that isn't a metadata lookup: {displayName} ({id})", false);
                                continue;
                            }
                    }

                    cCol.Name = name ;
                    cCol.DisplayName = displayName;
                    cCol.Id = id;

                    // A column with neither name nor display name cannot be matched to an input
                    // key, so it is dropped.
                    if (String.IsNullOrEmpty(name) && String.IsNullOrEmpty(displayName))
                    {
                        log("No displayname or Name for child id: " + id, false);
                        continue;
                    }

                    // The flags are read from the token text without case, so a JSON true, whose
                    // text is "True", counts as true.
                    if (child["required"] != null)                        
                        cCol.Required = String.Equals(child["required"].ToString(), "true", StringComparison.OrdinalIgnoreCase) ? true : false;

                    if (child["readOnly"] != null)                        
                        cCol.ReadOnly = String.Equals(child["readOnly"].ToString(), "true", StringComparison.OrdinalIgnoreCase) ? true : false;

                    if (child["hidden"] != null)                        
                        cCol.Hidden = String.Equals(child["hidden"].ToString(), "true", StringComparison.OrdinalIgnoreCase) ? true : false;
                    
                    foundColumns.Add(cCol);
                }
                catch (Exception e)
                {
                    // A column that throws, for example one with no id, is logged and skipped
                    // while the rest are still collected.
                    log("Unable to get properties for one column on list: " + e.Message + ", skipping",false);
                }
            }

            // Lists every kept column with its flags, to help match input keys to internal names.
            log($"{foundColumns.Count} Sharepoint Columns found on Site:", false);
            var i = 0;
            foreach (var col in foundColumns)
            {
                log($"=> {++i} - {col.ToString()}", false);
            }
            log("******** End Sharepoint List Column Details ************", false);
            return foundColumns;
        }
    }
}
