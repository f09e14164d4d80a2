// Stand-in for Dropbox.Api.Files.CommitInfo: where a finished upload session's file goes.
namespace Dropbox.Api.Files
{
    public class CommitInfo
    {
        public CommitInfo(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
