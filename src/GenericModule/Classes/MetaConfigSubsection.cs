using System.Collections.Generic;

namespace GenericModule
{
	/// <summary>
	/// Represents a subsection in a larger config file. For example, in YAML files with empty lines in them, etc.
	/// </summary>
	public class MetaConfigSubsection
	{
		/// <summary>
		/// The heading of the subsection in the file.
		/// </summary>
		public string Heading { get; set; }
		/// <summary>
		/// The list of settings mapped to where they exist in the file.
		/// </summary>
		public Dictionary<string,string> SettingMappings { get; set; }
		/// <summary>
		/// True if the Config Service should automap the config file, False if the module is responsible for all mapping.
		/// For example, when set to true, the setting names are naively slugified and automatically added to the module mapping list.
		/// </summary>
		public bool AutoMap { get; set; }
	}
}
