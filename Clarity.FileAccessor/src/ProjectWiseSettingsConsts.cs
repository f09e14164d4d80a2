/*
 * Collects setting key names and one numeric default for a document-server accessor, plus a helper
 * that joins server and datasource.
 */
namespace Clarity.FileAccessor
{
    public static class ProjectWiseSettingsConsts
    {
        public const string OverridePath = "Override ProjectWise Local Path";
        public const string CheckOutForExistingFiles = "CheckOutForExistingFiles";
        public const string ReloginIntervalInMinutes = "ReloginIntervalInMinutes";
        public const string UseIMSLogin = "UseIMSLogin";
        public const string DEFAULT_KEY = "DEFAULT_CLARITY_PROJECTWISELOGIN";
        public const string Server = "Server";
        public const string Database = "Database";
        public const string UserName = "Username";
        public const string Password = "Password";
        public const double ReloginInterval = 5;

        /// <summary>
        /// Joins the two with a colon and no trimming, so ("host", "db") gives "host:db".
        /// </summary>
        public static string FormatDSName(string server, string ds) => server + ":" + ds;
    }
}
