/*
 * Holds a destination path and a flag for a flat layout.
 */
namespace Clarity.FileSync.Engine.Providers
{
    public class OverrideDestination
    {
        public string Destination
        {
            get;
            set;
        }

        public bool Flat
        {
            get;
            set;
        }
    }
}
