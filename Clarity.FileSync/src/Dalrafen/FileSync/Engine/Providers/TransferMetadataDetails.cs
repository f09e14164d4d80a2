/*
 * Holds whether metadata is transferred and how it is read and written. The default instance turns
 * transfer off, and every constructor sets both directions to bulk.
 */
namespace Dalrafen.FileSync.Engine.Providers
{
    public class TransferMetadataDetails
    {
        public static TransferMetadataDetails GetDefaultMetadataDetails()
        {
            return new TransferMetadataDetails(false);
        }
        public TransferMetadataDetails(bool t)
        {
            this.TransferMetadata = t;
            this.WriteType = SyncTransferMetadataType.TransferInBulk;
            this.ReadType = SyncTransferMetadataType.TransferInBulk;
        }        
        public SyncTransferMetadataType WriteType { get; set; }
        public SyncTransferMetadataType ReadType { get; set; }        
        public bool TransferMetadata { get; internal set; }
    }
}
