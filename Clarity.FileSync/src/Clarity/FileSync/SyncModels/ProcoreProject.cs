namespace Clarity.FileSync.SyncModels
{
    /// <summary>A Procore project of a company.</summary>
    public class ProcoreProject
    {
        public long id { get; set; }
        public string name { get; set; }
        public bool active { get; set; }
    }
}
