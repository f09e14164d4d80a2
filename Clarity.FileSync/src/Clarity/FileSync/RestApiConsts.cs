/*
 * Collects chunk size limits, the request timeout and API base addresses; four addresses come from
 * application settings, with a built-in fallback when the key is absent.
 */
namespace Clarity.FileSync
{
    public static class RestApiConsts
    {
        public const int RA_DEFAULTMAXCHUNK = 52428800;
        public const int RA_DEFAULTMAXCHUNK_L = 4000000;
        public const int RA_DEFAULTMAXCHUNK_SIZE = 104857600;

        /// <summary>
        /// Read once, when the class is first used; later changes to the settings are not seen.
        /// </summary>
        public static readonly string RA_ONEDRIVE = System.Configuration.ConfigurationManager.AppSettings["OneDriveApiBaseUrl"] ?? "https://graph.microsoft.com";
        public static readonly string RA_BOXAPI = System.Configuration.ConfigurationManager.AppSettings["BoxApiBaseUrl"] ?? "https://api.box.com";
        public static readonly string RA_BOXUPLOADAPI = System.Configuration.ConfigurationManager.AppSettings["BoxUploadApiBaseUrl"] ?? "https://upload.box.com";
        public static readonly string RA_PROCOREAPI = System.Configuration.ConfigurationManager.AppSettings["ProcoreApiBaseUrl"] ?? "https://api.procore.com";
        public static readonly string RA_PROCORESANDBOXAPI = "https://sandbox.procore.com";
        /// <summary>
        /// The literal {domain} part must be replaced before use.
        /// </summary>
        public static readonly string RA_EGNYTE = "https://{domain}.egnyte.com";

        /// <summary>
        /// Equals 1,800,000 milliseconds.
        /// </summary>
        public static readonly int RA_REQUESTTIMEOUT = 30 * 60 * 1000; // 30 minutes
    }
}
