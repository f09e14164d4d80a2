/*
 * Maps a publish status to a readable failure message for the three failure states it handles,
 * returning an empty string for every other status.
 */
using DalviVia;
using System;

namespace Telsavia.RevitTaskPlugins.BIM360_Helpers
{
    internal class BIM360PublishUtils
    {
        internal static string GetErrorMessage(ePublishStatus pubStatus, Action<string, bool> log)
        {
            string msg = "";
            switch (pubStatus)
            {
                case ePublishStatus.PublishTimedOut: msg = "Timed out while watching for publish to finish.  Publish success unknown."; break;
                case ePublishStatus.PublishFailure: msg = "Failure publishing."; break;
                case ePublishStatus.PublishErrorUnknown: msg = "Unknown issue publishing."; break;
            }

            return msg;
        }
    }
}
