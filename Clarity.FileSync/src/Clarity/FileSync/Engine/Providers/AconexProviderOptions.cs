/*
 * Holds the Aconex connection settings (project id, region, virtual folder, field fill rules) and
 * builds one search string from a list of query terms inside the constructor. The provider reads
 * BaseId, Region, VirtualFolder, Fields and SearchQuery from here when it enumerates and uploads.
 * GetTestOptions builds a preset instance with two queries and the default test fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
  public class AconexProviderOptions : ProviderOptions
  {
    internal const string _enumerateFileParameters = @"approved,asBuiltRequired,attribute1,attribute2,attribute3,attribute4,author,authorisedBy,category,check1,check2,comments,comments2,confidential,contractDeliverable,contractnumber,contractordocumentnumber,contractorrev,current,date1,date2,discipline,docno,doctype,filename,fileSize,fileType,forreview,markupLastModifiedDate,milestonedate,modifiedby,numberOfMarkups,packageNumber,percentComplete,plannedsubmissiondate,printSize,projectField1,projectField2,projectField3,received,reference,registered,reviewed,reviewSource,reviewstatus,revision,revisiondate,selectlist1,selectlist2,selectlist3,selectlist4,selectlist5,selectlist6,selectlist7,selectlist8,selectlist9,selectlist10,scale,statusid,tagNumber,title,toclient,trackingid,versionnumber,vdrcode,vendordocumentnumber,vendorrev,versionnumber";
    private string _baseId;
    internal string SearchQuery { get { return _searchQuery; } }
    public List<AconexField> Fields { get; }
    public bool ReplaceFilenameWIthMetadata { get; private set; }
    private string _region;
    private string _virtualFolder;
    private string _searchQuery = "";
    //constructor to build byu configaration vs local derve clas paramterers
    public AconexProviderOptions(string baseId, string region, string virtualFolder, bool replaceFilenameWithMetadata, List<AconexQuery> queries, List<AconexField> fields, MetadataMappingLocator locator)
      : base(false)
    {
      _baseId = baseId;
      _region = region;
      _virtualFolder = virtualFolder;
      this.Fields = fields;
      this.ReplaceFilenameWIthMetadata = replaceFilenameWithMetadata;
      this.AddMetadataMappingsLocator(locator);
      _searchQuery = createQuery(queries);

    }

    /// <summary>
    /// Joins the terms in list order, with ids lowercased: the first term is written bare and each
    /// later one is prefixed by AND, or by NOT when its operator is "=~". An empty list gives
    /// "*:*". For example, filetype = dwg followed by author = Sample Builders Co gives
    /// filetype:dwg AND author:"Sample Builders Co".
    /// </summary>
    private string createQuery(List<AconexQuery> queries)
    {
      string query = "";

      if (queries.Count == 0)
        return "*:*";

      // Starting from "*:*" puts every term after an operator, including the first, so an
      // exclusion is never left bare. A single "=~" term on discipline x gives "*:* NOT
      // discipline:x".
      if (queries.Any(x => x.queryOperator == "=~"))
      {
        query = "*:*";
      }

      foreach (var q in queries)
      {
        string queryOperator = q.queryOperator == "=~" ? "NOT" : "AND";
        query += query == "" ? q.id.ToLower() + ":" + quoteValue(q.value) : " " + queryOperator + " " + q.id.ToLower() + ":" + quoteValue(q.value);
      }
      return query;
    }

    /// <summary>
    /// Values that contain whitespace are wrapped in double quotes so they stay one term. Null and
    /// single-word values pass through unchanged.
    /// </summary>
    private static string quoteValue(string value)
    {
      return value != null && value.Any(char.IsWhiteSpace) ? "\"" + value + "\"" : value;
    }

    public string BaseId
    {
      get { return _baseId; }
    }



    public string Region
    {
      get { return _region; }
    }

    public string VirtualFolder
    {
      get { return _virtualFolder; }
    }
    

    //for ease of use of this util lets have a simple construtor and methid for doing the test
    public static AconexProviderOptions GetTestOptions(string baseId, string region, MetadataMappingLocator locator)
    {
      return new AconexProviderOptions(baseId, region, locator);
    }

    private AconexProviderOptions(string baseId, string region, MetadataMappingLocator locator)
      :base(false)
    {
      _baseId = baseId;
      _region = region;
      // During enumeration, the provider replaces each bracketed segment with the value of the
      // search-result property of that name, matched case-insensitively. Files are then grouped
      // into folders by Discipline.
      _virtualFolder = "/Copy.5/[Discipline]";
 
      this.AddMetadataMappingsLocator(locator);
      //Standard query objects for testing
      var authorQuery = new AconexQuery() { id = "author", name = "Created By", queryOperator = "=", value = "Sample Builders Co" };
      var fileTypeQuery = new AconexQuery() { id = "filetype", name = "File Type", queryOperator = "=", value = "dwg" };
      var queries = new List<AconexQuery>();
      queries.Add(fileTypeQuery);
      queries.Add(authorQuery);

      this.Fields = new List<AconexField>();

      _searchQuery = createQuery(queries);

      //using Standard Fields
      this.Fields = GetDefaultFieldTest();

    }
    /// <summary>
    /// Preset fields for tests. DocumentNumber on AutoNumber makes the provider upload every file
    /// as a new document instead of a new version. Title and Revision are read from mapped
    /// metadata, and the other three get fixed values.
    /// </summary>
    public static List<AconexField> GetDefaultFieldTest()
    {
      List<AconexField> fields = new List<AconexField>();
      // Fill in attributes that are already owned/mapped into the source need to be mapped TO the target

      var field1 = new AconexField() { id = "Discipline", name = "Discipline", fillOption = "FixedValue", value = "Discipline 1" };
      var field2 = new AconexField() { id = "DocumentNumber", name = "Document No", fillOption = "AutoNumber" };
      var field3 = new AconexField() { id = "DocumentTypeId", name = "Type", fillOption = "FixedValue", value = "1879048197" };
      var field4 = new AconexField() { id = "Title", name = "Title", fillOption = "Mapped" };
      var field5 = new AconexField() { id = "DocumentStatusId", name = "Status", fillOption = "FixedValue", value = "1879048205" };
      var field6 = new AconexField() { id = "Revision", name = "Revision", fillOption = "Mapped" };

      fields.Add(field1);
      fields.Add(field2);
      fields.Add(field3);
      fields.Add(field4);
      fields.Add(field5);
      fields.Add(field6);
      return fields;
    }

    public class AconexQuery
    {
      public string id { get; set; }
      public string name { get; set; }
      /// <summary>
      /// The operator "=~" turns the term into an exclusion (NOT). Every other value is joined with
      /// AND.
      /// </summary>
      public string queryOperator { get; set; }
      public string value { get; set; }
      public AconexQuery()
      {

      }

    }

    public class AconexField
    {
      public string id { get; set; }
      public string name { get; set; }
      /// <summary>
      /// The provider compares "Mapped" and "FixedValue" exactly. "filename" and "autonumber" are
      /// compared case-insensitively and only take effect on the DocumentNumber field.
      /// </summary>
      public string fillOption { get; set; }
      public string value { get; set; }
      /// <summary>
      /// When this is true and the field cannot be mapped, MapValues throws a ProviderException and
      /// that file's upload fails.
      /// </summary>
      public bool required { get; set; }

      public AconexField() { }

    }
  }
}
