// Stand-in for IMAGINiT.ViewAndData.ApiHeader: one header of a response.
namespace IMAGINiT.ViewAndData
{
    public class ApiHeader
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
