/*
 * Holds two boolean sync settings: FilterByPayload defaults to true and UseFileSyncOnly to false.
 */
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using Newtonsoft.Json;

namespace Clarity.Integrations
{
	internal class UnifiedSyncConfigOptions
	{
		public bool FilterByPayload { get; set; } = true;

		public bool UseFileSyncOnly { get; set; } = false;
	}
}
