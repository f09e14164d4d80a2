using Telsavia.PluginAPI;
using System;
using System.Collections.Generic;
using Dalrafen.FileSync.Engine.Interfaces;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using System.Configuration.Provider;
using Clarity.FileAccessor;
using ClarityAconexApi.Models;
using Clarity.SysUtils;
using Clarity.PluginAPI.TaskErrorCodes;
using Dalrafen.FileSync;
using Dalrafen.FileSync.Engine;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
  public class AconexProvider : ProviderMetadataBase, ISyncProvider, ISyncProviderTest, ISyncProviderBytes, ISyncMetadataProviderOnTransfer
  {
    AconexApi _api;
    AconexProviderOptions _options;
    IList<IFolderSync> _foldersFound = null;

    public override string BaseFolder
    {
      get { return _options.BaseId; }
    }

    public AconexProvider(ITokenDataAccess _oAuthTokenAccess, ProviderLocation location, AconexProviderOptions options,
      TransferMetadataDetails transferMetadataDetails,
      Action<string, bool> logF)
      : base(location, options, "Aconex", transferMetadataDetails, logF)
    {
      _options = options;
      _api = AconexApi.GetAconexAPI(_oAuthTokenAccess, options.Region, int.Parse(options.BaseId), logF);

    }

    protected override IFileSyncProviderApi GetProviderApi()
    {
      return _api;
    }

    protected override bool IsFlat
    {
      get { return true; }
    }

    protected override bool HasExtension
    {
      get { return false; }
    }

    protected override string SearchQuery
    {
      get { return _options.SearchQuery; }
    }

    public bool ReplaceFilenameWithMetadata
    {
      get
      {
        return _options.ReplaceFilenameWIthMetadata;
      }
    }

    protected override bool AlwaysCreateNew
    {
      get
      {
        var num = _options.Fields.FirstOrDefault(f => f.id.ToLower() == "documentnumber");
        return num != null && num.fillOption.ToLower() == "autonumber";
      }
    }

    internal bool UseDocumentNumber
    {
      get
      {
        return _options.Fields.FirstOrDefault(f => f.id.ToLower() == "documentnumber") != null;
      }
    }

    public bool OverrideModificationDate
    {
      get
      {
        return false;
      }
    }

    public override FileSyncLocationConsts.LocationType LocationType
    {
      get { return FileSyncLocationConsts.LocationType.Aconex; }
    }

    public ScanFileFormats.Format UploadScanFileFormatsSupported()
    {
      return ScanFileFormats.Format.FILE;
    }

    public ScanFileFormats.Format DownloadScanFileFormatsSupported()
    {
      return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
    }

    public override bool SupportsSyncDirection(SyncEngineDirection syncDirection)
    {
      // Aconex doesn't support deletes or sync
      return syncDirection != SyncEngineDirection.Sync; ;
    }

    public ReliableSnapshotValues ReliableSnapshotValuesTypes
    {
      get
      {
        return new ReliableSnapshotValues(ReliableSnapshotValues.TypesOfSnapshotValues.Version |
                                          ReliableSnapshotValues.TypesOfSnapshotValues.Size);
      }
    }

    public IList<IFileSync> EnumerateItems(bool recurse)
    {
      IList<IFolderSync> lst = new List<IFolderSync>();
      LogInfo(string.Format("Enumerate Items Identity Type: {0}", _identityMapping.MappingType));
      List<IFileSync> results = GetProviderApi().GetFiles(new SyncSearchParameters(BaseFolder, SearchQuery, recurse)).ToList();

      var removeOld = !UseDocumentNumber && !AlwaysCreateNew; //When using Document Number, there can be multiple docs and files with the same name! Also, when creating always new, we dont remove old versions
      foreach (AconexFile f in results.Cast<AconexFile>())
      {

        string fileName = f.name;
        if (UseDocumentNumber)
        {
          fileName = f.DocumentNumber;
        }

        if (AlwaysCreateNew)
        {
          fileName = f.DocumentId.ToString();
        }

        if (!string.IsNullOrEmpty(_options.VirtualFolder))
        {
          string fullPath = ParseFolder(_options.VirtualFolder, f);
          f.fileRelativePath = new FileSyncRelativeFilePath(Path.Combine(fullPath, fileName));
          BaseSyncFolder folder = new BaseSyncFolder();
          folder.folderRelativePath = new FileSyncRelativeDirectoryPath(fullPath);

          folder.name = f.name;
          folder.childCount = 1;
          lst.Add(folder);
        }
        else
        {
          f.fileRelativePath = new FileSyncRelativeFilePath(fileName);
        }

        f.fullPath = f.fileRelativePath.Path;
        f.fileRelativePathCompare = f.fileRelativePath;

      }


      if(this.UseDocumentNumber)
      {
        //Log the accepted Document Number properties we allow as mapped
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Document Number is being used for unique identification. When finding document numbers, the values we allow as mapped values:");
        int counter = 0;
        foreach (var alias in AconexApi.DocumentNumberAliases)
        {
          sb.AppendLine(string.Format("[{0}] - {1}", ++counter, alias));
        }
        LogInfo(sb.ToString());
      }


      if (removeOld)
      {
        List<IFileSync> filtered = new List<IFileSync>();
        foreach (AconexFile f in results.Cast<AconexFile>().OrderBy(x => x.version).Reverse())
        {
          if (filtered.FirstOrDefault(x => x.name == f.name) == null)
            filtered.Add(f);
        }

        LogInfo(string.Format("Removed all but latest versions for upload. Started with {0}, Ended with {1}", results.Count, filtered.Count));
        results = filtered;
      }

      //Log the accepted Document name properties we allow as mapped
      if (this.ReplaceFilenameWithMetadata)
      {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Document Name is being replaced with a mapping. When finding document name, the values we allow as mapped values:");
        int counter = 0;
        foreach (var alias in AconexApi.DocumentNameAliases)
        {
          sb.AppendLine(string.Format("[{0}] - {1}", ++counter, alias));
        }
        LogInfo(sb.ToString());
      }
      LogEnumeration(results);

      Cache.SetCache(results);
      _foldersFound = lst;
      return results;
    }

    public IList<IFolderSync> EnumerateFolderItems(bool recurse)
    {
      if (_foldersFound == null)
        EnumerateItems(recurse);
      return _foldersFound;
    }

    public string GetFile(IFileSync file)
    {
      try
      {
        var destination = getFileDestination(file);
        {
          _api.DownloadFile(file, destination);
          if (!File.Exists(destination))
          {
            throw new ClarityException(string.Concat(LocationTypeString, ": Download to ", destination, " failed!"), ClarityErrorCode.SyncProcessFailed);
          }
        }
        return destination;
      }
      catch (Exception e)
      {
        LogAggregate(e, "Error downloading File: " + file.name);
        return string.Empty;
      }
    }

    /// <summary>
    /// Put the file to the specified location
    /// There should be already an xml metadata file as input. If its not found and no xml is provided, the Mapping will just use the file when no mappings are found
    /// If a metadata xml (combined or a datafile) is provided we map the document values from it
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="sourceFile"></param>
    /// <param name="xmlMetadata"></param>
    /// <param name="modifiedDate"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    public IFileSync PutFileWithMetadataXML(string fileName, IFileSync sourceFile, string xmlMetadata, DateTime? modifiedDate, TransferOptions options)
    {
      string metadataDataFile = "";
      try
      {

        AttributeMappingConfig attributeMappingConfig = getAttributeMappingConfig();
        IFileSync result = null;

        MapValuesResult currentValues = null;
        AconexUploadDocumentModel uploadDoc = null;
        //We will process XML when provided

        var fileNameNoExt = Path.GetFileNameWithoutExtension(sourceFile.fileRelativePathCompare.FileName);

        if (!string.IsNullOrEmpty(xmlMetadata))
        {
          currentValues = MapValues(attributeMappingConfig, xmlMetadata, fileNameNoExt, false, fileName);
        }
        else
        {
          //No xml file to process but lets see if we can find some metadata from the options
          metadataDataFile = getMetadatFile(fileName, xmlMetadata);
          if (!File.Exists(metadataDataFile))
          {
            LogWarning("Error finding metadata file: " + metadataDataFile + ". There will not be a metadata transfer for " + Path.GetFileName(fileName) + ".");
          }
          else
          {
            currentValues = MapValues(attributeMappingConfig, metadataDataFile, fileNameNoExt, true, fileName);
          }
        }
        uploadDoc = currentValues?.Document;
        if (uploadDoc == null)
          throw new ApplicationException("Unable to map metadata for " + Path.GetFileName(fileName));

        IFileSync existingCorrespondingDocument = AlwaysCreateNew ? null : sourceFile.CorrespondingFile;
        if (existingCorrespondingDocument == null)
        {
          _logF?.Invoke($"Uploading new file to Aconex: {Path.GetFileName(fileName)}.", false);
          result = _api.UploadNewFile(fileName, ExtractMappedFilename(currentValues?.Mappings, fileName), uploadDoc);
        }
        else
        {
          _logF?.Invoke($"Uploading new copy of existing file to Aconex: {Path.GetFileName(fileName)}.", false);
          result = _api.UploadNewFileVersion(fileName, (existingCorrespondingDocument as AconexFile).DocumentId, uploadDoc);
          if (result != null)
          {
            result.version = existingCorrespondingDocument.version + 1;
            result.modified_at = DateTime.Now;
          }
        }
        if (result == null)
        {
          throw new ApplicationException("Unable to upload new file " + Path.GetFileName(fileName) + " to Aconex");
        }

        Cache.PutDocument(result);
        return result;
      }
      catch (Exception ex)
      {
        LogAggregate(ex, $"Error uploading File: {fileName}");
      }
      finally
      {
        if (!string.IsNullOrEmpty(metadataDataFile))
        {
          metadataDataFile.DeleteIfExists();
        }
      }
      return null;

    }

    public IFileSync PutBytes(byte[] data, IFileSync file, DateTime? modifiedDate, TransferOptions options)
    {
      throw new NotSupportedException("Aconex only supports uploads with metadata");
    }

    public IFileSync PutFile(string fileName, IFileSync file, DateTime? modifiedDate, TransferOptions options)
    {
      throw new NotSupportedException("Aconex only supports uploads with metadata");
    }

    bool ISyncProviderTest.RemoveFolder(FileSyncRelativeDirectoryPath relativePath)
    {
      throw new NotSupportedException("Aconex does not support removing folders");

    }

    private class MapValuesResult
    {
      public AconexUploadDocumentModel Document { get; set; }
      public Dictionary<string, string> Mappings { get; set; }

      public MapValuesResult()
      {

      }
    }

    /// <summary>
    /// Get the value for the filename mapping, or the passed in filename if no mapping is found
    /// </summary>
    /// <param name="mappings"></param>
    /// <param name="originalFileName"></param>
    /// <returns></returns>
    string ExtractMappedFilename(Dictionary<string, string> mappings, string originalFileName)
    {
      if (!ReplaceFilenameWithMetadata || mappings == null || mappings.Count == 0)
      {
        return "";
      }
      //Default field
      string matchedKey = "";
      foreach (var alias in AconexApi.DocumentNameAliases)
      {
        matchedKey = mappings.Keys.FirstOrDefault(x => x.ToLower() == alias.ToLower());
        if (!string.IsNullOrEmpty(matchedKey))
        {
          break;
        }
      }

      if (!string.IsNullOrEmpty(matchedKey) && !string.IsNullOrEmpty(mappings[matchedKey]))
      {
        string mappedValue = mappings[matchedKey];
        //Some providers don't filter by file type, so we could end up with the case where a structural model (revit file) is transferred as a PDF
        //By adding a different extensions, we would change the type, thus we need to see if we can force the original file name to be based off its original ext
        string origExt = Path.GetExtension(originalFileName);

        //If there is NO ext on the mapped vlue, but the original filename ha an ext, add the original ext to the mapped name
        if (string.IsNullOrEmpty(Path.GetExtension(mappedValue)) && !string.IsNullOrEmpty(origExt))
        {
          LogInfo("Mapped filename: '" + mappedValue + "' did not have an extension, we are adding the original extension '" + origExt + "'");
          mappedValue += origExt;
        }

        LogInfo("Mapped filename: '" + originalFileName + "' -> '" + mappedValue + "'");
        return mappedValue;

      }

      LogWarning("Document Name mapping was needed but not found, using original filename: " + originalFileName + "!");
      return originalFileName;


    }


    private string ParseFolder(string virtualFolder, AconexFile aconexFile)
    {
      string outputFolder = virtualFolder;
      var regex = new Regex(@"\[([^\]\[]*?)\]");
      foreach (Match match in regex.Matches(virtualFolder))
      {
        var parmName = match.Groups[1].Value;
        LogInfo("Found parameter in Virtual folder: " + parmName);
        var prop = aconexFile.SearchResultsDoc.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == parmName.ToLower());
        if (prop != null)
        {
          var val = prop.GetValue(aconexFile.SearchResultsDoc);
          string attrValue = val?.ToString() ?? string.Empty;
          outputFolder = outputFolder.Replace(match.Value, attrValue);
        }
        else
        {
          LogWarning("NO mapped value for parameter in Virtual folder: " + parmName);
        }
      }

      return outputFolder;

    }

    /// <summary>
    /// -- OVERRIDE -- we dont want to use default compare that Provider method does when not looking up files locally
    /// </summary>
    /// <returns></returns>
    protected override IComparePathGenerator GetComparePathGenerator()
    {
      IComparePathGenerator comparePathGenerator = FilePathCompareGenerator.getMetadataComparer(_identityMapping,
                                                                                                getAttributeMappingConfig(), 
                                                                                                _logF);
      return comparePathGenerator;
    }
    /// <summary>
    /// Map the passed in values to an existing document on Aconex
    /// </summary>
    /// <param name="attributeMappingConfig"></param>
    /// <param name="attributeXmlFile"></param>
    /// <param name="fileNameNoExt">File Name to properly map value from if specified</param>
    /// <param name="isFile">isFile is used with the MetadataOutputXMLWrapper.GetEnvironmentDataFromXMLFile(), signals its a datafile or combined file</param>
    /// <param name="sourceFileName"></param>
    /// <returns></returns>
    private MapValuesResult MapValues(AttributeMappingConfig attributeMappingConfig, string attributeXmlFile, string fileNameNoExt, bool isFile, string sourceFileName = null)
    {
      List<string> missingRequiredMappings = new List<string>();
      List<string> missingMappings = new List<string>();
      int mappingFound = 0;

      //lets make an instance of the uploaded doc, and set all the properties!
      AconexUploadDocumentModel uploadDocument = new AconexUploadDocumentModel()
      {
        //Istance always has file to uplaod, just sever1 doesnt it
        HasFile = true
      };

      //Get File AttributeValues
      System.Collections.Generic.Dictionary<string, string> fileAttributeValues = null;
      if (attributeMappingConfig != null && !string.IsNullOrEmpty(attributeXmlFile))
      {
        fileAttributeValues = isFile ?
                              AttributeXMLMapper.GetEnvironmentDataFromXMLFile(attributeXmlFile, attributeMappingConfig, sourceFileName) :
                              AttributeXMLMapper.GetEnvironmentDataFromXMLString(attributeXmlFile, attributeMappingConfig, sourceFileName);
        LogInfo($"{fileAttributeValues.Count} Mapped Properties to Find in Aconex: {string.Join(",", fileAttributeValues.Keys)}");
      }

      // get all the properties the the accepted upload document, and see if we any of them are set in our options/Aconex Fields
      var pros = typeof(AconexUploadDocumentModel).GetProperties();
      foreach (var prop in pros)
      {
        // see if we can grab the fields eaisly (this is most of the time!
        AconexProviderOptions.AconexField field = _options.Fields.FirstOrDefault(f => f.id == prop.Name);
        if (field == null)
        {
          //some fields have extra info added the the standard metadat field (for mappred values), we try anothe find method if the above fails
          field = _options.Fields.FirstOrDefault(f => prop.Name.ToLower().StartsWith(f.id.ToLower())); //test lowercases for for safetys sake
        }

        //If we have a field, lets fill it!
        if (field != null)
        {
          bool isDoctNumber = field.id.ToLower() == "documentnumber";
          //First, we check for the special cases like 
          //If mapping is for the docment number and we write with filename, but using a suffix
          if (isDoctNumber && field.fillOption.ToLower() == "filename")
          {
            prop.SetValue(uploadDocument, fileNameNoExt);
          }

          //If mapping is for the docment number and we write with autonumber, set the autonumber confing on the instance,
          else if (isDoctNumber && field.fillOption.ToLower() == "autonumber")
          {
            uploadDocument.AutoNumber = true;
          }
          else if (field.fillOption == "Mapped")
          {
            //We map values by lookup values in the metadata xml
            if (attributeMappingConfig != null && !string.IsNullOrEmpty(attributeXmlFile))
            {
              LogInfo($"{fileAttributeValues.Count} Mapped Properties to Find in Aconex: {string.Join(",", fileAttributeValues.Keys)}");
              var matchedKey = fileAttributeValues.Keys.FirstOrDefault(k => k.ToLower() == prop.Name.ToLower());
              //Special case for Docment Number in Aconex - we allow a few possible field options
              
              if(string.IsNullOrEmpty(matchedKey) && isDoctNumber)
              {
                //Try based on alias, first one to match
                foreach (var alias in AconexApi.DocumentNumberAliases)
                {
                  matchedKey = fileAttributeValues.Keys.FirstOrDefault(x => x.ToLower() == alias.ToLower());
                  if (!string.IsNullOrEmpty(matchedKey))
                  {
                    break;
                  }
                }
              }
              if (!string.IsNullOrEmpty(matchedKey))
              {
                LogInfo("Property found: " + prop.Name + ", looking for value.");
                mappingFound++;

                //Format the value based on the property type (with error checking)
                if (prop.PropertyType == typeof(bool))
                {
                  bool actualValue;
                  if (bool.TryParse(fileAttributeValues[matchedKey], out actualValue))
                  {
                    prop.SetValue(uploadDocument, actualValue);
                  }
                  else
                  {
                    missingMappings.Add(prop.Name);
                  }
                }
                else if (prop.PropertyType == typeof(uint))
                {
                  uint actualValue;
                  if (uint.TryParse(fileAttributeValues[matchedKey], out actualValue))
                  {
                    prop.SetValue(uploadDocument, actualValue);
                  }
                  else
                  {
                    missingMappings.Add(prop.Name);
                  }
                }
                else if (prop.PropertyType == typeof(long))
                {
                  long actualValue;
                  if (long.TryParse(fileAttributeValues[matchedKey], out actualValue))
                  {
                    prop.SetValue(uploadDocument, actualValue);
                  }
                  else
                  {
                    missingMappings.Add(prop.Name);
                  }
                }
                else if (prop.PropertyType == typeof(DateTime))
                {
                  DateTime actualValue;
                  if (DateTime.TryParse(fileAttributeValues[matchedKey], out actualValue))
                  {
                    prop.SetValue(uploadDocument, actualValue);
                  }
                  else
                  {
                    LogInfo("DateTime Property " + prop.Name + " could not be parsed: " + fileAttributeValues[matchedKey] + ".");
                    missingMappings.Add(prop.Name);
                  }
                }
                else if (prop.PropertyType == typeof(string))
                {
                  prop.SetValue(uploadDocument, fileAttributeValues[matchedKey]);
                  if (string.IsNullOrEmpty(fileAttributeValues[matchedKey]))
                  {
                    LogInfo("String Property " + prop.Name + " could not be parsed: " + fileAttributeValues[matchedKey] + ".");
                    missingMappings.Add(prop.Name);
                  }
                }
                else
                {
                  missingMappings.Add(prop.Name);
                }
              }
              else
              {
                LogInfo("Property not found: " + prop.Name);
                missingMappings.Add(prop.Name);
              }

            }
          }
          //Fixed value, just fill in the option value
          else if (field.fillOption == "FixedValue")
          {
            if (prop.PropertyType == typeof(bool))
            {
              bool actualValue;
              if (bool.TryParse(field.value, out actualValue))
              {
                prop.SetValue(uploadDocument, actualValue);
              }
            }
            else if (prop.PropertyType == typeof(uint))
            {
              uint actualValue;
              if (uint.TryParse(field.value, out actualValue))
              {
                prop.SetValue(uploadDocument, actualValue);
              }
            }
            else if (prop.PropertyType == typeof(long))
            {
              long actualValue;
              if (long.TryParse(field.value, out actualValue))
              {
                prop.SetValue(uploadDocument, actualValue);
              }
            }
            else if (prop.PropertyType == typeof(DateTime))
            {
              DateTime actualValue;
              if (DateTime.TryParse(field.value, out actualValue))
              {
                prop.SetValue(uploadDocument, actualValue);
              }
            }
            else if (prop.PropertyType == typeof(string))
            {
              prop.SetValue(uploadDocument, field.value);
            }
            else if (prop.PropertyType == typeof(object))
            {
              //We just set this with the string value, the Consuming API will assume its something like a CREATED USER (as the object type shoud only be that type for now)
              prop.SetValue(uploadDocument, field.value);
            }
          }
        }
      }
      if (missingMappings.Count > 0)//If we cant find a mapping we report a warning.The field may be set or required to be set in the AconexProvider Configurator
      {
        foreach (var mm in missingMappings)
        {
          if ((_options.Fields.FirstOrDefault(x => x.id == mm) ?? _options.Fields.FirstOrDefault(x => mm.ToLower().StartsWith(x.id.ToLower())))?.required == true)// if its set to required
          {
            missingRequiredMappings.Add(mm);
          }
        }
        LogWarning("Field(s) '" + string.Join(",", missingMappings) + "' could not be mapped to the metadata.");
        if (missingRequiredMappings.Count > 0)// and the required metadata is not there we cancel the upload.
        {
          throw new ProviderException("Required field(s) '" + string.Join(",", missingRequiredMappings) + "' could not be mapped to the metadata.");
        }

      }

      return new MapValuesResult()
      {
        Document = uploadDocument,
        Mappings = fileAttributeValues ?? new Dictionary<string, string>()
      };
    }
  }
}
