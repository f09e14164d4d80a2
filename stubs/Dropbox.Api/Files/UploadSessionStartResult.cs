// Stand-in for Dropbox.Api.Files.UploadSessionStartResult: the id of a new upload session.
namespace Dropbox.Api.Files
{
    public class UploadSessionStartResult
    {
        public string SessionId { get; internal set; }
    }
}
