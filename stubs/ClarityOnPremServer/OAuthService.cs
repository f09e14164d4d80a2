// Stand-in for the central server's on-premise services: the OAuth tokens that the server keeps for its services
// (OAuthService.asmx): oauth/<type>.xml, or a project's own, projects/<id>/oauth/<type>.xml, e.g.
// <WebOAuthToken><AccessToken>...</AccessToken><AuthenticatedBy>pat@firm.example</AuthenticatedBy><ExpireDate>2030-01-01T00:00:00Z</ExpireDate></WebOAuthToken>
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ClarityOnPremServer
{
    public static class OAuthService
    {
        [SoapOperation("OAuthService", "GetOAuthToken")]
        [SoapOperation("OAuthService", "GetOAuthTokenForProject")]
        internal static object GetToken(SoapRequest r)
        {
            var file = tokenFile(r);
            // the client reads the token's members in their order by name
            return File.Exists(file) ? new XElement("WebOAuthToken", XElement.Load(file).Elements().OrderBy(e => e.Name.LocalName, StringComparer.Ordinal)) : null;
        }

        // A refresh gives the token a new access token, valid for an hour.
        [SoapOperation("OAuthService", "RefreshOAuthToken")]
        [SoapOperation("OAuthService", "RefreshOAuthTokenForProject")]
        internal static object Refresh(SoapRequest r)
        {
            var file = tokenFile(r);
            if (!File.Exists(file))
                return false;
            var token = XElement.Load(file);
            token.SetElementValue("AccessToken", Guid.NewGuid().ToString("N"));
            token.SetElementValue("ExpireDate", XmlConvert.ToString(DateTime.UtcNow.AddHours(1), XmlDateTimeSerializationMode.Utc));
            token.Save(file);
            return true;
        }

        private static string tokenFile(SoapRequest r)
        {
            var project = r.Arg("projectId");
            var own = string.IsNullOrEmpty(project) ? null : r.Local("projects/" + project + "/oauth/" + r.Arg("oAuthType") + ".xml");
            return own != null && File.Exists(own) ? own : r.Local("oauth/" + r.Arg("oAuthType") + ".xml");
        }
    }
}
