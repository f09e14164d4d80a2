/*
 * Keeps an older method set by forwarding each call to a DropBoxApi built from the same token
 * access and log callback, so results, logging and exceptions all come from that instance.
 */
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Clarity.FileSync
{
    public class DropBoxApiLegacy
    {
        // This class is a wrapper around the Dropbox API.
        // It's goals are to hide the complexity of the Dropbox API and expose it as something more similar to File IO.

        ITokenDataAccess _access;
        Action<string, bool> _LogFunc;

        readonly DropBoxApi _dropboxApi;

        private DropBoxApiLegacy(ITokenDataAccess access, Action<string, bool> log = null)
        {
            _dropboxApi = DropBoxApi.GetDropBoxAPI(access, log);
            _access = access;
            _LogFunc = log;
        }

        public static DropBoxApiLegacy GetDropBoxAPILegacy(ITokenDataAccess oAuthTokenAccess, Action<string, bool> logF)
        {
            return new DropBoxApiLegacy(oAuthTokenAccess, logF);
        }


        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            return _dropboxApi.DownloadFile(file, targetFilename);
        }

        /// <summary>
        /// Wraps the folder and the recursion flag in SyncSearchParameters for DropBoxApi.GetFiles.
        /// </summary>
        public List<IFileSync> GetFiles(string folder, bool includeSubfolders)
        {
            return _dropboxApi.GetFiles(new SyncSearchParameters(folder, includeSubfolders));
        }


        public async Task<bool> DownloadFileAsync(IFileSync f, string targetPath)
        {
            return await _dropboxApi.DownloadFileAsync(f, targetPath);
        }

        public async Task<bool> UploadFileAsync(string folder, IFileSync toUpload)
        {
            // Uploads the local file at toUpload.fullPath with its modified_at time, at its
            // relative path if one is set or otherwise by name directly in folder. Returns false
            // when DropBoxApi returned null, which covers every logged failure.
            var r = await _dropboxApi.UploadFileAsync(folder, new SyncModels.UploadFileDetails(toUpload.fullPath, toUpload.modified_at), (toUpload.fileRelativePath != null ? toUpload.fileRelativePath.Path : toUpload.name));
            return r != null;
        }
    }
}
