/*
 * Resolves an assembly name to a .dll on disk and loads it. It tries the requesting assembly's
 * folder, then this service's folder, then that folder's parent, and finally, for connector API
 * assemblies only, the folder of the connector tray executable. Resolve drives the search and
 * loads the first existing file with Assembly.LoadFrom. It returns null when nothing matches so
 * another resolver can be tried. isDesktopConnectorInstalled locates the tray executable and keeps
 * a disk-search result in _desktopConnectorLocation for later calls.
 */
using Clarity.ProcessUtils.Utilities;
using Clarity.TaskServerCommon;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Clarity.TaskServerWinService
{
    internal class AssemblyResolverFallback : IResolver
    {
        /// <summary>
        /// Optional logging callback; log checks it for null, so passing null silences all
        /// messages.
        /// </summary>
        Action<string> _logF;
        /// <summary>
        /// Full path of the tray executable once a disk search has found it; empty until then, and
        /// returned directly by later lookups.
        /// </summary>
        private string _desktopConnectorLocation;

        public AssemblyResolverFallback(Action<string> p)
        {
            _logF = p;
        }

        public string Name
        {
            get { return "AssemblyResolverFallback"; }
        }

        /// <summary>
        /// asmName is a simple name without extension, and ".dll" is appended for every probe. A
        /// miss yields null rather than an exception.
        /// </summary>
        public Assembly Resolve(string asmName, Assembly reqAssembly)
        {
            // The name is upper-cased before comparing, so any casing of this serializer assembly
            // is declined at once without probing.
            if (asmName.ToUpper() == "CLARITY.DISTRIBUTEDTASKS.XMLSERIALIZERS") return null;   //ignore this one
            Assembly ownerAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            string asmfile = "";
            // Without a requesting assembly this first probe is skipped and the search starts at
            // the service's own folder.
            if (reqAssembly != null)
            {
                var reqAsmFullName = reqAssembly.GetName().ToString().ToLower();
                //look to see if requesting assembly's directory has the asm in its root directory
                asmfile = Path.Combine(Path.GetDirectoryName(reqAssembly.Location), asmName + ".dll");
                log("Handling DLL Loading Fallback  => " + asmfile);
                if (File.Exists(asmfile))
                {
                    return Assembly.LoadFrom(asmfile);
                }
                
            }
            //look in the root directory of the owner assembly for remaining dlls

            asmfile = Path.Combine(Path.GetDirectoryName(ownerAssembly.Location), asmName + ".dll");
            log("Handling DLL Loading Fallback 2 => " + asmfile);
            // Each later probe runs only when the previous one misses; asmfile always holds the
            // last candidate, and the final existence check tests that one.
            if (!File.Exists(asmfile))
            {
                asmfile = Path.Combine(Directory.GetParent(Path.GetDirectoryName(ownerAssembly.Location)).FullName, asmName + ".dll");
                log("Handling DLL Loading Fallback 3  => " + asmfile);
                if (!File.Exists(asmfile))
                {
                    // For other names the parent-folder path stays in asmfile, fails the check
                    // below, and the result is null.
                    if (asmName.ToLower().StartsWith("Autodesk.DesktopConnector.Api".ToLower()))
                    {
                        //handling desktop connector - it has processes running under different session ids

                        log("Handling DLL Loading Fallback 4  => " + asmfile);
                        string dcInstalled = isDesktopConnectorInstalled();
                        if (!string.IsNullOrEmpty(dcInstalled))
                        {
                            // A process or disk hit is the executable's full path, so its
                            // directory is taken as the folder to probe.
                            if (dcInstalled.ToLower().EndsWith("tray.exe"))
                            {
                                dcInstalled = Path.GetDirectoryName(dcInstalled);
                            }
                            asmfile = Path.Combine(dcInstalled, asmName + ".dll");
                        }
                    }
                }
            }

            if (File.Exists(asmfile))
            {
                log("Assembly Resolve Loading: " + asmName + " from " + asmfile);
                return Assembly.LoadFrom(asmfile);
            }
            return null;
        }

        /// <summary>
        /// Returns the tray executable path, or an empty string when it can't be found or any error
        /// occurs. It checks running processes first, then searches recursively under the program
        /// files folder, then tries one fixed path.
        /// </summary>
        private string isDesktopConnectorInstalled()
        {
            if (!string.IsNullOrEmpty(_desktopConnectorLocation)) return _desktopConnectorLocation; //have done this search already

            try
            {
                try
                {
                    var processes = ProcessFinder.FindRunningProcessAsCurrentSession("DesktopConnector.Applications.Tray.exe");
                    if ((processes.Length > 0) && (processes.FirstOrDefault() != null) && (processes.FirstOrDefault().MainModule != null))
                    {
                        // A path taken from the running process is returned without being stored,
                        // so later calls query the processes again.
                        return processes.FirstOrDefault().MainModule.FileName;
                    }

                }
                catch (Exception processExc)
                {
                    // A failure here is only logged; the code falls through to the disk searches.
                    log("Unknow error when determining if desktop connector is a running process. Backup method will be used. Details: " + processExc.Message);
                }

                // If this folder is missing, GetFiles throws and the outer catch turns that into
                // an empty result, skipping the fixed-path check too.
                string[] dirs = Directory.GetFiles(@"c:\Program Files\Autodesk\", "DesktopConnector.Applications.Tray.exe", SearchOption.AllDirectories);
                if (dirs.Length > 0)
                {
                    // When several copies match, the first one the search returns is used.
                    _desktopConnectorLocation = dirs[0];
                    return dirs[0];
                }

                string searchPath = @"C:\Program Files\Autodesk\Desktop Connector";
                var dcExe= Path.Combine(searchPath, @"DesktopConnector.Applications.Tray.exe");
                if (File.Exists(dcExe))
                {
                    _desktopConnectorLocation = dcExe;
                    return dcExe;
                }
            }
            catch (Exception e)
            {
                log("Unknow error when determining if desktop connector is installed. Details: " + e.Message);
            }

            return "";
        }

        private void log(String m)
        {
            if (_logF != null)
                _logF(m);
        }
    }
}
