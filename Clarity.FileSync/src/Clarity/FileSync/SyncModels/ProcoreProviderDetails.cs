/*
 * Groups a Procore company id, project id and folder string.
 */
namespace Clarity.FileSync.SyncModels
{
        public class ProcoreProviderDetails
        {
                public long CompanyId { get; set; }
                public long ProjectId  { get; set; }
                public string Folder { get; set; }      
                        
        }
}
