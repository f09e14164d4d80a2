// Message contract of the model server's admin service.
namespace Telsavia.RevitTaskPlugins.AdminService
{
    /// <summary>
    /// The body is wrapped in a single ModelInfoData element, so both members below travel as
    /// children of that element.
    /// </summary>
    [System.ServiceModel.MessageContractAttribute(WrapperName = "ModelInfoData", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class ModelInfoDataRequest
    {
        /// <summary>
        /// Order 0 writes the session token first in the body, ahead of the path.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public ServiceSessionToken sessionToken;

        /// <summary>
        /// Order 1 writes the model's relative path second, after the token.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public string relativeModelPath;
    }
}
