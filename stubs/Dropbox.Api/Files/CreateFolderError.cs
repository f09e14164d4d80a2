// Stand-in for Dropbox.Api.Files.CreateFolderError: why a folder was not created (only a path error).
namespace Dropbox.Api.Files
{
    public class CreateFolderError
    {
        public bool IsPath => this is Path;
        public Path AsPath => this as Path;

        public sealed class Path : CreateFolderError
        {
            public Path(WriteError value)
            {
                Value = value;
            }

            public WriteError Value { get; }
        }
    }
}
