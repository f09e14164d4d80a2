// Stand-in for Dropbox.Api.Files.WriteError: why a write failed (only a conflict).
namespace Dropbox.Api.Files
{
    public class WriteError
    {
        public bool IsConflict => this is Conflict;
        public Conflict AsConflict => this as Conflict;

        public sealed class Conflict : WriteError
        {
            public Conflict(WriteConflictError value)
            {
                Value = value;
            }

            public WriteConflictError Value { get; }
        }
    }
}
