// Stand-in for the cloud stores: one request, the store's folder, and the replies.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    public sealed class StoreRequest
    {
        private readonly HttpListenerContext _context;
        private byte[] _body;

        internal StoreRequest(HttpListenerContext context, string dataFolder, string[] segments)
        {
            _context = context;
            StoreFolder = segments.Length > 0 ? Path.Combine(dataFolder, segments[0]) : dataFolder;
            Route = string.Join("/", segments.Skip(1).Select(Uri.UnescapeDataString));
        }

        public string Method => _context.Request.HttpMethod;

        /// <summary>The path after the store's name, unescaped, without leading or trailing '/'.</summary>
        public string Route { get; }

        /// <summary>The path after the store's name as sent (escaped), for routes whose segments hold '/' or ':'.</summary>
        public string RawRoute => string.Join("/", _context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Skip(1));

        public string StoreFolder { get; }
        public string Query(string name) => _context.Request.QueryString[name];
        public string Header(string name) => _context.Request.Headers[name];
        public bool Answered { get; private set; }

        public byte[] Body
        {
            get
            {
                if (_body == null)
                {
                    using (var ms = new MemoryStream())
                    {
                        _context.Request.InputStream.CopyTo(ms);
                        _body = ms.ToArray();
                    }
                }
                return _body;
            }
        }

        public JObject JsonBody => Body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(Body));

        /// <summary>The folder or file of the store at a path relative to its folder ('/' separated).</summary>
        public string Local(string relativePath)
        {
            var full = Path.GetFullPath(Path.Combine(StoreFolder, (relativePath ?? "").TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(StoreFolder, StringComparison.Ordinal))
                throw new ArgumentException("outside the store: " + relativePath);
            return full;
        }

        /// <summary>The path of a local folder or file relative to the store's folder, '/' separated.</summary>
        public string Relative(string localPath) => localPath.Length <= StoreFolder.Length ? "" : localPath.Substring(StoreFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');

        public void Json(int status, object reply) => Bytes(status, Encoding.UTF8.GetBytes(reply is string s ? s : JsonConvert.SerializeObject(reply)), "application/json");

        public void Bytes(int status, byte[] content, string contentType = "application/octet-stream")
        {
            Answered = true;
            _context.Response.StatusCode = status;
            _context.Response.ContentType = contentType;
            _context.Response.ContentLength64 = content.Length;
            _context.Response.OutputStream.Write(content, 0, content.Length);
            _context.Response.Close();
        }

        /// <summary>A stable id for a store path: the hex of its UTF-8 bytes ("" for the store's root).</summary>
        public static string IdOf(string relativePath) => string.Concat(Encoding.UTF8.GetBytes(relativePath ?? "").Select(b => b.ToString("x2")));

        /// <summary>The store path of an id made by <see cref="IdOf"/>.</summary>
        public static string PathOf(string id) => Encoding.UTF8.GetString(Enumerable.Range(0, (id ?? "").Length / 2).Select(i => Convert.ToByte(id.Substring(2 * i, 2), 16)).ToArray());
    }
}
