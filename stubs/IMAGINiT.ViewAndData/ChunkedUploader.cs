// Stand-in for IMAGINiT.ViewAndData.ChunkedUploader: walks a file's parts: how many bytes the current part has,
// and whether parts are left after the one just sent.
namespace IMAGINiT.ViewAndData
{
    public class ChunkedUploader
    {
        private readonly FileUploadInfo _file;
        private int _part;

        public ChunkedUploader(FileUploadInfo file)
        {
            _file = file;
        }

        public bool DataStillSending => _part < _file.ChunksCount;

        public int CurrentIterationByteRange() =>
            (int)System.Math.Min(FileUploadInfo.ChunkSize, _file.Length - (long)_part * FileUploadInfo.ChunkSize);

        /// <summary>Moves to part number partsSent; false when every part is sent.</summary>
        public bool SetNextIteration(int partsSent)
        {
            _part = partsSent;
            return DataStillSending;
        }
    }
}
