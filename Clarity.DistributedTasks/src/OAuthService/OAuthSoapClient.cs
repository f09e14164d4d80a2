/*
 * Defines the data contract for an OAuth token and the wrapped SOAP messages for four operations:
 * get a token, get one for a project, and refresh either. The client builds each request from its
 * arguments, sends it through the SoapClient base, which clears the caller's synchronization
 * context, and returns the single result member of the reply.
 */
namespace Clarity.DistributedTasks.OAuthService
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// Serialized by DataContractSerializer; members without Order are written alphabetically, so
    /// renaming a property changes both its element name and its position.
    /// </summary>
    [DataContract(Namespace = "http://www.taskplatform.example/OAuthService")]
    public class WebOAuthToken
    {
        [DataMember]
        public string AccessToken { get; set; }
        [DataMember]
        public string RefreshToken { get; set; }
        [DataMember]
        public string Additional { get; set; }
        /// <summary>
        /// Nullable, so a reply with no expiry gives null rather than DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? ExpireDate { get; set; }
        [DataMember]
        public string AuthenticatedBy { get; set; }
    }

    /// <summary>
    /// WrapperName and the body members' Order fix the element names and their sequence:
    /// serviceToken first, then oAuthType.
    /// </summary>
    [MessageContract(WrapperName = "GetOAuthToken", WrapperNamespace = "http://www.taskplatform.example/OAuthService", IsWrapped = true)]
    public class GetOAuthTokenRequest
    {
        /// <summary>
        /// The token from a sign-in on the same server, sent as plain body text.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 0)]
        public string serviceToken;

        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 1)]
        public string oAuthType;
    }

    /// <summary>
    /// The reply's single member holds the token, which may be absent; OAuthManager turns null into
    /// a null OAuthToken.
    /// </summary>
    [MessageContract(WrapperName = "GetOAuthTokenResponse", WrapperNamespace = "http://www.taskplatform.example/OAuthService", IsWrapped = true)]
    public class GetOAuthTokenResponse
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 0)]
        public WebOAuthToken GetOAuthTokenResult;
    }

    /// <summary>
    /// Same as GetOAuthTokenRequest, with projectId placed between the token and the type to match
    /// Order 0 to 2.
    /// </summary>
    [MessageContract(WrapperName = "GetOAuthTokenForProject", WrapperNamespace = "http://www.taskplatform.example/OAuthService", IsWrapped = true)]
    public class GetOAuthTokenForProjectRequest
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 0)]
        public string serviceToken;

        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 1)]
        public string projectId;

        /// <summary>
        /// oAuthType comes last in both project requests.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 2)]
        public string oAuthType;
    }

    [MessageContract(WrapperName = "GetOAuthTokenForProjectResponse", WrapperNamespace = "http://www.taskplatform.example/OAuthService", IsWrapped = true)]
    public class GetOAuthTokenForProjectResponse
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 0)]
        public WebOAuthToken GetOAuthTokenForProjectResult;
    }

    /// <summary>
    /// Refresh requests mirror the get requests, but their replies carry only a boolean.
    /// </summary>
    [MessageContract(WrapperName = "RefreshOAuthToken", WrapperNamespace = "http://www.taskplatform.example/OAuthService", IsWrapped = true)]
    public class RefreshOAuthTokenRequest
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 0)]
        public string serviceToken;

        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 1)]
        public string oAuthType;
    }

    [MessageContract(WrapperName = "RefreshOAuthTokenResponse", WrapperNamespace = "http://www.taskplatform.example/OAuthService", IsWrapped = true)]
    public class RefreshOAuthTokenResponse
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 0)]
        public bool RefreshOAuthTokenResult;
    }

    [MessageContract(WrapperName = "RefreshOAuthTokenForProject", WrapperNamespace = "http://www.taskplatform.example/OAuthService", IsWrapped = true)]
    public class RefreshOAuthTokenForProjectRequest
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 0)]
        public string serviceToken;

        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 1)]
        public string projectId;

        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 2)]
        public string oAuthType;
    }

    /// <summary>
    /// The member name becomes the element name that is read from the reply.
    /// </summary>
    [MessageContract(WrapperName = "RefreshOAuthTokenForProjectResponse", WrapperNamespace = "http://www.taskplatform.example/OAuthService", IsWrapped = true)]
    public class RefreshOAuthTokenForProjectResponse
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/OAuthService", Order = 0)]
        public bool RefreshOAuthTokenForProjectResult;
    }

    /// <summary>
    /// Each method wraps its arguments, calls Channel and unwraps the result member; no retry or
    /// error mapping is done here, so exceptions from WCF reach the caller.
    /// </summary>
    internal class OAuthSoapClient : Helpers.SoapClient<OAuthSoap>
    {
        public OAuthSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Returns the reply's token, which may be null.
        /// </summary>
        public WebOAuthToken GetOAuthToken(string serviceToken, string oAuthType)
        {
            return Channel.GetOAuthToken(new GetOAuthTokenRequest { serviceToken = serviceToken, oAuthType = oAuthType }).GetOAuthTokenResult;
        }

        /// <summary>
        /// Sends projectId between the token and the type, as the request's Order requires.
        /// </summary>
        public WebOAuthToken GetOAuthTokenForProject(string serviceToken, string projectId, string oAuthType)
        {
            return Channel.GetOAuthTokenForProject(new GetOAuthTokenForProjectRequest { serviceToken = serviceToken, projectId = projectId, oAuthType = oAuthType }).GetOAuthTokenForProjectResult;
        }

        /// <summary>
        /// Returns the service's boolean unchanged; what false means is decided by the service.
        /// </summary>
        public bool RefreshOAuthToken(string serviceToken, string oAuthType)
        {
            return Channel.RefreshOAuthToken(new RefreshOAuthTokenRequest { serviceToken = serviceToken, oAuthType = oAuthType }).RefreshOAuthTokenResult;
        }

        public bool RefreshOAuthTokenForProject(string serviceToken, string projectId, string oAuthType)
        {
            return Channel.RefreshOAuthTokenForProject(new RefreshOAuthTokenForProjectRequest { serviceToken = serviceToken, projectId = projectId, oAuthType = oAuthType }).RefreshOAuthTokenForProjectResult;
        }
    }
}
