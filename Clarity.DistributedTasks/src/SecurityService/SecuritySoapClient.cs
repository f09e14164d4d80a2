/*
 * Defines the SOAP message contracts of the Security service and a client whose one operation
 * sends a user name, password and machine name and returns the sign-in result string. The
 * ClaritySignIn contracts are wrapped in elements named after the operation, with body members
 * serialized in the Order given. The other operations' contracts have no members. The client
 * forwards the binding and address to the generic SoapClient base and calls the service through
 * its Channel.
 */
namespace Clarity.DistributedTasks.SecurityService
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    [MessageContract(WrapperName = "ClaritySignIn", WrapperNamespace = "http://www.taskplatform.example/Security", IsWrapped = true)]
    public class ClaritySignInRequest
    {
        /// <summary>
        /// Order fixes the element sequence in the body as userName, then password, then
        /// machineName. Changing it or the member names changes the wire format the service must
        /// accept.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/Security", Order = 0)]
        public string userName;

        [MessageBodyMember(Namespace = "http://www.taskplatform.example/Security", Order = 1)]
        public string password;

        [MessageBodyMember(Namespace = "http://www.taskplatform.example/Security", Order = 2)]
        public string machineName;
    }

    [MessageContract(WrapperName = "ClaritySignInResponse", WrapperNamespace = "http://www.taskplatform.example/Security", IsWrapped = true)]
    public class ClaritySignInResponse
    {
        /// <summary>
        /// The field name must match the result element the service returns. An element under
        /// another name would leave this field null.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/Security", Order = 0)]
        public string ClaritySignInResult;
    }

    // Operations of the contract that no caller uses: their messages carry nothing yet.
    [MessageContract(WrapperName = "AuthenticateClarityUser", WrapperNamespace = "http://www.taskplatform.example/Security", IsWrapped = true)]
    public class AuthenticateClarityUserRequest { }

    [MessageContract(WrapperName = "AuthenticateClarityUserResponse", WrapperNamespace = "http://www.taskplatform.example/Security", IsWrapped = true)]
    public class AuthenticateClarityUserResponse { }

    [MessageContract(WrapperName = "ResetPassword", WrapperNamespace = "http://www.taskplatform.example/Security", IsWrapped = true)]
    public class ResetPasswordRequest { }

    [MessageContract(WrapperName = "ResetPasswordResponse", WrapperNamespace = "http://www.taskplatform.example/Security", IsWrapped = true)]
    public class ResetPasswordResponse { }

    internal class SecuritySoapClient : Helpers.SoapClient<SecuritySoap>
    {
        public SecuritySoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <returns>the session token, empty when the credentials are refused</returns>
        public string ClaritySignIn(string userName, string password, string machineName)
        {
            // Builds the wrapped request and unwraps ClaritySignInResult from the response. A
            // fault from the service surfaces as an exception from the WCF channel rather than as
            // an empty string.
            return Channel.ClaritySignIn(new ClaritySignInRequest { userName = userName, password = password, machineName = machineName }).ClaritySignInResult;
        }
    }
}
