// Stand-in for IMAGINiT.ViewAndData's stream helper: the rest of a stream as bytes.
using System.IO;

namespace IMAGINiT.ViewAndData
{
    public static class StreamExtensions
    {
        public static byte[] ReadAllBytes(this Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
