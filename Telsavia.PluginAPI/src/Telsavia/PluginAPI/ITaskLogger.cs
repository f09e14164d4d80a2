/*
 * Logging contract behind Task: plain, time-stamped, exception and QA-test messages. Task sets Id
 * to its own id.
 */
using System;

namespace Telsavia.PluginAPI
{
    public interface ITaskLogger 
    {
        string Prefix { get; set; }
        bool supportsQATests { get; }
        int Id { get; set; }

        void Log(string message, bool visible = false);
        void LogToQATests(string message);
        void LogWithTimeStamp(string message, bool visible);
        void LogException(string message, System.Exception ex);
    }
}
