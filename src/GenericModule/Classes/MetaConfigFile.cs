using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using ModuleShared;
using ModuleShared.Utilities;

namespace GenericModule
{
	/// <summary>
	/// Holds metadata about a single config file in the server's config folder.
	/// </summary>
	public class MetaConfigFile
	{
		/// <summary>
		/// The server's config file name.
		/// </summary>
		
		public string ConfigFile { get; set; }
		/// <summary>
		/// Read only when ConfigType is "template". MergeTemplate fills its {{name}} placeholders
		/// and writes the result over ConfigFile. This path is checked and read as given, not
		/// combined with the base directory.
		/// </summary>
		public string ConfigFileTemplate { get; set; }
		/// <summary>
		/// The type of config file. If set to "auto", then will look at the config file extension and pick the right option.
		/// </summary>
		public string ConfigType { get; set; } = "auto";
		/// <summary>
		/// The text format of the config entries. For example, "{0}={1}" if the config key/values are separated by an equals sign, etc.
		/// {0} is replaced by the Settingname or Section header name.
		/// {1} is replaced by the Value, converted to proper string.
		/// </summary>
		public string ConfigFormat { get; set; } = "{0}={1}";
		/// <summary>
		/// A regular Expression to match a config entry.
		/// </summary>
		public string ConfigFormatRegex { get; set; } = "^(?<key>.+?)=(?<value>.*?)$";
		/// <summary>
		/// The text format of the section headers. If empty, no section header processing is done. "[{0}]" is ini style.
		/// </summary>
		public string ConfigHeaderFormat { get; set; } = "[{0}]";
		/// <summary>
		/// A regular expression to match a config section header.
		/// </summary>
		public string ConfigHeaderRegex { get; set; } = @"^\[(?<header>.+?)\]$";
		/// <summary>
		/// The encoding that the file is read in with.
		/// </summary>
		public string ConfigEncoding { get; set; } = "utf8-nobom";
		/// <summary>
		/// True if the user can upload a config file from the main panel, False otherwise.
		/// </summary>
		public bool Importable { get; set; }
		/// <summary>
		/// True if the Config Service should automap the config file, False if the module is responsible for all mapping.
		/// For example, when set to true, the section headers are naively slugified and automatically added to the module mapping list.
		/// </summary>
		public bool AutoMap { get; set; }
		/// <summary>
		/// A list of config file subsections in a single file.
		/// </summary>
		public List<MetaConfigSubsection> Subsections { get; set; }

		/// <summary>
		/// Return the encoding for a config file.
		/// </summary>
		internal Encoding GetEncoding()
		{
			try
			{
				// A blank name is handled here because Encoding.GetEncoding would throw on an
				// empty string.
				switch (ConfigEncoding)
				{
					case "utf16-le-nobom":
						return new UnicodeEncoding(bigEndian: false, byteOrderMark: false);
					case "":
					case "utf8":
					case "utf8-nobom":
						// With throwOnInvalidBytes false, undecodable bytes become replacement
						// characters instead of failing the read. A merge then writes those
						// characters back.
						return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);
				}
				// Any other name goes to the framework lookup. An unknown name throws and ends in
				// the fallback below.
				return Encoding.GetEncoding(ConfigEncoding);
			}
			catch (Exception ex)
			{
				Utilities.DefaultLogger.Warning($"Could not get encoding {ConfigEncoding} - falling back to default.");
				Utilities.DefaultLogger.WriteException(ex);
				return Encoding.Default;
			}
		}

		/// <summary>
		/// Return the config type in effect with "auto" logic. Makes assumptions that the ConfigType extension name is the same as the MIME type supported by ACE (csv, ini, json).
		/// </summary>
		internal string GetConfigType()
		{
			// A file with no extension yields "", so "auto" resolves to an empty type that no
			// writer or merger handles.
			string pathExtension = Path.GetExtension(ConfigFile).ToLower();

			if (ConfigType == "auto")
            {
				// ".json" maps to the flat "jsonkvp" writer, not "json". For example "Server.JSON"
				// gives "jsonkvp" and "game.cfg" gives "cfg". Merging by JSON path needs
				// ConfigType set to "json" explicitly.
				return pathExtension switch
				{
					".json" => "jsonkvp",
					".properties" => "kvp",
					".ini" => "ini",
					_ => pathExtension.TrimStart('.'),
				};
			}
            else
            {
				return ConfigType;
            }
		}

		public override string ToString()
		{
			// Shows ConfigType as stored, which is "auto" until something resolves and assigns it.
			return ConfigFile + " (" + ConfigType + ")"; 
		}
	}
}
