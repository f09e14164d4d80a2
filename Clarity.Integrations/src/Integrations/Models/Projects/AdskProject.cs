/*
 * Models a project resource: a jsonapi version and a data resource whose attributes carry a name,
 * scopes and an extension with type, version, schema link and project type.
 */
using System.Collections.Generic;

namespace Clarity.Integrations.Models.Projects
{
	/// <summary>
	/// Named like classes in the Commands namespace; importing both namespaces makes unqualified
	/// names ambiguous.
	/// </summary>
	public class Attributes
	{
		public string name { get; set; }
		/// <summary>
		/// No initializer, so this is null unless set.
		/// </summary>
		public List<string> scopes { get; set; }
		public Extension extension { get; set; } = new();
	}

	public class Data
	{
		public string type { get; set; }
		public string id { get; set; }
		public Attributes attributes { get; set; } = new();
	}

	public class ExtensionData
	{
		public string projectType { get; set; }
	}

	public class Extension
	{
		public string type { get; set; }
		public string version { get; set; }
		public Schema schema { get; set; } = new();
		public ExtensionData data { get; set; } = new();
	}

	public class Jsonapi
	{
		public string version { get; set; }
	}

	public class AdskProject
	{
		public Jsonapi jsonapi { get; set; } = new();
		public Data data { get; set; } = new();
	}

	public class Schema
	{
		public string href { get; set; }
	}
}
