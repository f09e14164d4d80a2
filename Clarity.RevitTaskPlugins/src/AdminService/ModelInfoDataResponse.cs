// Message contract of the model server's admin service.
namespace Telsavia.RevitTaskPlugins.AdminService
{
    /// <summary>
    /// Wrapped like the request: the reply's members arrive inside a single ModelInfoDataResponse
    /// element.
    /// </summary>
    [System.ServiceModel.MessageContractAttribute(WrapperName = "ModelInfoDataResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class ModelInfoDataResponse
    {
        /// <summary>
        /// The model's information, read first (Order 0) from the body.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public ModelInfoData ModelInfoDataResult;

        /// <summary>
        /// The admin fault comes second (Order 1), as an ordinary body member beside the result.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public AdminFault adminFault;
    }
}
