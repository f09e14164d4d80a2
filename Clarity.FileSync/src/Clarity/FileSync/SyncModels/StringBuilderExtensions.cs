/*
 * Appends line only when valueToCheck is non-null and non-empty. The two are passed separately so
 * the printed line can carry a label.
 */
using System.Text;

namespace Clarity.FileSync.SyncModels
{
    public static class StringBuilderExtensions
    {
        public static void AppendLineIfNotNullOrEmpty(this StringBuilder sb, string line, string valueToCheck)
        {
            if(!string.IsNullOrEmpty(valueToCheck))
                sb.AppendLine(line);
        }
    }
}
