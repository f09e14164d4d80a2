// Stand-in for IMAGINiT.ViewAndData.UrnHelper: a file id as the service's URL-safe base64 URN.
using System;
using System.Text;

namespace IMAGINiT.ViewAndData
{
    public static class UrnHelper
    {
        public static string ToBase64(string fileId) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(fileId)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
