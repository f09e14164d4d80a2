// Stand-in for the central server's cloud service: an HttpListener that hands each request to the method whose CloudRoute matches it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace ClarityCloudServer
{
    public sealed class CloudServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly (CloudRouteAttribute route, string[] segments, MethodInfo answer)[] _routes;

        public int Port { get; }
        public string DataFolder { get; }

        public CloudServer(int port, string dataFolder)
        {
            Port = port;
            DataFolder = Directory.CreateDirectory(Path.GetFullPath(dataFolder)).FullName;
            // every static method with a CloudRoute, in any file of this assembly; routes with more fixed segments first
            _routes = typeof(CloudServer).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .SelectMany(m => m.GetCustomAttributes<CloudRouteAttribute>().Select(a => (a, a.Pattern.Split('/'), m)))
                .OrderByDescending(r => r.Item2.Count(s => !s.StartsWith("{")))
                .ToArray();
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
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
                ThreadPool.QueueUserWorkItem(_ => answer(context));
            }
        }

        private void answer(HttpListenerContext context)
        {
            var segments = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            var request = new CloudRequest(context, DataFolder);
            try
            {
                foreach (var (route, pattern, method) in _routes)
                {
                    if (!string.Equals(route.Method, context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase) || !request.Match(pattern, segments))
                        continue;
                    method.Invoke(null, new object[] { request });
                    break;
                }
                if (!request.Answered)
                    request.Json(404, new { error = "no such route: " + context.Request.HttpMethod + " " + context.Request.RawUrl });
            }
            catch (Exception ex)
            {
                ex = (ex as TargetInvocationException)?.InnerException ?? ex;
                Console.Error.WriteLine($"{context.Request.HttpMethod} {context.Request.RawUrl}: {ex}");
                if (!request.Answered)
                    request.Json(500, new { error = ex.Message });
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
