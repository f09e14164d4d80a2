// Stand-in for the cloud stores: an HttpListener that hands each request to the store named by its first path segment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace CloudStoreServer
{
    public sealed class StoreServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, IStore> _stores;

        public int Port { get; }
        public string DataFolder { get; }

        public StoreServer(int port, string dataFolder)
        {
            Port = port;
            DataFolder = Path.GetFullPath(dataFolder);
            _stores = typeof(StoreServer).Assembly.GetTypes()
                .Where(t => typeof(IStore).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .Select(t => (IStore)Activator.CreateInstance(t))
                .ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
            // Listens over plain HTTP on localhost only, whereas the real cloud stores are reached
            // over HTTPS at their public hosts.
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
            // the path as sent: Mono's Url takes an escaped '?' (%3F, as in a version's id) for the start of the query
            var segments = context.Request.RawUrl.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var request = new StoreRequest(context, DataFolder, segments);
            try
            {
                if (segments.Length > 0 && _stores.TryGetValue(segments[0], out var store))
                {
                    Directory.CreateDirectory(Path.Combine(DataFolder, store.Name));
                    store.Handle(request);
                }
                if (!request.Answered)
                    request.Json(404, new { error = "no such route: " + context.Request.HttpMethod + " " + context.Request.RawUrl });
            }
            catch (Exception ex)
            {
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
