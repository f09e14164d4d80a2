using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CloudStoreServer;

namespace Clarity.Tests.Shared
{
    /// <summary>
    /// The cloud stores' stand-in, started once per test assembly on a free port with its stores in a temp folder;
    /// the clients' base-address settings are written into the test assembly's configuration before any client reads them.
    /// </summary>
    internal static class CloudStores
    {
        private static readonly Lazy<StoreServer> _server = new Lazy<StoreServer>(start);

        public static StoreServer Server => _server.Value;

        /// <summary>The folder of one store (created), e.g. Folder("box").</summary>
        public static string Folder(string store) => Directory.CreateDirectory(Path.Combine(Server.DataFolder, store)).FullName;

        public static string Url(string store) => $"http://localhost:{Server.Port}/{store}";

        private static StoreServer start()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new StoreServer(port, Path.Combine(Path.GetTempPath(), "stores_" + Guid.NewGuid().ToString("N")));

            var file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
            foreach (var (key, store) in new[] {
                ("BoxApiBaseUrl", "box"), ("BoxUploadApiBaseUrl", "box"), ("OneDriveApiBaseUrl", "graph"), ("MicrosoftGraphApiBaseUrl", "graph"),
                ("GoogleDriveApiBaseUrl", "google"), ("EgnyteApiBaseUrl", "egnyte"), ("ProcoreApiBaseUrl", "procore"),
                ("AconexApiBaseUrl", "aconex"), ("BIM360ApiBaseUrl", "bim360") })
            {
                config.AppSettings.Settings.Remove(key);
                config.AppSettings.Settings.Add(key, $"http://localhost:{port}/{store}");
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            return server;
        }
    }
}
