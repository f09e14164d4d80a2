// Stand-in for the central server's on-premise services: one SOAP 1.1 call (document/literal, wrapped, as an .asmx
// web service takes it), its arguments, the data folder, and the reply in the operation's namespace.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Owin;

namespace ClarityOnPremServer
{
    public sealed class SoapRequest
    {
        private static readonly XNamespace _soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly IOwinContext _context;

        internal SoapRequest(IOwinContext context, string dataFolder, string soapAction)
        {
            _context = context;
            DataFolder = dataFolder;
            Service = Path.GetFileNameWithoutExtension(context.Request.Path.Value ?? "");
            // the action is <namespace>/<operation>
            var action = soapAction.Trim('"');
            Namespace = action.Substring(0, action.LastIndexOf('/'));
            Operation = action.Substring(action.LastIndexOf('/') + 1);
            var envelope = XDocument.Load(context.Request.Body).Root;
            Body = envelope.Element(_soap + "Body")?.Elements().FirstOrDefault() ?? new XElement(Operation);
        }

        public string DataFolder { get; }

        /// <summary>The host name that the caller reached the server at.</summary>
        public string Host => _context.Request.Uri.Host;
        public string Service { get; }
        public string Operation { get; }
        public XNamespace Namespace { get; }

        /// <summary>The operation's wrapper element, whose children are its arguments.</summary>
        public XElement Body { get; }

        /// <summary>An argument's element (null when not sent).</summary>
        public XElement ArgElement(string name) => Body.Elements().FirstOrDefault(e => e.Name.LocalName == name);

        /// <summary>An argument's text (null when not sent or nil).</summary>
        public string Arg(string name)
        {
            var e = ArgElement(name);
            return e == null || (string)e.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance")) == "true" ? null : e.Value;
        }

        public int IntArg(string name) => int.Parse(Arg(name), CultureInfo.InvariantCulture);

        /// <summary>The items of an array argument.</summary>
        public IEnumerable<XElement> ListArg(string name) => ArgElement(name)?.Elements() ?? Enumerable.Empty<XElement>();

        /// <summary>A file or folder of the data folder at a '/' separated relative path.</summary>
        public string Local(string relativePath) => Path.Combine(DataFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// Answers the operation: &lt;OperationResponse&gt; with &lt;OperationResult&gt; holding the result (none when null): a
        /// text, number, flag or date; an element (its children become the result's); a list of elements or of values
        /// (each value an item named after its type, string or int). Every element is put in the operation's namespace.
        /// </summary>
        internal void Reply(object result)
        {
            var response = new XElement(Namespace + (Operation + "Response"));
            if (result != null)
                response.Add(toXml(Operation + "Result", result));
            write(200, response);
        }

        internal void Fault(string message)
        {
            write(500, new XElement(_soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", message)));
        }

        private XElement toXml(string name, object value)
        {
            var element = new XElement(Namespace + name);
            switch (value)
            {
                case XElement e:
                    element.Add(e.Attributes(), e.Nodes().Select(n => n is XElement c ? inNamespace(c) : n));
                    break;
                case string s:
                    element.Value = s;
                    break;
                case IEnumerable list:
                    foreach (var item in list)
                        element.Add(item is XElement x ? inNamespace(x) : toXml(item is string ? "string" : item is int ? "int" : item.GetType().Name, item));
                    break;
                default:
                    element.Value = text(value);
                    break;
            }
            return element;
        }

        private XElement inNamespace(XElement e)
        {
            return new XElement(Namespace + e.Name.LocalName, e.Attributes().Where(a => !a.IsNamespaceDeclaration), e.Nodes().Select(n => n is XElement c ? inNamespace(c) : n));
        }

        private static string text(object value)
        {
            switch (value)
            {
                case bool b: return XmlConvert.ToString(b);
                case DateTime d: return XmlConvert.ToString(d, XmlDateTimeSerializationMode.RoundtripKind);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        private void write(int status, XElement body)
        {
            var envelope = new XElement(_soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", _soap.NamespaceName), new XElement(_soap + "Body", body));
            var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
            _context.Response.StatusCode = status;
            _context.Response.ContentType = "text/xml; charset=utf-8";
            _context.Response.ContentLength = bytes.Length;
            _context.Response.Write(bytes);
        }
    }
}
