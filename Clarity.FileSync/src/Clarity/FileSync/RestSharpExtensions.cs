/*
 * Adds a byte array extension that writes the bytes to a file path.
 */
using RestSharp.Serializers;
using System.IO;

namespace Clarity.FileSync
{
    internal static class RestSharpExtensions
    {
        public static void SaveAs(this byte[] input, string path)
        {
            File.WriteAllBytes(path, input);
        }
    }
}
