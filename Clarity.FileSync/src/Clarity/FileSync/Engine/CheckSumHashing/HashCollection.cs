/*
 * Groups four independently settable string hash values, each null until assigned.
 */
namespace Clarity.FileSync.Engine.CheckSumHashing
{
    public class HashCollection
    {
        public string sha1 { get; set; }
        public string quickXorHash { get; set; }
        public string clarityHash { get; set; }

        public string metadataHash { get; set; }
    }
}
