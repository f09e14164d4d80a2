using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Clarity.BIM360Utils.LoginState
{
    /// <summary>
    /// Reads who is signed in to the Autodesk cloud services on this machine, and until when that sign-in
    /// holds, from the login state file the Autodesk desktop programs keep (LoginState.xml).
    /// </summary>
    public static class LoginStateFromFile
    {
        public static string LoginStateFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "Web Services", "LoginState.xml");

        public class ExpirationTokenReturn
        {
            public string LoggedInUser { get; internal set; } = "";

            /// <summary>
            /// The latest expiry among the sign-ins the file records; DateTime.MinValue when there is none.
            /// </summary>
            public DateTime LastViableExpireDate { get; internal set; } = DateTime.MinValue;

            /// <summary>The program that the file says signed in last (an element or attribute whose name holds "App").</summary>
            public string AppName { get; internal set; } = "";

            /// <summary>True when the last expiry the file records is still ahead.</summary>
            public bool IsGood => LastViableExpireDate > DateTime.UtcNow;

            /// <summary>Why the sign-in is not good: no file, no expiry in it, or a file that can't be read.</summary>
            public TokenBadState BadState { get; internal set; } = new TokenBadState();

            public class TokenBadState
            {
                public enum TokenBadStateType { Expired, NoSessionData, NoWebServicesData, ErrorParsing }

                public TokenBadStateType BadStateType { get; internal set; } = TokenBadStateType.Expired;

                public Exception ExceptionOnQuery { get; internal set; }
            }
        }

        /// <summary>
        /// The signed-in user and the last expiry date the file records: the user is taken from an element or
        /// attribute whose name holds "UserName" (or "Email"), the expiry from those whose name holds "Expir".
        /// </summary>
        public static ExpirationTokenReturn getAutodeskLoggedInToken(Action<string> log)
        {
            var result = new ExpirationTokenReturn();
            var file = LoginStateFile;
            if (!File.Exists(file))
            {
                log?.Invoke("No login state file: " + file);
                result.BadState.BadStateType = ExpirationTokenReturn.TokenBadState.TokenBadStateType.NoWebServicesData;
                return result;
            }

            try
            {
                var values = XDocument.Load(file).Descendants()
                    .SelectMany(e => e.Attributes().Select(a => (name: a.Name.LocalName, value: a.Value))
                        .Concat(e.HasElements ? Enumerable.Empty<(string name, string value)>() : new[] { (name: e.Name.LocalName, value: e.Value) }))
                    .ToList();

                result.LoggedInUser = values.Where(v => v.name.IndexOf("UserName", StringComparison.OrdinalIgnoreCase) >= 0
                                                        || v.name.IndexOf("Email", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(v => v.value).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
                foreach (var v in values.Where(v => v.name.IndexOf("Expir", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    if (DateTime.TryParse(v.value, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var date) && date > result.LastViableExpireDate)
                    {
                        result.LastViableExpireDate = date;
                    }
                }
                result.AppName = values.Where(v => v.name.IndexOf("App", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(v => v.value).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
                if (result.LastViableExpireDate == DateTime.MinValue)
                {
                    result.BadState.BadStateType = ExpirationTokenReturn.TokenBadState.TokenBadStateType.NoSessionData;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke("Unable to read the login state file " + file + ": " + ex.Message);
                result.BadState.BadStateType = ExpirationTokenReturn.TokenBadState.TokenBadStateType.ErrorParsing;
                result.BadState.ExceptionOnQuery = ex;
            }

            return result;
        }
    }
}
