/*
 * Flag values naming scan formats, combinable with bitwise OR, such as BYTE | STREAM.
 */
namespace Clarity.FileSync.Engine.Providers
{
    public class ScanFileFormats
    {
        [System.Flags]
        public enum Format
        {
            BYTE = 1 << 0,
            FILE = 1 << 1,
            STREAM = 1 << 2
        }
    }
}
