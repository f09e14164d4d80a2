/*
 * Splits an RSN path into host and folder with a case-insensitive regex, returning false with
 * empty outputs when it doesn't match.
 */
using System.Text.RegularExpressions;

namespace Telsavia.RevitTaskPlugins
{
    internal class RevitServerAPIHelper
    {
        public static bool GetUrlPieces(string rsnPath, out string host, out string folder)
        {
            host = "";
            folder = "";
            var re = new Regex(@"RSN://([^/]+)/(.*)", RegexOptions.IgnoreCase);
            if (!re.IsMatch(rsnPath))
            {
                return false;
            }
            host = re.Match(rsnPath).Groups[1].Value;
            folder = re.Match(rsnPath).Groups[2].Value;
            return true;
        }
    }
}
