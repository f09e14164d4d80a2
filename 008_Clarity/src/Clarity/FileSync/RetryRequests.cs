using Clarity.FileSync.Engine.Providers;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Telsavia.PluginAPI;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Linq;
using System.Net.Http;
using System.Web;

namespace Clarity.FileSync
{
    public class RetryRequests
    {
        internal static string SplitUrlEncode(string folder)
        {
            // SplitUrlEncode - Needs to encode the "/" separators but not encode the "+" instead of "%20".  We use the + to reserve as an escape character.
            string[] folderSaplit = folder.Split('/');
            for (int i = 0; i < folderSaplit.Length; i++)
            {
                folderSaplit[i] = HttpUtility.UrlEncode(folderSaplit[i]).Replace("+", "%20");
            }
            return string.Join("/", folderSaplit).TrimStart('/');
        }
    }
}
