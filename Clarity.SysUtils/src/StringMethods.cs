/*
 * Computes a 32-bit hash of a string with two multiply-by-33 XOR accumulators run over alternating
 * characters and combined at the end.
 */
namespace Clarity.SysUtils
{
    public static class StringMethods
    {
        public static unsafe int GetLegacyHashCode(this string input)
        {
            unchecked
            {
                fixed (char* src = input)
                {
                    var hash1 = 5381;
                    var hash2 = hash1;

                    int c;
                    char* s = src;
                    // Walks the pinned buffer until a NUL character, so an embedded NUL ends the
                    // hash early. An odd-length string stops after updating hash1.
                    while ((c = s[0]) != 0)
                    {
                        hash1 = ((hash1 << 5) + hash1) ^ c;
                        c = s[1];
                        if (c == 0)
                        {
                            break;
                        }
                        hash2 = ((hash2 << 5) + hash2) ^ c;
                        s += 2;
                    }

                    return hash1 + (hash2 * 1566083941);
                }
            }
        }

    }
}
