// Stands in for AMP's dynamic settings: the IDynamicSettingsProvider interface and the setting DTOs a
// module's configmanifest.json is read into.
namespace ModuleShared
{
    public interface IDynamicSettingsProvider
    {
        IEnumerable<DynamicSettingSpec> DynamicSettingSpecs { get; }
    }

    public class DynamicSettingSpec
    {
        public string? FieldName { get; set; }
        public string? ParamFieldName { get; set; }
        public string? InputType { get; set; }
        public string? DefaultValue { get; set; }
        public string? Special { get; set; }
        public Dictionary<string, string>? EnumValues { get; set; }
        public bool IncludeInCommandLine { get; set; }
        public bool ExcludeFromSeed { get; set; }
        public bool ExcludeFromImport { get; set; }
        public double? MultipleOf { get; set; }
        public ToolDiscoverySpec? ToolDiscovery { get; set; }
        public RemoteOptionSourceSpec? RemoteOptionSource { get; set; }
        public List<DynamicSettingAction>? Actions { get; set; }
    }

    public class DynamicSettingAction
    {
        public string? Module { get; set; }
        public string? Method { get; set; }
        public string? Caption { get; set; }
        public string? Argument { get; set; }
    }

    public class ToolDiscoverySpec
    {
        public string? ExecutableName { get; set; }
        public string? WindowsExecutableName { get; set; }
        public string? LinuxExecutableName { get; set; }
        public List<string>? SearchPaths { get; set; }
        public List<string>? WindowsSearchPaths { get; set; }
        public List<string>? LinuxSearchPaths { get; set; }
        public string? BinSubdirectory { get; set; }
        public bool FallbackToPathEnv { get; set; }
        public string? VersionRegex { get; set; }
        public string? DisplayFormat { get; set; }
        public string? DefaultEntryDisplayName { get; set; }
        public string? CustomPathSetting { get; set; }
        public string? CustomPathDisplayName { get; set; }
    }

    public class RemoteOptionSourceSpec
    {
        public string? Url { get; set; }
        public string? UserAgent { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
        public string? ResponseFormat { get; set; }
        public string? ResultPath { get; set; }
        public string? ValueField { get; set; }
        public string? LabelField { get; set; }
        public string? RegexPattern { get; set; }
        public string? SortOrder { get; set; }
        public Dictionary<string, string>? PrependItems { get; set; }
        public string? NotFoundValue { get; set; }
        public int CacheSeconds { get; set; }
        public bool RefreshOnStartup { get; set; }
    }
}
