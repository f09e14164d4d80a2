/*
 * Adapts AssemblyResolverBase for the Windows service by limiting which assembly names are
 * handled. It registers three resolvers in priority order, each logging to log4net at debug level.
 */
using Clarity.TaskServerCommon;
using log4net;
using System;
using System.Linq;
using System.Reflection;

namespace Clarity.TaskServerWinService
{
    class AssemblyResolverWindows : AssemblyResolverBase
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The base gets an unfiltered debug logger, while the resolvers built in InitResolvers log
        /// through the filtered log method below.
        /// </summary>
        public AssemblyResolverWindows() : base(m => _log.Debug(m))
        {
        }

        /// <summary>
        /// Drops messages once the base reports it is initialized and the lower-cased _asmName is
        /// in AssemblyResolverUtils.NoLogging.
        /// </summary>
        protected void log(String msg)
        {
            if (initialized &&
                AssemblyResolverUtils.NoLogging.Contains(_asmName.ToLower()))
                return;               

            if (_log != null)
                _log.Debug(msg);


        }
        /// <summary>
        /// Names are lower-cased for every check. The two serializer assemblies are refused first;
        /// any other name is accepted if it falls in the clarity, lib, post-task-action or API
        /// group.
        /// </summary>
        protected override bool CanResolve(string asmName, string requestingName)
        {
            if (asmName.ToLower() == "clarity.distributedtasks.xmlserializers" ) return false;
            if (asmName.ToLower() == "taskactionapi.xmlserializers") return false;

            return (AssemblyResolverUtils.isClarity(asmName.ToLower()) || AssemblyResolverUtils.IsLib(asmName.ToLower()) || AssemblyResolverUtils.IsPostTaskAction(asmName.ToLower()) || AssemblyResolverUtils.IsAPI(asmName.ToLower()));
        }

        protected override void InitResolvers()
        {
            AssemblyResolverLibs resolver = new AssemblyResolverLibs( (m) => log(m));
            AssemblyResolverFallback fallbackResolver = new AssemblyResolverFallback((m) => log(m));
            AssemblyResolverPTA ptaResolver = new AssemblyResolverPTA((m) => log(m) );

            //order here means the call priority to resolve.  Careful modifying order.
            _assemblyResolvers.Add(resolver);
            // The fallback resolver accepts any name, so with this ordering a post-task-action dll
            // found beside the requesting assembly or the service is loaded by it before the PTA
            // folder is probed.
            _assemblyResolvers.Add(fallbackResolver);
            _assemblyResolvers.Add(ptaResolver);

        }


    }
}
