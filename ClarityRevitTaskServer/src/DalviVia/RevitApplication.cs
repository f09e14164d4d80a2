/*
 * Wraps a Revit Application object, passing its version, document, journal and login information
 * straight through and forwarding model copy, open, save-as and journal calls to it. The static
 * helpers report which Revit release this assembly targets. IsRevitVersion answers true for one
 * hard-coded release, and GetRevitVersion prefers the assembly's configuration attribute, falling
 * back to that answer. SaveAsFile makes the one decision of its own here, saving workshared
 * documents as a new central model.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace DalviVia
{
    public class RevitApplication
    {
        /// <summary>
        /// Set once by the constructor; most members use it directly, and only the login members
        /// allow for it being null.
        /// </summary>
        private Application _app;
        internal RevitApplication(Application appIn)
        {
            _app = appIn;
        }
        internal string VersionNumber
        {
            get { return _app.VersionNumber; }
        }

        internal string CurrentRevitServerAccelerator
        {
            get { return _app.CurrentRevitServerAccelerator; }
        }

        internal string VersionBuild
        {
            get { return _app.VersionNumber; }
        }

        internal DocumentSet Documents
        {
            get { return _app.Documents; }
        }

        internal string RecordingJournalFilename
        {
            get { return _app.RecordingJournalFilename; }
        }

        internal ExternalApplicationArray AppArray { get; set; }

        /// <summary>
        /// Returns the present Revit version that the assembly was built for.
        /// </summary>
        /// <returns></returns>
        public static string GetRevitVersion()
        {
            // Only the first AssemblyConfigurationAttribute is used, and its Configuration text is
            // returned as it is, with no parsing into a year.
            try
            {
                // This should match the Assembly.cs attribute "Configuration"
                // that shows: Revit 2017, Revit 2018, etc.
                object[] titleAttributes =
                    System.Reflection.Assembly.GetExecutingAssembly().
                        GetCustomAttributes(typeof(System.Reflection.AssemblyConfigurationAttribute), false);

                if (titleAttributes.Length > 0)
                {
                    string name = ((System.Reflection.AssemblyConfigurationAttribute)titleAttributes[0]).Configuration;
                    return name;
                }
            }
            catch
            {
                //Hard code - 2024 is where odd Console failures start to pile up.
                return "2024";
            }

            // Reached only when the assembly carries no configuration attribute. Each year is
            // tried in order until IsRevitVersion reports true; in this build every try from 2017
            // to 2025 returns false, so the chain ends at the else and yields "2026".
            if (IsRevitVersion("2017"))
                return "2017";
            if (IsRevitVersion("2018"))
                return "2018";
            if (IsRevitVersion("2019"))
                return "2019";
            if (IsRevitVersion("2020"))
                return "2020";
            if (IsRevitVersion("2021"))
                return "2021";
            if (IsRevitVersion("2022"))
                return "2022";
            if (IsRevitVersion("2023"))
                return "2023";
            if (IsRevitVersion("2024"))
                return "2024";
            if (IsRevitVersion("2025"))
                return "2025";
            else
                return "2026";
        }

        /// <summary>
        /// Login Name
        /// </summary>
        internal string LoginUserId
        {
            get
            {
                // Null when no Application object was supplied.
                return _app?.LoginUserId;
            }
        }

        internal string LoginUserName
        {
            get {
                // A null Application and an empty user name both fall through to "Unknown User",
                // so callers always get non-empty text.
                if (!String.IsNullOrEmpty(_app?.Username))
                {
                    return _app?.Username; // Actually login name, as there isn't actual user name exposed by the API
                }
                else
                {
                    return "Unknown User";
                }
            }
        }

        /// <summary>
        /// Used to test for a specific Revit version for API calls that are not available
        /// across all versions of Revit that we support. Only the version this assembly
        /// targets returns true.
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool IsRevitVersion(string version)
        {
            // Accepts the four-digit year or its last two digits, so "2026" and "26" give the same
            // answer; any other string, such as "2016" or "2027", throws instead of returning
            // false.
            switch (version)
            {
                case ("2026"):
                case ("26"):
                    return true;
                case ("2025"):
                case ("25"):
                    return false;
                case ("2024"):
                case ("24"):
                    return false;
                case ("2023"):
                case ("23"):
                    return false;
                case ("2022"):
                case ("22"):
                    return false;
                case ("2021"):
                case ("21"):
                    return false;
                case ("2020"):
                case ("20"):
                    return false;
                case ("2019"):
                case ("19"):
                    return false;
                case ("2018"):
                case ("18"):
                    return false;
                case ("2017"):
                case ("17"):
                    return false;
                default:
                    throw new System.InvalidProgramException("Not a correct revit version for IsRevitVersion()");

            }
        }

        internal Application GetApp()
        {
            return _app;
        }

        internal void CopyModel(ModelPath mp, string targetFile, bool overwrite)
        {
            _app.CopyModel(mp, targetFile, overwrite);
        }

        internal Document OpenDocumentFile(ModelPath mp, OpenOptions options)
        {
            return _app.OpenDocumentFile(mp, options);
        }

        internal Document OpenDocumentFile(string modelPath)
        {
            return _app.OpenDocumentFile(modelPath);
        }

        internal void SaveAsFile(Document doc, string newPath, bool compact)
        {
            // OverwriteExistingFile is always on, so any file already at newPath is replaced;
            // Compact follows the caller.
            SaveAsOptions sao = new SaveAsOptions
            {
                Compact = compact,
                OverwriteExistingFile = true

            };

            // Workshared documents are saved as a new central model at newPath; other documents
            // get a plain save-as with no worksharing options.
            if (doc.IsWorkshared)
            {
                WorksharingSaveAsOptions ws = new WorksharingSaveAsOptions
                {
                    SaveAsCentral = true
                };
                sao.SetWorksharingOptions(ws);
            }

            // Save the project in the new location as a central model.
            doc.SaveAs(newPath, sao);
        }

        internal void WriteJournalComment(string comment, bool timeStamp)
        {
            _app.WriteJournalComment(comment, timeStamp);
        }
    }
}
