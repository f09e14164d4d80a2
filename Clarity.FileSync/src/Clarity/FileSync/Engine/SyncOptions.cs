/*
 * Holds the settings for one sync run. The public constructor fills in defaults, and
 * getMockOptions builds a copy whose Mock flag is true.
 */
using Dalrafen.FileSync.Engine.Interfaces;
using System.Collections.Generic;
using Dalrafen.FileSync.Engine;

namespace Clarity.FileSync.Engine
{
  public class SyncOptions
  {
    bool _mock;
    /// <summary>
    /// Defaults to 3; only code in the same assembly can change it.
    /// </summary>
    public int MaxConcurrentTransfers { get; internal set; } = 3;
    /// <summary>
    /// IncludeSubFolders, FilterSchemaRules and FolderMappings are not set here, so they start as
    /// false and null.
    /// </summary>
    public SyncOptions()
    {
      Parallel = false;
      CreateFolders = false;
      ExcludeEmptyFolders = true;
      Direction = SyncEngineDirection.Backup;
      PropagateDeletes = false;
      TransferMetadata = false;
      CreateVersions = false;
      TransferMetadataTypeWrite = SyncTransferMetadataType.TransferSingle;
      TransferMetadataTypeRead = SyncTransferMetadataType.TransferSingle;
      ForceFileBasedTransfer = false;
      IsOverriding = null;
      ReportOnly = false;
    }

    /// <summary>
    /// Ignores its argument and always sets _mock to true. It applies none of the defaults, so the
    /// object initializer in getMockOptions supplies every value.
    /// </summary>
    SyncOptions(bool mock)
    {
      _mock = true;
    }

    /// <summary>
    /// FolderMappings is copied by reference, so the mock and the original share one dictionary and
    /// changes through either are visible to both.
    /// </summary>
    public static SyncOptions getMockOptions(SyncOptions copyS)
    {
      return new SyncOptions(true)
      {
        Parallel = copyS.Parallel,
        CreateFolders = copyS.CreateFolders,
        ExcludeEmptyFolders = copyS.ExcludeEmptyFolders,
        FilterSchemaRules = copyS.FilterSchemaRules,
        Direction = copyS.Direction,
        PropagateDeletes = copyS.PropagateDeletes,
        TransferMetadata = copyS.TransferMetadata,
        TransferMetadataTypeWrite = copyS.TransferMetadataTypeWrite,
        TransferMetadataTypeRead = copyS.TransferMetadataTypeRead,
        ForceFileBasedTransfer = copyS.ForceFileBasedTransfer,
        IsOverriding = copyS.IsOverriding,
        IncludeSubFolders = copyS.IncludeSubFolders,
        MaxConcurrentTransfers = copyS.MaxConcurrentTransfers,
        FolderMappings = copyS.FolderMappings,
        CreateVersions = copyS.CreateVersions,
        ReportOnly = copyS.ReportOnly
      };
    }

    /// <summary>
    /// Returns false when IsOverriding is null or Source.
    /// </summary>
    internal bool IsOverridingDestination()
    {
      return IsOverriding == ProviderLocation.Dest;

    }
    
    public bool ReportOnly { get; set; }
    public bool Mock { get { return _mock; } }
    public bool Parallel { get; set; }
    public bool CreateFolders { get; set; }
    public bool ExcludeEmptyFolders { get; set; }
    public bool TransferMetadata { get; set; }
    public ProviderLocation? IsOverriding { get; set; }
    public SyncTransferMetadataType TransferMetadataTypeWrite { get; set; }
    public SyncTransferMetadataType TransferMetadataTypeRead { get; set; }
    public bool ForceFileBasedTransfer { get; set; }
    public SyncEngineDirection Direction { get; set; }
    public FileSyncFilterSchema FilterSchemaRules { get; set; }
    public bool PropagateDeletes { get; set; }
    public bool IncludeSubFolders { get; set; }
    public IDictionary<string, string> FolderMappings { get; set; }
    public bool CreateVersions { get; set; }
  }
}
