/*
 * Maps one XML page of register search results onto page counters and a document list; callers
 * page through results using TotalPages and CurrentPage.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ClarityAconexApi.Models
{
    /// <summary>One page of a search of a project's document register.</summary>
    [XmlRoot("RegisterSearch")]
    public class AconexRegisterSearch
    {
        public uint TotalPages { get; set; }
        public uint CurrentPage { get; set; }
        public uint TotalResultsOnPage { get; set; }

        /// <summary>
        /// The list starts empty, so a page without results yields an empty list.
        /// </summary>
        [XmlArray("SearchResults"), XmlArrayItem("Document")]
        public List<RegisterSearchSearchResultsDocument> SearchResults { get; set; } = new List<RegisterSearchSearchResultsDocument>();
    }
}
