using System.Collections.Generic;

namespace Clarity.SysUtils
{
    public static class EnumerableUtils
    {
        /// <summary>
        ///     Splits items into consecutive chunks of at most size items, e.g. for APIs that take 50 ids a call.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Chunks<T>(IEnumerable<T> items, int size)
        {
            var chunk = new List<T>(size);
            foreach (var item in items)
            {
                chunk.Add(item);
                if (chunk.Count == size)
                {
                    yield return chunk;
                    chunk = new List<T>(size);
                }
            }

            if (chunk.Count > 0)
            {
                yield return chunk;
            }
        }
    }
}
