// Stand-in for Dropbox.Api.Files.DeletedMetadata: what a delete answers.
namespace Dropbox.Api.Files
{
    public class DeletedMetadata : Metadata
    {
    }
}
