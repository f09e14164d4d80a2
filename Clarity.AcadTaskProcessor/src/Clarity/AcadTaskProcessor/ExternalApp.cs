using System;
using System.Linq;
using System.IO;
using System.Reflection;
using Telsavia.PluginAPI;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Clarity.AcadTaskProccessor;



namespace Clarity.AcadTaskProcessor
{
    // This "extension application" runs automatically when a DLL is loaded.  This can be checked at
    // command line with the NETLOAD command.
    public class ExternalApp : IExtensionApplication
    {
        #region Public Methods
        // Initialize
        public void Initialize()
        {
            // Extend the DocumentManager - so that any "plugins" 
            // can be loaded
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            _ed = ed;

            ed?.WriteMessage("Initializing Clarity Task Processor: " + Assembly.GetExecutingAssembly().GetName().FullName);

            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(this.CurrentDomain_AssemblyResolve);


        }


        // This will be called, when an assembly get loaded and cannot be resolved by the original application.
        // This also means, you might not receive this event, in cases where there is an instance of 
        // the assembly/library already loaded that is incompatible with your plugin.
        public Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            bool logEvents = false;
            string asmName = GetAssemblyName(args);

            Assembly reqAssembly = args.RequestingAssembly;
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            if (asmName.ToLower().Contains("xmlserializers"))
            {
                // Ignore XML serializers - .Net should be OK with that. Needed to avoid FileNotFoundException
                if (logEvents)
                {
                    _ed.WriteMessage("Assembly Resolve => Skipping: " + args.Name);
                }
                return null;
            }
            if (asmName.ToLower().EndsWith(".resources"))
            {
                // Ignore resource bundles or resource bandles related they end in ".resources" strangely enough
                if (logEvents)
                {
                    _ed.WriteMessage("Assembly Resolve => Skipping: " + args.Name);
                }
                return null;
            }

            if (logEvents)
            {
                _ed.WriteMessage("Assembly Resolve => " + args.Name);
            }

            // try if we can resolve the issue by a manual approach
            return (CustomPathAssemblyLoad(asmName, reqAssembly));
        }


        /// <summary>
        /// Returns the assembly name from the requested full assembly name
        /// </summary>
        private string GetAssemblyName(ResolveEventArgs args)
        {
            // extract the requested assembly name from the args string
            string asmName;
            if (args.Name.IndexOf(",") > -1)
            {
                asmName = args.Name.Substring(0, args.Name.IndexOf(","));
            }
            else
            {
                asmName = args.Name;
            }
            return asmName;
        }

        /// <summary>
        /// Works for AutoCAD
        /// </summary>
        public Assembly CustomPathAssemblyLoad(string asmName, Assembly reqAssembly = null)
        {
            bool logEvents = false;
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            // load from requesting assembly path
            if (reqAssembly != null && !string.IsNullOrEmpty(reqAssembly.Location))
            {
                string requestingPath = System.IO.Path.GetDirectoryName(reqAssembly.Location);
                string assemblyPath = System.IO.Path.Combine(requestingPath, asmName + ".dll");

                if (logEvents)
                {
                    _ed.WriteMessage("Handling DLL Loading Fallback  => " + assemblyPath);
                }

                if (System.IO.File.Exists(assemblyPath))
                {
                    return Assembly.LoadFrom(assemblyPath);
                }
            }

            // load from executing path
            string addinPath = System.IO.Path.GetDirectoryName(executingAssembly.Location);
            string asmPath = System.IO.Path.Combine(addinPath, asmName + ".dll");
            if (logEvents)
            {
                _ed.WriteMessage("Handling DLL Loading Fallback executing location => " + asmPath);
            }

            if (!File.Exists(asmPath))
            {
                // Debugging version - so look in other location
                asmPath = System.IO.Path.Combine(System.IO.Directory.GetParent(System.IO.Path.GetDirectoryName(executingAssembly.Location)).FullName, asmName + ".dll");
                if (logEvents)
                {
                    _ed.WriteMessage("Handling DLL Loading Fallback parent  => " + asmPath);
                }
            }

            if (File.Exists(asmPath))
            {
                if (logEvents)
                {
                    _ed.WriteMessage("Assembly Resolve Loading: " + asmName + " from " + asmPath);
                }
                return Assembly.LoadFrom(asmPath);
            }

            return null;
        }
        
        // Terminate
        public void Terminate()
        {
            Console.WriteLine("Shutting down Clarity Task Processor...");
        }

        #endregion

        #region Private Members
        private Editor _ed = null;

        #endregion

    }
}
