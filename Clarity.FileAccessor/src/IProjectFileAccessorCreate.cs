/*
 * Upload contract: create folder paths and upload new or existing files alongside a metadata file,
 * each upload returning the created version, with a capability check for each upload kind.
 */
namespace Clarity.FileAccessor
{
    public interface IProjectFileAccessorCreate
    {
        bool CreateFolderPath(string folder);
        CreatedVersion UploadNew(string newFile, string destinationFile, string metaDataFile);
        CreatedVersion UploadExisting(string newFile, string destinationFile, bool updateVersion, string metaDataFile);
        bool CanUploadNew();
        bool CanUploadExisting();
    }
}
