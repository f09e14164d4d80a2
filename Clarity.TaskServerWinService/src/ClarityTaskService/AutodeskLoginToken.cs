/*
 * Tracks whether a shared login token is currently good or bad through one process-wide instance,
 * which callers update with SetStateIsGood or SetStateIsBad as they observe the token. Each update
 * records the reporting app name and a refresh counter. The counter rises when a new expiration
 * replaces a known one and resets to zero on a bad report. LastChangeDate moves only when validity
 * flips. Alert code first asks IsSendingAlertAppropriate and, after sending, calls
 * NotifySendingAlert so that further alerts are held back for eight hours.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using Clarity.OAuth;

namespace ClarityTaskService
{

    /// <summary>
    /// This is a singleton which may be accessed from multiple threads
    /// </summary>
    class AutodeskLoginToken
    {
        static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Guards the updates made by the two SetState methods; the getters and the alert methods
        /// read the state without taking this lock.
        /// </summary>
        readonly object _StateLock = new object();
        internal static AutodeskLoginToken Instance { get; private set; } = new AutodeskLoginToken();

        internal DateTime? CurrentTokenExpiration { get; private set; }

        internal bool IsValid { get; private set; }

        internal DateTime LastChangeDate { get; private set; }

        /// <summary>
        /// Static, so it belongs to the type rather than the instance. Only a good report sets it,
        /// and nothing shown clears it again.
        /// </summary>
        internal static bool HasEverHadAGoodToken { get; private set; } = false;

        /// <summary>
        /// Set when the type is first initialized; it marks the start of the period that
        /// TimeWeHaveWatched measures.
        /// </summary>
        static DateTime _StartedWatch = DateTime.Now;

        internal int RefreshCount { get; private set; }

        internal string AppLastChanged { get; private set; }

        internal string DesktopConnectorVersion
        {
            get
            {
                return getDesktopConnectorVersion();
            }
        }

        internal string AdSSOVersion
        {
            get
            {
                return getAdSSOVersion();
            }
        }

        internal bool Initialized { get; private set; }

        internal DateTime? LastAlertSent { get; private set; }

        internal TimeSpan? TimeUntilExpiration
        {
            get
            {
                // Null until the first good report, and null again after any bad report.
                if (!CurrentTokenExpiration.HasValue)
                {
                    return null;
                }
                // Subtracts UtcNow, so the stored expiration is read as UTC; a negative span means
                // it has already passed.
                return CurrentTokenExpiration.Value - DateTime.UtcNow;
            }
        }

        internal TimeSpan TimeSinceLastChange
        {
            get
            {
                // LastChangeDate is stored in local time, so this difference is also taken in
                // local time.
                return DateTime.Now - LastChangeDate;
            }
        }

        internal TimeSpan TimeWeHaveWatched
        {
            get
            {
                return (DateTime.Now - _StartedWatch);
            }
        }

        internal AutodeskLoginToken()
        {
            LastChangeDate = DateTime.Now;
            IsValid = false;
            // RefreshCount starts at 0, so a fresh instance reports 1 before any good report
            // arrives.
            RefreshCount++;
        }

        internal void SetStateIsGood(DateTime currentExpiration, string appName)
        {
            _Log.Info("BIM360 Token State is GOOD until "+currentExpiration.ToString()+", thanks to "+appName);
            lock (_StateLock)
            {
                Initialized = true;
                HasEverHadAGoodToken = true;
                // Captured before the overwrite so a changed expiration can be told apart from a
                // repeated report of the same one.
                var previousExpiration = CurrentTokenExpiration;
                CurrentTokenExpiration = currentExpiration;
                // LastChangeDate moves only on a bad-to-good flip, so repeated good reports keep
                // the original time of the flip.
                if (!IsValid)
                {
                    LastChangeDate = DateTime.Now;
                    IsValid = true;
                }
                // Example: after a bad report the count is 0 and the expiration is null, so the
                // next good report leaves the count at 0. A later report with a new expiration
                // makes it 1, and re-sending that same expiration leaves it at 1.
                if (currentExpiration != previousExpiration)
                {
                    if (previousExpiration.HasValue)
                        RefreshCount++;
                }
                AppLastChanged = appName;
            }
        }

        internal void SetStateIsBad(string appName)
        {
            _Log.Warn("BIM360 Token state is BAD. AppName: "+appName);
            lock (_StateLock)
            {
                Initialized = true;
                if (IsValid)
                {
                    LastChangeDate = DateTime.Now;
                    IsValid = false;
                }
                CurrentTokenExpiration = null;
                AppLastChanged = appName;
                // The count restarts here; the next good report finds no previous expiration and
                // does not increment it.
                RefreshCount = 0;
            }
        }

        internal bool IsSendingAlertAppropriate()
        {
            // No alerts until a good token has been seen at least once, so a machine that never
            // had one stays quiet.
            if (!HasEverHadAGoodToken)
                return false;
            if (IsValid)
                return false;

            var timeSinceBadChange = DateTime.Now - LastChangeDate;
            // This is only negative when LastChangeDate lies ahead of the current local time; in
            // that case no alert is sent.
            if (timeSinceBadChange.TotalMinutes < 0)
                return false;
            if (LastAlertSent.HasValue)
            {
                // Example: an alert sent at 08:00 blocks further alerts until 16:00, while the
                // state stays bad.
                if ((DateTime.Now - LastAlertSent.Value).TotalHours < 8)
                    return false;
            }
            return true;
        }

        internal void NotifySendingAlert()
        {
            // Must be called after an alert goes out; without this call the eight-hour hold never
            // starts.
            LastAlertSent = DateTime.Now;
        }

        /// <summary>
        ///  Information found at this site: https://help.autodesk.com/view/CLSCRTVR/2018/ENU/?guid=GUID-D13A38BD-8F2A-4576-8EC8-F1C008A06810
        /// </summary>
        private string getDesktopConnectorVersion()
        {
            try
            {
                string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk\\Desktop Connector\\DesktopConnector.Applications.Tray.exe");
                return getFileVersion(target);
            }
            catch (Exception ex)
            {
                // Failures become an "Error: type: message" string, so status output still gets a
                // value instead of an exception.
                return "Error: " + ex.GetType().Name + ": " + ex.Message;
            }
        }
   
        private string getAdSSOVersion()
        {
            try
            {
                string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk\\Autodesk AdSSO\\AdSSO.exe");
                return getFileVersion(target);
            }
            catch (Exception ex)
            {
                return "Error: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        private string getFileVersion(string fullPath)
        {
            if (!File.Exists(fullPath))
                return "(Does Not Exist/Not Found)";
            // Returns the version resource's FileVersion, which can be null for a file that
            // carries no version information.
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(fullPath).FileVersion;
        }
    }
}
