using System.Globalization;
using System.Text.RegularExpressions;

using ModuleShared;

namespace GenericModule
{
	/// <summary>
	/// The module's settings, loaded from GenericModule.kvp.
	/// </summary>
	public class GenericModuleConfig : SettingStore
	{
		public enum UpdateSteps
		{
			SteamCMD
		}

		public class UpdateStage
		{
			public UpdateSteps UpdateSource { get; set; }
			/// <summary>
			/// The defaults include every flag, so a stage that names no platform or architecture
			/// survives the filtering in ModuleMain's constructor.
			/// </summary>
			public SupportedOS UpdateSourcePlatform { get; set; } = SupportedOS.Windows | SupportedOS.Linux | SupportedOS.MacOS;
			public SystemArchitecture UpdateSourceArch { get; set; } = SystemArchitecture.x86 | SystemArchitecture.x86_64 | SystemArchitecture.ARM | SystemArchitecture.AArch64;
			public string UpdateSourceData { get; set; } = "";
			public string UpdateSourceVersion { get; set; } = "";
			/// <summary>
			/// When set, SetCurrentApp uses this stage only if that AppSettings key holds exactly
			/// UpdateSourceConditionValue.
			/// </summary>
			public string UpdateSourceConditionSetting { get; set; } = "";
			public string UpdateSourceConditionValue { get; set; } = "";
		}

		public class AppSection
		{
			/// <summary>
			/// The dynamic settings' values, by field name.
			/// </summary>
			public Dictionary<string, string> AppSettings = [];
			public string ApplicationIPBinding = "0.0.0.0";
			public int MaxUsers = 10;
			public string BaseDirectory = "./server/";
			public string RootDir = "./server/";
			public string ExecutableWin = "";
			public string ExecutableLinux = "";
			public string CommandLineArgs = "";
			/// <summary>
			/// A log file, relative to the base directory, whose new lines are the console. Empty for none.
			/// </summary>
			public string ConsoleLogFile = "";
			public bool SupportsLiveSettingsChanges;
			/// <summary>
			/// {0} is the setting key and {1} the new value. For example, "maxplayers" and "20"
			/// give "maxplayers 20".
			/// </summary>
			public string LiveSettingChangeCommandFormat = "{0} {1}";
			public List<UpdateStage> UpdateSources = [];
			public List<UpdateStage> PreStartStages = [];

			/// <summary>
			/// The plain App values, as "$Name".
			/// </summary>
			public Dictionary<string, string> GetSharedVariables() => GetType().GetFields()
				.Where(f => f.FieldType == typeof(string) || f.FieldType.IsPrimitive)
				.ToDictionary(f => "$" + f.Name, f => Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture) ?? "");

			/// <summary>
			/// Replaces each {{name}} with that shared variable or dynamic setting's value; unknown names stay.
			/// </summary>
			public string GetTemplatedValue(string text, SupportedOS os)
			{
				// Shared variables are public fields that are strings or primitives, written with
				// the invariant culture (MaxUsers 10 gives "$MaxUsers" = "10"). They are tried
				// before AppSettings, so they win on a name clash. Example:
				// "{{$BaseDirectory}}bin" becomes "./server/bin". The lazy match keeps
				// "{{a}}{{b}}" as two names.
				var variables = GetSharedVariables();
				return Regex.Replace(text, "{{(.+?)}}", m => variables.TryGetValue(m.Groups[1].Value, out var value) || AppSettings.TryGetValue(m.Groups[1].Value, out value) ? value : m.Value);
			}

			/// <summary>
			/// The setting's value as a config file wants it: a checkbox's True/False goes through its EnumValues.
			/// </summary>
			public string GetValue(DynamicSettingSpec spec, SupportedOS os)
			{
				// A setting with no held value falls back to the spec's raw DefaultValue,
				// unprocessed by any {{...}} generator, or "".
				var value = AppSettings.TryGetValue(spec.FieldName!, out var held) ? held : spec.DefaultValue ?? "";
				// FirstOrDefault on a KeyValuePair yields a default pair whose Value is null, so
				// an unmapped value is kept as is. With {"True":"1","False":"0"}, the value "true"
				// gives "1".
				if (spec.InputType == "checkbox")
					value = spec.EnumValues?.FirstOrDefault(e => e.Key.Equals(value, StringComparison.OrdinalIgnoreCase)).Value ?? value;
				return value;
			}

			/// <summary>
			/// A key that is present counts as held even when its value is empty.
			/// </summary>
			public bool HasValue(DynamicSettingSpec spec) => AppSettings.ContainsKey(spec.FieldName!);
		}

		public class MetaSection
		{
			public List<string> ImportableExtensions = [];
			public List<string> ImportableFilenames = [];
			public List<string> ExclusiveControlFilenames = [];
		}

		public AppSection App = new();
		public MetaSection Meta = new();
	}
}
