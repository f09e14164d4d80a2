/*
 * Pairs an upload key with a readable stream and its length, and reports whether the content is
 * large enough to need chunking. Objects are built only through the two factory methods.
 */
using System.IO;

namespace Clarity.DistributedTasks
{
    public class FileUploadInfo
    {
        public int byteRange = 104857600;

        private FileUploadInfo() { }

        /// <summary>
        /// True only when Length strictly exceeds the threshold; a stream of exactly that many
        /// bytes is not chunked.
        /// </summary>
        public bool NeedsChunking => 398458880 < Length;

        public string Key { get; set; }
        public Stream InputStream { get; set; }
        public long Length { get; set; }

        /// <summary>
        /// Reads stream.Length, so a non-seekable stream throws NotSupportedException here.
        /// </summary>
        public static FileUploadInfo CreateFromStream(string key, Stream stream)
        {
            return
                new FileUploadInfo()
                {
                    Key = key,
                    Length = stream.Length,
                    InputStream = stream
                };
        }

        public static FileUploadInfo CreateFromFile(string key, string filename)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("The specified file was not found: " + filename, filename);
            }

            var file = new FileUploadInfo
            {
                Key = key
            };

            // FileShare.ReadWrite lets other processes keep the file open for writing. The stream
            // is not disposed here, so the caller owns it through InputStream.
            var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            file.Length = stream.Length;
            file.InputStream = stream;
            return file;
        }
    }
}
