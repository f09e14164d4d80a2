/*
 * Shapes a JSON:API style command document: a jsonapi version, a primary data resource with
 * attributes and related resource identifiers, and an included list. Every nested object and list
 * starts non-null, so callers can set deep fields directly and a serializer writes empty objects
 * rather than nulls.
 */
using System.Collections.Generic;

namespace Clarity.Integrations.Models.Commands
{
	public class AdskCommand
	{
		public Jsonapi jsonapi { get; set; } = new();
		public Data data { get; set; } = new();
		public List<Included> included { get; set; } = new();
	}

	public class Jsonapi
	{
		public string version { get; set; }
	}

	public class Data
	{
		public string type { get; set; }
		public string id { get; set; }
		public Attributes attributes { get; set; } = new();
		public Relationships relationships { get; set; } = new();
	}

	public class Attributes
	{
		public string status { get; set; }
		public string name { get; set; }
		public string displayname { get; set; }
		public Extension extension { get; set; } = new();
	}

	public class Extension
	{
		public string type { get; set; }
		public string version { get; set; }
	}

	public class Relationships
	{
		public Resources resources { get; set; } = new();
	}

	public class Resources
	{
		public List<Datum> data { get; set; } = new();
	}

	public class Datum
	{
		public string type { get; set; }
		public string id { get; set; }
	}
	/// <summary>
	/// Included entries reuse Attributes, so each carries status, name, displayname and an
	/// extension.
	/// </summary>
	public class Included
	{
		public string id { get; set; }
		public Attributes attributes { get; set; } = new();
	}
}
