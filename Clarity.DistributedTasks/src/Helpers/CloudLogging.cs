/*
 * Formats a progress or error report into one text line with a fixed prefix, embedding a JSON
 * payload built with Json.NET.
 */
using System;
using Newtonsoft.Json;

namespace Clarity.DistributedTasks.Helpers
{
    public static class CloudLogging
    {
        public static string FormatDACloudMessage(string name, string suffix, int progress, string message, Exception ex = null, string responseFile = null)
        {
            var msg = new
            {
                Progress = progress.ToString(),
                Message = message,
                Error = ex != null ? ex.Message : string.Empty
            };

            var msgStr = JsonConvert.SerializeObject(msg);
            var msgTemplate = "!ACESAPI:acesHttpOperation({0},{1},{2},{3},{4})";
            
            // The third slot is always empty. Example: name "Export", suffix null, progress 40,
            // message "Saving", and no exception give
            // !ACESAPI:acesHttpOperation(Export,,,{"Progress":"40","Message":"Saving","Error":""},empty).
            return string.Format(msgTemplate, name ?? "", suffix ?? "", "", msgStr, responseFile ?? "empty");
        }
    }
}
