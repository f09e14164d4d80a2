/*
 * Reads ProjectWise login settings from a string dictionary into a ProjectWisePluginSettings and
 * reduces them to a hash string. Get looks up the Server, Database, Username and Password entries
 * by case-insensitive key. A combined server:datasource string then overrides the configured
 * server and database, and Get throws when either ends up empty. GetHash turns server, datasource,
 * user and password into a fixed-length string suitable as a dictionary key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Clarity.ProjectWiseFileAccessor
{
    internal static class ProjectWiseSettingsConsts
    {
        public const string Server = @"Server";
        public const string Database = @"Database";
        public const string UserName = @"Username";
        public const string Password = @"Password";
        public const string OverridePath = @"Override ProjectWise Local Path";
        public const string CheckOutForExistingFiles = @"CheckOutForExistingFiles";
        public const string ReloginIntervalInMinutes = @"ReloginIntervalInMinutes";
        public const string UseIMSLogin = @"UseIMSLogin";
        public const string DEFAULT_KEY = @"DEFAULT_CLARITY_PROJECTWISELOGIN";

        // combines server and datasource name as it appears in ProjectWise Explorer window
        public static string FormatDSName(string server,string ds)
        {
            // This is the reverse of GetServerAndDSFromCombined for simple names: ("host", "DS")
            // gives "host:DS", which splits back into the same two parts.
            return server + ":" + ds;
        }
    }

    internal class ProjectWisePluginSettings
    {
        internal string DataSource { get; set; }
        public string Server { get; set; }
            
        public string User { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Password is left out of the check, so settings with no password still count as valid.
        /// </summary>
        public bool isValid()
        {
            return !string.IsNullOrEmpty(DataSource) &&
                !string.IsNullOrEmpty(Server) &&
                !string.IsNullOrEmpty(User);
        }

        /// <summary>
        /// Only server and datasource are reset; User and Password keep their values, so isValid
        /// returns false through the first two checks.
        /// </summary>
        internal void Clear()
        {
            DataSource = "";
            Server = "";
        }

        public static void GetServerAndDSFromCombined(string combined, ref string server, ref string ds)
        {
            // Split always yields at least one element, so the empty branch is reached only for
            // null or empty input, and server and ds then keep the values the caller passed in.
            string[] strings = string.IsNullOrEmpty(combined) ? new string[] { } : combined.Split(':');
            if (strings.Length == 0)
                return;
            // With no colon, the whole string is the datasource and server is left untouched, so a
            // caller's default survives.
            if(strings.Length == 1)
            {
                ds = combined;
                return;
            }
            // With two or more parts, e.g. "host:DS", server becomes "host" and ds becomes "DS";
            // any parts after the second are dropped.
            server = strings[0];
            ds = strings[1];
        }

        public static ProjectWisePluginSettings Get(string projectDataSource, IDictionary<string, string> allSettings, Action<string> log)
        {
            ProjectWisePluginSettings ret = new ProjectWisePluginSettings();

            // settings are case sensitive, so compare upper case versions
            var defaultHost = allSettings.Where(s => s.Key.ToUpper() == ProjectWiseSettingsConsts.Server.ToUpper()).FirstOrDefault().Value;
            // FirstOrDefault on a missing key yields a default KeyValuePair, so an absent setting
            // comes back as a null Value rather than throwing.
            var db = allSettings.Where(s => s.Key.ToUpper() == ProjectWiseSettingsConsts.Database.ToUpper()).FirstOrDefault().Value;
            ret.User = allSettings.Where(s => s.Key.ToUpper() == ProjectWiseSettingsConsts.UserName.ToUpper()).FirstOrDefault().Value;
            ret.Password = allSettings.Where(s => s.Key.ToUpper() == ProjectWiseSettingsConsts.Password.ToUpper()).FirstOrDefault().Value;

            log?.Invoke("Projectwise Combined setting: " + projectDataSource +", Default server " + defaultHost);

            // in case combined service op does not resolve, it just uses the configured servers
            string server = "";           
            // db goes in holding the configured Database value and is replaced only when
            // projectDataSource is non-empty; e.g. "DS2" with Server "host" configured gives
            // Server "host" and DataSource "DS2".
            GetServerAndDSFromCombined(projectDataSource, ref server, ref db);
            ret.Server =  !string.IsNullOrEmpty(server) ? server: defaultHost;
            ret.DataSource = db;

            // Both checks run after the merge, so they throw only when neither the combined string
            // nor the settings supplied a value.
            if (string.IsNullOrEmpty(ret.Server))
                throw new ApplicationException("No server found in : " + projectDataSource);

            if (string.IsNullOrEmpty(ret.DataSource))
                throw new ApplicationException("No datasource found in : " + projectDataSource);

            return ret;
        }

        internal static string GetHash(ProjectWisePluginSettings settings)
        {
            // Server, datasource and user are lower-cased so differently cased logins hash alike,
            // while the password stays case-sensitive and a null password counts as empty; ToLower
            // requires the other three to be non-null.
            string combine = (settings.Server.ToLower() + "_" + settings.DataSource.ToLower() + "_" + settings.User.ToLower() + "_" + (settings.Password ?? ""));
            byte[] encodedBytes = Encoding.Unicode.GetBytes(combine);
            SHA256 alg = SHA256.Create();
            byte[] result = alg.ComputeHash(encodedBytes);

            // A SHA-256 digest is 32 bytes, so the Base64 result is always 44 characters.
            return Convert.ToBase64String(result);
        }
    }
}
