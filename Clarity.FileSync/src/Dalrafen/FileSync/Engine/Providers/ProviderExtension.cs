/*
 * Looks up the optional byte and stream interfaces on a sync provider and returns null when the
 * provider does not implement them.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.FileSync.SyncModels;

namespace Dalrafen.FileSync.Engine.Providers
{
    public static class ProviderExtension
    {
        /// <summary>
        /// Returns null rather than throwing, so callers must check before use.
        /// </summary>
        public static ISyncProviderBytes GetProviderBytes(this ISyncProvider provider)
        {
            if (typeof(ISyncProviderBytes).IsAssignableFrom(provider.GetType()))
            {
                return provider as ISyncProviderBytes;
            }
            return null;
        }
        public static ISyncProviderStream GetProviderStream(this ISyncProvider provider)
        {
            if (typeof(ISyncProviderStream).IsAssignableFrom(provider.GetType()))
            {
                return (ISyncProviderStream)provider;
            }
            return null;
        }
    }
}
