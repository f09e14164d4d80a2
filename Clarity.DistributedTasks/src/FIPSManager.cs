/*
 * Decides whether FIPS encryption must be forced for a server and applies it through
 * EncryptionHelper.SetForceFIPS. checkForceFips reads the task configuration, takes the first host
 * config matching the server, and calls setupFIPSFromServerManifest. That method asks the security
 * manager for the manifest setting once per FIPSManager instance and caches the answer in
 * FIPSEncryption.
 */
using System.Reflection;
using Clarity.DistributedTasks.Proxies;
using Clarity.Tasks.Helpers;
using log4net;

namespace Clarity.DistributedTasks
{
    internal class FIPSManager
    {
        /// <summary>
        /// Null until the first manifest query; afterwards the cached value is reused, so a later
        /// manifest change is not seen by this instance.
        /// </summary>
        private bool? FIPSEncryption;
        public bool FIPSEncryptionHasValue { get => FIPSEncryption != null && FIPSEncryption.HasValue; }
        /// <summary>
        /// Casting a null bool? throws InvalidOperationException, so check FIPSEncryptionHasValue
        /// first.
        /// </summary>
        public bool FIPSEncryptionValue { get => (bool)FIPSEncryption; }

        public FIPSManager() { }

        internal void setupFIPSFromServerManifest(string server, HostConfig config)
        {
            var mngr = DistributedTasksFactory.GetSecurityManager(server, config.Secure, TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer);
            if (FIPSEncryption == null)
            {
                FIPSEncryption = mngr.SetupFIPSFromServerManifest(server, config.UserName, config.Secure);
            }
            // Applied on every call, even when the cached value is reused.
            EncryptionHelper.SetForceFIPS((bool)FIPSEncryption);
        }

        /// <summary>
        /// The ref parameter is overwritten with whatever TaskConfiguration.Read returns, including
        /// null; if Read throws, the caller's value is left unchanged. Errors are logged and null
        /// is returned without changing the FIPS setting.
        /// </summary>
        internal HostConfig checkForceFips(string server, ref TaskConfiguration config)
        {
            HostConfig retval = null;
            try
            {
                config = TaskConfiguration.Read();
                if (config != null)
                {
                    var hostConfigFound = false;
                    if (config.HostConfigs != null)
                    {
                        foreach (var hc in config.HostConfigs)
                        {
                            if (hc.IsSameMachine(server, true))
                            {
                                hostConfigFound = true;
                                setupFIPSFromServerManifest(server, hc);
                                retval = hc;
                                break;
                            }
                        }
                    }

                    if (!hostConfigFound)
                    {
                        _log.Info("NOTE: No task configuration/hostconfig was found that matched: " + server + ". FIPS setting will be default.");
                    }
                }
                else
                {
                    _log.Info("NOTE: No task configuration file found/readable. FIPS setting will be default.");
                }
            }
            catch (System.Exception e)
            {
                _log.Error("Error attempting to check the force FIPS setting dynamically. Presuming NOT.", e);
            }

            return retval;
        }

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
