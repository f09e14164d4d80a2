using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.TaskService;
using Moq;
using TaskActionAPI;
using Xunit;
using Task = Clarity.DistributedTasks.Task;

namespace Clarity.TaskServerCommon.Tests
{
    public class PostTaskActionTests : IDisposable
    {
        private const string OneDriveUpload = "Microsoft OneDrive Upload";
        private readonly string _outputFolder = Path.Combine(Path.GetTempPath(), "pta_" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _taskLog = new List<string>();
        private readonly Mock<IOAuthManager> _oauth = new Mock<IOAuthManager>();
        private string _tokenServer;

        public PostTaskActionTests()
        {
            Directory.CreateDirectory(_outputFolder);
            _oauth.Setup(o => o.GetOAuthTokenForProject("P1", "MicrosoftOffice365"))
                  .Returns(new OAuthToken("graph-token", DateTime.UtcNow.AddHours(1)) { AuthenticatedBy = "pat@firm.example" });
            TaskActionConfig.OAuthManagerFor = server => { _tokenServer = server; return _oauth.Object; };
        }

        public void Dispose()
        {
            Directory.Delete(_outputFolder, true);
        }

        // As the task servers process a finished task's post action (TaskActions.dll is in PostTaskActions beside
        // Clarity.TaskServerCommon.dll): each output file goes up to the OneDrive folder with the project's token
        // of the central server named by its settings.
        [Fact]
        public void OneDriveUploadSendsTheOutputFilesToTheFolder()
        {
            var task = finishedTask(("A101.pdf", "sheet A101"), ("Tower.nwc", "model"));
            using (var graph = new GraphListener())
            {
                var handler = newHandler();
                var action = postAction("Deliverables/Exports");

                Assert.True(handler.CanHandle(action));
                Assert.True(handler.Execute(task, action));

                Assert.False(handler.SendFilesToHost);
                Assert.True(task.ProcessedPostAction);
                Assert.Equal("central.example", _tokenServer);
                var uploads = graph.Requests.Where(r => r.Method == "PUT").ToList();
                Assert.Equal(new[] { "/v1.0/drives/D1/items/F1:/A101.pdf:/content", "/v1.0/drives/D1/items/F1:/Tower.nwc:/content" },
                             uploads.Select(r => r.Url));
                Assert.Equal("sheet A101", uploads[0].Body);
                Assert.All(graph.Requests, r => Assert.Equal("graph-token", r.Authorization.Split(' ')[1]));
            }
        }

        // A folder that OneDrive does not have fails the configuration test: nothing is uploaded, the
        // task keeps the reason, and the post action is left unprocessed for the host.
        [Fact]
        public void OneDriveUploadToAMissingFolderFailsItsConfiguration()
        {
            var task = finishedTask(("A101.pdf", "sheet A101"));
            using (var graph = new GraphListener())
            {
                var handler = newHandler();

                Assert.False(handler.Execute(task, postAction("No/Such/Folder")));

                Assert.False(task.ProcessedPostAction);
                Assert.Contains("The selected OneDrive folder cannot be accessed.", task.ErrorMessage);
                Assert.DoesNotContain(graph.Requests, r => r.Method == "PUT");
                Assert.Contains(_taskLog, m => m.StartsWith("Configuration is incorrect"));
            }
        }

        // A post action of a type that no action of PostTaskActions has is not supported.
        [Fact]
        public void AnUnknownPostActionTypeIsNotSupported()
        {
            Assert.False(new PostTaskActionPlugins(m => { }, null).SupportsAction("DROPBOX UPLOAD"));
        }

        private PostTaskActionHandler newHandler()
        {
            var settings = new Mock<IServerSettings>();
            settings.Setup(s => s.GetServerSettings(It.IsAny<string>(), It.IsAny<bool>()))
                    .Returns((string category, bool logAsError) => category == "SYSTEM"
                        ? new List<SystemSetting> { new SystemSetting("Server Public Name", "central.example") }
                        : new List<SystemSetting>());
            var manager = new Mock<ITaskManager>();
            manager.Setup(m => m.GetDisabledPostTaskActions()).Returns(new List<string>());
            manager.Setup(m => m.GetSettingsMgr()).Returns(settings.Object);
            manager.Setup(m => m.SendTaskLog(It.IsAny<int>(), It.IsAny<TaskEventLogEntry>(), It.IsAny<bool>()))
                   .Callback((int id, TaskEventLogEntry entry, bool once) => _taskLog.Add(entry.Message));

            return new PostTaskActionHandler(manager.Object, new PostTaskActionPlugins(m => { }, null),
                                             SecurityUtils.GetSecuritySettings(null, false), _outputFolder, m => { });
        }

        private static TaskPostAction postAction(string folder)
        {
            return new TaskPostAction(new WebTaskPostAction
            {
                TypeName = OneDriveUpload,
                Parameters = new[] { new WebTaskParameter { Name = "targetFolderPath", Value = folder } }
            });
        }

        private Task finishedTask(params (string name, string content)[] outputs)
        {
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 77, ""TypeName"": ""RevitFileTask"", ""Target"": ""Tower.rvt"",
                ""TargetType"": ""FILE"", ""Server"": ""central"", ""Project"": ""Tower"", ""Scope"": ""File"",
                ""Status"": ""Completed"", ""HasActions"": true,
                ""TaskParameters"": [ { ""Name"": ""Clarity.ProjectExternalId"", ""Value"": ""P1"" } ] }");
            foreach (var (name, content) in outputs)
            {
                var file = Path.Combine(_outputFolder, name);
                File.WriteAllText(file, content);
                task.OutputFiles.Add(file);
            }

            return task;
        }

        // Stands in for the Graph API at the test's MicrosoftGraphApiBaseUrl: knows the one folder
        // Deliverables/Exports (drive D1, item F1) and records every request.
        private sealed class GraphListener : IDisposable
        {
            internal sealed class Request
            {
                public string Method, Url, Authorization, Body;
            }

            private readonly HttpListener _listener = new HttpListener();
            private readonly Thread _thread;
            public List<Request> Requests { get; } = new List<Request>();

            public GraphListener()
            {
                _listener.Prefixes.Add("http://localhost:38471/");
                _listener.Start();
                _thread = new Thread(serve) { IsBackground = true };
                _thread.Start();
            }

            private void serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    var request = new Request
                    {
                        Method = context.Request.HttpMethod,
                        Url = context.Request.RawUrl,
                        Authorization = context.Request.Headers["Authorization"],
                        Body = new StreamReader(context.Request.InputStream).ReadToEnd()
                    };
                    lock (Requests)
                    {
                        Requests.Add(request);
                    }

                    var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                    var reply = request.Method == "GET" && path == "/v1.0/me/drive/root:/Deliverables/Exports"
                        ? (200, @"{ ""id"": ""F1"", ""name"": ""Exports"", ""parentReference"": { ""driveId"": ""D1"" } }")
                        : request.Method == "PUT" && path.StartsWith("/v1.0/drives/D1/items/F1:/")
                            ? (201, @"{ ""id"": ""new"" }")
                            : (404, @"{ ""error"": { ""code"": ""itemNotFound"" } }");
                    context.Response.StatusCode = reply.Item1;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(reply.Item2);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
