/*
 * Helpers for task plugins: loading the task service configuration and reading named task
 * parameters as strings, booleans, enums or line lists. Every parameter reader goes through
 * GetTaskParameterValue, which matches names case-insensitively and returns null when the name is
 * absent, so each typed reader falls back to its default.
 */
namespace Telsavia.RevitTaskPlugins {
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using Clarity.DistributedTasks;
  using Telsavia.PluginAPI;

  public static class TaskManagerHelper {
    public delegate void LogFunction(string msg);

    [Description("ReleasedVersionUpdate")]
    public static TaskConfiguration GetTaskManagerConfig(LogFunction log = null) {
      // The folder name carries the executing assembly's major version. A major version of 5 gives
      // a server folder name ending in " 5", under common application data.
      string majorVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
      string serverName = string.Format("Clarity Task Server {0}", majorVersion);
      string configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelbeDor Technologies", serverName, "ClarityTaskService.config");

      if (File.Exists(configFilePath))
      {
        return TaskConfiguration.Deserialize(configFilePath, null);
      }
      log?.Invoke($"Unable to find Task Configuration File {configFilePath}.");
      return null;
    }

  }


  public static class TaskParameterUtilities {
    public static string GetTaskParameterValue(PluginAPI.Task t, string paramName, string defaultValue) {
      var v = GetTaskParameterValue(t, paramName);
      if(v == null) return defaultValue;
      return v;
    }

    public static string GetTaskParameterValue(PluginAPI.Task t, string paramName) {
      // Names compare in upper case, and when a name is duplicated the first match wins.
      var result = t.TaskParameters.Where(tp => tp.Name.ToUpper() == paramName.ToUpper()).FirstOrDefault();
      if(result is null) return null;
      return result.Value;
    }

    public static bool GetTaskParameterBool(PluginAPI.Task t, string paramName, bool defaultVal) {
      string strVal = GetTaskParameterValue(t, paramName);
      if(strVal == null) return defaultVal;
      // Only "yes" or "true" in any case give true. Everything else, including "1", gives false.
      if(strVal.ToUpper() == "YES" || strVal.ToUpper() == bool.TrueString.ToUpper()) return true;
      return false;
    }

    public static TEnum GetTaskParameterEnum<TEnum>(PluginAPI.Task t, string paramName, TEnum defaultValue) where TEnum : struct {
      string strVal = GetTaskParameterValue(t, paramName);
      if(strVal == null) return defaultValue;
      // Spaces are removed so that "Custom Value" can match CustomValue. TryParse is
      // case-sensitive here, so a mismatch in case falls back to the default.
      strVal = strVal.Replace(" ", "");
      TEnum result;
      if(Enum.TryParse<TEnum>(strVal, out result))
        return result;
      else
        return defaultValue;
    }

    public static IList<string> GetTaskParamStringList(PluginAPI.Task t, string paramName) {
      string rawVal = GetTaskParameterValue(t, paramName);
      if(rawVal is null) return null;
      // Lines split on either newline form and empty lines are dropped. For example, "a\r\n\r\nb"
      // gives ["a","b"], and entries are not trimmed.
      return new List<String>(rawVal.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries));

    }
  }
}
