using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// A class that can be used to inspect the MacroManager.llb for details on how to execute an existing macro from a task.
    /// </summary>
    public class RevitMacroModuleConfigurator
    {
        /// <summary>
        /// The DLL file to investigate
        /// </summary>
        public string DLLFile { get; private set; }

        public string Module { get; private set; }

        public IList<string> Macros
        {
            get;
            set;
        }
        public bool IsValid { get; set;}

        public RevitMacroModuleConfigurator(string filename)
        {
            DLLFile = filename;
            Module = getModuleName(filename);
            Macros = new List<string>();
            IsValid = false;
        }

        /// <summary>
        /// Open the target file and load the known methods in that file.
        /// </summary>
        /// <returns></returns>
        public int Read()
        {
            // Read the target file and get the methods of it.
            IList<MethodInfo> methods = new List<MethodInfo>();
            try
            {
                // Strategy notes: Get DLLs in the target folder that have a namespace of the macro-flavor with a "ThisApplication" Class,
                // then the methods of that class.
                // Modder Strategy Notes: if you're going to have methods that you don't want to show up as individual macros, you should
                // use the AdWindows namespace and "ThisDocument" class name for your class...
                methods = Assembly.LoadFrom(DLLFile).GetExportedTypes()
                    .Where(t => t.Name == "ThisApplication")
                    .SelectMany(t => t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    .ToList();

                Macros = methods.Where(i => !i.IsSpecialName).Select(i => i.Name).ToList();
                if (Macros.Count > 0)
                {
                    IsValid = true;
                }

                RevitMacroController.logDebug("Found " + Macros.Count + " macro methods in " + DLLFile);
                return Macros.Count;
            }
            catch (Exception e)
            {
                IsValid = false;
                RevitMacroController.logDebug("Error Getting data from: " + DLLFile + " " + e.GetType().Name + ": " + e.Message);
                return -1;
            }
        }

        private string getModuleName(string filename)
        {
            return Path.GetFileNameWithoutExtension(Path.GetFileName(filename));
        }


    }
}
