using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Clarity.DistributedTasks;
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
        private static readonly object _lock = new object();
        private static readonly Lazy<OnPremServer> _central = new Lazy<OnPremServer>(startCentral);

        /// <summary>
        /// The central server of the test assembly's tasks: one stand-in, with its host entry in ClarityTaskService.config
        /// (the file is put back as it was, the server stopped and its data folder removed, when the test assembly's domain unloads).
        /// </summary>
        public static OnPremServer Central => _central.Value;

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

        /// <summary>Gives the central server a token of the OAuth service (a project's own when a project is named), valid for an hour.</summary>
        public static void Token(string type, string project = null, string accessToken = "token", string authenticatedBy = null)
        {
            var token = new XElement("WebOAuthToken", new XElement("AccessToken", accessToken),
                new XElement("ExpireDate", XmlConvert.ToString(DateTime.UtcNow.AddHours(1), XmlDateTimeSerializationMode.Utc)));
            if (authenticatedBy != null)
                token.Add(new XElement("AuthenticatedBy", authenticatedBy));
            lock (_lock)
                Write(Central, (project == null ? "" : "projects/" + project + "/") + "oauth/" + type + ".xml", token.ToString());
        }

        private static OnPremServer startCentral()
        {
            var server = Start(Path.Combine(Path.GetTempPath(), "central_" + Guid.NewGuid().ToString("N")));
            var file = TaskConfiguration.DefaultFile;
            var saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            new TaskConfiguration { HostConfigs = { new HostConfig { HostName = server.Host, UserName = "tests", Password = "secret" } } }.Serialize(file);
            AppDomain.CurrentDomain.DomainUnload += (s, e) =>
            {
                if (saved != null)
                    File.WriteAllBytes(file, saved);
                else
                    File.Delete(file);
                server.Dispose();
                Directory.Delete(server.DataFolder, true);
            };
            return server;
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
