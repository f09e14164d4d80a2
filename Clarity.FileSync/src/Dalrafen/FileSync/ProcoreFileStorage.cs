namespace Dalrafen.FileSync
{
    /// <summary>
    /// The stored file behind a Procore file version ("prostore_file"); none of its fields are read.
    /// </summary>
    public class ProcoreFileStorage
    {
    }
}
