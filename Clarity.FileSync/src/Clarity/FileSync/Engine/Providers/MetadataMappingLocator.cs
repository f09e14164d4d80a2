/*
 * Fetches metadata mapping text from the task manager by key and turns it into an attribute
 * mapping config for a project. GetMappings does the lookup and GetMetadataMappingConfig chooses
 * how to build the config from the result.
 */
using Clarity.FileAccessor;
using Clarity.DistributedTasks.Interfaces;
using System;

namespace Clarity.FileSync.Engine.Providers
{
    public class MetadataMappingLocator
    {
        ITaskManager _taskManager;
        Action<string, bool> _logF;
        string _projectName;
        public MetadataMappingLocator(ITaskManager tm, string projectName, Action<string, bool> logF)
        {
            _taskManager = tm;
            _logF = logF;
            _projectName = projectName;
        }

        /// <summary>
        /// Null or empty mapping text still yields a config, built by Read with an empty first
        /// argument; otherwise the text is parsed. Both paths pass the project name.
        /// </summary>
        public AttributeMappingConfig GetMetadataMappingConfig(string key)
        {
            string config = GetMappings(key);
            if (string.IsNullOrEmpty(config))
            {
                return AttributeMappingConfig.Read("", _projectName);
            }
            return AttributeMappingConfig.Parse(config, _projectName);
        }
        public string GetMappings(string key)
        {
            // A missing task manager is an error, but a task manager without a mapping manager
            // makes this return null instead of throwing.
            if (_taskManager == null)
                throw new ApplicationException("Null task manager, can't find metadata for " + key + "!");
            return _taskManager.GetMetadataMappingMgr()?.GetMetadataMapping(key);
        }
    }
}
