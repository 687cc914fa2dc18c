/*
 * End-to-end tests for the generic module, run the way the host runs it. Each test builds an
 * Instance, which makes a fresh temp directory the process's current directory and writes three
 * files there: the kvp settings, the setting-spec manifest and the config-file manifest.
 * StartAsync builds ModuleMain over a recording logger and real task and feature managers, then
 * runs InitAsync and PostInitAsync and keeps the returned application wrapper and web methods.
 * Assertions read the module's backing values and specs, the files under the "server"
 * subdirectory, and the logged lines. The tests share one xUnit collection, so they never run in
 * parallel while changing the process-wide current directory.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using GenericModule;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using steamcmdplugin;

namespace Tests;

// GenericModule as AMP joins it: an instance directory (the current directory) holding GenericModule.kvp,
// configmanifest.json and metaconfig.json, the stand-in host services, InitAsync and PostInitAsync.
[Collection("GenericModule")]
public class GenericModuleTests
{
    /// <summary>
    /// Checks that startup applies settings, expands default-value templates, completes specs and
    /// sorts the config files by type and flags.
    /// </summary>
    [Fact]
    public async Task LoadsSettingsManifestAndMetaconfig()
    {
        // App.MaxUsers=20 is also set through AppSettings as "$MaxUsers":"32". Of the three
        // SteamCMD sources, one is limited to Windows and one to ARM.
        using var i = new Instance(
            kvp: ["App.MaxUsers=20",
                  """App.AppSettings={"$MaxUsers":"32"}""",
                  """App.UpdateSources=[{"UpdateSource":"SteamCMD","UpdateSourceData":"1"},{"UpdateSource":"SteamCMD","UpdateSourceData":"2","UpdateSourcePlatform":"Windows"},{"UpdateSource":"SteamCMD","UpdateSourceData":"3","UpdateSourceArch":"ARM"}]"""],
            specs: [new { FieldName = "$MaxUsers" },
                    new { FieldName = "Token", DefaultValue = "{{NewGuid()}}" },
                    new { FieldName = "Pin", DefaultValue = "{{RandomDigits(6)}}" },
                    new { FieldName = "Code", DefaultValue = "{{RandomDigits()}}" },
                    new { FieldName = "Pvp", InputType = "checkbox", DefaultValue = "True" },
                    new { FieldName = "Name", ParamFieldName = "server.name", DefaultValue = "x" }],
            files: [new { ConfigFile = "a.json", Importable = true }, new { ConfigFile = "b.properties", Importable = true },
                    new { ConfigFile = "c.ini" }, new { ConfigFile = "d.txt", ConfigType = "template" }]);
        // The constructor has already written the input files, and InitAsync reads them from the
        // current directory.
        await i.StartAsync();
        var m = i.Module;

        // The AppSettings entry wins over the plain kvp key, so MaxUsers reads 32, not 20.
        Assert.Equal(32, m.Settings.App.MaxUsers);
        // Default values run through template functions at startup: NewGuid() gives a parsable
        // GUID.
        Assert.True(Guid.TryParse(m.Backing["Token"], out _));
        Assert.Matches("^[0-9]{6}$", m.Backing["Pin"]);
        // RandomDigits() with no count gives eight digits; RandomDigits(6) above gave six.
        Assert.Matches("^[0-9]{8}$", m.Backing["Code"]);
        // A checkbox spec with no EnumValues gets "True" and "False" as its keys.
        Assert.Equal(["True", "False"], m.DynamicSettingSpecs.Single(s => s.FieldName == "Pvp").EnumValues!.Keys);
        // ParamFieldName falls back to FieldName when the spec omits it; only Name has its own,
        // "server.name".
        Assert.Equal(["$MaxUsers", "Token", "Pin", "Code", "Pvp", "server.name"], m.DynamicSettingSpecs.Select(s => s.ParamFieldName));
        // Each file without a ConfigType gets one from its extension: .json becomes jsonkvp,
        // .properties becomes kvp and .ini becomes ini. The explicit "template" is kept.
        Assert.Equal(["jsonkvp", "kvp", "ini", "template"], m.MetaConfigFiles.Select(f => f.ConfigType));
        // Only files flagged Importable add their extension here, so c.ini and d.txt don't.
        Assert.Equal([".json", ".properties"], m.Settings.Meta.ImportableExtensions);
        // The template file is the only file listed as under exclusive control.
        Assert.Equal(["d.txt"], m.Settings.Meta.ExclusiveControlFilenames);
        // On a non-Windows, non-ARM host, as this assertion expects, the two restricted sources
        // are dropped and only "1" is left.
        Assert.Equal(["1"], m.Settings.App.UpdateSources.Select(s => s.UpdateSourceData));
    }

    /// <summary>
    /// Covers the fresh write of mapped files and the merge of values into existing json, ini, xml
    /// and kvp files, leaving their other content in place.
    /// </summary>
    [Fact]
    public async Task WritesAndMergesConfigFiles()
    {
        // Dotted ParamFieldNames address JSON nesting or an INI section and key. Slash paths
        // address XML, with "@value" naming an attribute. Hardcore's EnumValues turn True into
        // "yes".
        using var i = new Instance(
            kvp: [],
            specs: [new { FieldName = "ServerName", ParamFieldName = "server.name", DefaultValue = "Alpha" },
                    new { FieldName = "Slots", ParamFieldName = "server.slots", DefaultValue = "16" },
                    new { FieldName = "Pvp", ParamFieldName = "server.pvp", InputType = "checkbox", DefaultValue = "True" },
                    new { FieldName = "Hardcore", ParamFieldName = "Game.Hardcore", InputType = "checkbox", DefaultValue = "True",
                          EnumValues = new Dictionary<string, string> { ["True"] = "yes", ["False"] = "no" } },
                    new { FieldName = "Title", ParamFieldName = "config/title", DefaultValue = "New title" },
                    new { FieldName = "Port", ParamFieldName = "config/port/@value", DefaultValue = "2302" },
                    new { FieldName = "Motd", ParamFieldName = "motd", DefaultValue = "welcome" },
                    new { FieldName = "Greeting", ParamFieldName = "greeting", DefaultValue = "hi there" }],
            files: [new { ConfigFile = "server.ini", Subsections = new[] { new { Heading = "General", SettingMappings = new Dictionary<string, string> { ["Name"] = "ServerName", ["Slots"] = "$MaxUsers" } } } },
                    new { ConfigFile = "server.properties", Subsections = new[] { new { AutoMap = true, SettingMappings = new Dictionary<string, string>() } } },
                    new { ConfigFile = "settings.json", Subsections = new[] { new { SettingMappings = new Dictionary<string, string> { ["title"] = "Title", ["motd"] = "Motd", ["dir"] = "C:\\srv \"main\"" } } } },
                    new { ConfigFile = "merge.json", ConfigType = "json", AutoMap = true },
                    new { ConfigFile = "merge.ini", ConfigType = "ini", AutoMap = true },
                    new { ConfigFile = "merge.xml", ConfigType = "xml", AutoMap = true },
                    new { ConfigFile = "merge.cfg", ConfigType = "kvp", AutoMap = true },
                    new { ConfigFile = "motd.txt", ConfigType = "template", AutoMap = true, ConfigFileTemplate = "motd.tmpl" }]);
        // Each pre-existing file holds extra keys or a comment that the merge must keep.
        i.WriteServerFile("merge.json", """{"server":{"name":"old","slots":1,"pvp":false},"other":1}""");
        i.WriteServerFile("merge.ini", "# comment\n[Game]\nHardcore=no\nOther=1\n");
        i.WriteServerFile("merge.xml", """<config><title>old</title><port value="1" /></config>""");
        i.WriteServerFile("merge.cfg", "motd=old\nkeep=1\n");
        // The template source sits in the instance directory, not under server/.
        File.WriteAllText("motd.tmpl", "{{greeting}} {{unknown}}");
        await i.StartAsync();

        // Writing runs on demand after startup. The assertions below read every file back from
        // server/.
        i.Module.WriteMetaconfigs();

        // Slots maps to "$MaxUsers", not to the Slots spec. With no MaxUsers in the kvp it writes
        // 10, not the spec default of 16.
        Assert.Equal(["[General]", "Name=Alpha", "Slots=10"], i.ReadServerLines("server.ini"));
        // An AutoMap subsection writes every setting under its FieldName. Hardcore goes out as
        // "yes" through its EnumValues.
        Assert.Contains("Hardcore=yes", i.ReadServerLines("server.properties"));
        Assert.Contains("Title=New title", i.ReadServerLines("server.properties"));
        // A mapping value that names no setting is written literally. JSON serialization escapes
        // its backslash and quotes.
        Assert.Equal("""{"title":"New title","motd":"welcome","dir":"C:\\srv \"main\""}""", JObject.Parse(File.ReadAllText(i.ServerPath("settings.json"))).ToString(Formatting.None));
        var json = JObject.Parse(File.ReadAllText(i.ServerPath("merge.json")));
        // The merge replaces values but keeps JSON types: slots becomes the number 16 and pvp the
        // boolean true. The unrelated "other" key survives.
        Assert.Equal("""{"server":{"name":"Alpha","slots":16,"pvp":true},"other":1}""", json.ToString(Formatting.None));
        // The leading comment and the unmapped Other key stay; only Hardcore changes, from "no" to
        // "yes".
        Assert.Equal(["# comment", "[Game]", "Hardcore=yes", "Other=1"], i.ReadServerLines("merge.ini"));
        var xml = System.Xml.Linq.XElement.Load(i.ServerPath("merge.xml"));
        // "config/title" sets the element text and "config/port/@value" sets the attribute.
        Assert.Equal(("New title", "2302"), (xml.Element("title")!.Value, xml.Element("port")!.Attribute("value")!.Value));
        Assert.Equal(["motd=welcome", "keep=1"], i.ReadServerLines("merge.cfg"));
        // Placeholders that match a ParamFieldName are filled. Unknown ones like {{unknown}} stay
        // as written.
        Assert.Equal("hi there {{unknown}}", File.ReadAllText(i.ServerPath("motd.txt")));
    }

    /// <summary>
    /// Covers seeding at startup, importing one named file, importing all files, and persisting the
    /// imported values.
    /// </summary>
    [Fact]
    public async Task ImportsConfigFilesAndSeedsNewSettings()
    {
        // The four mapped settings already hold "1", while Seeded has no stored value and only a
        // default of "d".
        using var i = new Instance(
            kvp: ["""App.AppSettings={"IniVal":"1","KvpVal":"1","JsonVal":"1","XmlVal":"1"}"""],
            specs: [new { FieldName = "IniVal", ParamFieldName = "Main.Level" },
                    new { FieldName = "KvpVal", ParamFieldName = "level" },
                    new { FieldName = "JsonVal", ParamFieldName = "server.level" },
                    new { FieldName = "XmlVal", ParamFieldName = "config/level" },
                    new { FieldName = "Seeded", ParamFieldName = "Main.Seeded", DefaultValue = "d" }],
            files: [new { ConfigFile = "game.ini", Importable = true }, new { ConfigFile = "game.cfg", ConfigType = "kvp", Importable = true },
                    new { ConfigFile = "game.json", ConfigType = "json", Importable = true }, new { ConfigFile = "game.xml", Importable = true }]);
        i.WriteServerFile("game.ini", "[Main]\nLevel=5\nSeeded=yes\n");
        i.WriteServerFile("game.cfg", "level=6\n");
        i.WriteServerFile("game.json", """{"server":{"level":7}}""");
        i.WriteServerFile("game.xml", "<config><level>8</level></config>");
        await i.StartAsync();

        // A setting with no stored value is seeded from game.ini at startup ("yes") instead of
        // taking its default.
        Assert.Equal("yes", i.Module.Backing["Seeded"]);
        // Settings that already have a value are not overwritten at startup, so IniVal stays "1"
        // although game.ini says 5.
        Assert.Equal("1", i.Module.Backing["IniVal"]);

        // Naming a file limits the import to that file, and only its one changed value comes back.
        Assert.Equal(["5"], i.Module.ImportMetaconfigs("game.ini").Values);
        var imported = i.Module.ImportMetaconfigs();
        // The full import returns only values that changed, keyed "Meta.GenericModule." plus the
        // FieldName. IniVal is already 5 and Seeded already "yes", so neither appears.
        Assert.Equal(new Dictionary<string, string> { ["Meta.GenericModule.KvpVal"] = "6", ["Meta.GenericModule.JsonVal"] = "7", ["Meta.GenericModule.XmlVal"] = "8" }, imported);
        Assert.Equal(["5", "6", "7", "8"], new[] { "IniVal", "KvpVal", "JsonVal", "XmlVal" }.Select(k => i.Module.Backing[k]));
        // A fresh load from disk shows the import was saved, not just held in memory.
        Assert.Equal("8", i.Reload().App.AppSettings["XmlVal"]);
    }

    /// <summary>
    /// One SaveChanges call persists the setting, rewrites the mapped file and sends the formatted
    /// command to the running server.
    /// </summary>
    [Fact]
    public async Task SaveChangesSavesRewritesAndSendsTheLiveCommand()
    {
        // The command format "set {0} {1}" takes the field name, then the value.
        using var i = new Instance(
            kvp: [.. EchoServer, "App.SupportsLiveSettingsChanges=True", "App.LiveSettingChangeCommandFormat=set {0} {1}"],
            specs: [new { FieldName = "Motd", DefaultValue = "old" }],
            files: [new { ConfigFile = "server.cfg", ConfigType = "kvp", Subsections = new[] { new { SettingMappings = new Dictionary<string, string> { ["motd"] = "Motd" } } } }]);
        await i.StartAsync();
        // The script is written and the app started before saving, so a live process is there to
        // echo the command.
        i.WriteServerScript();
        i.App.Start();

        // The backing value is set first, and SaveChanges is then told which field changed and its
        // new value.
        i.Module.Backing["Motd"] = "hello";
        i.Module.SaveChanges("Motd", "hello");

        Assert.Equal("hello", i.Reload().App.AppSettings["Motd"]);
        Assert.Equal(["motd=hello"], i.ReadServerLines("server.cfg"));
        // The echo script prints "got: " plus each input line, so this proves "set Motd hello"
        // reached the process's stdin.
        Assert.True(await i.Log.EventuallyHas("[Console] got: set Motd hello"));
    }

    [Fact]
    public async Task RunsTheServerWithConsoleInputAndOutput()
    {
        // CommandLineArgs "{{$MaxUsers}}" passes 12 as $1, so the script prints "started 12".
        using var i = new Instance(kvp: [.. EchoServer, "App.MaxUsers=12"], specs: [], files: []);
        await i.StartAsync();
        i.WriteServerScript();

        // Start reports success and leaves the state Ready.
        Assert.True(i.App.Start().Status);
        Assert.Equal(ApplicationState.Ready, i.App.State);
        Assert.True(await i.Log.EventuallyHas("[Console] started 12"));
        // WriteLine feeds the process's stdin, and the echoed reply shows up in the log with a
        // [Console] prefix.
        i.App.WriteLine("hello");
        Assert.True(await i.Log.EventuallyHas("[Console] got: hello"));

        // Stop has moved the state to Stopped by the time it returns.
        i.App.Stop();
        Assert.Equal(ApplicationState.Stopped, i.App.State);
        i.App.Start();
        // "quit" makes the script exit 0 by itself, and the wrapper then notices the exit and
        // turns Stopped without a Stop call.
        i.App.WriteLine("quit");
        Assert.True(await RecordingLogger.Eventually(() => i.App.State == ApplicationState.Stopped));
    }

    /// <summary>
    /// Lines appended to the configured console log file after start are fed to the console log;
    /// older content is not.
    /// </summary>
    [Fact]
    public async Task LogFileLinesReachTheConsole()
    {
        using var i = new Instance(kvp: [.. EchoServer, "App.ConsoleLogFile=logs/server.log"], specs: [], files: []);
        await i.StartAsync();
        i.WriteServerScript();
        // This line exists before start and must not be replayed.
        i.WriteServerFile("logs/server.log", "before start\n");

        i.App.Start();
        File.AppendAllText(i.ServerPath("logs/server.log"), "player joined\n");

        Assert.True(await i.Log.EventuallyHas("[Console] player joined"));
        // Only the line written after Start is logged.
        Assert.False(i.Log.Has("before start"));
    }

    /// <summary>
    /// Covers tool discovery over a directory tree, labels taken from a version regex, and a later
    /// rescan through the web method.
    /// </summary>
    [Fact]
    public async Task DiscoversToolsAndRefreshes()
    {
        // A unique directory per run, removed in the finally block.
        var tree = Path.Combine(Path.GetTempPath(), "gmtools-" + Guid.NewGuid().ToString("N"));
        // Each JDK folder holds an empty file named java inside bin.
        foreach (var dir in new[] { "jdk-17.0.2", "jdk-21.0.1" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(tree, dir, "bin")).FullName, "java"), "");
        // A folder without bin/java, which must not appear in the results.
        Directory.CreateDirectory(Path.Combine(tree, "empty"));
        try
        {
            // The named group "major" in VersionRegex fills the {major} slot in DisplayFormat:
            // "jdk-21.0.1" becomes "Java 21".
            using var i = new Instance(kvp: [], specs: [new { FieldName = "Java", ToolDiscovery = new { ExecutableName = "java", SearchPaths = new[] { tree }, BinSubdirectory = "bin",
                VersionRegex = @"jdk-(?<major>\d+)", DisplayFormat = "Java {major}" } }], files: []);
            await i.StartAsync();
            var spec = i.Module.DynamicSettingSpecs.Single();

            Assert.Equal(["Java 17", "Java 21"], spec.EnumValues!.Values.Order());
            // Each option's key is the full path to the executable, and its value is the label.
            Assert.Equal(Path.Combine(tree, "jdk-17.0.2", "bin", "java"), spec.EnumValues.Single(e => e.Value == "Java 17").Key);
            // A discovered spec gets a RefreshToolDiscovery action.
            Assert.Equal("RefreshToolDiscovery", spec.Actions!.Single().Method);

            // This JDK appears only after startup, so it shows up only through the refresh.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(tree, "jdk-22", "bin")).FullName, "java"), "");
            var result = i.Methods.RefreshToolDiscovery("Java");
            Assert.True(result.Status);
            Assert.Equal(["Java 17", "Java 21", "Java 22"], result.Result!.Values.Order());
            // The refresh result is the same dictionary object that the spec now holds.
            Assert.Same(result.Result, spec.EnumValues);
        }
        finally
        {
            Directory.Delete(tree, true);
        }
    }

    /// <summary>
    /// Covers remote option lists parsed from JSON, XML and regex responses, URL placeholders,
    /// sorting, prepended items and caching.
    /// </summary>
    [Fact]
    public async Task FetchesRemoteOptionsInJsonXmlAndRegexForm()
    {
        var port = FreePort();
        // Records the path and query of each request, for the URL and cache checks.
        var requests = new ConcurrentQueue<string>();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves a fixed body by path until the listener stops. Any path other than /json and /xml
        // gets the plain-text body.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                requests.Enqueue(context.Request.Url!.PathAndQuery);
                var body = context.Request.Url.AbsolutePath switch
                {
                    "/json" => """{"data":[{"id":"1.9","name":"One nine"},{"id":"1.10","name":"One ten"}]}""",
                    "/xml" => """<versions><v id="a"><name>Alpha</name></v><v id="b"><name>Beta</name></v></versions>""",
                    _ => "ver-1\nver-2\nnoise\n",
                };
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        // Branch's default "main line" fills {Branch} in the JSON URL. The JSON and XML sources
        // refresh at startup; the regex source does not.
        using var i = new Instance(kvp: [], files: [], specs: [
            new { FieldName = "Branch", DefaultValue = "main line" },
            new { FieldName = "JsonOpt", RemoteOptionSource = new { Url = $"http://127.0.0.1:{port}/json?branch={{Branch}}", ResultPath = "data", ValueField = "id",
                LabelField = "name", SortOrder = "desc", PrependItems = new Dictionary<string, string> { ["latest"] = "Latest" }, CacheSeconds = 300, RefreshOnStartup = true } },
            new { FieldName = "XmlOpt", RemoteOptionSource = new { Url = $"http://127.0.0.1:{port}/xml", ResponseFormat = "xml", ResultPath = "/versions/v", ValueField = "id", LabelField = "name", RefreshOnStartup = true } },
            new { FieldName = "RegexOpt", RemoteOptionSource = new { Url = $"http://127.0.0.1:{port}/text", ResponseFormat = "regex", RegexPattern = @"^ver-(?<value>\d+)$" } }]);
        await i.StartAsync();
        var specs = i.Module.DynamicSettingSpecs.ToDictionary(s => s.FieldName!);

        // The prepended item comes first. "desc" puts 1.10 before 1.9, so the order is by version,
        // not by string, which would put 1.9 first.
        Assert.Equal(["latest:Latest", "1.10:One ten", "1.9:One nine"], specs["JsonOpt"].EnumValues!.Select(e => $"{e.Key}:{e.Value}"));
        // The space in the substituted value is sent as %20.
        Assert.Contains("/json?branch=main%20line", requests);
        // The XPath-style ResultPath selects each v element. The value comes from its id and the
        // label from its name child.
        Assert.Equal(new Dictionary<string, string> { ["a"] = "Alpha", ["b"] = "Beta" }, specs["XmlOpt"].EnumValues);
        // Without RefreshOnStartup the regex source has no options until it is refreshed.
        Assert.Null(specs["RegexOpt"].EnumValues);

        // Matching "ver-1" and "ver-2" gives values 1 and 2; "noise" doesn't match. With no label
        // group, the value is also the label.
        var regex = await i.Methods.RefreshRemoteOptions("RegexOpt");
        Assert.Equal(new Dictionary<string, string> { ["1"] = "1", ["2"] = "2" }, regex.Result);
        Assert.Same(regex.Result, specs["RegexOpt"].EnumValues);
        Assert.Equal("RefreshRemoteOptions", specs["RegexOpt"].Actions!.Single().Method);

        // JsonOpt has CacheSeconds=300, so this refresh must come from the cache. The 3 is
        // "latest" plus the two fetched items.
        var count = requests.Count;
        Assert.Equal(3, (await i.Methods.RefreshRemoteOptions("JsonOpt")).Result!.Count);
        Assert.Equal(count, requests.Count); // cached
        // Stops the listener so the serving loop stops taking requests before the test ends.
        listener.Stop();
    }

    /// <summary>
    /// Compares the default schedules of an instance without update sources with those of one using
    /// SteamCMD.
    /// </summary>
    [Fact]
    public async Task DefaultSchedulesWithAndWithoutSteamCMD()
    {
        using (var plain = new Instance(kvp: [], specs: [], files: []))
        {
            await plain.StartAsync();
            var schedules = plain.Module.GetDefaultSchedules().ToList();
            Assert.Equal(["Hourly Backup", "Daily Update"], schedules.Select(s => s.Name));
            Assert.Equal("true", schedules[0].Tasks.Single().ParameterMapping["BackupWhileRunning"]);
            // Without SteamCMD, the second schedule updates and restarts through the common core
            // plugin.
            Assert.Equal("Event.CommonCorePlugin.UpdateAndRestart", schedules[1].Tasks.Single().TaskMethodName);
        }

        using var steam = new Instance(kvp: [SteamSources], specs: [], files: []);
        await steam.StartAsync();
        var steamSchedules = steam.Module.GetDefaultSchedules().ToList();
        // With SteamCMD, the daily update gives way to an hourly check plus an event trigger on
        // the plugin's UpdateAvailable.
        Assert.Equal(["Hourly Backup", "Hourly Update Check", "Event.steamcmdplugin.UpdateAvailable"], steamSchedules.Select(s => s.Name));
        Assert.True(steamSchedules[2].IsEventTrigger);
        Assert.Equal("Event.CommonCorePlugin.UpdateAndRestart", steamSchedules[2].Tasks.Single().TaskMethodName);
    }

    [Fact]
    public async Task SteamCMDHelperGetsWorkingDirectoryAndCurrentApp()
    {
        // Branch "beta" meets the condition on source 222, whose version "{{BetaName}}" expands to
        // "public-beta".
        using var i = new Instance(kvp: [SteamSources, "App.RootDir=./root/"], specs: [new { FieldName = "Branch", DefaultValue = "beta" }, new { FieldName = "BetaName", DefaultValue = "public-beta" }], files: []);
        // The helper is registered as a feature before startup, so the module finds it during
        // init.
        var steam = new Steamcmdhelper();
        i.Features.RegisterFeature(steam);
        await i.StartAsync();

        // The working directory comes from App.RootDir as written.
        Assert.Equal("./root/", steam.WorkingDirectory);
        Assert.Equal((222, 222, "public-beta"), (steam.CurrentApp!.ID, steam.CurrentApp.ClientAppID, steam.CurrentApp.BetaTag));
        // After Branch changes to "stable", SetCurrentApp picks again. The conditional source no
        // longer applies and 111 is chosen with an empty beta tag, not 1007.
        i.Module.Backing["Branch"] = "stable";
        i.Module.SetCurrentApp();
        Assert.Equal((111, ""), (steam.CurrentApp!.ID, steam.CurrentApp.BetaTag));

        // SteamCMD output goes to the log with a [SteamCMD] prefix.
        steam.Output("Update state (0x61) downloading");
        Assert.True(i.Log.Has("[SteamCMD] Update state (0x61) downloading"));
        // The first progress report creates the single running task, and reaching 100 completes
        // it.
        steam.Progress(40);
        var task = Assert.Single(i.Tasks.Tasks);
        Assert.Equal(40, task.ProgressPercent);
        steam.Progress(100);
        Assert.Equal(TaskState.Completed, task.State);
    }

    /// <summary>
    /// Startup rewrites old-style backup exclusion lines into the "directory|pattern" form.
    /// </summary>
    [Fact]
    public async Task MigratesBackupExclusionFiles()
    {
        using var i = new Instance(kvp: [], specs: [], files: []);
        // Plain paths split at their last slash, and a bare filename gets "." as its directory.
        // Lines already containing "|" stay unchanged.
        File.WriteAllLines("backupExclusions.conf", ["dir/sub/world.dat", "server.log", "logs|*.log"]);
        await i.StartAsync();

        Assert.Equal(["dir/sub|world.dat", ".|server.log", "logs|*.log"], File.ReadAllLines("backupExclusions.conf"));
        Assert.False(File.Exists("backupExclusionsAuto.conf"));
    }

    /// <summary>
    /// Checks that failures are thrown or logged and reported through return values rather than
    /// stopping the module.
    /// </summary>
    [Fact]
    public async Task Errors_BadKvpRegexUnparsableJsonAndUnknownSetting()
    {
        // bad.cfg gives a ConfigFormatRegex with two unnamed groups, which writing rejects.
        using var i = new Instance(kvp: ["""App.AppSettings={"Level":"1"}"""], specs: [new { FieldName = "Level", ParamFieldName = "level" }],
            files: [new { ConfigFile = "bad.cfg", ConfigType = "kvp", AutoMap = true, Importable = true, ConfigFormatRegex = "^(.+)=(.*)$" },
                    new { ConfigFile = "bad.json", ConfigType = "json", Importable = true }]);
        i.WriteServerFile("bad.cfg", "level=2\n");
        i.WriteServerFile("bad.json", "{ not json");
        await i.StartAsync();

        // The error text is checked on the innermost exception, so it still matches if the
        // exception comes wrapped.
        var ex = Assert.ThrowsAny<Exception>(() => i.Module.WriteMetaconfigs());
        Assert.Contains("KVP Match regex", ex.GetBaseException().Message);
        // Unparsable JSON imports nothing and logs the failure instead of throwing.
        Assert.Empty(i.Module.ImportMetaconfigs("bad.json"));
        Assert.True(i.Log.Has("Failed to parse JSON config file"));

        // An unknown field, and a field without a remote source, both give Status false.
        Assert.False(i.Methods.RefreshToolDiscovery("Nope").Status);
        Assert.False((await i.Methods.RefreshRemoteOptions("Level")).Status);
    }

    /// <summary>
    /// Checks that unreadable manifests are logged and leave writing, importing and refreshing
    /// usable, with nothing to act on.
    /// </summary>
    [Fact]
    public async Task Errors_MalformedManifests_AreLogged_AndWritingAndImportingGoOn()
    {
        using var i = new Instance(kvp: [], specs: [], files: []);
        // Overwrites the valid manifests from the constructor before startup reads them.
        File.WriteAllText("configmanifest.json", "{ not json");
        File.WriteAllText("metaconfig.json", "[ broken");
        await i.StartAsync();

        i.Module.WriteMetaconfigs();
        Assert.Empty(i.Module.ImportMetaconfigs());
        Assert.False(i.Methods.RefreshToolDiscovery("Name").Status);
        Assert.True(i.Log.Has("unable to read settings manifest file.") && i.Log.Has("unable to read meta config manifest file."));
    }

    /// <summary>
    /// Three SteamCMD sources. The middle one applies only when Branch is "beta" and takes its
    /// version from the BetaName setting.
    /// </summary>
    private const string SteamSources = """App.UpdateSources=[{"UpdateSource":"SteamCMD","UpdateSourceData":"1007"},{"UpdateSource":"SteamCMD","UpdateSourceData":"222","UpdateSourceConditionSetting":"Branch","UpdateSourceConditionValue":"beta","UpdateSourceVersion":"{{BetaName}}"},{"UpdateSource":"SteamCMD","UpdateSourceData":"111"}]""";
    /// <summary>
    /// Runs server.sh on Linux with MaxUsers as its only argument.
    /// </summary>
    private static readonly string[] EchoServer = ["App.ExecutableLinux=server.sh", "App.CommandLineArgs={{$MaxUsers}}"];

    /// <summary>
    /// Binds to port 0 so the OS assigns a free loopback port, then frees it for the HTTP listener.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Owns one instance directory and the module objects built over it; disposing stops the app
    /// and deletes the directory.
    /// </summary>
    private sealed class Instance : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "gminstance-" + Guid.NewGuid().ToString("N"));
        public readonly RecordingLogger Log = new();
        public readonly FeatureManager Features = new();
        public readonly RunningTasksManager Tasks = new();
        /// <summary>
        /// These three are set by StartAsync and stay null until it runs.
        /// </summary>
        public ModuleMain Module = null!;
        public IApplicationWrapper App = null!;
        public GenericModule.WebMethods Methods = null!;

        public Instance(string[] kvp, object[] specs, object[] files)
        {
            Directory.CreateDirectory(Dir);
            // Relative paths in the tests, such as motd.tmpl and backupExclusions.conf, resolve
            // against this directory.
            Directory.SetCurrentDirectory(Dir);
            File.WriteAllLines("GenericModule.kvp", kvp);
            // The anonymous spec and file objects are serialized to JSON, so only the properties
            // each test gives appear in the manifests.
            File.WriteAllText("configmanifest.json", JsonConvert.SerializeObject(specs));
            File.WriteAllText("metaconfig.json", JsonConvert.SerializeObject(files));
        }

        public async Task StartAsync()
        {
            Module = new ModuleMain(Log, new ConfigSerializer(Dir), new PlatformInfo(), Tasks, Features, new AMPInstanceInfo(Dir), new MessagePusher());
            var (app, methods) = await Module.InitAsync();
            (App, Methods) = (app, (GenericModule.WebMethods)methods);
            await Module.PostInitAsync();
        }

        /// <summary>
        /// A new serializer reads the saved settings from disk, separate from the module's state in
        /// memory.
        /// </summary>
        public GenericModuleConfig Reload() => new ConfigSerializer(Dir).Load<GenericModuleConfig>("");

        /// <summary>
        /// Server files live in the "server" subdirectory of the instance directory.
        /// </summary>
        public string ServerPath(string name) => Path.Combine(Dir, "server", name);
        public string[] ReadServerLines(string name) => File.ReadAllLines(ServerPath(name));

        public void WriteServerFile(string name, string text)
        {
            // Creates nested folders such as logs/ before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(ServerPath(name))!);
            File.WriteAllText(ServerPath(name), text);
        }

        public void WriteServerScript()
        {
            // The script prints "started $1", echoes each input line prefixed "got: " and exits 0
            // on "quit".
            WriteServerFile("server.sh", "#!/bin/sh\necho \"started $1\"\nwhile read line; do\n  [ \"$line\" = quit ] && exit 0\n  echo \"got: $line\"\ndone\n");
            // Sets rwxr-xr-x so the script can be run as an executable.
            File.SetUnixFileMode(ServerPath("server.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }

        public void Dispose()
        {
            // Stops the server only if it is still running.
            if (App?.State == ApplicationState.Ready)
                App.Stop();
            // Leaves the current directory at the temp root instead of inside the deleted tree.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Dir, true);
        }
    }
}
