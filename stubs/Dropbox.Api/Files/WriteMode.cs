// Stand-in for Dropbox.Api.Files.WriteMode: what an upload does to an existing file (only Overwrite is used).
namespace Dropbox.Api.Files
{
    public class WriteMode
    {
        private WriteMode()
        {
        }

        public static class Overwrite
        {
            public static readonly WriteMode Instance = new WriteMode();
        }
    }
}
