/*
 * Bundles the extra inputs for a plugin run: file accessors keyed by string, the security
 * manifest, a cancellation token and an optional progress callback. The token is
 * CancellationToken.None unless the three-argument constructor supplies one. The callback starts
 * as null and is assigned later through its public setter, and the nested interface defines
 * progress as a percentage plus a message, along with a reset.
 */
using System.Collections.Generic;
using System.Threading;
using Clarity.FileAccessor;
namespace Telsavia.PluginAPI
{
    public class PluginExtraData
    {
        public IDictionary<string,IProjectFileAccessor> ProjectFileAccessor { get; private set; }
        public CancellationToken CancelToken { get; private set; }
        public SecurityManifest SecurityManifest { get; private set; }
        public ITaskProgressCallback ProgressCallback { get; set; }

        public PluginExtraData(IDictionary<string,IProjectFileAccessor> fileAccessor, SecurityManifest mft)
        {
            ProjectFileAccessor = fileAccessor;
            SecurityManifest = mft;
            ProgressCallback = null;
            CancelToken = CancellationToken.None;
        }

        /// <summary>
        /// Runs the two-argument constructor first, then replaces its None token with the given
        /// one.
        /// </summary>
        public PluginExtraData(IDictionary<string, IProjectFileAccessor> fileAccessor, SecurityManifest mft, CancellationToken token)
            : this(fileAccessor, mft)
        {
            CancelToken = token;
        }

        public interface ITaskProgressCallback
        {
            void OnProgress(int percentFinished, string progressMsg);
            void Reset();
        }
    }
}
