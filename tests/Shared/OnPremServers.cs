using System;
using System.IO;
using ClarityOnPremServer;

namespace Clarity.Tests.Shared
{
    /// <summary>
    /// The central server's on-premise stand-in, started on port 80 (where the task servers' URLs point) of a loopback address
    /// of its own, 127.x.y.z, so that runs side by side don't clash; the address is the host entry's server name.
    /// </summary>
    internal static class OnPremServers
    {
        private static readonly Random _random = new Random();

        public static OnPremServer Start(string dataFolder)
        {
            for (var attempt = 1; ; attempt++)
            {
                var host = $"127.{_random.Next(1, 255)}.{_random.Next(0, 255)}.{_random.Next(1, 255)}";
                try
                {
                    return new OnPremServer(host, dataFolder);
                }
                catch (Exception) when (attempt < 10)
                {
                    // the address was taken: another one
                }
            }
        }

        /// <summary>Writes a file of the stand-in's data folder (its folders made), e.g. Write(server, "tasks/12.xml", "...").</summary>
        public static string Write(OnPremServer server, string relativePath, string content)
        {
            var file = Path.Combine(server.DataFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }
    }
}
