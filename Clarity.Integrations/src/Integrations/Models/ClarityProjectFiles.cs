/*
 * Describes model targets for a project task and reads a JSON array of them into a list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Clarity.Integrations.Models
{
	public class ClarityProjectFiles
	{
		public class ProjectTaskModelTarget
		{
			public enum EFileType
			{
				File,
				RevitServer,
				C4R,
				C4RNextGen,
				ProjectWise
			}

			public string Name { get; set; }
			public string ExternalId { get; set; }
			public string Guid { get; set; }
			public string ModelType { get; set; }

			public EFileType FileType { get; set; }

			/// <summary>
			/// Default System.Text.Json options apply: property names match case-sensitively,
			/// FileType must be a number (0 File through 4 ProjectWise), and JSON null gives null.
			/// </summary>
			public static List<ProjectTaskModelTarget> DeserializeProjectModelTargets(string json)
			{
				return JsonSerializer.Deserialize<List<ProjectTaskModelTarget>>(json);
			}
		}
	}
}
