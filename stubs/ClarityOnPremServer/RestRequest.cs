// Stand-in for the central server's on-premise services: one request to its REST address (/CentralServerWebServices/REST/...).
using System;
using System.IO;
using System.Text;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClarityOnPremServer
{
    public sealed class RestRequest
    {
        private readonly IOwinContext _context;
        private byte[] _body;

        internal RestRequest(IOwinContext context, string dataFolder)
        {
            _context = context;
            DataFolder = dataFolder;
        }

        public string DataFolder { get; }
        public string Query(string name) => _context.Request.Query[name];
        public string Header(string name) => _context.Request.Headers[name];
        public bool Answered { get; private set; }

        internal bool Match(string[] pattern, string[] segments)
        {
            if (pattern.Length != segments.Length)
                return false;
            for (var i = 0; i < pattern.Length; i++)
            {
                if (!string.Equals(pattern[i], segments[i], StringComparison.OrdinalIgnoreCase))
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
                        _context.Request.Body.CopyTo(ms);
                        _body = ms.ToArray();
                    }
                }
                return _body;
            }
        }

        public JObject JsonBody => Body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(Body));

        /// <summary>A file or folder of the data folder at a '/' separated relative path.</summary>
        public string Local(string relativePath) => Path.Combine(DataFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));

        public void Json(int status, object reply)
        {
            Answered = true;
            var bytes = Encoding.UTF8.GetBytes(reply is string s ? s : JsonConvert.SerializeObject(reply));
            _context.Response.StatusCode = status;
            _context.Response.ContentType = "application/json";
            _context.Response.ContentLength = bytes.Length;
            _context.Response.Write(bytes);
        }
    }
}
