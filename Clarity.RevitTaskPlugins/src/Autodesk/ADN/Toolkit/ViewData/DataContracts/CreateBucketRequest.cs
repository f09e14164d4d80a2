using Newtonsoft.Json;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// A bucket to create: its key (lower case), how long its objects live, and the application given the access.
    /// </summary>
    internal class CreateBucketRequest
    {
        public CreateBucketRequest(string bucketKey, StorageLifetime policy, AccessMode access, string serviceId)
        {
            this.bucketKey = bucketKey.ToLower();
            policyKey = policy.ToString().Substring(1).ToLower();
            allow = new[] { new { authId = serviceId, access = access.ToString() } };
        }

        public string bucketKey { get; }
        public string policyKey { get; }
        public object[] allow { get; }

        public string ToJsonString() => JsonConvert.SerializeObject(this);
    }
}
