using DalviVia;

namespace ClarityTaskService
{
    /// <summary>
    /// The Revit Server releases, and the host list (RSN.ini) that each release's Revit reads its servers from.
    /// </summary>
    internal static class RevitServerInfo
    {
        internal enum RSVersionEnum
        {
            RS2012 = 2012, RS2013, RS2014, RS2015, RS2016, RS2017, RS2018, RS2019,
            RS2020, RS2021, RS2022, RS2023, RS2024, RS2025, RS2026
        }

        /// <summary>Adds the host to that release's RSN.ini when it is not listed yet; it stays there.</summary>
        internal static void AddServerToHostList(RSVersionEnum version, string hostName)
        {
            new RevitServerIni(hostName, ((int)version).ToString(), removeWhenDone: false).Dispose();
        }
    }
}
