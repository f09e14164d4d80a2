using System;
using System.Linq;
using Clarity.DistributedTasks;
using Newtonsoft.Json;

namespace ClarityTaskService
{
    /// <summary>
    /// What the host dialog needs from the configuration window: whether its settings changed, validating and saving
    /// them, and the settings to publish to a host as its global settings.
    /// </summary>
    internal class ConfigFormStatusUpdate
    {
        private readonly Action<bool> _validate;
        private readonly Action _save;
        private readonly TaskConfiguration _config;

        public ConfigFormStatusUpdate(bool hasChanges, Action<bool> validate, Action save, TaskConfiguration config)
        {
            HasChanges = hasChanges;
            _validate = validate;
            _save = save;
            _config = config;
        }

        public bool HasChanges { get; private set; }

        /// <summary>"Success", "Failed" or "Unknown": whether the host answered the messaging ping.</summary>
        public string PingSuccess { get; set; }

        public bool CanSave(string errors)
        {
            try
            {
                _validate(true);
                return true;
            }
            catch (UIValidationException)
            {
                return false;
            }
        }

        public bool Save(string errors)
        {
            if (!CanSave(errors)) return false;
            _save();
            HasChanges = false;
            return true;
        }

        /// <summary>The configuration's plain settings (text, numbers, flags, times) as JSON: setting name to value.</summary>
        public string GetPublishToHostJSON()
        {
            if (_config == null) return null;
            var settings = _config.GetType().GetProperties()
                .Where(p => p.CanWrite && p.GetSetMethod() != null)
                .Where(p => p.PropertyType == typeof(string) || p.PropertyType.IsPrimitive || p.PropertyType == typeof(DateTime))
                .ToDictionary(p => p.Name, p => p.GetValue(_config));
            return JsonConvert.SerializeObject(settings);
        }
    }
}
