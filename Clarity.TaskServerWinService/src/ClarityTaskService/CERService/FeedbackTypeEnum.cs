/*
 * A data contract enum for feedback types; it declares no members.
 */
namespace ClarityTaskService.CERService
{
    [System.Runtime.Serialization.DataContractAttribute(Name = "FeedbackTypeEnum", Namespace = "http://www.sytatra.net/webservices/20090601")]
    public enum FeedbackTypeEnum
    {
    }
}
