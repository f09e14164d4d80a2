/*
 * Two connection flags about the host; both start true until a caller clears them.
 */
namespace ClarityTaskService
{
    internal class HostProperties
    {
        internal bool ValidConnection { get; set; }
        internal bool AlreadyRegistered { get; set; }

        public HostProperties()
        {
            this.ValidConnection = true;
            this.AlreadyRegistered = true;
        }

    }
}
