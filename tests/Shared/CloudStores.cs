using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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

        private static StoreServer Server => _server.Value;

        /// <summary>Started as the test assembly loads, so that no client reads its address (some into static fields) before it is set.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void StartFirst() => _ = _server.Value;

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

            // as the programs do as they start, so that the appSettings are read whichever call comes first
            Clarity.DistributedTasks.TaskConfigHelpers.AppSettings.ReadAsConfigured();
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);

            var file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
            foreach (var (key, store) in new[] {
                ("BoxApiBaseUrl", "box"), ("BoxUploadApiBaseUrl", "box"), ("OneDriveApiBaseUrl", "graph"), ("MicrosoftGraphApiBaseUrl", "graph"),
                ("GoogleDriveApiBaseUrl", "google"), ("EgnyteApiBaseUrl", "egnyte"), ("ProcoreApiBaseUrl", "procore"),
                ("AconexApiBaseUrl", "aconex"), ("BIM360ApiBaseUrl", "bim360"),
                ("CustomerReportUrl", "cer/v1/CustomerReport") })
            {
                config.AppSettings.Settings.Remove(key);
                config.AppSettings.Settings.Add(key, $"http://localhost:{port}/{store}");
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection does nothing once the domain has read its configuration: set the settings in the copy it keeps
            if (system?.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(system) is Configuration kept)
                foreach (KeyValueConfigurationElement setting in config.AppSettings.Settings)
                {
                    kept.AppSettings.Settings.Remove(setting.Key);
                    kept.AppSettings.Settings.Add(setting.Key, setting.Value);
                }
            return server;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
