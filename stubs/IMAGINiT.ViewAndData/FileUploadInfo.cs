// Stand-in for IMAGINiT.ViewAndData.FileUploadInfo: a file to upload: its object key, its bytes, and the parts
// it is sent in when it is larger than one part.
using System.IO;

namespace IMAGINiT.ViewAndData
{
    public class FileUploadInfo
    {
        public const int ChunkSize = 5 * 1024 * 1024;

        public string Key { get; set; }
        public Stream InputStream { get; set; }
        public long Length { get; set; }
        public bool NeedsChunking => Length > ChunkSize;
        public int ChunksCount => (int)((Length + ChunkSize - 1) / ChunkSize);

        public static FileUploadInfo CreateFromFile(string key, string path)
        {
            var stream = File.OpenRead(path);
            return new FileUploadInfo { Key = key, InputStream = stream, Length = stream.Length };
        }
    }
}
