/*
 * Builds a two-level settings map keyed by category, then by setting name, so callers need no
 * DistributedTasks types. Server settings for SYSTEM, GENERAL and BIM360 are read first.
 * ProjectWise project settings are added when the plugins support ProjectWise. Plugin values only
 * fill names a category lacks, so on a clash the server setting wins. Exceptions are caught and
 * logged as type and message, and whatever was gathered up to that point is returned.
 */
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarity.TaskServerCommon
{
    /// <summary>
    /// This class retrieves the system, and plug in specific settings, and consolidates to a model that the connector can work without the DistributedTask dependency
    /// </summary>
    internal class SettingsConverter
    {
        IServerSettings _mgr;
        string _server;
        string _projectId;
        Action<string> _logF;
        /// <summary>
        /// Passed on as the "IMSLoginConfigured" entry of the PROJECTWISE category, as the text
        /// "True" or "False".
        /// </summary>
        bool _IMSLoginConfigured;

        public SettingsConverter(IServerSettings mgr, string server, string projectId,bool imsLoginConfigured, Action<string> log)
        {
            _mgr = mgr;
            _server = server;
            _projectId = projectId;
            _IMSLoginConfigured = imsLoginConfigured;
            _logF = log;
        }

        /// <summary>
        /// Using Plug In information, retrieve all System and Project plug in settings
        /// </summary>
        /// <param name="plugIns"></param>
        /// <returns></returns>
        internal Dictionary<string, Dictionary<string, string>> GetAllSettingsAsDictionary(PostTaskActionPlugins plugIns)
        {
            // With no settings manager the result is null rather than empty, so callers must check
            // for null.
            if (_mgr == null)
                return null;

            //need to track which section each setting comes from
            Dictionary<string, Dictionary<string, string>> currSettings = getSystemSettingsAsDictionary();


            //add all other plug in specific settings as well
            try
            {
                var plugInSettings = getAllPluginsSettingsAsDictionary(plugIns);
                if (plugInSettings != null &&
                        plugInSettings.Keys.Count > 0)
                {
                    foreach (string k in plugInSettings.Keys)
                    {
                        Dictionary<string, string> plugInDict = plugInSettings[k];

                        // A category already present is merged key by key. For example, SYSTEM
                        // holding Timeout=30 merged with plugin SYSTEM holding Timeout=60 and
                        // Foo=1 gives Timeout=30 and Foo=1.
                        if (currSettings.ContainsKey(k))
                        {
                            var currDict = currSettings[k];
                            foreach(var pair in plugInDict)
                            {
                                if (!currDict.ContainsKey(pair.Key))
                                    currDict.Add(pair.Key, pair.Value);
                            }
                            currSettings[k] = currDict;
                        }
                        else
                            currSettings.Add(k, plugInDict);
                    }

                }
            }
            catch(Exception ex)
            {
                // A failure during the merge keeps the server settings already gathered and any
                // categories merged before it.
                log("An exception occured retrieving the System Settings.", ex);
            }
            return currSettings;
        }


        /// <summary>
        /// Reach out to platform to get the project specifid settings for a given source file plug in
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, Dictionary<string, string>> getAllPluginsSettingsAsDictionary(PostTaskActionPlugins plugIns)
        {
            if (_mgr == null)
                return null;

            Dictionary<string, Dictionary<string, string>> currSettings = new Dictionary<string, Dictionary<string, string>>();

            try
            {

                // ProjectWise is the only plugin source handled here, so for other plugins the
                // result stays empty.
                if (plugIns.SupportsProjectWise())
                {
                    var pMgr = DistributedTasksFactory.GetProjectPluginSettingsManager(_server);
                    // A missing plugin settings manager or a null result falls back to an empty
                    // map, so the IMS flag below is always present in that category.
                    var pwSettings = pMgr?.GetProjectSettings("PROJECTWISE", _projectId) ?? new Dictionary<string, string>();
                    pwSettings["IMSLoginConfigured"] = _IMSLoginConfigured.ToString();

                    currSettings["PROJECTWISE"] = pwSettings;
                }



            }
            catch(Exception ex)
            {
                log("An exception occured retrieving the Project Plugin Settings.", ex);
            }
            return currSettings;
        }

        /// <summary>
        /// Retrieve the server settings of the system categories, keyed by category
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> getSystemSettingsAsDictionary()
        {
            //need to track which section each setting comes from
            Dictionary<string, Dictionary<string, string>> currSettings = new Dictionary<string, Dictionary<string, string>>();

            // With no manager this returns null, and GetAllSettingsAsDictionary already returns
            // before reaching this point.
            if (_mgr == null)
                return null;
            try
            {
                List<string> serverCategories = new List<string>();
                serverCategories.Add("SYSTEM");
                serverCategories.Add("GENERAL");
                serverCategories.Add("BIM360");
                foreach (var cat in serverCategories)
                {
                    // Starts as an empty list, so a category still gets an empty map if no
                    // settings are fetched.
                    IList<SystemSetting> settings = new List<global::Clarity.DistributedTasks.Proxies.SystemSetting>();
                    var mgr = _mgr;
                    if (mgr != null)
                        settings = mgr.GetServerSettings(cat,true);
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    foreach (var item in settings)
                    {

                        // On duplicate setting names within a category, the first value is kept.
                        if (!dict.ContainsKey(item.Name))
                            dict.Add(item.Name, item.Value);
                    }
                    currSettings[cat] = dict;
                }
            }
            catch (Exception ex)
            {
                // An exception partway through the loop keeps the categories already finished and
                // drops the rest.
                log("An exception occured retrieving the System Settings.", ex);
            }

            return currSettings;

        }


        private void log(string v, Exception ex)
        {
            // Logs "message. Details: ExceptionType : exception message". The stack trace and
            // inner exceptions are not included.
            _logF?.Invoke(string.Format("{0}. Details: {1} : {2}", v, ex.GetType(), ex.Message));
        }
    }
}
