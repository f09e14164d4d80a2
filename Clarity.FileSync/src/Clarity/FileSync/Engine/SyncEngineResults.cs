/*
 * Collects the outcome of one sync run. Engine code calls the Add methods as each file, folder,
 * metadata or removal step finishes, and each call puts a path or message into its own collection.
 * The count, list and flag properties read those collections back. The constructor opens a CSV
 * report in the temp folder and writes its header, AddReportLine appends rows, and FinalizeResults
 * stamps the end time and flushes the report. GetErrors and OutputResults turn the collections
 * into text sections, so FinalizeResults must run before OutputResults or the elapsed time is
 * measured against DateTime.MaxValue.
 */
using Dalrafen.FileSync.Engine.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Clarity.FileSync.Engine
{
  public class SyncEngineResults
  {
    public enum ErrorTypes
    {
      FileTransfer,
      MetadataTransfer,
      FileRemoval,
      FolderTransfer,
      ZeroFileSize
    }

    /// <summary>
    /// Chooses between the transfer and the removal collections in AddSuccess and AddFailure: Add
    /// means a transfer, Remove means a removal.
    /// </summary>
    public enum SyncActionNotificationType
    {
      Add,
      Remove
    }

    public enum ReportEntryType
    {
      FILE,
      FOLDER
    }

    /// <summary>
    /// Assigned once in the constructor; the private setter keeps outside code from swapping the
    /// report mid-run.
    /// </summary>
    internal AsyncReportGenerator ReportGenerator { get; private set; }
    /// <summary>
    /// Falls back to false when no generator exists, instead of throwing.
    /// </summary>
    public bool HasReport
    {
      get { return ReportGenerator == null ? false : ReportGenerator.HasReport; }
    }
    /// <summary>
    /// Falls back to an empty string when no generator exists.
    /// </summary>
    public string ReportFilename
    {
      get { return ReportGenerator == null ? "" : ReportGenerator.ReportFilename; }
    }

    /// <summary>
    /// Placeholder only; the constructor overwrites it with UtcNow once the report header is
    /// written.
    /// </summary>
    DateTime syncStartTime = DateTime.MinValue;
    /// <summary>
    /// Stays at MaxValue until FinalizeResults runs. OutputResults subtracts the start time from
    /// it, so skipping FinalizeResults yields a huge minute count.
    /// </summary>
    DateTime syncEndTime = DateTime.MaxValue;
    /// <summary>
    /// These four retry lists feed only the retry section of OutputResults, which prints their
    /// counts but not the names. They are plain List instances, unlike the ConcurrentBag
    /// collections.
    /// </summary>
    IList<string> byteDownloadFailures = new List<string>();
    IList<string> byteUploadFailures = new List<string>();
    IList<string> streamDownloadFailures = new List<string>();
    IList<string> streamUploadFailures = new List<string>();

    public SyncEngineResults(Action<string> log)
    {
      // Appending DateTime.Now.Ticks gives each results object created at a different tick its own
      // file name in the temp folder.
      string reportPath = Path.Combine(Path.GetTempPath(), string.Format("UnifiedSyncReport-{0}.csv", DateTime.Now.Ticks));
      ReportGenerator = new AsyncReportGenerator(reportPath, log, 0.25);
      // The header must be written before any AddReportLine call so that it is the first line of
      // the CSV.
      AddStartReporLine();
      // Taken after the report is set up, and in UTC like syncEndTime, so the two subtract
      // cleanly.
      syncStartTime = DateTime.UtcNow;
      // ConcurrentBag accepts Add calls from several threads at once, but it gives no ordering
      // guarantee. The joined name lists below may therefore not follow the order in which items
      // were added.
      transferToDestinationChangesFailed = new ConcurrentBag<string>();
      transferToDestinationChangesSucceeded = new ConcurrentBag<string>();
      transferToSourceChangesFailed = new ConcurrentBag<string>();
      transferToSourceChangesSucceeded = new ConcurrentBag<string>();
      // The four removal collections are plain List<string>, not bags.
      removeFromDestinationFailed = new List<string>();
      removeFromSourceSucceeded = new List<string>();
      removeFromSourceFailed = new List<string>();
      removeFromDestinationSucceeded = new List<string>();
      transferToFolderDestinationChangesFailed = new ConcurrentBag<string>();
      transferToFolderDestinationChangesSucceeded = new ConcurrentBag<string>();
      transferToFolderSourceChangesFailed = new ConcurrentBag<string>();
      transferToFolderSourceChangesSucceeded = new ConcurrentBag<string>();
      updateMetadataFromSourceFailed = new ConcurrentBag<string>();
      updateMetadataFromDestinationFailed = new ConcurrentBag<string>();
      readMetadataFromSourceFailed = new ConcurrentBag<string>();
      readMetadataFromDestinationFailed = new ConcurrentBag<string>();
      transferToDestinationChangesSkipped = new ConcurrentBag<string>();
      zeroFileSizeFailuresSource = new ConcurrentBag<string>();
      zeroFileSizeFailuresDest = new ConcurrentBag<string>();
    }

    public void AddByteDownloadFailure(string fn)
    {
      byteDownloadFailures.Add(fn);
    }
    public void AddByteUploadFailure(string fn)
    {
      byteUploadFailures.Add(fn);
    }
    internal void AddStreamDownloadFailure(string name)
    {
      streamDownloadFailures.Add(name);
    }
    internal void AddStreamUploadFailure(string name)
    {
      streamUploadFailures.Add(name);
    }
    public void AddSuccessFolderTransferToDest(string fn)
    {
      transferToFolderDestinationChangesSucceeded.Add(fn);
    }
    public void AddFailureFolderTransferToDest(string fn)
    {
      transferToFolderDestinationChangesFailed.Add(fn);
    }
    public void AddSuccessFolderTransferToSource(string fn)
    {
      transferToFolderSourceChangesSucceeded.Add(fn);
    }
    public void AddFailureFolderTransferToSource(string fn)
    {
      transferToFolderSourceChangesFailed.Add(fn);
    }

    public void AddSuccessTransferToDest(string fn)
    {
      transferToDestinationChangesSucceeded.Add(fn);
    }
    public void AddFailureTransferToDest(string fn)
    {
      transferToDestinationChangesFailed.Add(fn);
    }
    /// <summary>
    /// Skipped files are counted in OutputResults' skip section and make AllFileTransferSucceeded
    /// false. GetErrors does not report them.
    /// </summary>
    public void AddSkippedTransferToDest(string fn)
    {
      transferToDestinationChangesSkipped.Add(fn);
    }
    public void AddSuccessTransferToSource(string fn)
    {
      transferToSourceChangesSucceeded.Add(fn);
    }
    public void AddFailureTransferToSource(string fn)
    {
      transferToSourceChangesFailed.Add(fn);
    }

    /// <summary>
    /// Call once, after every Add and AddReportLine call. It fixes the end time used by
    /// OutputResults and flushes buffered report lines through Flush(true).
    /// </summary>
    public void FinalizeResults()
    {
      syncEndTime = DateTime.UtcNow;
      ReportGenerator.Flush(true);
    }

    public void AddRemovedFileFromSource(string fn)
    {
      removeFromSourceSucceeded.Add(fn);
    }
    public void AddRemovedFileFromDest(string fn)
    {
      removeFromDestinationSucceeded.Add(fn);
    }
    public void AddFailureToRemoveFileFromSource(string fn)
    {
      removeFromSourceFailed.Add(fn);
    }
    public void AddFailureToRemoveFileFromDest(string fn)
    {
      removeFromDestinationFailed.Add(fn);
    }
    /// <summary>
    /// A direct call records the failure but leaves _bulkMetadata unchanged. Only
    /// AddFailureToUpdateMetdataFile sets that flag.
    /// </summary>
    public void AddFailureToUpdateMetdataFileFromSource(string fn)
    {
      updateMetadataFromSourceFailed.Add(fn);
    }
    public void AddFailureToUpdateMetdataFileFromDest(string fn)
    {
      updateMetadataFromDestinationFailed.Add(fn);
    }
    /// <summary>
    /// Read failures have no bulk mode; GetErrors always lists them one by one.
    /// </summary>
    public void AddFailureToReadMetdataFileFromSource(string fn)
    {
      readMetadataFromSourceFailed.Add(fn);
    }
    public void AddFailureToReadMetdataFileFromDest(string fn)
    {
      readMetadataFromDestinationFailed.Add(fn);
    }

    /// <summary>
    /// All of these are created in the constructor, so the Add methods and count properties never
    /// see null.
    /// </summary>
    ConcurrentBag<string> transferToDestinationChangesFailed;
    ConcurrentBag<string> transferToDestinationChangesSucceeded;
    /// <summary>
    /// These four removal collections are List&lt;string&gt;, while the neighbouring collections
    /// are ConcurrentBag.
    /// </summary>
    List<string> removeFromDestinationFailed;
    List<string> removeFromSourceSucceeded;
    List<string> removeFromSourceFailed;
    List<string> removeFromDestinationSucceeded;
    ConcurrentBag<string> transferToSourceChangesFailed;
    ConcurrentBag<string> transferToSourceChangesSucceeded;
    ConcurrentBag<string> transferToFolderDestinationChangesFailed;
    ConcurrentBag<string> transferToFolderDestinationChangesSucceeded;
    ConcurrentBag<string> transferToFolderSourceChangesFailed;
    ConcurrentBag<string> transferToFolderSourceChangesSucceeded;
    ConcurrentBag<string> updateMetadataFromSourceFailed;
    ConcurrentBag<string> updateMetadataFromDestinationFailed;
    ConcurrentBag<string> readMetadataFromSourceFailed;
    ConcurrentBag<string> readMetadataFromDestinationFailed;
    ConcurrentBag<string> transferToDestinationChangesSkipped;
    ConcurrentBag<string> zeroFileSizeFailuresSource;
    ConcurrentBag<string> zeroFileSizeFailuresDest;

    public int zeroFileSizeFailuresSourceCount
    {
      get { return zeroFileSizeFailuresSource.Count; }
    }
    public int zeroFileSizeFailuresDestCount
    {
      get { return zeroFileSizeFailuresDest.Count; }
    }

    /// <summary>
    /// Joins with semicolons, in the bag's enumeration order. An empty bag gives an empty string.
    /// </summary>
    public string zeroFileSizeFailuresSourceFiles
    {
      get { return string.Join(";", zeroFileSizeFailuresSource); }
    }

    public string zeroFileSizeFailuresDestFiles
    {
      get { return string.Join(";", zeroFileSizeFailuresDest); }
    }

    public bool HasZeroFileSizeFailures
    {
      get { return zeroFileSizeFailuresSourceCount > 0 || zeroFileSizeFailuresDestCount > 0; }
    }

    /// <summary>
    /// Routes by location, then by action. For example, Dest with Remove lands in
    /// removeFromDestinationSucceeded. A location that is neither Source nor Dest matches no case
    /// and records nothing.
    /// </summary>
    internal void AddSuccess(string fullPath, ProviderLocation providerLocation, SyncActionNotificationType notificationType)
    {
      switch(providerLocation)
      {
        case ProviderLocation.Source:
          if (notificationType == SyncActionNotificationType.Add)
            AddSuccessTransferToSource(fullPath);
          else
            AddRemovedFileFromSource(fullPath);
          break;
        case ProviderLocation.Dest:
          if (notificationType == SyncActionNotificationType.Add)
            AddSuccessTransferToDest(fullPath);
          else
            AddRemovedFileFromDest(fullPath);
          break;
          
      }
    }

    /// <summary>
    /// The third argument is not read; the location alone picks the bag. Any other location records
    /// nothing.
    /// </summary>
    internal void AddZeroFileSizeFailure(string path, ProviderLocation providerLocation, SyncActionNotificationType add)
    {
      switch(providerLocation)
      {
        case ProviderLocation.Source:
          zeroFileSizeFailuresSource.Add(path);
          break;
        case ProviderLocation.Dest:
          zeroFileSizeFailuresDest.Add(path);
          break;
      }
    }

    /// <summary>
    /// Mirrors AddSuccess for failures. For example, Source with Add goes to
    /// transferToSourceChangesFailed, and Source with Remove goes to removeFromSourceFailed.
    /// </summary>
    internal void AddFailure(string fullPath, ProviderLocation providerLocation, SyncActionNotificationType notificationType)
    {
      switch (providerLocation)
      {
        case ProviderLocation.Source:
          if (notificationType == SyncActionNotificationType.Add)
            AddFailureTransferToSource(fullPath);
          else
            AddFailureToRemoveFileFromSource(fullPath);
          break;
        case ProviderLocation.Dest:
          if (notificationType == SyncActionNotificationType.Add)
            AddFailureTransferToDest(fullPath);
          else
            AddFailureToRemoveFileFromDest(fullPath);
          break;
      }
    }

    /// <summary>
    /// Builds five error sections and a flag that is true when any section was filled. A section
    /// with nothing to report stays an empty string, so the list always has five entries.
    /// </summary>
    public Tuple<List<string>, bool> GetErrors()
    {
      bool failed = false;
      StringBuilder sbErrorFiles = new StringBuilder();
      // File transfer failures are joined with commas, unlike the semicolon-joined folder, removal
      // and zero-size lists.
      if (transferToDestinationChangesFailedCount > 0 || transferToSourceChangesFailedCount > 0)
      {
        sbErrorFiles.AppendLine("FILE TRANSFER ERRORS:");
        if (transferToDestinationChangesFailedCount > 0)
          sbErrorFiles.AppendLine(string.Format("{0} FAILED Transfer to DESTINATION:  {1}", transferToDestinationChangesFailedCount, string.Join(",", transferToDestinationChangesFailed)));
        if(transferToSourceChangesFailedCount > 0)
          sbErrorFiles.AppendLine(string.Format("{0} FAILED Transfer to SOURCE: {1}", transferToSourceChangesFailedCount, string.Join(",", transferToSourceChangesFailed)));
        failed = true;
      }

      StringBuilder sbMetadata = new StringBuilder();
      if (updateMetadataFromDestinationFailed.Count > 0 || updateMetadataFromSourceFailed.Count > 0)
      {
        sbMetadata.AppendLine("FILE METADATA WRITING TRANSFER ERRORS:");

        // In bulk mode one generic line replaces the per-item lists. The flag reflects only the
        // most recent call to AddFailureToUpdateMetdataFile, so a mix of bulk and single failures
        // is reported by whichever came last.
        if(_bulkMetadata)
        {
          sbMetadata.AppendLine("Bulk transfer of metadata properties failed. Check that custom properties are defined and verify the mapping values in the Metadata Mappings created in Clarity.");
          failed = true;
        }
        else
        {
        // The source-side collection is printed under "Transfer to DESTINATION" and the
        // destination-side one under "Transfer to SOURCE".
        if (updateMetadataFromSourceFailed.Count > 0)
          sbMetadata.AppendLine(string.Format("{0} FAILED Transfer to DESTINATION:  {1}", updateMetadataFromSourceFailed.Count, updateMetadataFromSourceFailedChangesList));
        if (updateMetadataFromDestinationFailed.Count > 0)
          sbMetadata.AppendLine(string.Format("{0} FAILED Transfer to SOURCE: {1}", updateMetadataFromDestinationFailed.Count, updateMetadataFromDestinationFailedChangesList));
        failed = true;
      }
      }

      // Read failures go into the same builder as the write failures, outside the bulk check. Both
      // headers can therefore appear in one metadata section, and read failures are listed per
      // item even in bulk mode.
      if (readMetadataFromSourceFailed.Count > 0 || readMetadataFromDestinationFailed.Count > 0)
      {
        sbMetadata.AppendLine("FILE METADATA READING TRANSFER ERRORS:");
        if (readMetadataFromSourceFailed.Count > 0)
          sbMetadata.AppendLine(string.Format("{0} FAILED Transfer to DESTINATION:  {1}", readMetadataFromSourceFailed.Count, readMetadataFromSourceFailedChangesList));
        if (readMetadataFromDestinationFailed.Count > 0)
          sbMetadata.AppendLine(string.Format("{0} FAILED Transfer to SOURCE: {1}", readMetadataFromDestinationFailed.Count, readMetadataFromDestinationFailedChangesList));
        failed = true;
      }

      StringBuilder sbFolders = new StringBuilder();
      if (transferToFolderDestinationChangesFailed.Count > 0 || transferToFolderSourceChangesFailed.Count > 0)
      {
        sbFolders.AppendLine("FOLDER TRANSFER ERRORS:");
        if(transferToFolderDestinationChangesFailed.Count > 0)
          sbFolders.AppendLine(string.Format("{0} folder failed to create in DESTINATION: {1}", transferToFolderDestinationChangesFailed.Count, transferToFolderDestChangesList));
        if (transferToFolderSourceChangesFailed.Count > 0)
          sbFolders.AppendLine(string.Format("{0} folder failed to create in SOURCE: {1}", transferToFolderSourceChangesFailed.Count, transferToFolderSourceChangesList));
        failed = true;
      }

      StringBuilder sbRemoveFiles = new StringBuilder();
      if (removedFromDestFailedCount > 0 || removeFromSourceFailedCount > 0)
      {
        sbRemoveFiles.AppendLine("FILE REMOVAL ERRORS:");
        if(removedFromDestFailedCount > 0)
          sbRemoveFiles.AppendLine(string.Format("{0} folders failed to REMOVE in destination: {1}", removedFromDestFailedCount, removedFromDestFailedFiles));
        if(removeFromSourceFailedCount > 0)
          sbRemoveFiles.AppendLine(string.Format("{0} folders failed to REMOVE in source: {1}", removeFromSourceFailedCount, removedFromSourceFailedFiles));
        failed = true;
      }

      // Labelled a warning, yet it still sets failed to true, so zero-size failures alone make the
      // returned flag true.
      StringBuilder zeroFileSizeSb = new StringBuilder();
      if(zeroFileSizeFailuresSourceCount > 0 || zeroFileSizeFailuresDestCount > 0)
      {
        zeroFileSizeSb.AppendLine("WARNING - ZERO FILE SIZE FAILURES:");
        if (zeroFileSizeFailuresSourceCount > 0)
          zeroFileSizeSb.AppendLine(string.Format("{0} files with zero size failed to transfer from SOURCE: {1}", zeroFileSizeFailuresSourceCount, zeroFileSizeFailuresSourceFiles));
        if (zeroFileSizeFailuresDestCount > 0)
          zeroFileSizeSb.AppendLine(string.Format("{0} files with zero size failed to transfer from DESTINATION: {1}", zeroFileSizeFailuresDestCount, zeroFileSizeFailuresDestFiles));
        failed = true;
      }

      // The order is transfers, metadata, removals, folders, zero-size, which differs from the
      // order the builders are created. For example, one failed destination transfer of a.txt
      // gives a first entry of the header plus "1 FAILED Transfer to DESTINATION:  a.txt", four
      // empty strings, and true.
      return new Tuple<List<string>, bool>(new List<string>() { sbErrorFiles.ToString(), sbMetadata.ToString(), sbRemoveFiles.ToString(), sbFolders.ToString(), zeroFileSizeSb.ToString() }, failed);
    }

    /// <summary>
    /// Builds six summary sections of success counts. Sections with nothing to say are empty
    /// strings, and the last entry is either the elapsed time or the no-sync message.
    /// </summary>
    internal List<string> OutputResults()
    {

      var sbBasicResults = new StringBuilder();
      if (transferToDestinationChangesSucceededCount > 0 || transferToSourceChangesSucceededCount > 0)
      {
        sbBasicResults.AppendLine("FILE TRANSFER RESULTS:");
        if (transferToDestinationChangesSucceededCount > 0) sbBasicResults.AppendLine(
          string.Format("{0} Transfer to DESTINATION", transferToDestinationChangesSucceededCount));
        if (transferToSourceChangesSucceededCount > 0) sbBasicResults.AppendLine(
          string.Format("{0} Transfer to SOURCE", transferToSourceChangesSucceededCount));
      }

      var sbSkipResults = new StringBuilder();
      if(transferToDestinationChangesSkipped.Count > 0)
      {
        sbSkipResults.AppendLine("SKIPPED FILES: Due to duplicate filenames in the folder structure transferred to the same flattened destination directory");
        sbSkipResults.AppendLine(string.Format("{0} Skipped Transfer to DESTINATION: {1}.", transferToDestinationChangesSkipped.Count, transferToDestinationChangesSkippedFiles));
      }

      var sbFolderResults = new StringBuilder();
      // The header also appears when only destination folder failures exist. In that case the
      // section holds just the header, because only success counts are printed beneath it. Source
      // folder failures are not part of this condition.
      if (transferToFolderDestinationChangesFailed.Count > 0 || transferToFolderDestinationChangesSucceeded.Count > 0 || transferToFolderSourceChangesSucceeded.Count > 0)
      {
        sbFolderResults.AppendLine("FOLDER TRANSFER RESULTS:");
        if (transferToFolderDestinationChangesSucceeded.Count > 0) sbFolderResults.AppendLine(
          string.Format("{0} SUCCESSFUL folder creation in DESTINATION", transferToFolderDestinationChangesSucceeded.Count));
        if (transferToFolderSourceChangesSucceeded.Count > 0) sbFolderResults.AppendLine(
          string.Format("{0} SUCCESSFUL folder creation in SOURCE", transferToFolderSourceChangesSucceeded.Count));
      }

      var sbRemoveResults = new StringBuilder();
      if (removeFromDestSucceededCount > 0 || removeFromSourceSucceededCount > 0)
      {
        sbRemoveResults.AppendLine("FILE REMOVAL RESULTS:");
        if (removeFromDestSucceededCount > 0) sbRemoveResults.AppendLine(
          string.Format("{0} SUCCESSFUL Removal from DESTINATION", removeFromDestSucceededCount));
        if (removeFromSourceSucceededCount > 0) sbRemoveResults.AppendLine(
          string.Format("{0} SUCCESSFUL Removal from SOURCE", removeFromSourceSucceededCount));
      }

      var sbTransferAnnotations = new StringBuilder();
      if (byteDownloadFailures.Count > 0 || byteUploadFailures.Count > 0 || streamDownloadFailures.Count > 0 || streamUploadFailures.Count > 0)
      {
        sbTransferAnnotations.AppendLine("FILE TRANSFER RETRIES (BYTE/STREAM TRANSFER => FILE TRANSFER):");
        if (byteDownloadFailures.Count > 0) sbTransferAnnotations.AppendLine(string.Format("{0} {1}", byteDownloadFailures.Count, "Byte Download Transfers were followed by a File Retry"));
        if (byteUploadFailures.Count > 0) sbTransferAnnotations.AppendLine(string.Format("{0} {1}", byteUploadFailures.Count, "Byte Upload Transfers were followed by a File Retry"));
        if (streamDownloadFailures.Count > 0) sbTransferAnnotations.AppendLine(string.Format("{0} {1}", streamDownloadFailures.Count, "Stream Download Transfers were followed by a File Retry"));
        if (streamUploadFailures.Count > 0) sbTransferAnnotations.AppendLine(string.Format("{0} {1}", streamUploadFailures.Count, "Stream Upload Transfers were followed by a File Retry"));
      }


      var sbTimeSpan = new StringBuilder();
      // Only the transfer, removal and folder sections decide this. A run with only skipped files
      // or retry annotations still reports NO FILE SYNC NEEDED.
      if (sbBasicResults.Length == 0 && sbRemoveResults.Length == 0 && sbFolderResults.Length == 0)
      {
        sbTimeSpan.AppendLine("NO FILE SYNC NEEDED");
      }
      else
      {

        // TotalMinutes is a double, so 90 seconds prints as "TIME TO SYNC: 1.5 minutes.".
        sbTimeSpan.AppendLine(string.Format("TIME TO SYNC: {0} minutes.", (syncEndTime - syncStartTime).TotalMinutes));
      }
      // The order is basic, skipped, retries, removals, folders, time, which differs from the
      // order the builders are created.
      return new List<string>() { sbBasicResults.ToString(), sbSkipResults.ToString(), sbTransferAnnotations.ToString(), sbRemoveResults.ToString(), sbFolderResults.ToString(), sbTimeSpan.ToString() };
    }

    /// <summary>
    /// Set on every AddFailureToUpdateMetdataFile call, so the last caller's bulk value wins. It is
    /// read only by GetErrors.
    /// </summary>
    bool _bulkMetadata;

    /// <summary>
    /// Any location other than Dest falls into the source collection. This differs from AddSuccess
    /// and AddFailure, which ignore unknown locations.
    /// </summary>
    internal void AddFailureToUpdateMetdataFile(ProviderLocation providerLocation, string message, bool bulk)
    {
      _bulkMetadata = bulk;
      if (providerLocation == ProviderLocation.Dest)
        AddFailureToUpdateMetdataFileFromDest(message);
      else
        AddFailureToUpdateMetdataFileFromSource(message);
    }
    /// <summary>
    /// Same routing as the update method, with Dest to the destination bag and anything else to the
    /// source bag, but it has no bulk flag.
    /// </summary>
    internal void AddFailureToReadMetdataFile(ProviderLocation providerLocation, string message)
    {
      if (providerLocation == ProviderLocation.Dest)
        AddFailureToReadMetdataFileFromDest(message);
      else
        AddFailureToReadMetdataFileFromSource(message);
    }

    /// <summary>
    /// These metadata lists use commas as separators, matching the file transfer lines in
    /// GetErrors.
    /// </summary>
    public string updateMetadataFromSourceFailedChangesList
    {
      get { return string.Join(",", updateMetadataFromSourceFailed); }
    }

    public string updateMetadataFromDestinationFailedChangesList
    {
      get { return string.Join(",", updateMetadataFromDestinationFailed); }
    }

    public string readMetadataFromSourceFailedChangesList
    {
      get { return string.Join(",", readMetadataFromSourceFailed); }
    }

    public string readMetadataFromDestinationFailedChangesList
    {

      get { return string.Join(",", readMetadataFromDestinationFailed); }
    }

    public int updateMetadataFromSourceChangesFailedCount
    {
      get { return updateMetadataFromSourceFailed.Count; }
    }

    public int updateMetadataFromDestinationChangesFailedCount
    {
      get { return updateMetadataFromDestinationFailed.Count; }
    }

    public int readMetadataFromSourceChangesFailedCount
    {
      get { return readMetadataFromSourceFailed.Count; }
    }

    public int readMetadataFromDestinationChangesFailedCount
    {

      get { return readMetadataFromDestinationFailed.Count; }
    }

    public int transferToFolderSourceChangesFailedCount
    {
      get { return transferToFolderSourceChangesFailed.Count; }
    }

    public int transferToFolderDestinationChangesFailedCount
    {
      get { return transferToFolderDestinationChangesFailed.Count; }
    }

    public int transferToFolderSourceChangesSucceededCount
    {
      get { return transferToFolderSourceChangesSucceeded.Count; }
    }

    public int transferToFolderDestinationChangesSucceededCount
    {
      get { return transferToFolderDestinationChangesSucceeded.Count; }
    }

    public int transferToSourceChangesFailedCount
    {
      get { return transferToSourceChangesFailed.Count; }
    }

    public int transferToDestinationChangesFailedCount
    {
      get { return transferToDestinationChangesFailed.Count; }
    }

    public int transferToSourceChangesSucceededCount
    {
      get { return transferToSourceChangesSucceeded.Count; }
    }

    public int transferToDestinationChangesSucceededCount
    {
      get { return transferToDestinationChangesSucceeded.Count; }
    }

    public int removeFromSourceFailedCount
    {
      get { return removeFromSourceFailed.Count; }
    }

    public int removedFromDestFailedCount
    {
      get { return removeFromDestinationFailed.Count; }
    }

    public int removeFromSourceSucceededCount
    {
      get { return removeFromSourceSucceeded.Count; }
    }

    public int removeFromDestSucceededCount
    {
      get { return removeFromDestinationSucceeded.Count; }
    }

    /// <summary>
    /// Joined with semicolons; GetErrors prints these two folder failure lists.
    /// </summary>
    public string transferToFolderSourceChangesList
    {
      get { return string.Join(";", transferToFolderSourceChangesFailed); }
    }

    public string transferToFolderDestChangesList
    {
      get { return string.Join(";", transferToFolderDestinationChangesFailed); }
    }

    public string transferToFolderSourceChangesSucceededList
    {

      get { return string.Join(";", transferToFolderSourceChangesSucceeded); }
    }

    public string transferToFolderDestChangesSucceededList
    {
      get { return string.Join(";", transferToFolderDestinationChangesSucceeded); }
    }

    public string transferToSourceChangesSucceededFiles
    {
      get { return string.Join(";", transferToSourceChangesSucceeded); }
    }

    public string transferToDestinationChangesSucceededFiles
    {
      get { return string.Join(";", transferToDestinationChangesSucceeded); }
    }

    public string transferToDestinationChangesSkippedFiles
    {
      get { return string.Join(";", transferToDestinationChangesSkipped); }
    }

    public string removedFromSourceFailedFiles
    {

      get { return string.Join(";", removeFromSourceFailed); }
    }

    public string removedFromDestFailedFiles
    {
      get { return string.Join(";", removeFromDestinationFailed); }
    }

    public string removedFromSourceSucceededFiles
    {
      get { return string.Join(";", removeFromSourceSucceeded); }
    }

    public string removedFromDestSucceededFiles
    {
      get { return string.Join(";", removeFromDestinationSucceeded); }
    }

    /// <summary>
    /// Fields are written in header order, with Details under Direction, CompareResult under
    /// ReasonForSync, and CompareResultDetails under ReasonForSyncDetails. Reordering either this
    /// line or the header misaligns every row. A null field concatenates as an empty cell.
    /// </summary>
    internal void AddReportLine(UnifiedSyncReportLine usReportLine)
    {
      ReportGenerator.WriteLine(CsvField(usReportLine.Type) + "," + CsvField(usReportLine.Name) + "," + CsvField(usReportLine.Path) + "," + CsvField(usReportLine.Action) + "," + CsvField(usReportLine.Details) + "," + CsvField(usReportLine.CompareResult) + "," + CsvField(usReportLine.CompareResultDetails) + "," + CsvField(usReportLine.SyncStatus));
    }

    /// <summary>
    /// Leaves a value without commas, quotes or line breaks, or a null value, as it is. Otherwise
    /// it wraps the value in quotes and doubles inner quotes, so He said "hi" becomes "He said
    /// ""hi""".
    /// </summary>
    private static string CsvField(string value)
    {
      if (value == null || value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        return value;
      return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Eight column names; AddReportLine must keep writing exactly eight fields in this order.
    /// </summary>
    internal void AddStartReporLine()
    {
      ReportGenerator.WriteHeader("Type,Name,Path,Action,Direction,ReasonForSync,ReasonForSyncDetails,SyncStatus");
    }

    internal class UnifiedSyncReportLine
    {
      public string Name { get; internal set; }
      public string Path { get; internal set; }
      public string Action { get; internal set; }
      public string Type { get; internal set; }
      /// <summary>
      /// The four trailing columns default to N/A, while Name, Path, Action and Type default to
      /// null and produce empty cells.
      /// </summary>
      public string Details { get; internal set; } = "N/A";
      public string CompareResult { get; internal set; } = "N/A";
      public string SyncStatus { get; set; } = "N/A";
      public string CompareResultDetails { get; set; } = "N/A";
      public UnifiedSyncReportLine() { }
    }

    /// <summary>
    /// Skipped files also make this false. A run with no transfers at all returns true.
    /// </summary>
    public bool AllFileTransferSucceeded
    {
      get { return transferToDestinationChangesFailedCount == 0 && transferToSourceChangesFailedCount == 0 && transferToDestinationChangesSkipped.Count == 0; }
    }

    /// <summary>
    /// Only write failures count here; metadata read failures are not considered.
    /// </summary>
    public bool HasFailedMetadata
    {
      get { return updateMetadataFromDestinationChangesFailedCount > 0 || updateMetadataFromSourceChangesFailedCount > 0; }
    }

    public bool HasFailedZeroByteFiles
    {
      get { return zeroFileSizeFailuresDestCount > 0 || zeroFileSizeFailuresSourceCount > 0; }
    }

    /// <summary>
    /// Failure counts are not consulted, so this is also true when nothing was transferred at all,
    /// such as on a freshly constructed object.
    /// </summary>
    public bool AllFileTransferFailed
    {
      get { return transferToSourceChangesSucceededCount == 0 && transferToDestinationChangesSucceededCount == 0; }
    }
  }
}
