// Stand-in for the central server's on-premise services: the SignalR hub that the task servers connect to
// (/CentralAdministrator/signalr, hub TaskServerMessaging); what they send is kept in hub/received.log.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using Newtonsoft.Json.Linq;

namespace ClarityOnPremServer
{
    [HubName("TaskServerMessaging")]
    public class TaskServerMessaging : Hub
    {
        private static readonly object _lock = new object();
        private readonly string _dataFolder;

        public TaskServerMessaging(string dataFolder)
        {
            _dataFolder = dataFolder;
        }

        // A task server's greeting: answered with the server's own greeting; the task server is then listed in hub/taskservers.
        public void InitialHello(string taskServer)
        {
            received("InitialHello", taskServer);
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_dataFolder, "hub", "taskservers")).FullName, Context.ConnectionId), taskServer);
            Clients.Caller.InitialHello(Context.Request.Url.Host);
        }

        public void MessagingOk(string taskServer) => received("MessagingOk", taskServer);
        public void UpgradeProcessorReceived(string taskServer) => received("UpgradeProcessorReceived", taskServer);
        public void GlobalConfigurationChangeReceived(string taskServer) => received("GlobalConfigurationChangeReceived", taskServer);
        public void SendDiagnosticsReceived(string taskServer, int taskId) => received("SendDiagnosticsReceived", taskServer + "\t" + taskId);
        public void KillTaskReceived(string taskServer, int taskId) => received("KillTaskReceived", taskServer + "\t" + taskId);

        public override Task OnDisconnected(bool stopCalled)
        {
            File.Delete(Path.Combine(_dataFolder, "hub", "taskservers", Context.ConnectionId));
            return base.OnDisconnected(stopCalled);
        }

        private void received(string message, string text)
        {
            lock (_lock)
                File.AppendAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_dataFolder, "hub")).FullName, "received.log"),
                    DateTime.UtcNow.ToString("u") + "\t" + message + "\t" + text + Environment.NewLine);
        }
    }

    /// <summary>
    /// The messages that a user's action on the central server sends to the task servers: each file hub/outbox/&lt;name&gt;.json,
    /// { "Method": "KillTask2", "Arguments": [ 12, 0, "MACHINE\\ClarityWindowsTaskServer" ] }, is sent to every connected
    /// task server once one has greeted the hub, then moved to hub/sent.
    /// </summary>
    internal sealed class HubMessages : IDisposable
    {
        private readonly string _outbox;
        private readonly string _sent;
        private readonly string _taskServers;
        private readonly IHubContext _hub;
        private readonly Timer _timer;

        public HubMessages(string dataFolder, IDependencyResolver resolver)
        {
            _outbox = Directory.CreateDirectory(Path.Combine(dataFolder, "hub", "outbox")).FullName;
            _sent = Path.Combine(dataFolder, "hub", "sent");
            _taskServers = Path.Combine(dataFolder, "hub", "taskservers");
            _hub = resolver.Resolve<IConnectionManager>().GetHubContext<TaskServerMessaging>();
            _timer = new Timer(_ => send(), null, 250, 250);
        }

        private void send()
        {
            if (!Directory.Exists(_taskServers) || !Directory.EnumerateFiles(_taskServers).Any())
                return;
            foreach (var file in Directory.GetFiles(_outbox, "*.json").OrderBy(f => f))
            {
                try
                {
                    var message = JObject.Parse(File.ReadAllText(file));
                    var arguments = (message["Arguments"] as JArray ?? new JArray()).Select(a => a is JValue v ? v.Value : a).ToArray();
                    ((IClientProxy)_hub.Clients.All).Invoke((string)message["Method"], arguments).Wait();
                    Directory.CreateDirectory(_sent);
                    File.Move(file, Path.Combine(_sent, Path.GetFileName(file)));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"hub message {file}: {ex.Message}");
                }
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
