// Stand-in for the cloud stores: one request, the store's folder, and the replies.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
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

        /// <summary>The first file part of a multipart/form-data body: its file name and content; null when it has none.</summary>
        public Tuple<string, byte[]> FormFile()
        {
            var type = Header("Content-Type") ?? "";
            var at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                return null;
            var bytes = Encoding.GetEncoding(28591); // one char per byte
            foreach (var part in bytes.GetString(Body).Split(new[] { "--" + type.Substring(at + 9).Split(';')[0].Trim('"') }, StringSplitOptions.None))
            {
                var end = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var name = end < 0 ? null : System.Text.RegularExpressions.Regex.Match(part.Substring(0, end), "filename=\"?([^\";\r\n]*)");
                if (name == null || !name.Success)
                    continue;
                var content = part.Substring(end + 4);
                return Tuple.Create(Encoding.UTF8.GetString(bytes.GetBytes(name.Groups[1].Value)), bytes.GetBytes(content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content));
            }
            return null;
        }

        /// <summary>The value of the plain (not file) field named name of a multipart/form-data body; null when it has none.</summary>
        public string FormField(string name)
        {
            var type = Header("Content-Type") ?? "";
            var at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            var bytes = Encoding.GetEncoding(28591); // one char per byte
            var field = at < 0 ? null : bytes.GetString(Body).Split(new[] { "--" + type.Substring(at + 9).Split(';')[0].Trim('"') }, StringSplitOptions.None)
                .FirstOrDefault(p => p.IndexOf("\r\n\r\n", StringComparison.Ordinal) > 0 && !p.Substring(0, p.IndexOf("\r\n\r\n", StringComparison.Ordinal)).Contains("filename=")
                    && System.Text.RegularExpressions.Regex.IsMatch(p.Substring(0, p.IndexOf("\r\n\r\n", StringComparison.Ordinal)), "name=\"?" + System.Text.RegularExpressions.Regex.Escape(name) + "(\"|;|\r|$)"));
            if (field == null)
                return null;
            var value = field.Substring(field.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
            return Encoding.UTF8.GetString(bytes.GetBytes(value.EndsWith("\r\n") ? value.Substring(0, value.Length - 2) : value));
        }

        /// <summary>The folder or file of the store at a path relative to its folder ('/' separated).</summary>
        public string Local(string relativePath) => Path.GetFullPath(Path.Combine(StoreFolder, (relativePath ?? "").TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));

        /// <summary>The path of a local folder or file relative to the store's folder, '/' separated.</summary>
        public string Relative(string localPath) => localPath.Length <= StoreFolder.Length ? "" : localPath.Substring(StoreFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');

        /// <summary>Adds a header to the reply (before Json or Bytes sends it).</summary>
        public void ReplyHeader(string name, string value) => _context.Response.AddHeader(name, value);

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

        /// <summary>A stable number for a store path: FNV-1a of its UTF-8 bytes, kept to 53 bits so that every JSON reader keeps it whole.</summary>
        public static long NumberOf(string path)
        {
            ulong hash = 14695981039346656037;
            foreach (var b in Encoding.UTF8.GetBytes(path))
                hash = (hash ^ b) * 1099511628211;
            return (long)(hash & 0x1FFFFFFFFFFFFF) | 1;
        }

        /// <summary>A stable GUID for a store path (its UTF-8 MD5), for the ids that a store gives as GUIDs.</summary>
        public static string GuidOf(string relativePath) => new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(relativePath ?? ""))).ToString();

        /// <summary>A file's version: the seconds of its last change, so a newer content has a higher one.</summary>
        public static long VersionOf(string file) => (long)(File.GetLastWriteTimeUtc(file) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        /// <summary>The SHA-1 of a file, in lower-case hex.</summary>
        public static string Sha1(string file) => string.Concat(SHA1.Create().ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));

        /// <summary>The store path of an id made by <see cref="IdOf"/>.</summary>
        public static string PathOf(string id) => Encoding.UTF8.GetString(Enumerable.Range(0, (id ?? "").Length / 2).Select(i => Convert.ToByte(id.Substring(2 * i, 2), 16)).ToArray());
    }
}
