/*
 * Data classes filled from the document service's JSON by property name: file attributes, errors,
 * folder attribute definitions and naming standards. Two helpers find the content hash attribute
 * by case-insensitive name through BIM360Consts.IsClarityHash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.BIM360Utils.Metadata;

namespace Clarity.SkyScraperApiProxy
{
    /// <summary>
    /// The document attributes of one file version, as the document service returns them.
    /// </summary>
    public class BIM360DocumentMetadata
    {
        public string itemUrn { get; set; }
        public string name { get; set; }
        public string title { get; set; }
        public string number { get; set; }
        public string description { get; set; }
        public int revisionNumber { get; set; }
        public BIM360ApprovalStatus approvalStatus { get; set; }
        public List<BIM360CustomAttribute> customAttributes { get; set; }

        /// <summary>
        /// The value of the file's content hash attribute; "" without one.
        /// </summary>
        public string GetClarityHash()
        {
            // Takes the first matching attribute. Gives "" when the list is null, when nothing
            // matches or when the value is null.
            return customAttributes?.FirstOrDefault(a => BIM360Consts.IsClarityHash(a.name))?.value ?? "";
        }
    }

    public class BIM360MetadataError
    {
        public string code { get; set; }
        public string title { get; set; }
        public string detail { get; set; }
    }

    public class BIM360MetadataGetResponse
    {
        public List<BIM360DocumentMetadata> results { get; set; }
        public List<BIM360MetadataError> errors { get; set; }
    }

    public class CustomAttributeResults
    {
        public int id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public List<string> arrayValues { get; set; }
    }

    /// <summary>
    /// The custom attributes a folder defines.
    /// </summary>
    public class Bim360MetadataDefinitions
    {
        /// <summary>
        /// Starts as an empty list, so HasClarityHash and GetClarityHashId work when the JSON omits
        /// results.
        /// </summary>
        public List<CustomAttributeResults> results { get; set; } = new List<CustomAttributeResults>();

        public bool HasClarityHash()
        {
            return results.Any(r => BIM360Consts.IsClarityHash(r.name));
        }

        public int GetClarityHashId()
        {
            // Throws when the attribute is absent, so callers facing folders that may lack it
            // check HasClarityHash first.
            var hash = results.FirstOrDefault(r => BIM360Consts.IsClarityHash(r.name));
            if (hash == null)
                throw new ApplicationException($"The folder defines no '{BIM360Consts.ClarityHashAttributeName}' attribute!");
            return hash.id;
        }
    }

    public class Bim360NamingStandardField
    {
        public string name { get; set; }
    }

    public class Bim360NamingStandardDefinition
    {
        /// <summary>
        /// Defaults to an empty list so fields can be read without null checks when the JSON leaves
        /// them out.
        /// </summary>
        public List<Bim360NamingStandardField> fields { get; set; } = new List<Bim360NamingStandardField>();
    }

    public class Bim360NamingStandard
    {
        /// <summary>
        /// Defaults so definition.fields can be reached without null checks.
        /// </summary>
        public Bim360NamingStandardDefinition definition { get; set; } = new Bim360NamingStandardDefinition();
    }
}
