/*
 * Runs a generic application module whose settings and config-file handling come from two
 * manifests: one describes the dynamic settings and the other the application's own config files.
 * The constructor loads saved settings and keeps only the update and pre-start stages for the
 * current OS and architecture. It fills in defaults for settings that have no value yet and
 * resolves the config file types. InitAsync creates the GenericApp and web methods. PostInitAsync
 * then seeds newly added settings from the existing files, fetches remote dropdown options and
 * wires up the SteamCMD helper when an update source needs it. Values flow both ways through the
 * shared Backing dictionary: WriteMetaconfigs writes them into the application's INI, KVP, JSON,
 * XML or template files, and ImportMetaconfigs reads them back and pushes change messages.
 */
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using steamcmdplugin;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace GenericModule
{

    /// <summary>
    /// Module entry class. PostInitAsync, ReloadConfig and the meta-config readers and writers all
    /// dereference app, which only InitAsync assigns, so InitAsync has to run before any of them.
    /// </summary>
    [AMPDependency("steamcmdplugin", "RCONPlugin")]
    public class ModuleMain : AppModule, IDynamicSettingsProvider, IDefaultScheduleProvider
    {
        public readonly ILogger log;
        public readonly IConfigSerializer config;
        public readonly IPlatformInfo platform;
        public readonly IRunningTasksManager taskManager;
        private readonly IFeatureManager features;
        /// <summary>
        /// Null until InitAsync runs; every path that uses BaseDirectory, State or the handlers
        /// goes through this field.
        /// </summary>
        internal GenericApp app;

        public GenericModuleConfig Settings { get; private set; }
        /// <summary>
        /// Stays null unless some update source uses SteamCMD and the feature manager can supply
        /// the helper in PostInitAsync.
        /// </summary>
        public Steamcmdhelper? Steam { get; private set; }
        /// <summary>
        /// Deserialized from the settings manifest; it is an empty list when the manifest file is
        /// absent or could not be deserialized at all.
        /// </summary>
        public IEnumerable<DynamicSettingSpec> DynamicSettingSpecs { get; private set; }
        public IEnumerable<MetaConfigFile> MetaConfigFiles { get; private set; }
        public override bool HasFrontendContent { get; } = true;
        /// <summary>
        /// Live map from a spec's FieldName to its string value. Writes land directly in
        /// Settings.App.AppSettings and reach disk only when config.Save is called.
        /// </summary>
        public IDictionary<string, string> Backing => Settings.App.AppSettings;
        /// <summary>
        /// True when the loaded config already held dynamic values, which marks an existing
        /// instance rather than a fresh one.
        /// </summary>
        private readonly bool instanceHadSavedSettings;
        private const string SettingsManifest = "configmanifest.json";
        private const string MetaConfigManifest = "metaconfig.json";

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo platform, IRunningTasksManager taskManager
            , IFeatureManager features, IAMPInstanceInfo info, IPluginMessagePusher messages)
        {
            this.log = log;
            this.platform = platform;
            this.taskManager = taskManager;
            this.features = features;
            this.Info = info;
            this.Messages = messages;
            this.config = config;
            // An empty key loads the module's single settings store. ReloadConfig later reloads
            // into this same object, so references taken through Backing stay valid.
            this.Settings = config.Load<GenericModuleConfig>("");
            // Must be captured before the manifest defaults are written into Backing below;
            // otherwise a brand-new instance would also count as having saved settings.
            instanceHadSavedSettings = Backing.Count > 0;

            if (platform.Virtualization == VirtualizationType.Docker || platform.Virtualization == VirtualizationType.DockerDesktop)
            {
                if (!platform.DockerNetworkIsHostMode)
                {
                    // Inside Docker without host networking, the stored binding address goes
                    // through the Docker selection source. If that returns null, the original
                    // string is kept.
                    Settings.App.ApplicationIPBinding = SelectionSources.DockerIPSelectionSource(IPAddress.Parse(Settings.App.ApplicationIPBinding))?.ToString()
                            ?? Settings.App.ApplicationIPBinding;
                }
            }

            if (Settings.App.UpdateSources.Count > 0)
            {
                // An entry survives only if its platform flags contain the current OS and, on the
                // next line, its architecture flags contain the current system type. For example,
                // an entry flagged for two operating systems survives on either of them.
                Settings.App.UpdateSources.RemoveAll(s => !s.UpdateSourcePlatform.HasFlag(platform.OS));
                Settings.App.UpdateSources.RemoveAll(s => !s.UpdateSourceArch.HasFlag(platform.SystemType));
            }

            if (Settings.App.PreStartStages.Count > 0)
            {
                // Pre-start stages are filtered with the same two flag tests as update sources, so
                // a stage meant for another OS or architecture never runs.
                Settings.App.PreStartStages.RemoveAll(s => !s.UpdateSourcePlatform.HasFlag(platform.OS));
                Settings.App.PreStartStages.RemoveAll(s => !s.UpdateSourceArch.HasFlag(platform.SystemType));
            }

            // Both manifest names are relative, so they resolve against the process working
            // directory.
            if (File.Exists(SettingsManifest))
            {
                try
                {
                    DynamicSettingSpecs = JsonConvert.DeserializeObject<List<DynamicSettingSpec>>(File.ReadAllText(SettingsManifest));
                    foreach (var spec in DynamicSettingSpecs)
                    {
                        // Only fields with no stored value get a default, so values a user already
                        // chose are never overwritten when the manifest gains or changes defaults.
                        if (!Backing.ContainsKey(spec.FieldName))
                        {
                            // The default can be a {{name(arg)}} expression that GetDefaultValue
                            // expands once here; after that the generated value is stored like any
                            // other.
                            if (spec.DefaultValue != null)
                                Backing[spec.FieldName] = GetDefaultValue(spec.DefaultValue);

                            // A newly added field is queued so that EnsureNewSettingsSeeded can
                            // try to read its real current value from the existing config files.
                            // Fields excluded from seeding or from import are not queued.
                            if (!spec.ExcludeFromSeed && !spec.ExcludeFromImport)
                                pendingSeedKeys.Add(spec.FieldName);
                        }

                        if (spec.InputType == "checkbox")
                        {
                            // Checkbox specs without options get a True/False map.
                            // ImportConfigFile matches seeded checkbox values against these option
                            // values, so without them the casing of a checkbox value would not be
                            // normalised.
                            if (spec.EnumValues == null || spec.EnumValues.Count == 0)
                            {
                                // The null-coalescing assignment creates the map only when it is
                                // null; an existing empty map is reused.
                                spec.EnumValues ??= [];
                                spec.EnumValues.Add("True", "True");
                                spec.EnumValues.Add("False", "False");
                            }
                        }

                        // Default to the same key name as the field if none is supplied.
                        if (string.IsNullOrEmpty(spec.ParamFieldName) && !string.IsNullOrEmpty(spec.FieldName))
                            spec.ParamFieldName = spec.FieldName;

                        // Special is templated for the current OS once at load, so later readers
                        // such as GetTokenTypedValue see the resolved text.
                        if (!string.IsNullOrWhiteSpace(spec.Special))
                            spec.Special = Settings.App.GetTemplatedValue(spec.Special, platform.OS);
                    }

                    // $MaxUsers exists both as a dynamic setting and as the typed MaxUsers field.
                    // An empty dynamic value is restored from the typed field; otherwise the typed
                    // field is updated from the dynamic value. SaveChanges repeats this sync.
                    if (Backing.TryGetValue("$MaxUsers", out string? maxusers))
                    {
                        if (string.IsNullOrWhiteSpace(maxusers))
                            Backing["$MaxUsers"] = Settings.App.MaxUsers.ToString(); //reset to original value on empty
                        else
                            Settings.App.MaxUsers = Backing["$MaxUsers"].CoerceInto<int>(); //grab the updated value                       
                    }

                    // Fills the dropdowns of tool-discovery specs. Each spec's failure is caught
                    // inside, so one bad discovery spec does not abort loading the manifest.
                    PopulateToolDiscoveryEnums();
                }
                catch (Exception ex)
                {
                    // When the manifest fails to deserialize, the specs fall back to an empty
                    // list. If the failure happens later in the loop, the specs already
                    // deserialized are kept as they stand.
                    log.Error("unable to read settings manifest file.");
                    log.WriteException(ex);
                    DynamicSettingSpecs ??= [];
                }
            }
            else
            {
                DynamicSettingSpecs = [];
            }

            if (File.Exists(MetaConfigManifest))
            {
                try
                {
                    MetaConfigFiles = JsonConvert.DeserializeObject<List<MetaConfigFile>>(File.ReadAllText(MetaConfigManifest));

                    foreach (var file in MetaConfigFiles)
                    {
                        // Lower-casing the extension lets ".JSON" or ".INI" resolve the same as
                        // the lower-case forms.
                        var extension = Path.GetExtension(file.ConfigFile).ToLower();
                        if (file.ConfigType == "auto")
                        {
                            // Resolves "auto" from the extension. For example, "server.properties"
                            // becomes "kvp", "settings.json" becomes "jsonkvp" (a flat rewritten
                            // key/value file, not the merged "json" type) and "game.yaml" becomes
                            // "yaml", a type that no writer or importer below handles.
                            file.ConfigType = extension switch
                            {
                                ".json" => "jsonkvp",
                                ".properties" => "kvp",
                                ".ini" => "ini",
                                _ => extension.TrimStart('.'),
                            };
                        }
                    }

                    // Derives the import lists from the manifest: the extensions and bare file
                    // names of importable entries, and the file names of template entries.
                    // Distinct drops repeats when several entries share an extension or a name.
                    Settings.Meta.ImportableExtensions = [.. MetaConfigFiles.Where(f => f.Importable).Select(f => Path.GetExtension(f.ConfigFile)).Distinct()];
                    Settings.Meta.ImportableFilenames = [.. MetaConfigFiles.Where(f => f.Importable).Select(f => Path.GetFileName(f.ConfigFile)).Distinct()];
                    Settings.Meta.ExclusiveControlFilenames = [.. MetaConfigFiles.Where(f => f.ConfigType == "template").Select(f => Path.GetFileName(f.ConfigFile)).Distinct()];
                }
                catch (Exception ex)
                {
                    log.Error("unable to read meta config manifest file.");
                    log.WriteException(ex);
                    MetaConfigFiles ??= [];
                }
            }
            else
            {
                MetaConfigFiles = [];
            }

            // Both directories are created up front so that later path combinations and file
            // writes do not fail on a fresh instance.
            if (!Directory.Exists(Settings.App.BaseDirectory))
                Directory.CreateDirectory(Settings.App.BaseDirectory);

            if (!Directory.Exists(Settings.App.RootDir))
                Directory.CreateDirectory(Settings.App.RootDir);

            //This probably isn't needed, but there's no chance this'll respond in time for it to be recorded in publicIP, but it means we've got the value cached.
            _ = Task.Run(ExtNetworkInfo.TryGetExternalIP);
        }

        /// <summary>
        /// Expands a default written as {{name(arg)}}, matching the name case-insensitively.
        /// "newguid" gives a fresh GUID; "randomdigits" gives arg digits, or 8 when the parentheses
        /// are empty, so {{RandomDigits(4)}} might give "0392". Any other name, or text without the
        /// pattern, is returned unchanged. When the pattern matches, the whole default is replaced,
        /// not just the matched part.
        /// </summary>
        private static string GetDefaultValue(string defaultValue)
        {
            if (!defaultValue.Match(@"{{(\w+)\((.*?)\)}}", out var match)) return defaultValue;

            return match.Groups[1].Value.ToLowerInvariant() switch
            {
                "newguid" => Guid.NewGuid().ToString(),
                "randomdigits" => RandomDigits(match.Groups[2].Length > 0 ? match.Groups[2].Value.CoerceInto<int>() : 8),
                _ => defaultValue,
            };
        }

        /// <summary>
        /// Each digit is drawn separately from the cryptographic generator in the range 0 to 9.
        /// Leading zeros are kept because the result is a string, and a count of zero or less gives
        /// an empty string.
        /// </summary>
        private static string RandomDigits(int numberOfDigits)
        {
            var digits = new StringBuilder();
            for (int i = 0; i < numberOfDigits; i++)
                digits.Append(RandomNumberGenerator.GetInt32(0, 10));
            return digits.ToString();
        }

        /// <summary>
        /// Reloads the saved config into the existing Settings object instead of replacing it, then
        /// has the app re-register its handlers against the refreshed values. Requires InitAsync to
        /// have set app.
        /// </summary>
        internal void ReloadConfig()
        {
            this.config.Load<GenericModuleConfig>("", seedIntoObj: this.Settings);
            this.app.SetupHandlers();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the constructor can add to this
        /// set even though it is declared further down. It is cleared after one seeding attempt.
        /// </summary>
        private readonly HashSet<string> pendingSeedKeys = [];
        private readonly object _seedLock = new();
        /// <summary>
        /// Keyed by the spec's FieldName; each entry holds the fetch time and the final option map.
        /// It is consulted only when a source's CacheSeconds is above zero.
        /// </summary>
        private readonly Dictionary<string, (DateTime cachedAt, Dictionary<string, string> values)> _remoteOptionCache = new();
        private readonly object _remoteOptionCacheLock = new();

        /// <summary>
        /// No awaits, so this completes synchronously. The app is created before WebMethods, and
        /// both take this module as their owner.
        /// </summary>
        public override async Task<(IApplicationWrapper application, WebMethodsBase webMethods)> InitAsync()
        {
            this.app = new GenericApp(this);
            return (app, new WebMethods(this));
        }

        public override async Task PostInitAsync()
        {
            // Seeding runs first and uses app.BaseDirectory, so it depends on InitAsync. Remote
            // options are fetched after it because BuildRemoteUrl substitutes Backing values,
            // which seeding may just have filled in.
            EnsureNewSettingsSeeded();
            await this.app.MigrateBackupExclusionFilesAsync();
            await PopulateRemoteOptionEnumsAsync();
            // The SteamCMD helper is requested only when some update source uses it. If the helper
            // is unavailable the method returns early, which also skips SetCurrentApp and the
            // update-provider hookup.
            if (Settings.App.UpdateSources.Exists(src => src.UpdateSource == GenericModuleConfig.UpdateSteps.SteamCMD))
            {
                Steam = this.features.RequestFeature<Steamcmdhelper>();
                if (Steam == null)
                {
                    log.Error("Steam helper not available");
                    return;
                }
                Steam.WorkingDirectory = Settings.App.RootDir;
                // Forwards SteamCMD console lines and progress into the app, so they show up in
                // the app's output and progress reporting.
                Steam.SteamCMDConsoleOutput += (s, e) => app.InjectOutput("SteamCMD", e.Data);
                Steam.UpdateProgressChange += app.ProgressChange;
            }

            // Called only once Steam is assigned, or when no SteamCMD source exists, in which case
            // SetCurrentApp finds no match and never touches Steam.
            SetCurrentApp();

            if (this.features.GetFeatureIsAvailable<IUpdateProvider>())
            {
                app.UpdateProvider = this.features.RequestFeature<IUpdateProvider>();
            }
        }

        /// <summary>
        /// Picks the first SteamCMD source that is not one of the listed IDs and whose condition is
        /// either blank or met. A condition is met when the named setting exists with exactly the
        /// given value, compared case-sensitively. For example, a condition on "UseBeta" with value
        /// "true" applies only when Backing["UseBeta"] is "true".
        /// </summary>
        public void SetCurrentApp()
        {
            var info = Settings.App.UpdateSources.Find(src => src.UpdateSource == GenericModuleConfig.UpdateSteps.SteamCMD
                    //keep off the dotnet runtime apps in 64 bit mode
                    && src.UpdateSourceData is not ("1004" or "1005" or "1006" or "1007")
                    && (string.IsNullOrWhiteSpace(src.UpdateSourceConditionSetting)
                        || (Backing.ContainsKey(src.UpdateSourceConditionSetting) && Backing[src.UpdateSourceConditionSetting] == src.UpdateSourceConditionValue)));

            if (info != null)
            {
                // Assumes Steam was assigned by PostInitAsync. The source data must be a numeric
                // app ID, since int.Parse throws otherwise, and the beta tag is templated for the
                // current OS.
                Steam!.CurrentApp = new Steamcmdhelper.AppInfo
                {
                    ClientAppID = int.Parse(info.UpdateSourceData),
                    ID = int.Parse(info.UpdateSourceData),
                    BetaTag = Settings.App.GetTemplatedValue(info.UpdateSourceVersion, platform.OS),
                };

                Steam.WorkingDirectory = Settings.App.RootDir;
            }
        }

        public override IEnumerable<SettingStore> SettingStores { get => [Settings]; }
        public IAMPInstanceInfo Info { get; }
        public IPluginMessagePusher Messages { get; }

        /// <summary>
        /// Syncs MaxUsers from $MaxUsers (int.TryParse leaves it at 0 when the text is not a
        /// number), saves the config, then rewrites every meta config file. A live console command
        /// is sent only when the app is Ready, live changes are supported and a key was given.
        /// </summary>
        public void SaveChanges(string key, string value) //for meta config writer
        {
            if (Backing.TryGetValue("$MaxUsers", out string? maxusers))
                _ = int.TryParse(maxusers, out Settings.App.MaxUsers);

            this.config.Save(Settings);
            WriteMetaconfigs();
            if (this.app.State == ApplicationState.Ready && Settings.App.SupportsLiveSettingsChanges)
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // {0} is the key and {1} the value. With a format of "set {0} {1}", key
                    // "MaxPlayers" and value "20", the line written to the console is "set
                    // MaxPlayers 20".
                    var commandLine = string.Format(Settings.App.LiveSettingChangeCommandFormat, key, value);
                    this.app.WriteLine(commandLine);
                }
            }
        }

        /// <summary>
        /// Double-checked pattern: the unlocked count test skips the lock on the common path, and
        /// the recheck under the lock keeps a second caller (PostInitAsync or WriteMetaconfigs)
        /// from seeding again.
        /// </summary>
        internal void EnsureNewSettingsSeeded()
        {
            if (pendingSeedKeys.Count == 0)
                return;

            lock (_seedLock)
            {
                if (pendingSeedKeys.Count == 0)
                    return;

                try
                {
                    // Only an instance that had saved settings imports values for its new fields.
                    // A fresh instance just drops the pending keys and keeps the manifest
                    // defaults.
                    if (instanceHadSavedSettings)
                    {
                        ImportMetaconfigs(RestrictTo: pendingSeedKeys);
                    }
                }
                catch (Exception ex)
                {
                    this.log.Warning("Failed to seed new settings from the existing config files: {0}", ex.Message);
                    this.log.WriteExceptionDebug(ex);
                }
                finally
                {
                    // Cleared in finally, so a failed import is not retried on every later write.
                    pendingSeedKeys.Clear();
                }
            }
        }

        /// <summary>
        /// Reads importable config files back into Backing and returns the changed settings.
        /// ConfigFile, when given, limits the import to one file. RestrictTo switches to seeding
        /// mode for just those keys.
        /// </summary>
        public IDictionary<string, string> ImportMetaconfigs(string? ConfigFile = null, ISet<string>? RestrictTo = null)
        {
            var enabledConfigs = MetaConfigFiles.Where(c => c.Importable);
            // The comparison uses the templated path with a leading "./" or ".\" removed, so a
            // manifest entry "./serverconfig.xml" matches a ConfigFile argument of
            // "serverconfig.xml".
            enabledConfigs = ConfigFile == null ? enabledConfigs : enabledConfigs.Where(c => Settings.App.GetTemplatedValue(c.ConfigFile, platform.OS).RegexReplace(@"(?:^\.[\\\/])?(.+)", "$1", RegexOptions.None) == ConfigFile);
            var importedSettings = new Dictionary<string, string>();
            foreach (var enabledConfig in enabledConfigs)
            {
                // Files are resolved under the app's base directory. Missing files are skipped
                // rather than treated as errors.
                var path = Path.Combine(app.BaseDirectory, Settings.App.GetTemplatedValue(enabledConfig.ConfigFile, platform.OS));
                if (File.Exists(path))
                    importedSettings.UpdateRange(ImportConfigFile(path, enabledConfig, RestrictTo));
            }

            if (importedSettings.Count > 0)
            {
                // ImportConfigFile only writes into Backing, so this save is what persists the
                // imported values. Nothing is saved or pushed when no value changed.
                config.Save(Settings);

                foreach (var setting in importedSettings)
                    this.Messages.Push("settingValueUpdate", new { key = setting.Key, value = setting.Value }, 5, $"Settings.{setting.Key}");
            }

            return importedSettings;
        }

        public void WriteMetaconfigs()
        {
            // Seeding must happen before any file is rewritten. Otherwise the defaults of newly
            // added settings would overwrite the real values still held in the existing files, and
            // those values could never be imported.
            EnsureNewSettingsSeeded();

            foreach (var configfile in MetaConfigFiles)
            {
                var filePath = Path.Combine(app.BaseDirectory, Settings.App.GetTemplatedValue(configfile.ConfigFile, platform.OS));
                // The directory is created for every entry, including nested relative paths,
                // before a file is merged or rewritten.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

                // AutoMap entries are merged into the existing file, so lines the module does not
                // manage are kept. Other entries are regenerated from scratch by WriteConfigFile.
                if (configfile.AutoMap)
                {
                    MergeConfigFile(filePath, configfile);
                    continue;
                }

                // Only ini, kvp and jsonkvp entries without AutoMap are regenerated. Any other
                // type without AutoMap is silently left untouched.
                switch (configfile.ConfigType)
                {
                    case "ini":
                        WriteConfigFile(filePath, configfile.Subsections, configfile.ConfigFormat, configfile, configfile.ConfigHeaderFormat);
                        break;

                    case "kvp":
                        WriteConfigFile(filePath, configfile.Subsections, configfile.ConfigFormat, configfile);
                        break;

                    case "jsonkvp":
                        // Each entry renders as a tab, then "key":"value", joined by commas and
                        // wrapped in braces. Two mappings give {, the two entries separated by a
                        // comma, then }. Every value is written as a JSON string.
                        WriteConfigFile(filePath, configfile.Subsections, "\t\"{0}\":\"{1}\"", configfile, null, "{", "}", ",");
                        break;
                }
            }
        }

        /// <summary>
        /// Dispatches a merge by config type, blocking on the async mergers. Only "template" falls
        /// through to MergeTemplate at the end, which builds the file from its template, so that
        /// type alone may have no existing target file.
        /// </summary>
        private void MergeConfigFile(string finalPath, MetaConfigFile fileInfo)
        {
            if (!File.Exists(finalPath) && fileInfo.ConfigType != "template")
            {
                log.Warning("Tried to merge config file {0} but the file does not exist.", finalPath);
                return;
            }

            switch (fileInfo.ConfigType)
            {
                case "json":
                    MergeJSON(finalPath, fileInfo).UnwrapTask();
                    return;

                case "ini":
                    MergeINI(finalPath, fileInfo).UnwrapTask();
                    return;

                case "xml":
                    MergeXML(finalPath);
                    return;

                case "kvp":
                    MergeKVP(finalPath, fileInfo).UnwrapTask();
                    return;

                case "template":
                    if (!File.Exists(fileInfo.ConfigFileTemplate))
                    {
                        log.Warning("Tried to merge config file {0} but the template file does not exist.", finalPath);
                        return;
                    }
                    break;
                default:
                    log.Warning("Tried to merge config file {0} but this file type is not supported for automatic merging.", finalPath);
                    return;
            }

            MergeTemplate(finalPath, fileInfo).UnwrapTask(); //The template bit only
        }

        /// <summary>
        /// Reads one file and filters its values into Backing. Keys without a spec, or excluded
        /// from import, are dropped. With RestrictTo only those keys pass, and missing values may
        /// be created. Without it, only settings that already have a value are updated. Returns the
        /// changes keyed as "Meta.GenericModule.&lt;FieldName&gt;".
        /// </summary>
        private Dictionary<string, string> ImportConfigFile(string finalPath, MetaConfigFile fileInfo, ISet<string>? RestrictTo = null)
        {
            if (!File.Exists(finalPath) && fileInfo.ConfigType != "template")
            {
                log.Warning("Tried to import config file {0} but the file does not exist.", finalPath);
                return [];
            }

            IDictionary<string, string> importedSettings;

            // A "template" entry whose file is missing passes the existence check above, then
            // reaches the default branch and yields nothing.
            switch (fileInfo.ConfigType)
            {
                case "json":
                    importedSettings = ImportJSON(finalPath, fileInfo).UnwrapTask();
                    break;

                case "ini":
                    importedSettings = ImportINI(finalPath, fileInfo).UnwrapTask();
                    break;

                case "kvp":
                    importedSettings = ImportKVP(finalPath, fileInfo).UnwrapTask();
                    break;

                case "xml":
                    importedSettings = ImportXML(finalPath);
                    break;

                default:
                    importedSettings = new Dictionary<string, string>();
                    log.Warning("Tried to merge config file {0} but this file type is not supported for automatic importing.", finalPath);
                    break;
            }

            var settingsToSave = new Dictionary<string, string>();
            // The map is copied with ToList before iterating, and Backing is written inside the
            // loop.
            foreach (var kvp in importedSettings.ToList())
            {
                var spec = DynamicSettingSpecs.FirstOrDefault(dss => dss.FieldName == kvp.Key);
                if (spec == null || spec.ExcludeFromImport)
                    continue;

                if (RestrictTo != null && !RestrictTo.Contains(kvp.Key))
                    continue;

                var currentExists = Backing.TryGetValue(kvp.Key, out var existingValue);
                if (!currentExists && RestrictTo == null)
                    continue; // don't seed settings that don't already exist when doing a standard metaconfig overwrite

                if (currentExists && existingValue == kvp.Value)
                    continue; // same thing...
                string? importValue = kvp.Value;

                // Seeding a newly-added selection setting from a file value: match the value against the spec's dropdown options. If it isn't one of them, log it and seed it anyway.
                if (RestrictTo != null && spec.EnumValues != null && spec.EnumValues.Count > 0)
                {
                    // Checkbox specs are matched against the option values (the True/False
                    // labels). Every other dropdown is matched against its keys, which are the
                    // stored values.
                    IEnumerable<string> validOptions = spec.InputType == "checkbox" ? spec.EnumValues.Values : spec.EnumValues.Keys;
                    var matchingOption = validOptions.FirstOrDefault(k => k != null && k.Equals(importValue, StringComparison.OrdinalIgnoreCase));

                    if (matchingOption != null)
                        importValue = matchingOption; // normalise casing so it matches the rendered option
                    else
                    {
                        log.Debug("Seeding {0} with {1}, which is not one of its listed options.", kvp.Key, importValue);
                    }

                    // Rechecked after normalising, because a value that differed only in casing
                    // may now equal the stored one.
                    if (currentExists && existingValue == importValue)
                        continue;
                }

                log.Debug("Importing {0} with value {1}", kvp.Key, importValue);
                Backing[kvp.Key] = importValue!;

                // The prefix ties the key to this module's settings path, which ImportMetaconfigs
                // reuses for its push messages.
                settingsToSave[$"Meta.GenericModule.{kvp.Key}"] = importValue!;
            }

            return settingsToSave;
        }

        /// <summary>
        /// Builds the target file from its template. Each {{Name}} becomes the value of the spec
        /// whose ParamFieldName is Name, and unknown placeholders stay literally in the output. For
        /// example, "port={{Port}}" with the Port value 2456 gives "port=2456". The lazy match
        /// keeps two placeholders on one line separate, and the target file is always overwritten.
        /// </summary>
        private async Task MergeTemplate(string finalPath, MetaConfigFile fileInfo)
        {
            var encoding = fileInfo.GetEncoding();
            var data = await File.ReadAllTextAsync(fileInfo.ConfigFileTemplate!, encoding);

            log.Info("Merging config file {0} (Template) using {1} encoding.", finalPath, encoding.EncodingName);

            string newData = new Regex("{{(.+?)}}").Replace(data, m =>
            {
                var node = m.Groups[1].Value;
                var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == node);
                if (spec == null) return m.Value;
                log.Debug("Merged setting {0} using {1}", spec.FieldName, node);
                return Settings.App.GetValue(spec, platform.OS);
            });

            await File.WriteAllTextAsync(finalPath, newData, encoding);
            log.Debug("Finished merging {0}", finalPath);
        }

        /// <summary>
        /// Rewrites existing INI lines in place. '#' lines and headers are copied as they are, and
        /// each header sets the section for the lines after it. Keys present in the settings but
        /// absent from the file are never appended.
        /// </summary>
        private async Task MergeINI(string finalPath, MetaConfigFile fileInfo)
        {
            var encoding = fileInfo.GetEncoding();
            var lines = await File.ReadAllLinesAsync(finalPath, encoding);
            var finalData = new StringBuilder();
            string? currentHeader = null;

            log.Info("Merging config file {0} (INI format) using {1} encoding.", finalPath, encoding.EncodingName);

            // The default pattern makes the value optional, so an empty "Key=" line still matches
            // and can be filled in.
            var regex = string.IsNullOrWhiteSpace(fileInfo.ConfigFormatRegex) ? @"^(?<key>.+?)=(?<value>.+?)?$" : fileInfo.ConfigFormatRegex;
            var format = string.IsNullOrWhiteSpace(fileInfo.ConfigFormat) ? "{0}={1}" : fileInfo.ConfigFormat;
            var headerregex = string.IsNullOrWhiteSpace(fileInfo.ConfigHeaderRegex) ? @"^\[(.+?)\]$" : fileInfo.ConfigHeaderRegex;

            foreach (var line in lines)
            {
                //Copy straight if this line is a comment
                if (line.StartsWith('#'))
                {
                    finalData.AppendLine(line);
                    continue;
                }

                //Check if this line is a header and update our context
                if (line.Match(headerregex, out var headermatch))
                {
                    currentHeader = headermatch.Groups[1].Value;
                    finalData.AppendLine(line);
                    continue;
                }

                //Try and update this line, if it should be changed
                if (line.Match(regex, out var pair) && !string.IsNullOrEmpty(currentHeader))
                {
                    // Group 1 is the key: with the default pattern, numbered groups come first, so
                    // the named group "key" is also group 1. A custom pattern must put the key in
                    // its first group.
                    var node = pair.Groups[1].Value;
                    var finalNode = $"{currentHeader}.{node}";
                    // The lookup name is section plus key. Under "[Server]", the line "Port=7777"
                    // looks for the ParamFieldName "Server.Port".
                    var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == finalNode);
                    if (spec is null)
                        log.Developer("No merge available for {0}", finalNode);
                    else
                    {
                        // A spec with no held value keeps the file's current line instead of being
                        // blanked.
                        if (!Settings.App.HasValue(spec))
                        {
                            log.Developer("No value held for {0} - leaving the existing line alone.", finalNode);
                            finalData.AppendLine(line);
                            continue;
                        }
                        log.Debug("Merged setting {0} using {1}", spec.FieldName, finalNode);
                        // The line is rebuilt from the format, so with "{0}={1}" and a value of
                        // 8000 it becomes "Port=8000"; any spacing or trailing text on the
                        // original line is lost.
                        finalData.AppendLine(string.Format(format, node, Settings.App.GetValue(spec, platform.OS)));
                        continue;
                    }
                }

                //Just copy the line straight if nothing else has been hit already
                finalData.AppendLine(line);
            }

            await File.WriteAllTextAsync(finalPath, finalData.ToString(), encoding);
            log.Debug("Finished merging {0}", finalPath);
        }

        /// <summary>
        /// Mirrors MergeINI's parsing but only collects values, keyed by FieldName. A custom
        /// ConfigFormatRegex also needs a group named "value"; without one every imported value is
        /// empty.
        /// </summary>
        private async Task<Dictionary<string, string>> ImportINI(string finalPath, MetaConfigFile fileInfo)
        {
            var encoding = fileInfo.GetEncoding();
            var lines = await File.ReadAllLinesAsync(finalPath, encoding);
            Dictionary<string, string> importedSettings = [];
            string? currentHeader = null;

            log.Info("Importing config file {0} (INI format).", finalPath);

            var regex = string.IsNullOrWhiteSpace(fileInfo.ConfigFormatRegex) ? @"^(?<key>.+?)=(?<value>.+?)?$" : fileInfo.ConfigFormatRegex;
            var headerregex = string.IsNullOrWhiteSpace(fileInfo.ConfigHeaderRegex) ? @"^\[(.+?)\]$" : fileInfo.ConfigHeaderRegex;

            foreach (var line in lines)
            {
                //Ignore if this line is a comment
                if (line.StartsWith('#'))
                {
                    continue;
                }

                //Check if this line is a header and update our context
                if (line.Match(headerregex, out var headermatch))
                {
                    currentHeader = headermatch.Groups[1].Value;
                    continue;
                }

                //Try and update this line, if it should be changed
                if (line.Match(regex, out var pair) && !string.IsNullOrEmpty(currentHeader))
                {
                    var node = pair.Groups[1].Value;
                    var finalNode = $"{currentHeader}.{node}";
                    var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == finalNode);

                    if (spec is null)
                        log.Developer("No import available for {0}", finalNode);
                    else
                    {
                        log.Debug("Imported setting {0} using {1}", spec.FieldName, finalNode);
                        importedSettings[spec.FieldName] = pair.Groups["value"].Value;
                    }
                }
            }

            log.Debug("Finished importing {0}", finalPath);
            return importedSettings;
        }

        /// <summary>
        /// Rewrites matching key/value lines in place with no notion of sections. For example, with
        /// "^(?&lt;key&gt;[^=]+)=(?&lt;value&gt;.*)$" and format "{0}={1}", the line
        /// "max-players=10" becomes the spec's current value.
        /// </summary>
        private async Task MergeKVP(string finalPath, MetaConfigFile fileInfo)
        {
            var encoding = fileInfo.GetEncoding();

            var rx = new Regex(fileInfo.ConfigFormatRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant);
            var names = rx.GetGroupNames();
            // GetGroupNames always includes the whole-match group "0", so a valid pattern has
            // exactly three names. The exception propagates out through MergeConfigFile and
            // WriteMetaconfigs.
            if (names.Length != 3 || !names.Contains("key") || !names.Contains("value"))
                throw new InvalidOperationException("KVP Match regex must contain exactly 2 capture groups called 'key' and 'value'.");

            var lines = await File.ReadAllLinesAsync(finalPath, encoding);
            StringBuilder finalData = new();

            log.Info("Merging config file {0} (KVP format) using {1} encoding.", finalPath, encoding.EncodingName);

            foreach (var line in lines)
            {

                //Try and update this line, if it should be changed
                if (line.Match(rx, out var pair))
                {
                    var node = pair.Groups["key"].Value;
                    var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == node);
                    if (spec is null)
                        log.Developer("No merge available for {0}", node);
                    else
                    {
                        if (!Settings.App.HasValue(spec))
                        {
                            log.Developer("No value held for {0} - leaving the existing line alone.", node);
                            finalData.AppendLine(line);
                            continue;
                        }
                        log.Debug("Merged setting {0} using {1}", spec.FieldName, node);
                        // Non-matching lines and lines for unknown keys fall through and are
                        // copied unchanged.
                        finalData.AppendLine(string.Format(fileInfo.ConfigFormat, node, Settings.App.GetValue(spec, platform.OS)));
                        continue;
                    }
                }

                //Just copy the line straight if nothing else has been hit already
                finalData.AppendLine(line);
            }

            await File.WriteAllTextAsync(finalPath, finalData.ToString(), encoding);
            log.Debug("Finished merging {0}", finalPath);
        }

        /// <summary>
        /// Same pattern rules as MergeKVP. A read failure here is logged and yields an empty result
        /// instead of throwing.
        /// </summary>
        private async Task<Dictionary<string, string>> ImportKVP(string finalPath, MetaConfigFile fileInfo)
        {
            var encoding = fileInfo.GetEncoding();

            var rx = new Regex(fileInfo.ConfigFormatRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant);
            var names = rx.GetGroupNames();
            if (names.Length != 3 || !names.Contains("key") || !names.Contains("value"))
                throw new InvalidOperationException("KVP Match regex must contain exactly 2 capture groups called 'key' and 'value'.");

            Dictionary<string, string> importedSettings = [];

            string[] lines;
            try
            {
                lines = await File.ReadAllLinesAsync(finalPath, encoding);
            }
            catch (Exception ex)
            {
                log.Error("Failed to read config file {0}: {1}", finalPath, ex.Message);
                return importedSettings;
            }
            log.Info("Importing config file {0} (KVP format).", finalPath);

            foreach (var line in lines)
            {
                //Try and update this line, if it should be changed
                if (line.Match(rx, out var pair))
                {
                    var node = pair.Groups["key"].Value;
                    var spec = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == node);
                    if (spec is null)
                        log.Developer("No merge available for {0}", node);
                    else
                    {
                        log.Debug("Imported setting {0} using {1}", spec.FieldName, node);
                        importedSettings[spec.FieldName] = pair.Groups["value"].Value;
                    }
                }
            }

            log.Debug("Finished importing {0}", finalPath);
            return importedSettings;
        }

        /// <summary>
        /// Treats each ParamFieldName as an XPath into the document. Only specs with a held value
        /// are written, and the whole document is saved back even when nothing matched.
        /// </summary>
        private void MergeXML(string finalPath)
        {
            var xmldata = new XmlDocument();
            xmldata.Load(finalPath);

            log.Info("Merging config file {0} (XML format)", finalPath);

            foreach (var spec in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName) && Settings.App.HasValue(s)))
            {
                // Only the first matching node is updated. An expression such as
                // "/Config/Server/@port" selects an attribute node.
                var pair = xmldata.SelectSingleNode(spec.ParamFieldName);
                if (pair != null)
                {
                    log.Debug("Merged setting {0} using {1}", spec.FieldName, spec.ParamFieldName);
                    switch (pair.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Setting InnerText on an element replaces all its child nodes with a
                            // single text node.
                            pair.InnerText = Settings.App.GetValue(spec, platform.OS);
                            break;
                        case XmlNodeType.Attribute:
                        case XmlNodeType.ProcessingInstruction:
                            pair.Value = Settings.App.GetValue(spec, platform.OS);
                            break;
                        default:
                            pair.Value = Settings.App.GetValue(spec, platform.OS);
                            break;
                    }
                }
                else
                {
                    log.Warning("No XML document node could be found for {0}", spec.ParamFieldName);
                }
            }

            xmldata.Save(finalPath);
            log.Debug("Finished merging {0}", finalPath);
        }

        /// <summary>
        /// Every spec with a ParamFieldName is tried against this document, so specs that belong to
        /// other files also log a not-found warning here.
        /// </summary>
        private Dictionary<string, string> ImportXML(string finalPath)
        {
            var xmldata = new XmlDocument();
            xmldata.Load(finalPath);

            log.Info("Importing config file {0} (XML format)", finalPath);

            Dictionary<string, string> importedSettings = [];
            foreach (var spec in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
            {
                var pair = xmldata.SelectSingleNode(spec.ParamFieldName);
                if (pair != null)
                {
                    log.Debug("Imported setting {0} using {1}", spec.FieldName, spec.ParamFieldName);
                    // Elements give their text content; attributes, processing instructions and
                    // any other node type give their Value.
                    importedSettings[spec.FieldName] = pair.NodeType switch
                    {
                        XmlNodeType.Element => pair.InnerText
                        ,
                        XmlNodeType.Attribute => pair.Value
                        ,
                        XmlNodeType.ProcessingInstruction => pair.Value
                        ,
                        _ => pair.Value
                        ,
                    };
                }
                else
                {
                    log.Warning("No XML document node could be found for {0}", spec.ParamFieldName);
                }
            }

            log.Debug("Finished importing {0}", finalPath);
            return importedSettings;
        }


        /// <summary>
        /// Treats each ParamFieldName as a JSON path. Each found token is replaced by the setting
        /// converted to the token's existing type, so an integer 10 stays an integer when the value
        /// "20" replaces it. The file is re-serialized indented, so its original formatting is not
        /// kept.
        /// </summary>
        private async Task MergeJSON(string finalPath, MetaConfigFile fileInfo)
        {
            var encoding = fileInfo.GetEncoding();
            // JObject.Parse only accepts a document whose root is an object.
            var document = JObject.Parse(await File.ReadAllTextAsync(finalPath, encoding));

            log.Info("Merging config file {0} (JSON format) using {1} encoding.", finalPath, encoding.EncodingName);

            foreach (var spec in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName) && Settings.App.HasValue(s)))
            {
                var token = document!.SelectToken(spec.ParamFieldName!);
                if (token is not null)
                {
                    log.Debug("Merged setting {0} using {1}", spec.FieldName, spec.ParamFieldName);
                    var newVal = GetTokenTypedValue(spec, token.Type);
                    // A null result from the conversion is written as JSON null, not as the text
                    // "null".
                    var tok = newVal is null ? JValue.CreateNull() : JToken.FromObject(newVal);
                    token.Replace(tok);
                }
            }

            await File.WriteAllTextAsync(finalPath, document.ToString(Newtonsoft.Json.Formatting.Indented), encoding);
            log.Debug("Finished merging {0}", finalPath);
        }

        /// <summary>
        /// Reads each spec's JSON path and stores the token's text. A string token gives its raw
        /// content without quotes; an array gives its JSON text, which GetTokenTypedValue can read
        /// back into an array.
        /// </summary>
        private async Task<Dictionary<string, string>> ImportJSON(string finalPath, MetaConfigFile fileInfo)
        {
            var encoding = fileInfo.GetEncoding();

            JObject document;
            try
            {
                // A parse failure is logged and yields nothing, so one broken file does not stop
                // importing the others.
                document = JObject.Parse(await File.ReadAllTextAsync(finalPath, encoding));
            }
            catch (Exception ex)
            {
                log.Error("Failed to parse JSON config file {0}", finalPath);
                log.WriteException(ex);
                return [];
            }
            Dictionary<string, string> importedSettings = [];

            log.Info("Importing config file {0} (JSON format)", finalPath);

            foreach (var spec in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
            {
                var token = document.SelectToken(spec.ParamFieldName!);
                if (token is not null)
                {
                    log.Debug("Imported setting {0} using {1}", spec.FieldName, spec.ParamFieldName);
                    importedSettings[spec.FieldName] = token.ToString();
                }
            }

            log.Debug("Finished importing {0}", finalPath);
            return importedSettings;
        }

        /// <summary>
        /// Converts a setting's string value to a CLR value that fits the existing JSON token's
        /// type. Only FormatException is caught; it yields false, 0, 0f or the raw string depending
        /// on the type.
        /// </summary>
        internal object GetTokenTypedValue(DynamicSettingSpec spec, JTokenType TokenType)
        {
            var value = Settings.App.GetValue(spec, platform.OS);
            try
            {
                if (TokenType == JTokenType.Array)
                {
                    switch (spec.Special)
                    {
                        case "array:number":
                            // The stored value must itself be a JSON array of strings:
                            // "[\"1\",\"2\"]" becomes an int array [1, 2] here, or stays a string
                            // array under the default branch.
                            return Array.ConvertAll(JsonConvert.DeserializeObject<string[]>(value)!, int.Parse);
                        case "array:text":
                        default: //default to text to enable the handling of empty array
                            return JsonConvert.DeserializeObject<string[]>(value)!;
                    }
                }
                else if (spec.MultipleOf.HasValue)
                {
                    // Rounds to the nearest multiple. With MultipleOf 5, "23" gives 23/5 = 4.6,
                    // which rounds to 5, giving 25. Math.Round rounds halves to even, so "25" with
                    // MultipleOf 10 gives 2.5, which becomes 2, giving 20.
                    if (int.TryParse(spec.MultipleOf.ToString(), out var intResult))
                    {
                        return Convert.ToInt32(Math.Round(Convert.ToDouble(value) / intResult) * intResult);
                    }
                    else if (float.TryParse(spec.MultipleOf.ToString(), out var floatResult))
                    {
                        return MathF.Round(Convert.ToSingle(value) / floatResult) * floatResult;
                    }
                    else
                    {
                        log.Warning("Unable to parse MultipleOf value {0} for {1}", spec.MultipleOf, spec.FieldName);
                        return Convert.ToSingle(value);
                    }
                }

                return TokenType switch
                {
                    JTokenType.Boolean => Convert.ToBoolean(value),
                    JTokenType.Integer => Convert.ToInt32(value),
                    JTokenType.Float => Convert.ToSingle(value),
                    JTokenType.String => value,
                    JTokenType.Null => null,
                    JTokenType.Property => value,
                    JTokenType.Raw => null,
                    _ => value,
                };
            }
            catch (FormatException ex)
            {
                log.Warning("Unable to express {0} from {1} as {2}", value, spec.FieldName, TokenType);
                log.WriteExceptionDebug(ex);

                return TokenType switch
                {
                    JTokenType.Boolean => false,
                    JTokenType.Integer => 0,
                    JTokenType.Float => 0f,
                    _ => value,
                };
            }
        }

        /// <summary>
        /// Regenerates a whole file, overwriting it. Subsections contribute an optional header
        /// line, then every spec not on the command line when AutoMap is set, then their explicit
        /// mappings. All lines are joined with entrySeparator plus a newline, so the last entry
        /// gets no separator; this keeps JSON output free of a trailing comma. Errors are logged,
        /// not thrown.
        /// </summary>
        private void WriteConfigFile(string finalPath, IEnumerable<MetaConfigSubsection> subsections, string configFormat, MetaConfigFile fileInfo, string? headerFormat = null, string? fileHeader = null, string? fileFooter = null, string? entrySeparator = null)
        {
            try
            {
                var enc = fileInfo.GetEncoding();
                log.Info("Writing config file {0} using {1} encoding.", finalPath, enc.EncodingName);

                using var sw = new StreamWriter(finalPath, false, enc);

                if (!string.IsNullOrEmpty(fileHeader)) sw.WriteLine(fileHeader);

                var variables = Settings.App.GetSharedVariables();
                var lines = new List<string>();
                // For jsonkvp, JsonConvert.ToString produces a quoted JSON string and the slice
                // removes the outer quotes, so a"b is written as a\"b between the format's own
                // quotes.
                string? Escape(string? text) => fileInfo.ConfigType == "jsonkvp" ? JsonConvert.ToString(text ?? "")[1..^1] : text;

                foreach (var subsection in subsections)
                {
                    if (!string.IsNullOrWhiteSpace(headerFormat))
                    {
                        lines.Add(string.Format(headerFormat, subsection.Heading));
                    }

                    if (subsection.AutoMap)
                    {
                        // AutoMap writes every spec that is not passed on the command line and has
                        // a value, keyed by FieldName.
                        DynamicSettingSpecs.Where(s =>
                            !s.IncludeInCommandLine
                                && Settings.App.HasValue(s))
                            .Select(s => new { s.FieldName, value = Settings.App.GetValue(s, platform.OS) })
                            .Select(n => string.Format(configFormat, Escape(n.FieldName), Escape(n.value)))
                            .ForEach(lines.Add);
                    }

                    // Each mapping pairs an output key with either a spec FieldName or, when no
                    // spec has that name, a shared variable name or literal text. For example, a
                    // mapping of Version to "2", with no spec or variable named "2", writes
                    // Version=2.
                    subsection.SettingMappings.Select(kvp => new
                    { name = kvp.Key, spec = DynamicSettingSpecs.FirstOrDefault(s => s.FieldName == kvp.Value), value = variables.TryGetValue(kvp.Value, out var templated) ? templated : kvp.Value })
                        .Where(n => n.spec == null || Settings.App.HasValue(n.spec))
                        .Select(n => string.Format(configFormat, Escape(n.name), Escape(n.spec == null ? n.value : Settings.App.GetValue(n.spec, platform.OS))))
                            .ForEach(lines.Add);

                }

                if (lines.Count > 0) sw.WriteLine(string.Join(entrySeparator + sw.NewLine, lines));
                if (!string.IsNullOrEmpty(fileFooter)) sw.WriteLine(fileFooter);
            }
            catch (Exception ex)
            {
                log.Error("Unable to write application specific configuration files.");
                log.WriteException(ex);
            }
        }


        internal void PopulateToolDiscoveryEnums()
        {
            // The null-conditional guard lets this run even when no specs were loaded.
            foreach (var spec in DynamicSettingSpecs?.Where(s => s.ToolDiscovery != null) ?? [])
            {
                try
                {
                    log.Debug("Discovering tool installations for setting: {0}", spec.FieldName);
                    // Replaces the spec's options with the discovered map; its keys are executable
                    // paths and its values are display labels.
                    spec.EnumValues = DiscoverToolInstallations(spec.ToolDiscovery!, spec.FieldName!);

                    spec.Actions ??= [];
                    // The action is matched by method name, so running discovery again does not
                    // add a second Refresh button.
                    if (!spec.Actions.Any(a => a.Method == "RefreshToolDiscovery"))
                    {
                        spec.Actions.Add(new DynamicSettingAction
                        {
                            Module = "GenericModule",
                            Method = nameof(WebMethods.RefreshToolDiscovery),
                            Caption = "Refresh",
                            Argument = spec.FieldName,
                        });
                    }
                }
                catch (Exception ex)
                {
                    log.Warning("Tool discovery failed for setting '{0}'.", spec.FieldName!);
                    log.WriteExceptionDebug(ex);
                }
            }
        }

        /// <summary>
        /// Finds installations by probing each immediate subdirectory of the search roots for the
        /// executable, optionally under BinSubdirectory. Shared roots come first, then the
        /// OS-specific ones, and environment variables are expanded. Missing or invalid roots are
        /// skipped silently. The result is never empty.
        /// </summary>
        internal Dictionary<string, string> DiscoverToolInstallations(
            ToolDiscoverySpec discovery, string fieldName)
        {
            var foundDirectories = new Dictionary<string, string>();

            // On Windows the executable name falls back to ExecutableName plus ".exe"; elsewhere
            // it falls back to ExecutableName as given.
            var executableName = !OperatingSystem.IsWindows()
                ? discovery.LinuxExecutableName ?? discovery.ExecutableName
                : discovery.WindowsExecutableName ?? $"{discovery.ExecutableName}.exe";

            var searchPathTemplates = new List<string>(discovery.SearchPaths ?? new List<string>());
            searchPathTemplates.AddRange(!OperatingSystem.IsWindows()
                ? discovery.LinuxSearchPaths ?? []
                : discovery.WindowsSearchPaths ?? []);

            var searchDirs = new List<DirectoryInfo>();
            foreach (var raw in searchPathTemplates)
            {
                if (string.IsNullOrWhiteSpace(raw) || raw.Any(c => Path.GetInvalidPathChars().Contains(c)))
                    continue;

                try
                {
                    var expanded = Environment.ExpandEnvironmentVariables(raw);
                    var root = new DirectoryInfo(expanded);
                    if (root.Exists)
                        searchDirs.AddRange(root.EnumerateDirectories());
                }
                catch
                {
                    // Ignore
                }
            }

            string? systemDefaultDir = null;
            if (discovery.FallbackToPathEnv)
            {
                // The PATH lookup result is later compared with candidate paths and checked with
                // File.Exists. Outside Windows, symbolic links are resolved first so that it can
                // equal a real candidate path.
                var resolvedBin = Utilities.GetEnvPathContaining(executableName);
                systemDefaultDir = OperatingSystem.IsWindows()
                    ? resolvedBin
                    : Utilities.ResolveSymbolicLinks(resolvedBin);
            }

            if (!searchDirs.Any() && !string.IsNullOrWhiteSpace(systemDefaultDir))
            {
                // System default path exists but nothing else found — seed search at
                // the parent of the full BinSubdirectory-relative root.
                try
                {
                    // Climbs from the PATH result to the folder that holds its sibling
                    // installations. With BinSubdirectory "bin" and "/opt/tools/tool-2/bin/tool",
                    // the depth is 2: the parent is ".../tool-2/bin", the loop climbs to "tool-2"
                    // and then "/opt/tools", whose subdirectories are then probed.
                    var relativeDepth = string.IsNullOrWhiteSpace(discovery.BinSubdirectory)
                        ? 1
                        : discovery.BinSubdirectory.Split('/', '\\').Length + 1;

                    var ancestor = new DirectoryInfo(systemDefaultDir).Parent;
                    for (int i = 0; i < relativeDepth && ancestor != null; i++)
                        ancestor = ancestor.Parent;

                    if (ancestor != null && ancestor.Exists)
                        searchDirs.AddRange(ancestor.EnumerateDirectories());
                }
                catch
                {
                    // ignore
                }
            }

            Regex? versionRegex = null;
            if (!string.IsNullOrWhiteSpace(discovery.VersionRegex))
            {
                // An invalid pattern is logged and ignored, and the directory names are then used
                // as labels.
                try { versionRegex = new Regex(discovery.VersionRegex); }
                catch (Exception ex)
                {
                    log.Warning("Invalid VersionRegex for setting '{0}': {1}", fieldName, ex.Message);
                }
            }

            foreach (var dir in searchDirs)
            {
                if (foundDirectories.ContainsKey(dir.FullName))
                    continue;

                var candidatePath = string.IsNullOrWhiteSpace(discovery.BinSubdirectory)
                    ? Path.Combine(dir.FullName, executableName)
                    : Path.Combine(dir.FullName, discovery.BinSubdirectory, executableName);

                if (!File.Exists(candidatePath))
                    continue;

                string displayName;
                if (versionRegex != null)
                {
                    var match = versionRegex.Match(dir.Name);
                    displayName = match.Success
                        ? FormatToolDisplayName(discovery.DisplayFormat, match, dir.Name)
                        : dir.Name;
                }
                else
                {
                    displayName = dir.Name;
                }

                // A candidate equal to the PATH result keeps its own label and gets a suffix,
                // instead of being listed twice.
                if (candidatePath == systemDefaultDir)
                {
                    displayName += " [System Default]";
                }

                foundDirectories[candidatePath] = displayName;
                log.Debug("Discovered tool for '{0}': {1} at {2}", fieldName, displayName, candidatePath);
            }

            // The PATH result is added separately only when probing did not already find it and
            // the file exists.
            if (!string.IsNullOrWhiteSpace(systemDefaultDir)
                && !foundDirectories.ContainsKey(systemDefaultDir)
                && File.Exists(systemDefaultDir))
            {
                foundDirectories[systemDefaultDir] = discovery.DefaultEntryDisplayName ?? "System Default";
                log.Debug("Discovered '{0}' system default at {1}",
                    fieldName, systemDefaultDir);
            }

            if (!string.IsNullOrWhiteSpace(discovery.CustomPathSetting))
            {
                if (Backing.TryGetValue(discovery.CustomPathSetting, out var customPath)
                    && !string.IsNullOrWhiteSpace(customPath)
                    && File.Exists(customPath))
                {
                    // TryAdd keeps a discovered label when the custom path was also found by
                    // probing.
                    foundDirectories.TryAdd(customPath, discovery.CustomPathDisplayName ?? "Custom Installation");
                }
            }

            if (foundDirectories.Count == 0)
            {
                // Adds a single placeholder entry with an empty key, so the dropdown always has at
                // least one option.
                foundDirectories[""] = "Not Found";
            }

            return foundDirectories;
        }

        /// <summary>
        /// Replaces each {groupName} in the format with that group's captured text, ignoring case;
        /// numbered groups use their number, such as {1}. With the pattern
        /// "tool-(?&lt;ver&gt;[\d.]+)", directory "tool-2.1" and format "Tool {ver}", the result is
        /// "Tool 2.1". Group 0 is skipped, so "{0}" stays literal.
        /// </summary>
        private static string FormatToolDisplayName(string? format, Match match, string fallback)
        {
            if (string.IsNullOrWhiteSpace(format))
                return fallback;

            var result = format;
            foreach (Group group in match.Groups)
            {
                if (group.Name == "0") continue; // skip full match
                result = result.Replace($"{{{group.Name}}}", group.Value,
                    StringComparison.OrdinalIgnoreCase);
            }
            return result.Trim();
        }

        internal async Task PopulateRemoteOptionEnumsAsync()
        {
            // Only specs marked RefreshOnStartup are fetched here.
            var specs = DynamicSettingSpecs?
                .Where(s => s.RemoteOptionSource?.RefreshOnStartup == true)
                .ToList() ?? [];

            if (specs.Count == 0)
                return;

            // The fetches run concurrently. Each one catches its own failure inside
            // FetchAndApplyRemoteOptionsAsync, so one failing source does not fault the whole
            // wait.
            await Task.WhenAll(specs.Select(spec => FetchAndApplyRemoteOptionsAsync(spec)));
        }

        internal async Task<Dictionary<string, string>> FetchAndApplyRemoteOptionsAsync(DynamicSettingSpec spec)
        {
            try
            {
                var options = await FetchRemoteOptionsAsync(spec.RemoteOptionSource!, spec.FieldName!);
                // Assigned only after a successful fetch, so on failure the spec keeps its
                // previous options and the caller gets an empty map.
                spec.EnumValues = options;

                spec.Actions ??= [];
                // The action is matched by method name, so repeated refreshes add only one Refresh
                // button.
                if (!spec.Actions.Any(a => a.Method == "RefreshRemoteOptions"))
                {
                    spec.Actions.Add(new DynamicSettingAction
                    {
                        Module = "GenericModule",
                        Method = nameof(WebMethods.RefreshRemoteOptions),
                        Caption = "Refresh",
                        Argument = spec.FieldName,
                    });
                }

                return options;
            }
            catch (Exception ex)
            {
                log.Warning("Remote option fetch failed for setting '{0}'.", spec.FieldName!);
                log.WriteExceptionDebug(ex);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Returns a cached map while it is younger than CacheSeconds; with 300 seconds, a map
        /// fetched 120 seconds ago is reused. Otherwise it downloads, extracts, sorts and merges
        /// the options and caches the result even when caching is off. The lock is held only around
        /// cache reads and writes, not during the request.
        /// </summary>
        internal async Task<Dictionary<string, string>> FetchRemoteOptionsAsync(
            RemoteOptionSourceSpec source, string fieldName)
        {
            lock (_remoteOptionCacheLock)
            {
                if (source.CacheSeconds > 0 && _remoteOptionCache.TryGetValue(fieldName, out var cached))
                {
                    if ((DateTime.UtcNow - cached.cachedAt).TotalSeconds < source.CacheSeconds)
                        return cached.values;
                }
            }

            // Setting placeholders in the URL are filled from Backing before the request is built.
            var url = BuildRemoteUrl(source.Url!);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);

            request.Headers.TryAddWithoutValidation("User-Agent", source.UserAgent ?? "CaldaNix/AMP_DLM");
            if (source.Headers != null)
            {
                foreach (var header in source.Headers)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            using var response = await _remoteOptionClient.SendAsync(request).ConfigureAwait(false);
            // A non-success status throws, and FetchAndApplyRemoteOptionsAsync catches it.
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // A missing or unrecognised ResponseFormat is parsed as JSON.
            var format = (source.ResponseFormat ?? "json").ToLowerInvariant();
            var extracted = format switch
            {
                "xml" => ExtractXmlOptions(body, source),
                "regex" => ExtractRegexOptions(body, source),
                _ => ExtractJsonOptions(body, source),
            };

            // Sort
            IEnumerable<KeyValuePair<string, string>> sorted = source.SortOrder?.ToLowerInvariant() switch
            {
                "asc" => extracted.OrderBy(kvp => kvp.Key, Comparer<string>.Create(CompareVersionStrings)),
                "desc" => extracted.OrderByDescending(kvp => kvp.Key, Comparer<string>.Create(CompareVersionStrings)),
                _ => extracted,
            };

            // Merge fixed entries then the API results
            var final = new Dictionary<string, string>();
            // Fixed items go in first; a fetched option with the same key overwrites its label.
            if (source.PrependItems != null)
            {
                foreach (var kvp in source.PrependItems)
                    final[kvp.Key] = kvp.Value;
            }

            foreach (var kvp in sorted)
                final[kvp.Key] = kvp.Value;

            // The fallback entry is added only when both the fixed items and the fetched options
            // are empty.
            if (final.Count == 0 && !string.IsNullOrEmpty(source.NotFoundValue))
                final[""] = source.NotFoundValue;

            lock (_remoteOptionCacheLock)
            {
                _remoteOptionCache[fieldName] = (DateTime.UtcNow, final);
            }

            return final;
        }

        /// <summary>
        /// Replaces each {Name} with the URL-escaped value of that setting. With Backing["Branch"]
        /// set to "a b", "/versions/{Branch}" becomes "/versions/a%20b". Names with no setting are
        /// left literally in the URL.
        /// </summary>
        private string BuildRemoteUrl(string urlTemplate)
        {
            if (string.IsNullOrWhiteSpace(urlTemplate)) return urlTemplate;

            return Regex.Replace(urlTemplate, @"\{(\w+)\}", m =>
            {
                var settingName = m.Groups[1].Value;
                if (!Backing.TryGetValue(settingName, out var settingValue))
                    return m.Value;
                return Uri.EscapeDataString(settingValue ?? "");
            });
        }

        /// <summary>
        /// Compares version-like strings by '-' segments, then by '.' parts within each segment.
        /// Parts compare numerically when both parse as integers, otherwise ordinally ignoring
        /// case, and a missing part counts as "". "1.10.0" sorts after "1.9.2" because 10 &gt; 9.
        /// "1.2" sorts before "1.2.1" because "" &lt; "1". "1.2-beta" sorts after "1.2" because
        /// "beta" &gt; "".
        /// </summary>
        private static int CompareVersionStrings(string? a, string? b)
        {
            var aParts = (a ?? "").Split('-');
            var bParts = (b ?? "").Split('-');

            for (int i = 0; i < Math.Max(aParts.Length, bParts.Length); i++)
            {
                var aSeg = i < aParts.Length ? aParts[i] : "";
                var bSeg = i < bParts.Length ? bParts[i] : "";
                var aDot = aSeg.Split('.');
                var bDot = bSeg.Split('.');

                for (int j = 0; j < Math.Max(aDot.Length, bDot.Length); j++)
                {
                    var aDotSeg = j < aDot.Length ? aDot[j] : "";
                    var bDotSeg = j < bDot.Length ? bDot[j] : "";
                    int cmp = (int.TryParse(aDotSeg, out var aNum) && int.TryParse(bDotSeg, out var bNum))
                        ? aNum.CompareTo(bNum)
                        : string.Compare(aDotSeg, bDotSeg, StringComparison.OrdinalIgnoreCase);
                    if (cmp != 0) return cmp;
                }
            }

            return 0;
        }

        /// <summary>
        /// ResultPath selects a JSON token, and an array's items or a single token become options.
        /// For objects, ValueField and LabelField name properties: [{"id":"a","name":"Alpha"}] with
        /// "id" and "name" gives {"a":"Alpha"}. Without ValueField, the object's whole JSON text is
        /// the value. Empty values are dropped, and a repeated value keeps its last label.
        /// </summary>
        private static Dictionary<string, string> ExtractJsonOptions(string body, RemoteOptionSourceSpec source)
        {
            var root = JToken.Parse(body);

            JToken? resultToken = string.IsNullOrWhiteSpace(source.ResultPath)
                ? root
                : root.SelectToken(source.ResultPath);

            if (resultToken == null)
                return new Dictionary<string, string>();

            var results = new Dictionary<string, string>();
            IEnumerable<JToken> items = resultToken.Type == JTokenType.Array
                ? resultToken
                : new[] { resultToken };

            foreach (var item in items)
            {
                string val, lbl;
                if (item is JObject obj)
                {
                    val = !string.IsNullOrWhiteSpace(source.ValueField)
                        ? obj.Value<string>(source.ValueField!) ?? ""
                        : item.ToString();
                    lbl = !string.IsNullOrWhiteSpace(source.LabelField)
                        ? obj.Value<string>(source.LabelField!) ?? val
                        : val;
                }
                else
                {
                    // A scalar item uses its text as both value and label.
                    val = item.Value<string>() ?? item.ToString();
                    lbl = val;
                }

                if (!string.IsNullOrEmpty(val))
                    results[val] = lbl;
            }

            return results;
        }

        /// <summary>
        /// ResultPath is an XPath selecting the option nodes; without it, all children of the root
        /// element are used, including any text or comment nodes.
        /// </summary>
        private static Dictionary<string, string> ExtractXmlOptions(string body, RemoteOptionSourceSpec source)
        {
            var doc = new XmlDocument();
            doc.LoadXml(body);

            var nodes = !string.IsNullOrWhiteSpace(source.ResultPath)
                ? doc.SelectNodes(source.ResultPath)?.Cast<XmlNode>().ToList() ?? []
                : doc.DocumentElement?.ChildNodes.Cast<XmlNode>().ToList() ?? [];

            var results = new Dictionary<string, string>();

            foreach (var node in nodes)
            {
                string val, lbl;

                if (!string.IsNullOrWhiteSpace(source.ValueField))
                {
                    // The value comes from an attribute of that name, else from a child element of
                    // that name, else from the node's whole text.
                    val = node.Attributes?[source.ValueField]?.Value
                        ?? node[source.ValueField]?.InnerText
                        ?? node.InnerText;
                }
                else
                {
                    val = node.InnerText;
                }

                if (!string.IsNullOrWhiteSpace(source.LabelField))
                {
                    lbl = node.Attributes?[source.LabelField]?.Value
                        ?? node[source.LabelField]?.InnerText
                        ?? val;
                }
                else
                {
                    lbl = val;
                }

                // Nodes with empty text are dropped, and a repeated value keeps its last label.
                if (!string.IsNullOrEmpty(val))
                    results[val] = lbl;
            }

            return results;
        }

        /// <summary>
        /// Each match of the pattern is one option, with Multiline so that ^ and $ work per line.
        /// Value and label come from the named groups (default "value" and "label"). Without a
        /// value group the whole match is used, and the label falls back to the value. For example,
        /// "^v(?&lt;value&gt;[\d.]+)$" over lines "v1.2" and "v1.3" gives options 1.2 and 1.3.
        /// </summary>
        private static Dictionary<string, string> ExtractRegexOptions(string body, RemoteOptionSourceSpec source)
        {
            if (string.IsNullOrWhiteSpace(source.RegexPattern))
                return new Dictionary<string, string>();

            var regex = new Regex(source.RegexPattern, RegexOptions.Multiline);
            var valGroup = source.ValueField ?? "value";
            var lblGroup = source.LabelField ?? "label";
            var results = new Dictionary<string, string>();

            foreach (Match match in regex.Matches(body))
            {
                var val = match.Groups[valGroup].Success
                    ? match.Groups[valGroup].Value
                    : match.Value;
                var lbl = match.Groups[lblGroup].Success
                    ? match.Groups[lblGroup].Value
                    : val;

                if (!string.IsNullOrEmpty(val))
                    results[val] = lbl;
            }

            return results;
        }

        /// <summary>
        /// One static client serves every remote option fetch in every instance of this module.
        /// </summary>
        private static readonly HttpClient _remoteOptionClient = new();

        /// <summary>
        /// Lazily yields the starter schedules, reading the app and update sources only when
        /// enumerated. Each enumeration creates new task IDs. Day and month ranges are zero-based,
        /// so 0 to 6 covers every weekday and 0 to 11 every month.
        /// </summary>
        public IEnumerable<DefaultScheduleSpec> GetDefaultSchedules()
        {
            // An app that needs the server stopped for backups gets BackupWhileRunning set to
            // false; any other app backs up while running.
            bool supportsPause = app is IQuiescable q && q.BackupRequiresServerStop;

            yield return new DefaultScheduleSpec
            {
                Name = "Hourly Backup",
                Description = "Enable to back up the server every hour.",
                MatchMinutes = [0],
                MatchHours = [.. Enumerable.Range(0, 24)],
                MatchDays = [.. Enumerable.Range(0, 7)],
                MatchMonths = [.. Enumerable.Range(0, 12)],
                Tasks = new[]
                {
                    new ScheduleEntryDefinition
                    {
                        Id = Guid.NewGuid (), TaskMethodName = "Event.LocalFileBackupPlugin.TakeBackup",
                        ParameterMapping = new Dictionary<string, string>
                         {
                             ["Local"] = "true",
                             ["S3"] = "false",
                             ["Sticky"] = "false",
                             ["DirtyOnly"] = "false",
                             ["BackupWhileRunning"] = supportsPause ? "false" : "true"
                         },
                        EnabledState = ScheduleEnabledState.Enabled
                    }
                }

            };

            bool hasSteamUpdate = Settings.App.UpdateSources.Exists(
                src => src.UpdateSource == GenericModuleConfig.UpdateSteps.SteamCMD);

            // Apps that track player joins get the update that waits for the server to empty; all
            // others update and restart straight away.
            string updateTask = (app as IHasSimpleUserList)?.HasJoinTracking == true
                ? "Event.CommonCorePlugin.ScheduleEmptyUpdate"
                : "Event.CommonCorePlugin.UpdateAndRestart";

            // SteamCMD-updated apps get an hourly check at minute 30 plus an event-triggered
            // schedule that runs the update task when an update is reported. Other apps get a
            // single daily update at 12:00.
            if (hasSteamUpdate)
            {
                yield return new DefaultScheduleSpec
                {
                    Name = "Hourly Update Check",
                    Description = "Enable to check for updates every hour.",
                    MatchMinutes = [30],
                    MatchHours = [.. Enumerable.Range(0, 24)],
                    MatchDays = [.. Enumerable.Range(0, 7)],
                    MatchMonths = [.. Enumerable.Range(0, 12)],
                    Tasks = new[]
                    {
                        new ScheduleEntryDefinition
                        {
                            Id = Guid.NewGuid (),
                            TaskMethodName = "Event.steamcmdplugin.CheckForUpdates",
                            ParameterMapping = new Dictionary<string, string>(),
                            EnabledState = ScheduleEnabledState.Enabled
                        }
                    }
                };

                yield return new DefaultScheduleSpec
                {
                    Name = "Event.steamcmdplugin.UpdateAvailable",
                    Description = "An update is available via SteamCMD",
                    IsEventTrigger = true,
                    Tasks = new[]
                    {
                        new ScheduleEntryDefinition
                        {
                            Id = Guid.NewGuid (),
                            TaskMethodName = updateTask,
                            ParameterMapping = new Dictionary<string, string>(),
                            EnabledState = ScheduleEnabledState.Enabled
                        }
                    }
                };
            }
            else
            {

                yield return new DefaultScheduleSpec
                {
                    Name = "Daily Update",
                    Description = "Enable to update the application daily at 12:00.",
                    MatchMinutes = [0],
                    MatchHours = [12],
                    MatchDays = [.. Enumerable.Range(0, 7)],
                    MatchMonths = [.. Enumerable.Range(0, 12)],
                    Tasks = new[]
                    {
                        new ScheduleEntryDefinition
                        {
                            Id = Guid.NewGuid (), TaskMethodName = updateTask,
                            ParameterMapping = new Dictionary<string, string>(), EnabledState = ScheduleEnabledState.Enabled
                        }
                    }

                };

            }
        }
    }
}
