// Stand-in for IMAGINiT.ViewAndData.ErrorResponse: the base of the service's answers: ok unless an error is set.
namespace IMAGINiT.ViewAndData
{
    public class ErrorResponse
    {
        public ApiError Error { get; set; }

        public bool IsOk() => Error == null;
    }
}
