namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// The body that completes an upload sent in parts: the upload key, the file's size and the parts' ETags in order.
    /// </summary>
    internal class CompleteMultipartUploadRequest<TKey, TSize, TTags>
    {
        public CompleteMultipartUploadRequest(TKey uploadKey, TSize size, TTags eTags)
        {
            this.uploadKey = uploadKey;
            this.size = size;
            this.eTags = eTags;
        }

        public TKey uploadKey { get; }
        public TSize size { get; }
        public TTags eTags { get; }
    }
}
