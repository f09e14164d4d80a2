/*
 * Keeps many boolean flags in one int that several threads can update without locks. Each write
 * retries a compare-and-swap until it lands on an unchanged value, so concurrent changes to
 * different bits are never lost. Alongside sit a size monitor that always reports zero and does
 * nothing on dispose, and a formatter that applies the current culture.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Caching.Resources;
using System.Threading;

namespace System.Runtime.Caching
{
    [Serializable]
    internal struct AtomicBitFlags
    {
        private volatile int _data;

        internal bool this[int bit]
        {
            get
            {
                int data = _data; // cache in a local to avoid torn reads

                // bit can be a mask, and the result is true only when every bit in it is set: data
                // 0b0101 with bit 0b0101 gives true, but with bit 0b0110 it gives false.
                return (data & bit) == bit;
            }

            // it is important that all changes to _data happen through this setter, to
            // guarantee that we illegal interleavings do not occur between multiple threads
            set
            {
                int oldData;
                int newData;
                int actual;

                do
                {
                    oldData = _data;

                    if (value)
                    {
                        newData = oldData | bit;
                    }
                    else
                    {
                        newData = oldData & ~bit;
                    }

                    // If another thread wrote _data after oldData was read, actual differs and the
                    // loop recomputes from the fresh value.
                    actual = Threading.Interlocked.CompareExchange(ref _data, newData, oldData);

                } while (actual != oldData);
            }
        }

        internal bool ChangeValue(int bit, bool value)
        {
            int oldData;
            int newData;
            int actual;

            do
            {
                oldData = _data;

                if (value)
                {
                    newData = oldData | bit;
                }
                else
                {
                    newData = oldData & ~bit;
                }

                // Returning early skips the write when the bits already match: with data 0b0100,
                // ChangeValue(0b0100, true) returns false and stores nothing.
                if (oldData == newData)
                {
                    return false;
                }

                // it is possible that another update has occurred between reading _data and calling CompareExchange,
                // so we have to check the return value to make sure this update succeeded. if we failed, retry
                // until we succeed or nothing changes
                actual = System.Threading.Interlocked.CompareExchange(ref _data, newData, oldData);

            } while (actual != oldData);

            return true;
        }
    }

    internal sealed class CacheSizeMonitor {

        internal CacheSizeMonitor() { }

        internal long ApproximateSize { get { return 0; } }

        internal void Dispose() {}
    }
}


namespace System.Runtime.Caching.Resources
{
    internal static class ResourceFormatter
    {
        public static string Format(string resource, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, resource, args);
        }
    }
}
