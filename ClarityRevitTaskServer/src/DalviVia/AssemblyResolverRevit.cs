/*
 * Resolves assembly loads inside a Revit process by pooling seven specialised resolvers on top of
 * a shared base resolver. The parameterless constructor preloads Revit DLLs, and the app-taking
 * constructor chains to it before storing the application. CanResolve decides from the lowercased
 * name whether the pool is asked at all. Each resolver reports through this class's log, which
 * writes to log4net and, when an application is set, to the Revit journal.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Clarity.RevitTaskUtils;
using Clarity.TaskServerCommon;
using log4net;
using System;
using System.Linq;
using System.Reflection;

namespace DalviVia
{
    internal class AssemblyResolverRevit : AssemblyResolverBase
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly RevitApplication _app;      
        /// <summary>
        /// The chained constructor runs first, so preloading happens while _app is still null and
        /// no journal comments can be written yet.
        /// </summary>
        public AssemblyResolverRevit(RevitApplication app) : this()
        {
            _app = app;
        }

        // frankly, the RevitApplication doesn't matter to many resolvers, and is only needed for the pyRevit one
        // for those, you are supposed to call the UpdateApp(app) method that we've defined below.
        public AssemblyResolverRevit() : base((m) =>
        {
            _log.Info(m); 
        })
        {
            _app = null;
            _log.Info("Preloading Revit DLLs...");
            preLoadDlls(AssemblyResolverUtils.PreLoadRevitDlls);
        }


        /// <summary>
        /// The exact type match skips subclasses of AssemblyResolverPyRevit, and a null list makes
        /// this a no-op; the readonly _app here keeps its constructor value.
        /// </summary>
        internal void UpdateApp(RevitApplication app)
        {
            if (_assemblyResolvers != null)
            {
                foreach (IResolver resolver in _assemblyResolvers)
                {
                    if (resolver.GetType() == typeof(AssemblyResolverPyRevit))
                    {
                        ((AssemblyResolverPyRevit)resolver).UpdateApp(app);
                    }
                }
            }
        }

        protected new void log(string msg)
        {
            // Before initialization everything is logged; afterwards, names listed in NoLogging
            // are silenced.
            if (initialized && AssemblyResolverUtils.NoLogging.Contains(_asmName.ToLower())) return;
            _log?.Info(msg);
            _app?.GetApp().WriteJournalComment($"ClarityAsmResolver: {msg}", false);
        }

        protected override bool CanResolve(string asmName, string requestingName)
        {
            // The name is lowercased before each category check, so matching ignores case.
            return AssemblyResolverUtils.isClarity(asmName.ToLower())
                || AssemblyResolverUtils.IsDynamo(asmName.ToLower(), requestingName)
                || AssemblyResolverUtils.IsLib(asmName.ToLower())
                || AssemblyResolverUtils.IsPostTaskAction(asmName.ToLower())
                || AssemblyResolverUtils.IsAPI(asmName.ToLower())
                || AssemblyResolverUtils.IsPyRevit(asmName.ToLower())
                || AssemblyResolverUtils.IsProjectWise(asmName.ToLower())
                ;
        }

        protected override void InitResolvers()
        {
            // Each resolver logs through this class's log rather than the hidden base version.
            var c4rResolver = new AssemblyResolverC4Revit((m) =>
            {
                log(m);
            });

            var dynamoResolver = new AssemblyResolverDynamo((m) =>
            {
                log(m);
            });

            var libsResolver = new AssemblyResolverLibs((m) =>
            {
                log(m);
            });

            var fallbackResolver = new AssemblyResolverFallback((m) =>
            {
                log(m);
            });

            var modelCheckerResolver = new AssemblyResolverModelChecker((m) =>
            {
                log(m);
            });

            var postTaskActionResolver = new AssemblyResolverPostTaskAction((m) =>
            {
                log(m);
            });

            // The pyRevit resolver receives whatever _app holds at the moment InitResolvers runs,
            // which may be null.
            var pyRevitResolver = new AssemblyResolverPyRevit((m) =>
            {
                log(m);
            }, _app);

          


            // The order of these calls fixes each resolver's position in the list.
            _assemblyResolvers.Add(c4rResolver);
            _assemblyResolvers.Add(dynamoResolver);
            _assemblyResolvers.Add(libsResolver);
            _assemblyResolvers.Add(fallbackResolver);
            _assemblyResolvers.Add(modelCheckerResolver);
            _assemblyResolvers.Add(postTaskActionResolver);
            _assemblyResolvers.Add(pyRevitResolver);
           
        }

    
    }
}
