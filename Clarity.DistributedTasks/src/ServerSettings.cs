/*
 * Reads server-wide, category and per-project settings from the admin SOAP service and builds URLs
 * from task data. Each lookup creates an admin client, checks that a HostConfig exists, generates
 * a security token through the supplied delegate the first time one is needed, reuses it for every
 * later lookup on the same instance, and sends it in the service header with the host user name
 * and machine name. ParseServerUrl combines a looked-up public server name with escaped model and
 * artifact paths from the task. Lookup failures are logged and rethrown, except in
 * LookupServerSettingBool, which falls back to a default.
 */
using Clarity.DistributedTasks.AdminService;
using Clarity.DistributedTasks.Helpers;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using log4net;
using Clarity.Tasks.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Clarity.DistributedTasks
{
    internal class ServerSettings : IServerSettings
    {
        private static ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string _server;
        private bool _useSSL;
        private HostConfig _hostConfig;
        private FIPSManager _fipsManager;
        /// <summary>
        /// Called lazily on the first lookup that needs a token; its result is kept in
        /// _securityToken.
        /// </summary>
        private Func<string> _generateSecurityToken;
        /// <summary>
        /// Shared by all lookups; once set, this class never refreshes it.
        /// </summary>
        private string _securityToken;

        public ServerSettings(string server, bool useSSL, HostConfig hostCfg, FIPSManager fipsManager, Func<string> generateSecurityToken)
        {
            _server = server;
            _useSSL = useSSL;
            _hostConfig = hostCfg;
            _fipsManager = fipsManager;
            _generateSecurityToken = generateSecurityToken;
        }

        public string ParseServerUrl(Task t, string pattern)
        {
            string retval = "";
            string serverPublicName = LookupServerSetting("Server Public Name");
            string baseUrl = "http://";
            if (_useSSL)
            {
                baseUrl = "https://";
            }
            baseUrl = baseUrl + serverPublicName + "/CentralAdministrator";
            retval = pattern;
            retval = retval.Replace("{Base}", baseUrl);
            var param = t.Parameters.FirstOrDefault(p => p.Name.ToLower() == "clarity.projectexternalid");
            if (param != null) 
            {
                retval = retval.Replace("{Project}", param.Value);
            }
            retval = retval.Replace("{ModelPath}", getUrlTarget(t));
            retval = retval.Replace("{ArtifactPath}", getArtifactUrlTarget(t));
            retval = retval.Replace("{FullPath}", getUrlFullTarget(t));
            return retval;
        }

        /// <summary>
        /// For file-scoped tasks, path separators become '#', and for REVITSERVER targets
        /// everything up to the project name plus one following character is replaced by
        /// Projects/&lt;project&gt;/. Each '#'-separated segment is then escaped and the segments
        /// rejoined with %23, an escaped '#'. Example: project Alpha and target srv/Alpha/Models/a
        /// b.rvt give Projects%23Alpha%23Models%23a%20b.rvt. Non-file targets are escaped the same
        /// way, without the prefix or separator change.
        /// </summary>
        private static string getUrlTarget(Task task)
        {
            string target = task.Target;
            if (task.Scope == TaskManagerConsts.TaskScopeEnum.File) 
            {
                if (task.TargetType == "REVITSERVER")
                {
                    // If the project name is not found, the whole target is kept and still gets
                    // the prefix.
                    int stIndex = target.IndexOf(task.Project);
                    if (stIndex >= 0)
                    {
                        stIndex += task.Project.Length;
                        target = target.Substring(stIndex + 1);
                    }
                    target = "Projects/" + task.Project + "/" + target;
                }
                
                target = target.Replace("\\", "#");
                target = target.Replace("/", "#");
            }

            var split = target.Split('#');
            for(int i = 0; i < split.Length; i++)
            {
                split[i] = Uri.EscapeDataString(split[i]);
                split[i] = split[i].Replace("+", "%20");
            }
            target = string.Join("%23", split);
            return target;
        }

        /// <summary>
        /// Builds an unescaped '#'-separated path: Projects/&lt;project&gt;/&lt;target&gt;, or
        /// Projects/&lt;target&gt; for REVITSERVER targets, whose target is used as is. Example:
        /// project Alpha and target Models\a.rvt give Projects#Alpha#Models#a.rvt. Backslashes
        /// become slashes first, so both kinds of separator end up as '#'.
        /// </summary>
        private static string getUrlFullTarget(Task task) 
        {
            string target = "";
            if (task.TargetType != "REVITSERVER")
            {
                target = "Projects/" + task.Project + "/" + task.Target;
            }
            else
            {
                target = "Projects/" + task.Target;
            }
            target = target.Replace("\\", "/");
            target = target.Replace("/", "#");
            return target;
        }

        /// <summary>
        /// Like getUrlTarget, except every file-scoped target gets the Projects/&lt;project&gt;/
        /// prefix, not only REVITSERVER ones; e.g. project Alpha and target Models/a.rvt give
        /// Projects%23Alpha%23Models%23a.rvt.
        /// </summary>
        private static string getArtifactUrlTarget(Task task)
        {
            string target = task.Target;
            if (task.Scope == TaskManagerConsts.TaskScopeEnum.File) 
            {
                if (task.TargetType == "REVITSERVER")
                {
                    int stIndex = target.IndexOf(task.Project);
                    if (stIndex >= 0)
                    {
                        stIndex += task.Project.Length;
                        target = target.Substring(stIndex + 1);
                    }
                }
                target = "Projects/" + task.Project + "/" + target;
                target = target.Replace("\\", "#");
                target = target.Replace("/", "#");
            }

            var split = target.Split('#');
            for (int i = 0; i < split.Length; i++)
            {
                split[i] = Uri.EscapeDataString(split[i]);
                split[i] = split[i].Replace("+","%20");
            }
            target = string.Join("%23",split);
            return target;
        }

        /// <summary>
        /// The admin client uses the host config's Secure flag, or false when there is no host
        /// config, rather than the useSSL value from the constructor. Every failure, including a
        /// missing host config, is logged as an error and rethrown.
        /// </summary>
        public string LookupServerSetting(string name)
        {
            try
            {
                bool useSecureToken = false;
                if (_hostConfig != null)
                {
                    useSecureToken = _hostConfig.Secure;
                }

                AdminServiceSoapClient admin = ClientFactory.CreateAdmin(_server, useSecureToken);

                if (_hostConfig == null)
                {
                    throw new System.SystemException("No HostConfig was supplied - needed for security purposes!");
                }
                
                // Runs on every call, before the token is generated or reused.
                _fipsManager.setupFIPSFromServerManifest(_server, _hostConfig);
                    
                if (string.IsNullOrEmpty(_securityToken))
                {
                    _securityToken = _generateSecurityToken();
                }

                ClarityServiceHeader cs_header = new ClarityServiceHeader()
                {
                    UserName = _hostConfig.UserName,
                    MachineName = System.Environment.MachineName,
                    Token = _securityToken
                };

                return admin.GetSetting(cs_header, name);

            }
            catch (Exception e)
            {
                _log.Error("Error retrieving setting: " + name, e);
                throw;
            }
        }

        /// <summary>
        /// Returns defaultValue when the lookup throws or yields null or empty; otherwise true only
        /// for YES, TRUE or 1 in any case. Example: yes gives true, no or 2 give false, and an
        /// empty value gives defaultValue.
        /// </summary>
        public bool LookupServerSettingBool(string name, bool defaultValue)
        {
            string val = null;
            try
            {
                val = LookupServerSetting(name);                
            } 
            catch (Exception e)
            {
                _log.Warn("Error trying to get system setting " + name + " - falling back to default: " + defaultValue, e);
            }
            if (string.IsNullOrEmpty(val))
            {
                return defaultValue;
            }
            if (val.ToUpper() == "YES" || val.ToUpper() == "TRUE" || val.ToUpper() == "1" || val.ToUpper() == true.ToString().ToUpper())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Names ending in '*' mark values to decrypt: every '*' is removed before the request, and
        /// the result at the same index is decrypted with the settings key. Example: names User and
        /// Password* request User and Password, then decrypt only the second result. Results are
        /// matched to names by position.
        /// </summary>
        public string[] LookupProjectSettings(string projectId, string category, string[] names)
        {
            try
            {
                // Uses the constructor's useSSL flag for the admin client and performs no FIPS
                // setup.
                AdminServiceSoapClient admin = ClientFactory.CreateAdmin(_server, _useSSL);

                if (_hostConfig == null)
                {
                    throw new System.SystemException("No HostConfig was supplied - needed for security purposes!");
                }
                if (string.IsNullOrEmpty(_securityToken))
                {
                    _securityToken = _generateSecurityToken();
                }
                var header = new ClarityServiceHeader()
                {
                    UserName = _hostConfig.UserName,
                    MachineName = System.Environment.MachineName,
                    Token = _securityToken
                };

                // check for encrypted names
                List<bool> resultNeedsDecryption = new List<bool>();
                List<string> decryptedNames = new List<string>();
                foreach (var nm in names)
                {
                    if (nm.EndsWith("*"))
                    {
                        resultNeedsDecryption.Add(true);
                        decryptedNames.Add(nm.Replace("*", ""));
                    }
                    else
                    {
                        resultNeedsDecryption.Add(false);
                        decryptedNames.Add(nm);
                    }
                }

                string[] results = admin.GetProjectSettings(header, projectId, category, decryptedNames.ToArray());
                for (int i = 0; i < resultNeedsDecryption.Count; i++)
                {
                    if (resultNeedsDecryption[i])
                    {
                        results[i] = EncryptionHelper.Decrypt(results[i], "YOUR_SETTINGS_KEY");
                    }
                }
                return results;
            }
            catch (Exception e)
            {
                _log.Error("Error retrieving settings in category : " + category, e);
                throw;
            }

        }

        /// <summary>
        /// Converts the returned settings into a dictionary keyed by name. A null result gives an
        /// empty dictionary, settings with empty names are dropped, and a repeated name keeps the
        /// last value.
        /// </summary>
        public Dictionary<string, string> LookupClarityProjectSettings(string projectId)
        {
            try
            {
                AdminServiceSoapClient admin = ClientFactory.CreateAdmin(_server, _useSSL);
                if (_hostConfig == null)
                {
                    throw new System.SystemException("No HostConfig was supplied - needed for security purposes!");
                }
                if (string.IsNullOrEmpty(_securityToken))
                {
                    _securityToken = _generateSecurityToken();
                }

                var header = new ClarityServiceHeader()
                {
                    UserName = _hostConfig.UserName,
                    MachineName = System.Environment.MachineName,
                    Token = _securityToken
                };
                var results = admin.GetClarityProjectSettings(header, projectId);
                Dictionary<string, string> retval = new Dictionary<string, string>();
                if (results != null)
                {
                    foreach (WebSystemSetting setting in results)
                    {
                        if (!string.IsNullOrEmpty(setting.Name))
                        {
                            retval[setting.Name] = setting.Value;
                        }
                    }
                }
                return retval;
            }
            catch (Exception e)
            {
                _log.Error("Error retrieving Clarity Project Settings for " + projectId, e);
                throw;
            }

        }

        /// <summary>
        /// Returns the category's settings in the order the service gives them. A null array
        /// becomes an ApplicationException, which the catch below logs and rethrows like any other
        /// failure. logAsError true logs at Warn level, false at Debug.
        /// </summary>
        public IList<SystemSetting> GetServerSettings(string category, bool logAsError = true)
        {
            try 
            {
                List<SystemSetting> settings = new List<SystemSetting>();

                AdminServiceSoapClient admin = ClientFactory.CreateAdmin(_server, _useSSL);

                if (_hostConfig == null)
                {
                    throw new System.SystemException("No HostConfig was supplied - needed for security purposes!");
                }

                _fipsManager.setupFIPSFromServerManifest(_server, _hostConfig);

                if (string.IsNullOrEmpty(_securityToken))
                {
                    _securityToken = _generateSecurityToken();
                }

                ClarityServiceHeader cs_header = new ClarityServiceHeader()
                {
                    UserName = _hostConfig.UserName,
                    MachineName = System.Environment.MachineName,
                    Token = _securityToken
                };

                WebSystemSetting[] ws = admin.GetCategorySettings(cs_header, category);
                if (ws == null)
                {
                    throw new ApplicationException("No settings for category: " + category);
                }

                foreach (var w in ws)
                {
                    settings.Add(new SystemSetting(w.Name, w.Value));
                }

                return settings;

            }
            catch (Exception e)
            {
                if (logAsError)
                {
                    _log.Warn("Error retrieving setting: " + category, e);
                }
                else
                {
                    _log.Debug("Error retrieving setting: " + category, e);
                }
                throw;
            }
        }
    }
}
