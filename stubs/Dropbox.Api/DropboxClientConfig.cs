// Stand-in for Dropbox.Api.DropboxClientConfig: the client's settings (the stand-in uses none of them).
using System.Net.Http;

namespace Dropbox.Api
{
    public class DropboxClientConfig
    {
        public HttpClient HttpClient { get; set; }

        public int MaxRetriesOnError { get; set; }
    }
}
