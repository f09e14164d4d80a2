// Stand-in for the central server's on-premise services: one OWIN HttpListener on port 80 of a host name; the hub at
// /CentralAdministrator/signalr, every other request handed to the SOAP operation or REST route that answers it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Owin;

namespace ClarityOnPremServer
{
    public sealed class OnPremServer : IDisposable
    {
        private readonly IDisposable _web;
        private readonly HubMessages _hub;
        private readonly (SoapOperationAttribute op, MethodInfo answer)[] _operations;
        private readonly (RestRouteAttribute route, string[] segments, MethodInfo answer)[] _routes;

        public string Host { get; }
        public string DataFolder { get; }

        /// <summary>Listens on http://host:80/ (the address that the task servers build from a host entry's server name).</summary>
        public OnPremServer(string host, string dataFolder)
        {
            Host = host;
            DataFolder = Directory.CreateDirectory(Path.GetFullPath(dataFolder)).FullName;
            var methods = typeof(OnPremServer).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)).ToList();
            _operations = methods.SelectMany(m => m.GetCustomAttributes<SoapOperationAttribute>().Select(a => (a, m))).ToArray();
            _routes = methods.SelectMany(m => m.GetCustomAttributes<RestRouteAttribute>().Select(a => (a, a.Pattern.Split('/'), m))).ToArray();

            var resolver = new DefaultDependencyResolver();
            resolver.Register(typeof(TaskServerMessaging), () => new TaskServerMessaging(DataFolder));
            _web = WebApp.Start(new StartOptions($"http://{host}:80/") { ServerFactory = "Microsoft.Owin.Host.HttpListener" }, app =>
            {
                app.MapSignalR("/CentralAdministrator/signalr", new HubConfiguration { Resolver = resolver });
                app.Run(answer);
            });
            _hub = new HubMessages(DataFolder, resolver);
        }

        private Task answer(IOwinContext context)
        {
            var path = context.Request.Path.Value ?? "";
            try
            {
                var soapAction = context.Request.Headers["SOAPAction"];
                if (!string.IsNullOrEmpty(soapAction) && context.Request.Method == "POST")
                {
                    var request = new SoapRequest(context, DataFolder, soapAction);
                    var operation = _operations.FirstOrDefault(o => string.Equals(o.op.Service, request.Service, StringComparison.OrdinalIgnoreCase) && o.op.Operation == request.Operation);
                    if (operation.answer == null)
                        request.Fault("no such operation: " + request.Service + " " + request.Operation);
                    else
                        request.Reply(invoke(operation.answer, request));
                    return Task.FromResult(0);
                }

                var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                var rest = new RestRequest(context, DataFolder);
                foreach (var (route, pattern, method) in _routes)
                {
                    if (string.Equals(route.Method, context.Request.Method, StringComparison.OrdinalIgnoreCase) && rest.Match(pattern, segments))
                    {
                        invoke(method, rest);
                        break;
                    }
                }
                if (!rest.Answered)
                    rest.Json(404, new { error = "no such route: " + context.Request.Method + " " + path });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{context.Request.Method} {path}: {ex}");
                context.Response.StatusCode = 500;
                context.Response.Write(ex.Message);
            }
            return Task.FromResult(0);
        }

        private static object invoke(MethodInfo method, object request)
        {
            try
            {
                return method.Invoke(null, new[] { request });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public void Dispose()
        {
            _hub.Dispose();
            _web.Dispose();
        }
    }

    /// <summary>Marks a static method (SoapRequest) as the answer to one operation of one .asmx service; it returns the operation's result (null for none).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class SoapOperationAttribute : Attribute
    {
        /// <param name="service">the service's file name without .asmx, e.g. TaskService</param>
        public SoapOperationAttribute(string service, string operation)
        {
            Service = service;
            Operation = operation;
        }

        public string Service { get; }
        public string Operation { get; }
    }

    /// <summary>Marks a static method (RestRequest) as the answer to one REST route.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RestRouteAttribute : Attribute
    {
        /// <param name="pattern">the path without leading '/'</param>
        public RestRouteAttribute(string method, string pattern)
        {
            Method = method;
            Pattern = pattern;
        }

        public string Method { get; }
        public string Pattern { get; }
    }
}
