/*
 * Names the settings key that switches on verbose request-API logging.
 */
namespace Clarity.FileAccessor
{
    public static class FileAccessorConsts
    {
        public const string EnableVerboseLoggingOfRequestApis = "EnableVerboseLoggingOfRequestApis";
    }
}
