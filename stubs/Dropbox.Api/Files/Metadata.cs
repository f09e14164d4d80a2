// Stand-in for Dropbox.Api.Files.Metadata: an entry of a folder listing.
namespace Dropbox.Api.Files
{
    public abstract class Metadata
    {
        public string Name { get; internal set; }
        public string PathLower { get; internal set; }
        public string PathDisplay { get; internal set; }

        public bool IsFile => this is FileMetadata;
        public bool IsFolder => this is FolderMetadata;
        public bool IsDeleted => this is DeletedMetadata;
        public FileMetadata AsFile => this as FileMetadata;
        public FolderMetadata AsFolder => this as FolderMetadata;
    }
}
