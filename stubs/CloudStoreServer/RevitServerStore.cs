// Stand-in for a model server of the BIM modeller (Revit Server): its administration REST service, and the models
// that the modeller's stand-in copies from it.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// The server's projects folder: folders as folders, each model an .rvt file. Under AdminRESTService.svc/, a path
    /// is the folders and model names joined by '|' (or '/', '\'): &lt;folder&gt;/Contents (its folders and models),
    /// &lt;model&gt;/modelInfo, and &lt;model&gt;/Model, the model itself, which the modeller's stand-in copies. The service's
    /// release is in its address (RevitServerAdminRESTService&lt;release&gt;): one store per release the modeller has.
    /// </summary>
    public abstract class RevitServerStore : IStore
    {
        private readonly string _release;

        protected RevitServerStore(string release)
        {
            _release = release;
        }

        public string Name => "RevitServerAdminRESTService" + _release;

        public void Handle(StoreRequest request)
        {
            var route = request.Route;
            if (request.Method != "GET" || !route.StartsWith("AdminRESTService.svc/"))
                return;
            var rest = route.Substring("AdminRESTService.svc/".Length);
            var at = rest.LastIndexOf('/');
            if (at < 0)
                return;
            var path = string.Join("/", rest.Substring(0, at).Split('|', '/', '\\').Where(p => p.Length > 0));
            var local = request.Local(path);
            switch (rest.Substring(at + 1))
            {
                case "Contents" when Directory.Exists(local):
                    request.Json(200, new JObject
                    {
                        ["Path"] = path.Replace('/', '\\'),
                        ["Folders"] = new JArray(Directory.GetDirectories(local).OrderBy(d => d, StringComparer.Ordinal).Select(d => new JObject { ["Name"] = Path.GetFileName(d) })),
                        ["Models"] = new JArray(Directory.GetFiles(local, "*.rvt").OrderBy(f => f, StringComparer.Ordinal).Select(f => new JObject
                            { ["Name"] = Path.GetFileName(f), ["ModelSize"] = new FileInfo(f).Length })),
                    });
                    break;
                case "modelInfo" when File.Exists(local):
                    request.Json(200, new JObject
                    {
                        ["Path"] = path.Replace('/', '\\'),
                        ["ModelGUID"] = new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(path))).ToString(),
                        ["DateModified"] = "/Date(" + (long)(File.GetLastWriteTimeUtc(local) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds + ")/",
                        ["LastModifiedBy"] = Environment.UserName,
                        ["ModelSize"] = new FileInfo(local).Length,
                    });
                    break;
                case "Model" when File.Exists(local):
                    request.Bytes(200, File.ReadAllBytes(local));
                    break;
            }
        }
    }

    /// <summary>The model server of the modeller stand-in's release.</summary>
    public class RevitServer2026Store : RevitServerStore
    {
        public RevitServer2026Store() : base("2026")
        {
        }
    }
}
