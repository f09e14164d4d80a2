// Stand-in for Dropbox.Api.DropboxClient: a user's Dropbox kept as a local folder (appSettings "DropboxRootFolder").
using System.Configuration;
using System.IO;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    public class DropboxClient
    {
        public DropboxClient(string oauth2AccessToken) : this(oauth2AccessToken, new DropboxClientConfig())
        {
        }

        /// <summary>
        /// The access token and the config are ignored here, and no request ever reaches Dropbox.
        /// </summary>
        public DropboxClient(string oauth2AccessToken, DropboxClientConfig config)
        {
            var root = ConfigurationManager.AppSettings["DropboxRootFolder"] ?? Path.Combine(Path.GetTempPath(), "Dropbox");
            Directory.CreateDirectory(root);
            Files = new FilesRoutes(root);
        }

        public FilesRoutes Files { get; }
    }
}
