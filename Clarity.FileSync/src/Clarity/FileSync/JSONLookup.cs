using Newtonsoft.Json.Linq;

namespace Clarity.FileSync
{
    public static class JSONLookup
    {
        /// <summary>The value at a dotted path ("error.code") of a JSON object as text; null when there is none.</summary>
        public static string GetJSONValue(JToken json, string path)
        {
            return json?.SelectToken(path)?.ToString();
        }
    }
}
