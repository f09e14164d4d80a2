/*
 * A string list that the service's data contract serializer writes as ArrayOfString with one
 * string element per item.
 */
namespace ClarityTaskService.CERService
{
    [System.Runtime.Serialization.CollectionDataContractAttribute(Name = "ArrayOfString", Namespace = "http://www.sytatra.net/webservices/20090601", ItemName = "string")]
    public class ArrayOfString : System.Collections.Generic.List<string>
    {
    }
}
