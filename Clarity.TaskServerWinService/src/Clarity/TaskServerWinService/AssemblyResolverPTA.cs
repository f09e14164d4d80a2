/*
 * Loads post-task-action assemblies from a dedicated folder found by walking up from the service's
 * folder. The constructor locates that folder once. Resolve declines any name that
 * AssemblyResolverUtils doesn't class as a post task action. Otherwise it probes that folder,
 * falls back to the service's own folder, and loads the first file that exists.
 */
using Clarity.TaskServerCommon;
using System;
using System.IO;
using System.Reflection;

namespace Clarity.TaskServerWinService
{
    internal class AssemblyResolverPTA : IResolver
    {
        Action<string> _logF;
       
        /// <summary>
        /// Nearest ancestor-or-self folder containing the PTA subfolder; stays null when none
        /// exists up to the drive root.
        /// </summary>
        private string _ptaDir;

        public string Name
        {
            get { return "AssemblyResolverPTA"; }
        }

        public AssemblyResolverPTA(Action<string> p)
        {
            _logF = p;
            initializePTADirectory();
        }

        public Assembly Resolve(string asmName, Assembly reqAssembly)
        {
            Assembly ownerAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            if (!AssemblyResolverUtils.IsPostTaskAction(asmName.ToLower())) return null;

            // With no PTA folder asmfile is null, and File.Exists returns false for null, so the
            // search moves straight to the service folder.
            string asmfile = _ptaDir == null ? null : Path.Combine(_ptaDir, asmName + ".dll");
            log("Handling  Post Task Action Loading   => " + asmfile);

            if (!File.Exists(asmfile))
            {
                asmfile = Path.Combine(Path.GetDirectoryName(ownerAssembly.Location), asmName+ ".dll");
                log("Handling Lib Loading Post Task Action 2  => " + asmfile);
            }

            if (File.Exists(asmfile))
            {
                log("Assembly Resolve Lib: " + asmName + " from " + asmfile);
                return Assembly.LoadFrom(asmfile);

            }
            return null;

        }

        /// <summary>
        /// Checks the service folder and each parent in turn, stopping at the first that contains
        /// AssemblyResolverUtils.PTADirectory. E.g. service in C:\svc\bin with the subfolder under
        /// C:\svc: the first pass misses, the second sets _ptaDir.
        /// </summary>
        private void initializePTADirectory()
        {
            var dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            DirectoryInfo currentDir = new DirectoryInfo(dir);

            bool found = false;
            do
            {
                var libdir = Path.Combine(currentDir.FullName, AssemblyResolverUtils.PTADirectory);
                if (Directory.Exists(libdir))
                {
                    _ptaDir = libdir;
                    found = true;
                }
                // Reaching the root ends the walk even when the root itself just matched, which
                // still leaves _ptaDir set.
                if (currentDir.Parent != null)
                {
                    currentDir = currentDir.Parent;
                }
                else
                {
                    return;
                }
                
            } while (!found);

        }

        private void log(String m)
        {
            if (_logF != null)
                _logF(m);
        }
    }
}
