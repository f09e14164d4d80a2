/*
 * An unwrapped message contract for the SendDiagnostics response, with no members.
 */
namespace ClarityTaskService.CERService
{
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public class SendDiagnosticsResponse
    {
    }
}
