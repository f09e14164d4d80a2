// Stand-in for the answer to a Dropbox download: the file's metadata and its content.
using System.IO;
using System.Threading.Tasks;

namespace Dropbox.Api.Files
{
    public class DownloadResponse<TResponse>
    {
        private readonly string _localFile;

        internal DownloadResponse(TResponse response, string localFile)
        {
            Response = response;
            _localFile = localFile;
        }

        public TResponse Response { get; }

        public Task<Stream> GetContentAsStreamAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(_localFile));
        }
    }
}
