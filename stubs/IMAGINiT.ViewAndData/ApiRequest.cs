// Stand-in for IMAGINiT.ViewAndData.ApiRequest: one request to the service, relative to the client's address (or a
// full address, as signed upload URLs are).
using RestSharp;

namespace IMAGINiT.ViewAndData
{
    public class ApiRequest
    {
        internal readonly RestRequest Request;

        public ApiRequest(HttpVerb verb) : this("", verb)
        {
        }

        public ApiRequest(string resource, HttpVerb verb)
        {
            Request = new RestRequest(resource, (Method)System.Enum.Parse(typeof(Method), verb.ToString(), true));
        }

        public DataFormat RequestFormat
        {
            set => Request.RequestFormat = value;
        }

        /// <summary>Milliseconds.</summary>
        public int Timeout
        {
            set => Request.Timeout = value;
        }

        public void AddHeader(string name, string value)
        {
            if (name == "Content-Type")
                return; // RestSharp sets it from the body
            Request.AddHeader(name, value);
        }

        public void AddParameter(string name, object value) => Request.AddParameter(name, value?.ToString());

        public void AddParameter(string name, object value, ParameterType type)
        {
            if (type == ParameterType.RequestBody && value is byte[] bytes)
                Request.AddParameter(new BodyParameter("", bytes, name, DataFormat.Binary));
            else if (type == ParameterType.RequestBody)
                Request.AddParameter(new BodyParameter("", value, name));
            else
                Request.AddParameter(name, value?.ToString(), type);
        }

        public void AddBody(object body) => Request.AddJsonBody(body);
    }
}
