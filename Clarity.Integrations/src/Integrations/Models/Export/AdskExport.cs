/*
 * Mirrors an export job reply: id, status, and a result holding an output URL and error details.
 */
namespace Clarity.Integrations.Models.Export
{
	public class AdskExport
	{
		public string id { get; set; }
		public string status { get; set; }
		/// <summary>
		/// Result, output and error all start non-null, so reading result.output.signedUrl does not
		/// throw when they are absent.
		/// </summary>
		public Result result { get; set; } = new();
	}

	public class Result
	{
		public Output output { get; set; } = new();
		public Error error { get; set; } = new();
	}

	public class Output
	{
		public string signedUrl { get; set; }
	}

	public class Error
	{
		public string code { get; set; }
		public string title { get; set; }
		public string detail { get; set; }
	}
}
