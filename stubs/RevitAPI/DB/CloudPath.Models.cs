// Stand-in for the BIM modeller's API: the cloud models of the session, kept by the document store's stand-in
// (stubs/CloudStoreServer, its bim360 store, at the address of the BIM360ApiBaseUrl setting of the running program, as
// for the store's other clients). The session fetches a cloud model (by its project's and its own GUID) into a local
// copy that it reads, saves that copy back, and saves a model as a new cloud model into a folder of a project
// (the store's cloudmodels/v1 routes; the store names the model's item, GUID and name in the reply's headers).
using System;
using System.Configuration;
using System.IO;
using System.Net;

namespace Autodesk.Revit.DB
{
    internal partial class CloudPath
    {
        // The model's item (its URN) and its name in the store, once the session has reached it.
        internal string Urn { get; private set; }

        internal string Name { get; private set; }

        /// <summary>A local copy of the cloud model, fetched from the store.</summary>
        internal string Fetch()
        {
            var content = send("GET", $"cloudmodels/v1/projects/{Project}/models/{Model}", null, out var headers);
            take(headers);
            var local = Path.Combine(Path.GetTempPath(), "CloudModels", Guid.NewGuid().ToString("N"), Name);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllBytes(local, content);
            return local;
        }

        /// <summary>Saves the local copy over the cloud model.</summary>
        internal void Upload(string local) => send("PUT", $"cloudmodels/v1/projects/{Project}/models/{Model}", local, out _);

        /// <summary>Saves a local model as a new cloud model named name in the folder of the account's project; its cloud path.</summary>
        internal static CloudPath Create(Guid account, Guid project, string folderId, string name, string local)
        {
            send("PUT", $"cloudmodels/v1/accounts/{account}/projects/{project}/folders/{Uri.EscapeDataString(folderId)}/models/{Uri.EscapeDataString(name)}", local, out var headers);
            var path = new CloudPath("US", project, new Guid(headers["X-Model-Guid"])); // the store's hubs are all of the US region
            path.take(headers);
            return path;
        }

        private void take(WebHeaderCollection headers)
        {
            Urn = headers["X-Model-Urn"];
            Name = Uri.UnescapeDataString(headers["X-Model-Name"] ?? "");
        }

        private static byte[] send(string method, string route, string upload, out WebHeaderCollection headers)
        {
            var store = ConfigurationManager.AppSettings["BIM360ApiBaseUrl"];
            if (string.IsNullOrEmpty(store))
            {
                throw new Exceptions.RevitServerUnauthorizedException("This session reaches no cloud (no BIM360ApiBaseUrl setting).");
            }
            var request = (HttpWebRequest)WebRequest.Create(store.TrimEnd('/') + "/" + route);
            request.Method = method;
            // the session's own connection to the store, apart from those that add-ins hold open to it
            request.ConnectionGroupName = "CloudModels." + Guid.NewGuid().ToString("N");
            request.KeepAlive = false;
            try
            {
                if (upload != null)
                {
                    var bytes = File.ReadAllBytes(upload);
                    request.ContentLength = bytes.Length;
                    using (var body = request.GetRequestStream())
                        body.Write(bytes, 0, bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var content = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(content);
                    headers = response.Headers;
                    return content.ToArray();
                }
            }
            catch (WebException ex)
            {
                throw new Exceptions.RevitServerUnauthorizedException($"The cloud model cannot be reached: {method} {route} ({ex.Message})");
            }
        }
    }
}
