/*
 * Provides a base for providers that write metadata attributes file by file and then re-read them.
 * UpdateAttributes walks the files, calls the derived updateAttributesForFile for each one, and
 * paces the calls with fixed sleeps. It then refreshes AttachedMetadata and metadata hashes
 * through resetAttributeMetadata. Outcomes gather in a ProviderBulkMetadataUpdateResults, whose
 * lists decide the log messages, the return value and whether the whole run is reported as failed.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.Filtering;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.FileSync;
using Clarity.FileSync.Engine.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dalrafen.FileSync.Engine.Providers
{
    public abstract class ProviderBulkMetadataBase : ProviderMetadataBase
    {
        /// <summary>
        /// Nothing here changes this field, so the extra 10-second pause every 2000 files is always
        /// active.
        /// </summary>
        bool _temporaryThrottle = true;
        public ProviderBulkMetadataBase(ProviderLocation location, ProviderOptions options, string metadataKey, TransferMetadataDetails transferMetadataDetails, Action<string, bool> logF) : base(location, options, metadataKey, transferMetadataDetails, logF)
        {
            _metadataKey = metadataKey;
        }
        /// <summary>
        /// A false return marks the file as failed. Implementations may also record names in the
        /// result's transferred or not-transferred lists.
        /// </summary>
        public abstract bool updateAttributesForFile(IFileSync f, IDictionary<string, string> sourceAttributeXML, ref ProviderBulkMetadataUpdateResults updateAttrResults);
        public abstract IDictionary<string, string> GetMetadata(IList<IFileSync> f);

        /// <summary>
        /// The bulk dictionary only feeds the final count comparison. Per-file values come from the
        /// single-file GetMetadata, and only when EnumerateWithMetadata is set. Returns true when
        /// the dictionary holds one entry per file.
        /// </summary>
        public bool resetAttributeMetadata(IList<IFileSync> f)
        {
            IDictionary<string, string> metadataresult = GetMetadata(f);
            foreach (var file in f)
            {
                if (EnumerateWithMetadata)
                {
                    MetadataInfo metadataHash = GetMetadata(file);
                    // A null MetadataInfo clears both the attached metadata and the metadata hash.
                    string metadata = metadataHash?.Metadata;
                    file.AttachedMetadata = metadata;
                    if (file.hashes == null)
                        file.hashes = new Clarity.FileSync.Engine.CheckSumHashing.HashCollection();
                    file.hashes.metadataHash = metadataHash?.Hash;
                }
            }
            return metadataresult.Count == f.Count;
        }

        /// <summary>
        /// Returns true only when no file failed and none lacked properties to transfer. Throws
        /// when a non-empty list fails completely. An empty list returns true.
        /// </summary>
        public bool UpdateAttributes(IList<IFileSync> files, IDictionary<string, string> allSourceFileMetadataXML)
        {
            // getAttributeMappingConfig throws if no mappings locator is set. A null config is
            // only logged and still passed into the results.
            if (getAttributeMappingConfig() == null)
            {
                LogInfo("No metadata mapping config initialized!");
            }
            var result = new ProviderBulkMetadataUpdateResults(getAttributeMappingConfig());
            LogInfo(string.Format("Updating attributes in {0} files", files.Count));
            DateTime start = DateTime.Now;
            int currentBatchCounter = 0;
            int updatedAttributes = 0;
            foreach (var f in files)
            {
                try
                {
                    // Files that return false still count toward the pacing counters. Files that
                    // throw do not.
                    if (!updateAttributesForFile(f, allSourceFileMetadataXML, ref result))
                        result.FailedToTransferProperties.Add(f.fileRelativePath.FileName);
                    updatedAttributes++;
                    currentBatchCounter++;
                    if (updatedAttributes % 50 == 0)
                    {
                        LogInfo(string.Format("Updating attributes for {0} files", updatedAttributes));
                    }
                    // Pacing example: at file 100 there is a 1-second pause. At file 2000 there is
                    // a 1-second and a 10-second pause.
                    if (updatedAttributes % 100 == 0)
                    {                        
                        LogInfo(string.Format("Wait of 1 seconds after processing {0} files", updatedAttributes));
                        Thread.Sleep(1000);                        
                    }
                    if (_temporaryThrottle)
                    {
                        if (updatedAttributes % 2000 == 0)
                        {
                            LogInfo(string.Format("Temporary wait of 10 seconds after processing {0} files", updatedAttributes));
                            Thread.Sleep(10000);
                        }
                    }
                    // When 2990 files finish within 50 minutes, the run sleeps 10 minutes and
                    // starts a new window. If the window has already passed 50 minutes, neither
                    // start nor the counter is reset, so this pause is not taken again.
                    if (currentBatchCounter >= 2990)
                    {
                        var timeSinceStart = DateTime.Now - start;
                        if (timeSinceStart.TotalMinutes <= 50)
                        {
                            LogInfo("Wait of 10 minutes after processing 2990 files in under 50 minutes");
                            Thread.Sleep(600000);
                            start = DateTime.Now;
                            currentBatchCounter = 0;
                        }
                    }
                }
                catch(Exception ex)
                {
                    result.FailedToTransferProperties.Add(f.fileRelativePath.FileName);                    
                    LogInfo(string.Format("Unable to update metadata mappings for {0}. Details: {1}", f.fileRelativePath, ex.Message));                    
                }
            }
            try
            {
                // Refresh failures are logged and do not change the outcome.
                resetAttributeMetadata(files);
            }
            catch(Exception ex)
            {
                LogAggregate(ex, "Unable to reset attribute metadata for files after writing.");
            }
            if (result.DidNotTransferProperties.Count > 0)
            {
                LogInfo(string.Format("Some files did not transfer metadata properties. {0} files without properties to transfer:   {1}", result.DidNotTransferProperties.Count, string.Join(",", result.DidNotTransferProperties.ToList())));
            }
            if (result.FailedToTransferProperties.Count > 0)
            {
                LogInfo(string.Format("FAILED to transfer metadata properties. {0} failed:   {1}", result.FailedToTransferProperties.Count, string.Join(",", result.FailedToTransferProperties.ToList())));
            }
            if (files.Count > 0 && result.FailedToTransferProperties.Count == files.Count)
            {
                throw new ApplicationException("Error in attribute update: Every file failed!");
            }
            if (result.TransferProperties.Count > 0)
            {
                LogInfo(string.Format("SUCCESSFUL transferred metadata properties: {0} - {1}", result.TransferProperties.Count, string.Join(",", result.TransferProperties.ToList())));
            }            
            return result.FailedToTransferProperties.Count == 0 && result.DidNotTransferProperties.Count == 0;
        }
    }
    /// <summary>
    /// The lists are internal, so only code in this assembly, such as derived providers, fills
    /// them. They hold file names.
    /// </summary>
    public class ProviderBulkMetadataUpdateResults
    {
        public ProviderBulkMetadataUpdateResults(AttributeMappingConfig mappingConfig)
        {
            this.MappingConfig = mappingConfig;
        }
        public AttributeMappingConfig MappingConfig { get; internal set; }
        internal List<string> TransferProperties = new List<string>();
        internal List<string> DidNotTransferProperties = new List<string>();
        internal List<string> FailedToTransferProperties = new List<string>();
    }
}
