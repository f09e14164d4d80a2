/*
 * Looks up a named paper size on a task manager host and, when a match is found, copies its width,
 * height and unit into the caller's ref arguments and returns true. Every other path returns false
 * and leaves the ref arguments unchanged: an empty host name, no paper list, no match, or any
 * thrown exception.
 */
namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    using System;
    using System.Linq;
    using Clarity.DistributedTasks;

    internal static class ClaritySizeDimensions
    {
        public static bool GetClaritySizeDimensions(string hostName, string size, ref double width,
            ref double height, ref string unit, bool? useSSL = null)
        {
            try
            {
                if (string.IsNullOrEmpty(hostName))
                {
                    return false;
                }

                var factory = DistributedTasksFactory.GetTaskManager(hostName, useSSL, null, null);
                var allPapers = factory.GetAllPaperSizes();
                if (allPapers != null)
                {
                    // Both names are lowercased, so the match ignores case; if two papers share a
                    // name, the first one wins.
                    var paper = allPapers.FirstOrDefault(o => o.Name.ToLower() == size.ToLower());
                    if (paper != null)
                    {
                        width = paper.Width;
                        height = paper.Height;
                        unit = paper.Unit;
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
