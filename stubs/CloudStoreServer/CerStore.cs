// Stand-in for the customer error report service: its report API (POST v1/CustomerReport, the report as JSON) and its
// web service (POST Software/CustomerErrorReporting.asmx, SendDiagnostics in a SOAP envelope). Each report received
// lands in a folder of its own, <data>/cer/<AppName>/<time received> <SenderEmail>/: report.json (the report's fields)
// and the file it uploads, under its UploadFileName.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    public sealed class CerStore : IStore
    {
        public string Name => "cer";

        public void Handle(StoreRequest request)
        {
            if (request.Method != "POST")
                return;
            var soap = request.Route.Equals("Software/CustomerErrorReporting.asmx", StringComparison.OrdinalIgnoreCase);
            if (!soap && request.Route != "v1/CustomerReport")
                return;

            var report = soap ? fromEnvelope(request.Body) : request.JsonBody;
            var folder = request.Local($"{part(report, "AppName")}/{DateTime.Now:yyyyMMdd-HHmmss-fffffff} {part(report, "SenderEmail")}");
            Directory.CreateDirectory(folder);
            var file = (string)report["UploadFileName"];
            var content = (string)report["UploadedFile"];
            if (!string.IsNullOrEmpty(file) && !string.IsNullOrEmpty(content))
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(file)), Convert.FromBase64String(content));
            report.Remove("UploadedFile");
            File.WriteAllText(Path.Combine(folder, "report.json"), report.ToString());

            if (soap)
                request.Bytes(200, Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body/></s:Envelope>"), "text/xml; charset=utf-8");
            else
                request.Json(200, new { report = request.Relative(folder) });
        }

        // The fields of the SendDiagnostics element of a SOAP request: text, or the strings of an array.
        private static JObject fromEnvelope(byte[] body)
        {
            var call = XDocument.Load(new MemoryStream(body)).Descendants().First(e => e.Name.LocalName == "SendDiagnostics");
            return new JObject(call.Elements().Select(e => new JProperty(e.Name.LocalName,
                e.HasElements ? (JToken)new JArray(e.Elements().Select(i => i.Value)) : e.Value)));
        }

        // A field of the report as a folder name.
        private static string part(JObject report, string field)
        {
            var value = (string)report[field];
            return string.IsNullOrWhiteSpace(value) ? "unknown" : string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        }
    }
}
