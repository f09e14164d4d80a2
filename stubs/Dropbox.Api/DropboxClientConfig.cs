// Stand-in for Dropbox.Api.DropboxClientConfig: the client's settings; RootFolder is the local folder that holds the Dropbox.
using System.Net.Http;

namespace Dropbox.Api
{
    public class DropboxClientConfig
    {
        public HttpClient HttpClient { get; set; }

        public int MaxRetriesOnError { get; set; }

        /// <summary>The local folder that holds the Dropbox; when not set, appSettings "DropboxRootFolder".</summary>
        public string RootFolder { get; set; }
    }
}
