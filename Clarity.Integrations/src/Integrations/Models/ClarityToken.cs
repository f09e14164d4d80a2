/*
 * Holds a single access token string.
 */
namespace Clarity.Integrations.Models
{
	public class ClarityToken
	{
		public string AccessToken { get; set; }
	}
}
