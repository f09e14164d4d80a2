/*
 * Request body for exporting a list of file versions, with separate include flags for standard,
 * issue and photo markups and an output file name.
 */
using System.Collections.Generic;

namespace Clarity.Integrations.Models.ConstructionExport
{
	public class IssueMarkups
	{
		public bool includePublishedMarkups { get; set; }
		public bool includeUnpublishedMarkups { get; set; }
	}

	public class Options
	{
		public StandardMarkups standardMarkups { get; set; } = new();
		public IssueMarkups issueMarkups { get; set; } = new();
		/// <summary>
		/// No initializer, so this stays null unless set.
		/// </summary>
		public string outputFileName { get; set; }
		public PhotoMarkups photoMarkups { get; set; } = new();
	}

	public class PhotoMarkups
	{
		public bool includePublishedMarkups { get; set; }
		public bool includeUnpublishedMarkups { get; set; }
	}

	public class AdskConstructionExport
	{
		/// <summary>
		/// Unlike the options objects, this list has no initializer and stays null until assigned.
		/// </summary>
		public List<string> fileVersions { get; set; }
		public Options options { get; set; } = new();
	}

	public class StandardMarkups
	{
		public bool includePublishedMarkups { get; set; }
		public bool includeUnpublishedMarkups { get; set; }
		public bool includeMarkupLinks { get; set; }
	}
}
