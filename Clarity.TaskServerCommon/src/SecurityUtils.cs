/*
 * Builds PostTaskActionHandler.SecuritySettings from an optional security manifest; without one,
 * only the FIPS flag is set and every other setting keeps its default.
 */
using Clarity.DistributedTasks.Proxies;

namespace Clarity.TaskServerCommon
{
    public static class SecurityUtils
    {
        /// <summary>
        /// FIPSEnabled defaults to false here, so a call with no arguments turns FIPS off even
        /// though the settings class defaults it to on.
        /// </summary>
        public static PostTaskActionHandler.SecuritySettings GetSecuritySettings(SecurityManifest? sm = null, bool FIPSEnabled = false)
        {
            if (sm == null)
            {
                return new PostTaskActionHandler.SecuritySettings()
                {
                    FIPSEnabled = FIPSEnabled
                };
            }
    
            return new PostTaskActionHandler.SecuritySettings()
            {
                SecurityManifestName = sm.Name,
                SecurityRequiresSandbox = sm.RequiresSecurityContext,
                SecurityRequiresTrustedPaths = sm.RequiresTrustedPaths,
                SecurityTrustedPaths = sm.TrustedPaths,
                FIPSEnabled = FIPSEnabled
            };
        }
    }
}
