// Stand-in for Dropbox.Api.Files.WriteConflictError: what is in the way of a write (only a folder).
namespace Dropbox.Api.Files
{
    public class WriteConflictError
    {
        public bool IsFolder => this is Folder;

        public sealed class Folder : WriteConflictError
        {
            public static readonly Folder Instance = new Folder();
        }
    }
}
