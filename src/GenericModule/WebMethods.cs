/*
 * Exposes two JSON methods that refresh the options of a dynamic setting, found by exact FieldName
 * among the module's DynamicSettingSpecs. RefreshToolDiscovery reruns the module's discovery and
 * overwrites the spec's EnumValues with the result. RefreshRemoteOptions has the module fetch the
 * options from the setting's remote source and returns them. An unknown name, or a setting without
 * the needed section, gives a failure result rather than an exception.
 */
using ModuleShared;

namespace GenericModule
{
	/// <summary>
	/// The module's API.
	/// </summary>
	public class WebMethods : WebMethodsBase
	{
		private readonly ModuleMain module;

		public WebMethods(ModuleMain module)
		{
			this.module = module;
		}

		[JSONMethod("Re-runs tool discovery for a setting and stores the options found on it.", "The options found, path to display name.")]
		public ActionResult<Dictionary<string, string>> RefreshToolDiscovery(string settingName)
		{
			var spec = module.DynamicSettingSpecs.FirstOrDefault(s => s.FieldName == settingName);
			if (spec?.ToolDiscovery == null)
				return ActionResult<Dictionary<string, string>>.FailureReason($"{settingName} is not a setting with tool discovery.");

			spec.EnumValues = module.DiscoverToolInstallations(spec.ToolDiscovery, settingName);
			return new ActionResult<Dictionary<string, string>>(spec.EnumValues);
		}

		[JSONMethod("Fetches a setting's options again from its remote source.", "The options, value to label.")]
		public async Task<ActionResult<Dictionary<string, string>>> RefreshRemoteOptions(string settingName)
		{
			var spec = module.DynamicSettingSpecs.FirstOrDefault(s => s.FieldName == settingName);
			if (spec?.RemoteOptionSource == null)
				return ActionResult<Dictionary<string, string>>.FailureReason($"{settingName} is not a setting with a remote option source.");

			// Unlike tool discovery, nothing is assigned to the spec here; whatever the module's
			// method does with the fetched options is left to it.
			return new ActionResult<Dictionary<string, string>>(await module.FetchAndApplyRemoteOptionsAsync(spec));
		}
	}
}
