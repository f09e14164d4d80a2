/*
 * Holds the full item array that a divider splits, and cuts it into nearly equal chunks the first
 * time chunks are needed. The constructor stores the items and evens out the requested batch size.
 * The private Chunks property runs doChunking once, guarded by _needsChunking, and every member
 * that reads chunks goes through it. Chunks are sent to sub tasks as pipe-joined strings, and
 * RetrieveItems turns such strings back into items with Convert.ChangeType. A local Chunk
 * extension cuts any sequence into arrays of a fixed size, with the last one possibly shorter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Clarity.PluginAPI.DivideTasks
{
    public abstract class TaskDividerSet<T> : IDividerSet<T>
    {
        protected int _batchSize;
        protected T[] _allItems;
        protected IList<T[]> _chunks;
        protected bool _needsChunking = true;

        /// <summary>
        /// A non-positive batch size gives chunks of one item. Math.Max keeps the size at least 1
        /// even for an empty array, where the smart size works out to 0.
        /// </summary>
        protected TaskDividerSet(int batchSize, T[] items) {
            _allItems = items;
            _batchSize = batchSize > 0 ? Math.Max(1, getSmartBatchSize(items, batchSize)) : 1;
        }

        /// <summary>
        /// Chunking is lazy: the first read builds the list, and later reads reuse it until
        /// _needsChunking is set again.
        /// </summary>
        private IList<T[]> Chunks
        {
            get {
                if (_needsChunking)
                    doChunking();
                return _chunks;
            }
        }

        /// <summary>
        /// If there are fewer items than the batch size, the whole array is returned; this also
        /// covers an empty array, whose chunk list has no element 0.
        /// </summary>
        public T[] FirstChunk { get { if (_allItems.Length < _batchSize) return _allItems;  return Chunks[0]; } }
        public T[] AllItems { get { return _allItems; }}
        /// <summary>
        /// An empty item array gives a count of 0.
        /// </summary>
        public int ChunkCount { get { return Chunks.Count(); } }
        public int TotalCount { get { return _allItems.Length; } }

        /// <summary>
        /// Each item is written as its string form, joined with "|"; this is the format a sub task
        /// parameter carries.
        /// </summary>
        public virtual string GetChunkAsSubsetList(int i)
        {
            return string.Join("|", Chunks[i]);
        }

        /// <summary>
        /// Each string is converted to T in order with Convert.ChangeType, so T must be a type that
        /// can be converted from a string, and a value that cannot be converted throws.
        /// </summary>
        public virtual T[] RetrieveItems(IList<string> subTaskItems)
        {
            var itemsFromSubTaskParams = new List<T>();
            foreach (var subTaskItem in subTaskItems)
                itemsFromSubTaskParams.Add((T)Convert.ChangeType(subTaskItem, typeof(T)));
            return itemsFromSubTaskParams.ToArray();
        }

        /// <summary>
        /// The flag is cleared first, so any later read of Chunks reuses this result.
        /// </summary>
        protected bool doChunking()
        {
            _needsChunking = false;
            _chunks = null;
            _chunks = _allItems.Chunk(_batchSize).ToList();
            return _chunks.Any();
        }

        // If we have a small number of items to be processed, it is more efficient to create an equal number of tasks rather than some amount and a remainder.
        private int getSmartBatchSize(T[] items, int batchSize) {
            // This is the chunk count rounded up, never below 1: 9 items with a batch size of 4
            // give 2 + 1 = 3.
            var roundedDivision = Math.Max(1, items.Length / batchSize + (items.Length % batchSize == 0 ? 0 : 1));
            // Spreads the items evenly over that count, rounding up: (9 + 3 - 1) / 3 = 3, giving
            // chunks 3, 3, 3 instead of 4, 4, 1.
            var actualSmartSize = (items.Length + roundedDivision - 1) / roundedDivision;
            return actualSmartSize;
        }

        /// <summary>
        /// Only the upper bound is checked here; a negative index fails in the list indexer.
        /// </summary>
        public T[] GetChunk(int i) {
            if (i > ChunkCount - 1)
                throw new IndexOutOfRangeException("Chunk index out of range");
            return Chunks[i];
        }
    }
}
namespace System.Linq
{
    /// <summary>
    /// Declared in the System.Linq namespace, so the extension is visible wherever System.Linq is
    /// imported.
    /// </summary>
    internal static class EnumerableChunkExtension
    {
        /// <summary>
        /// The arguments are checked as soon as Chunk is called, while the iterator body runs only
        /// when the result is enumerated.
        /// </summary>
        public static IEnumerable<TSource[]> Chunk<TSource>(this IEnumerable<TSource> source, int size)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (size < 1)
                throw new ArgumentOutOfRangeException(nameof(size));
            return ChunkIterator(source, size);
        }

        static IEnumerable<TSource[]> ChunkIterator<TSource>(IEnumerable<TSource> source,
            int size)
        {
            using (var e = source.GetEnumerator())
            {
                if (e.MoveNext())
                {
                    // start off with a slightly more realistic default size -- just in case SIZE is really big (or infinite) we don't want to allocate all that space up front
                    var arraySize = Math.Min(size, 4);
                    // i counts the items placed in the current chunk and is read again by the loop
                    // condition.
                    int i;
                    do
                    {
                        var array = new TSource[arraySize];
                        array[0] = e.Current;
                        i = 1;
                        // The array starts at a length of 4 or less; when that is smaller than
                        // size it must grow, otherwise it already has its final length.
                        if (size != array.Length)
                        {
                            for (; i < size && e.MoveNext(); i++)
                            {
                                if (i >= array.Length)
                                {
                                    // we want to grow slowly as i gets bigger and bigger, by a factor of 2.
                                    arraySize = (int)Math.Min((uint)size, 2 * (uint)array.Length);
                                    // Growth is capped at size, so no chunk array is ever longer
                                    // than the requested size.
                                    Array.Resize(ref array, arraySize);
                                }

                                array[i] = e.Current;
                            }
                        }
                        else
                        {
                            for (; i < array.Length && e.MoveNext(); i++)
                            {
                                array[i] = e.Current;
                            }
                        }

                        // Only the last chunk can be short, and it is trimmed to fit: 10 items
                        // with size 4 give 4, 4 and 2.
                        if (i != array.Length)
                            Array.Resize(ref array, i);

                        // After yielding, the loop continues only if this chunk was full and
                        // another element exists, so a short chunk ends the sequence.
                        yield return array;
                    } while (i >= size && e.MoveNext());
                }
            }
        }
    }
}
