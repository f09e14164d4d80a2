using System;

namespace Dalrafen.FileSync.Engine
{
    /// <summary>
    /// Determines what direction the provider is working on using the ISyncProvider interface instances
    /// </summary>
    enum ProviderSide
    {
        Source,
        Target
    }

    /// <summary>
    /// Specifies in what direction the synchronization is moving
    /// </summary>
    public enum SyncEngineDirection
    {
        Backup,
        Sync
    }


    /// <summary>
    /// Specifies what type of Metadata Transfers the Engine Does
    /// </summary>
    public enum SyncTransferMetadataType
    {
        TransferInBulk,
        TransferSingle
    }

    /// <summary>
    /// Specifies the current state of the engine
    /// </summary>
    enum SyncEngineState
    {
        Ready,
        Scanning,
        TransferingToDest,
        TransferingToSource,
        Cancelling,
        Canceled
    }    

    /// <summary>
    /// Validation requirements for a co-provider pair
    /// </summary>
    [Flags]
    enum ValidationRequirementsFlags : int
    {
        None,
        MustHaveItemsInList
    }  
}
