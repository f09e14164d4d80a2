// Stand-in for Dropbox.Api.Files.FolderMetadata: a folder's id.
namespace Dropbox.Api.Files
{
    public class FolderMetadata : Metadata
    {
        public string Id { get; internal set; }
    }
}
