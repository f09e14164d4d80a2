// Stand-in for the central server's cloud service: one request, the data folder, the signed-in caller and the replies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClarityCloudServer
{
    public sealed class CloudRequest
    {
        private readonly HttpListenerContext _context;
        private readonly Dictionary<string, string> _args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private byte[] _body;

        internal CloudRequest(HttpListenerContext context, string dataFolder)
        {
            _context = context;
            DataFolder = dataFolder;
        }

        public string DataFolder { get; }
        public string Arg(string name) => _args.TryGetValue(name, out var v) ? v : null;
        public string Query(string name) => _context.Request.QueryString[name];
        public string Header(string name) => _context.Request.Headers[name];
        public string ContentType => _context.Request.ContentType;
        public bool Answered { get; private set; }

        internal bool Match(string[] pattern, string[] segments)
        {
            _args.Clear();
            if (pattern.Length != segments.Length)
                return false;
            for (var i = 0; i < pattern.Length; i++)
            {
                if (pattern[i].StartsWith("{"))
                    _args[pattern[i].Trim('{', '}')] = segments[i];
                else if (!string.Equals(pattern[i], segments[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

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

        public string BodyText => Encoding.UTF8.GetString(Body);

        /// <summary>The JSON body; the clients write camelCase names, so read its values with <see cref="Get"/>.</summary>
        public JObject JsonBody => Body.Length == 0 ? new JObject() : JObject.Parse(BodyText);

        /// <summary>A value of a JSON object by its name in any case (null when missing).</summary>
        public static JToken Get(JObject o, string name) => o?.GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>The task server that calls: any bearer token is taken, and the one that sign-in hands out names the tenant's API key and the server type (Windows or Revit), e.g. "key/Windows".</summary>
        public string Caller => Header("Authorization")?.Substring("Bearer ".Length);

        /// <summary>A file or folder of the data folder at a '/' separated relative path.</summary>
        public string Local(string relativePath) => Path.Combine(DataFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));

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
    }
}
