/*
 * Wraps an Aconex project as a file sync provider: it lists register documents, downloads their
 * content as a file, byte array or stream, and uploads new documents or superseding versions. Each
 * public operation first calls checkToken, which refreshes the OAuth token when it is close to
 * expiry, pushes the new access token into the shared client and then pauses 200 ms. One
 * AconexClient per instance is created lazily by getClient from the region and the current token.
 * Uploads over 100 MiB go through a chunked background job that is polled until it finishes,
 * smaller ones through a single request with an XML reply; both paths end by reading the new
 * document's metadata back. Folder, delete and generic upload members of the interfaces throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Clarity.OAuth;
using ClarityAconexApi;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using ClarityAconexApi.Models;
using System.Xml.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration.Provider;
using Clarity.FileSync.SyncModels;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    public class AconexApi:IFileSyncProviderApi, IFileSyncProviderByteTransferApi
    {
        /// <summary>
        /// Lowercase spellings under which a document number column may appear; matching callers
        /// are expected to lowercase before comparing.
        /// </summary>
        public static List<string> DocumentNumberAliases = new List<string>() { "document no", "documentnumber", "document number" };
        public static List<string> DocumentNameAliases = new List<string>() { "documentname", "document name" };

        private ITokenDataAccess _access;
        private readonly Action<string, bool> _logFunc;
        private readonly string _region;
        private readonly int _projectId;
        public int _REQ_COUNT { get { return _UNIQUE_REQ.Count; } }
        public IToken Token { get; private set; }
        public Stack<string> _UNIQUE_REQ = new Stack<string>();
        /// <summary>
        /// Okay, we have this complexity because we want to pass region to the AconexOAuthAdapter, but senior clarity doesn't support regions in the OAuth sequence!
        /// So, region will have to be sent via call to the API that uses region! :D
        /// </summary>
        public AconexApi(ITokenDataAccess access, string region, int projectId, Action<string, bool> log = null)
        {
            _access = access;
            _logFunc = log;
            _region = region;
            _projectId = projectId;
            //we won't refresh the token immediately to avoid frontloading with an NCalcService instance. 
            ITokenResult tResult = access.GetAuthToken();
            if (!tResult.Success)
            {
                throw new ApplicationException("Unable to get Aconex Token! Check logs.");
            }
            Token = tResult.Token;
        }
        internal static AconexApi GetAconexAPI(ITokenDataAccess oAuthTokenAccess, string region, int projectId, Action<string, bool> logF)
        {
            return new AconexApi(oAuthTokenAccess, region, projectId, logF);
        }

        #region IFileSyncApi Members


        public List<IFileSync> GetFiles(IFileSyncSearchParameters searchParameters)
        {
            checkToken();
            // Pages are 1-based and requested 50 documents at a time; page 1 is fetched before the
            // loop so its TotalPages bounds the loop, and if TotalPages is 0 the loop never runs
            // and an empty list is returned.
            int currentPageNum = 1;
            int pageSize = 50;
            AconexRegisterSearch searchResults = getClient().GetDocuments(_projectId, searchParameters.SearchPattern, currentPageNum, pageSize);
            List<AconexFile> results = new List<AconexFile>();
            uint totalPages = searchResults.TotalPages;
            uint currPage = searchResults.CurrentPage;
            while (currentPageNum <= totalPages)
            {
                //page 1 is the one we already have
                if (currentPageNum > 1)
                {
                    searchResults = getClient().GetDocuments(_projectId, searchParameters.SearchPattern, currentPageNum, pageSize);
                }
                // Guards against the service returning a different page than asked for, which
                // would otherwise silently skip or repeat documents.
                if (currentPageNum != searchResults.CurrentPage)
                {
                    throw new IndexOutOfRangeException("Page number mismatch");
                }
                _logFunc?.Invoke($"Aconex Search Results: Total Pages: {totalPages} Current Page: {currentPageNum}. Adding: {searchResults.TotalResultsOnPage} documents", false);
                foreach (RegisterSearchSearchResultsDocument doc in searchResults.SearchResults)
                {
                    AconexFile af = new AconexFile(doc);
                    // Duplicates are matched on document number ignoring case, so "AB-100" on page
                    // 1 and "ab-100" on page 3 count as the same document.
                    AconexFile afAlreadyExists = results.FirstOrDefault(x => x.DocumentNumber.ToUpper() == af.DocumentNumber.ToUpper());

                    //check to see if duplicates are there, and take the one with the higher VERSION PROPERTY
                    if (afAlreadyExists == null)
                    {
                        results.Add(af);
                    }
                    else
                    {
                        // Only a strictly higher version replaces the kept entry, so on equal
                        // versions the first one seen stays; the replacement is appended, so it
                        // moves to the end of the list.
                        if (af.version > afAlreadyExists.version)
                        {
                            results.Remove(afAlreadyExists);
                            results.Add(af);
                        }
                    }
                }

                currentPageNum++;
            }
            return results.ToList<IFileSync>();

        }



        public List<IFolderSync> GetFolders(string folder, bool includeSubfolders)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Downloads a Aconex File to the destination path.
        /// </summary>
        /// <param name="file">The Aconex File.</param>
        /// <param name="targetFilename">The target filename.</param>
        public bool DownloadFile(IFileSync file,  string targetFilename)
        {
            downloadFileInternal(file, targetFilename);
            // The result only says whether a file exists at targetFilename afterwards; when the
            // stream is null nothing is written, and size or content is not checked.
            return File.Exists(targetFilename);
        }

        private void downloadFileInternal(IFileSync file, string targetFilename)
        {
           
            Stream rspStream = DownloadFileStream(file);
            _logFunc?.Invoke("Downloading " + file.name + " to " + targetFilename, false);
            if (rspStream != null)
            {
                // Both the response stream and the new file are disposed when the copy ends, even
                // if the copy throws.
                using (rspStream)
                using (FileStream dest = File.Create(targetFilename))
                {
                    rspStream.CopyTo(dest);
                }
            }
        }

        public byte[] DownloadFileBytes(IFileSync file)
        {
            Stream src = DownloadFileStream(file);
            _logFunc?.Invoke("Downloading " + file.name + " to byte array.", false);
            byte[] arr = null;

            using (src)
            using (MemoryStream memStream = new MemoryStream())
            {
                int read = 0;
                // Copies in 1024-byte blocks until Read returns 0, collecting them in memory, so
                // the whole document is held in the returned array.
                do
                {
                    byte[] buffer = new Byte[1024];
                    read = src.Read(buffer, 0, 1024);
                    memStream.Write(buffer, 0, read);
                }
                while (src.CanRead && read > 0);
                arr = memStream.ToArray();
            }

            return arr;
        }

        public Stream DownloadFileStream(IFileSync file)
        {
            checkToken();
            // 2147483648 is 2^31 bytes (2 GiB); a size above it takes the zip download path
            // instead of the plain one.
            long maxTwoIso = 2147483648L;
            // A file that is not an AconexFile gives null here, and its DocumentId cannot be read.
            AconexFile aFile = file as AconexFile;
            //big files cannot fit into binary blob
            if (file.size > maxTwoIso)
            {
                return getClient().DownloadDocumentAsZip(_projectId, aFile.DocumentId);
            }
            else
            {
                return getClient().DownloadDocument(_projectId, aFile.DocumentId);
            }
        }

        public bool CheckAndCreateFolder(string AconexFolder, string relativePath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Uploads a new file without replacing an existing file - used for Aggregate Check In.
        /// </summary>
        internal IFileSync UploadNewFile(string fileName, string overrideFileName, AconexUploadDocumentModel uploadDoc)
        {
            this.checkToken();
            // The project's document schema is fetched on every upload and passed to each upload
            // call alongside the metadata model.
            var schema = getClient().GetDocumentSchema(_projectId);
            // A DateTime that was never set equals DateTime.MinValue, so each unset date among
            // created, upload and revision is filled with the current UTC time before sending.
            if (uploadDoc.DateCreated <= System.DateTime.MinValue)
            {
                uploadDoc.DateCreated = System.DateTime.UtcNow;
            }
            if (uploadDoc.UploadDate <= System.DateTime.MinValue)
            {
                uploadDoc.UploadDate = System.DateTime.UtcNow;
            }
            if (uploadDoc.RevisionDate <= System.DateTime.MinValue)
            {
                uploadDoc.RevisionDate = System.DateTime.UtcNow;
            }

            FileInfo fInfo = new FileInfo(fileName);
            // 104857600 bytes is 100 MiB; a file of exactly that size still uses the
            // single-request path.
            if (fInfo.Length > 104857600)
            {
                AconexChunkUploadResult chunkUploadResult = null;
                // The override name is used only when it is non-empty and differs from the local
                // file's name, e.g. local "a.pdf" with override "a.pdf" takes the plain call.
                if (!String.IsNullOrEmpty(overrideFileName) && overrideFileName != Path.GetFileName(fileName))
                {
                    // .Result blocks this thread until the asynchronous upload completes, so the
                    // method stays synchronous for its callers.
                    chunkUploadResult = this.getClient().UploadDocumentInChunksWithFilenameOverride(_projectId, fileName, overrideFileName, schema, uploadDoc).Result;
                }
                else
                {
                    chunkUploadResult = this.getClient().UploadDocumentInChunks(_projectId, fileName, schema, uploadDoc).Result;
                }
                return waitAndReturnForChunkedUpload(fileName, chunkUploadResult);
            }
            else
            {
                HttpResponseMessage response = null;
                if (!String.IsNullOrEmpty(overrideFileName) && overrideFileName != Path.GetFileName(fileName))
                {
                    response = this.getClient().UploadDocumentWithFilenameOverride(_projectId, fileName, overrideFileName, schema, uploadDoc).Result;
                }
                else
                {
                    response = this.getClient().UploadDocument(_projectId, fileName, schema, uploadDoc).Result;
                }
                return this.returnSimpleUpload(fileName, response).Result;
            }
        }

        /// <summary>
        /// Uploads a new document version.
        /// </summary>
        internal IFileSync UploadNewFileVersion(string fileName, long documentId, AconexUploadDocumentModel uploadDoc)
        {
            checkToken();
            if (uploadDoc.DateCreated <= System.DateTime.MinValue)
            {
                uploadDoc.DateCreated = System.DateTime.UtcNow;
            }
            if (uploadDoc.UploadDate <= System.DateTime.MinValue)
            {
                uploadDoc.UploadDate = System.DateTime.UtcNow;
            }
            if (uploadDoc.RevisionDate <= System.DateTime.MinValue)
            {
                uploadDoc.RevisionDate = System.DateTime.UtcNow;
            }
            // Supplying a document number turns automatic numbering off, so the supplied number is
            // kept instead of a generated one.
            if (!string.IsNullOrEmpty(uploadDoc.DocumentNumber))
            {
                uploadDoc.AutoNumber = false;
            }
            var schema = getClient().GetDocumentSchema(_projectId);
            FileInfo fInfo = new FileInfo(fileName);
            if (fInfo.Length > 104857600)
            {
                // The new version supersedes the existing document identified by documentId; size
                // selects chunked or single upload at the same 100 MiB limit as new files.
                AconexChunkUploadResult chunkUploadResult = getClient().SupersedeDocumentInChunks(_projectId, documentId, fileName, schema, uploadDoc).Result;
                return waitAndReturnForChunkedUpload(fileName, chunkUploadResult);
            }
            else
            {
                HttpResponseMessage response = getClient().SupersedeDocument(_projectId, documentId, fileName, schema, uploadDoc).Result;
                return returnSimpleUpload(fileName, response).Result;
            }
        }

        public IFileSync UploadNewFile(string folder, UploadNewFileDetails uploadFileDetails, Clarity.FileAccessor.FileSyncRelativeFilePath toUploadRelativePath)
        {
            throw new NotSupportedException();
        }


        public IFileSync UploadNewVersion(IFileSync originalFile, UploadExistingFileDetails uploadFileDetails)
        {
            throw new NotSupportedException();
        }

        string UploadNewVersion(string fileId, UploadExistingFileDetails uploadFileDetails)
        {
            throw new NotSupportedException();            
        }

        public bool DeleteFile(IFileSync f)
        {
            throw new NotSupportedException();
        }

        internal bool DeleteFolder(string folder, string relativePath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the document metadata.
        /// </summary>
        internal IFileSync GetDocumentMetadata(long documentId)
        {
            // Called both directly and at the end of each upload, so it refreshes the token itself
            // instead of relying on the caller.
            checkToken();

            var doc = getClient().GetDocumentMetadata(_projectId, documentId);
            // A null result is treated as the document not being found and becomes an
            // ApplicationException naming the id.
            if (doc == null)
            {
                throw new ApplicationException(String.Format("Unable to find uploaded document metadata for '{0}' in Aconex.", documentId));
            }

            return new AconexFile(doc, 1L);
        }

        private async Task<IFileSync> returnSimpleUpload(string fileName, HttpResponseMessage response)
        {
            _logFunc?.Invoke(String.Format("Uploaded Document '{0}' to Aconex Response: {1}", fileName, response.StatusCode), false);
            //No option than deserializing manually of there is no Global Namespace. This type is defined in xml schema:
            //f"xmlns="http://aconex.com/webservice/doccontrol/uploaddocument
            //but the assigned namespace by Aconex is code generated. 
            XmlSerializer serializer = new XmlSerializer(typeof(RegisterDocumentResult));
            // The body is read before the status check so that the error text from the service can
            // be included in the log line and the exception.
            var result = await response.Content.ReadAsStringAsync();
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                _logFunc?.Invoke("Unable to upload the document '" + fileName + "' in Aconex. Response: " + result, true);
                throw new ProviderException("Unable to upload the document '" + fileName + "' in Aconex. Response: " + result);
            }
            // The reply is XML, deserialized into RegisterDocumentResult; a non-OK status has
            // already thrown a ProviderException before this point.
            var uploadResult = (RegisterDocumentResult)serializer.Deserialize(new StringReader(result));

            if (uploadResult == null)
            {
                throw new ApplicationException("Unable to upload the document '" + fileName + "' in Aconex.");
            }
            if (!uploadResult.Success)
            {
                throw new ApplicationException("Unable to upload the document '" + fileName + "' in Aconex. ");
            }
            // RegisterDocument holds the id of the created document, which is used to return full
            // metadata instead of the upload reply.
            return GetDocumentMetadata(uploadResult.RegisterDocument);
        }

        private IFileSync waitAndReturnForChunkedUpload(string fileName, AconexChunkUploadResult response)
        {
            // A failed chunk submission throws before any job id is read.
            if (!response.Success)
            {
                throw new ApplicationException("Unable to upload document '" + fileName + "' to Aconex in chunks.");
            }
            ulong jobId = response.JobId;
            AconexBackgroundJobStatus jobStatus = getClient().GetUploadJobStatus(_projectId, (long)jobId);
            // Polls the background job every 500 ms while it reports IN_PROGRESS; only FAILED
            // after the loop is treated as an error, and any other final status goes on to the
            // metadata lookup.
            while (jobStatus.Status == "IN_PROGRESS")
            {
                Thread.Sleep(500);
                jobStatus = getClient().GetUploadJobStatus(_projectId, (long)jobId);
            }
            if (jobStatus.Status == "FAILED")
            {
                throw new ApplicationException("Unable to upload document '" + fileName + "' to Aconex in chunks. Details " + jobStatus.ErrorDetails);
            }
            _logFunc?.Invoke("Uploaded Document '" + fileName + "' to Aconex in chunks.", false);

            // EntityId of the finished job identifies the uploaded document.
            return GetDocumentMetadata(jobStatus.EntityId);
        }

        #endregion

        #region Aconex API Based Upload

        private ClarityAconexApi.AconexClient _aconexApiClient;
        private const int MAX_CHUNK = 52428800; //50MB chunks
 
        /// <summary>
        /// Built once per instance with the access token current at that moment; later refreshes
        /// reach it through RefreshToken in checkToken instead of creating a new client.
        /// </summary>
        private ClarityAconexApi.AconexClient getClient()
        {
            if (_aconexApiClient == null)
            {
                this._aconexApiClient = AconexClient.GetClient(this._region, this.Token.AccessToken);
            }
            return this._aconexApiClient;
        }

        #endregion
        #region Helpers
        private void checkToken()
        {
           
            // Refreshes when the token expires within the next 10 minutes, e.g. ExpireDate 12:05
            // at 11:58 UTC gives 12:05 < 12:08, so it refreshes.
            if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
            {
                // The refresh uses the token read again from the store, not the in-memory Token.
                ITokenResult tResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                if (!tResult.Success)
                {
                    throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                }
                // Updates the existing client so requests after this use the new access token; if
                // no client exists yet, getClient creates one first.
                this.getClient().RefreshToken(tResult.Token.AccessToken);
                Token = tResult.Token;
            }
             // The 200 ms pause happens on every call, whether or not a refresh took place.
             Thread.Sleep(200);
        }

        #endregion
    }
}
