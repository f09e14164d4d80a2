// Stand-in for IMAGINiT.ViewAndData.HttpVerb: the HTTP method of a request.
namespace IMAGINiT.ViewAndData
{
    public enum HttpVerb { GET, POST, PUT }
}
