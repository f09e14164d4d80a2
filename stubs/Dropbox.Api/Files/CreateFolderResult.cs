// Stand-in for Dropbox.Api.Files.CreateFolderResult: the created folder.
namespace Dropbox.Api.Files
{
    public class CreateFolderResult
    {
        public FolderMetadata Metadata { get; internal set; }
    }
}
