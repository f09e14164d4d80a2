/*
 * Modification contract: delete a stored file, or update its metadata through an attribute mapping
 * config.
 */
namespace Clarity.FileAccessor
{
    public interface IProjectFileAccessorModify
    {
        bool DeleteFile(string file);
        bool UpdateMetadata(string fileInVault, string metaDataFile, AttributeMappingConfig config);
    }
}
