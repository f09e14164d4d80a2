/*
 * Loads the assemblies that AssemblyResolverUtils.IsLib accepts, first from a "Libs" folder and
 * otherwise from the folder of the executing assembly. The constructor locates the Libs folder
 * once, and Resolve then uses that folder for every request. Resolve returns null for any name it
 * does not handle or cannot find.
 */
using Clarity.TaskServerCommon;
using System;
using System.IO;
using System.Reflection;

namespace Clarity.TaskServerWinService
{
    internal class AssemblyResolverLibs : IResolver
    {
        Action<string> _logF;
       
        private string _libsDir;

        public string Name
        {
            get { return "AssemblyResolverLibs"; }
        }

        public AssemblyResolverLibs(Action<string> p)
        {
            _logF = p;
            initializeLibsDirectory();
        }

        public Assembly Resolve(string asmName, Assembly reqAssembly)
        {
            Assembly ownerAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            // The name is lower-cased before the test. Returning null leaves the assembly to any
            // other resolver.
            if (!AssemblyResolverUtils.IsLib(asmName.ToLower())) return null;

            // _libsDir is null when no Libs folder was found; the assembly's own folder is then
            // tried first.
            string asmfile = Path.Combine(_libsDir ?? Path.GetDirectoryName(ownerAssembly.Location), asmName + ".dll");
            log("Handling Lib Loading   => " + asmfile);

            if (!File.Exists(asmfile))
            {
                asmfile = Path.Combine(Path.GetDirectoryName(ownerAssembly.Location), asmName+ ".dll");
                log("Handling Lib Loading Fallback 2   => " + asmfile);
            }

            if (File.Exists(asmfile))
            {
                log("Assembly Resolve Lib: " + asmName + " from " + asmfile);
                return Assembly.LoadFrom(asmfile);

            }
            return null;

        }

        /// <summary>
        /// Searches upward from the executing assembly's folder and stops at the nearest folder
        /// that holds "Libs". For example, from C:\Svc\bin it checks C:\Svc\bin\Libs and then
        /// C:\Svc\Libs. If no folder up to the root has one, the loop returns at the root and
        /// _libsDir stays null.
        /// </summary>
        private void initializeLibsDirectory()
        {
            var dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            DirectoryInfo currentDir = new DirectoryInfo(dir);

            bool found = false;
            do
            {
                var libdir = Path.Combine(currentDir.FullName, "Libs");
                if (Directory.Exists(libdir))
                {
                    _libsDir = libdir;
                    found = true;
                }
                // The loop moves to the parent even after a match, but it ends because found is
                // now set, so _libsDir keeps the first match.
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
