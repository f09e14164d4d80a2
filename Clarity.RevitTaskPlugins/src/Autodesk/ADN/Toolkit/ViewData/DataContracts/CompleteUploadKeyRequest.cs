namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// The body that completes an upload sent in one piece: its upload key.
    /// </summary>
    internal class CompleteUploadKeyRequest<TKey>
    {
        public CompleteUploadKeyRequest(TKey uploadKey)
        {
            this.uploadKey = uploadKey;
        }

        public TKey uploadKey { get; }
    }
}
