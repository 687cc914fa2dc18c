// The start: does AMP's part and no more. It loads GenericModule and FileManagerPlugin into one instance
// over the stand-in host services from stubs/, then reads "<Component>.<Method> [JSON object]" lines.
using System.Reflection;
using GSMyAdmin.Authentication;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using steamcmdplugin;

// The instance directory comes from the first argument, or else the current one, and is made
// absolute. It is created if missing and made the working directory, so relative paths used by the
// module and plugin resolve inside it.
var instanceDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Directory.CreateDirectory(instanceDirectory);
Directory.SetCurrentDirectory(instanceDirectory);

var log = new ConsoleLogger();
var config = new ConfigSerializer(instanceDirectory);
var platform = new PlatformInfo();
var tasks = new RunningTasksManager();
var features = new FeatureManager();
var info = new AMPInstanceInfo(instanceDirectory);

// The plugin's constructor needs the application wrapper that the module's InitAsync returns, so
// the module is initialised first. Both PostInitAsync calls run only after both InitAsync calls
// and after the Steamcmdhelper feature is registered.
var module = new GenericModule.ModuleMain(log, config, platform, tasks, features, info, new MessagePusher());
var (app, moduleMethods) = await module.InitAsync();
var plugin = new FileManagerPlugin.PluginMain(log, config, platform, tasks, app, features, new AuthenticationProvider(), info, new AuditLog());
var pluginMethods = await plugin.InitAsync();
features.RegisterFeature(new Steamcmdhelper());
await module.PostInitAsync();
await plugin.PostInitAsync();

// Every command runs as this one session. It is set as the current session and also passed
// directly to the Core Download and Upload calls.
var session = new WebSession("admin", "127.0.0.1");
AmpSession.Current = session;
// The `!` only silences the nullable warning, because the plugin's InitAsync may return null.
var components = new Dictionary<string, object> { ["FileManagerPlugin"] = pluginMethods!, ["GenericModule"] = moduleMethods };
// Results whose object graph refers back to itself are written with the repeated reference skipped
// instead of failing.
var json = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

string? line;
while ((line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line))
        continue;

    try
    {
        // Splitting at most once keeps spaces inside the JSON. For example,
        // "GenericModule.RefreshRemoteOptions {\"settingName\":\"x\"}" gives component
        // "GenericModule" and method "RefreshRemoteOptions". A word with no dot has dot -1, so
        // component and method are both the whole word.
        var parts = line.Trim().Split(' ', 2);
        var dot = parts[0].IndexOf('.');
        var component = dot > 0 ? parts[0][..dot] : parts[0];
        var method = parts[0][(dot + 1)..];
        // Anything after the first space must be a JSON object; otherwise Parse throws and the
        // error is printed below.
        var input = parts.Length > 1 ? JObject.Parse(parts[1]) : new JObject();

        // "Core" is handled by CallCore rather than by a registered web methods object.
        object? result = component == "Core" ? await CallCore(method, input)
            : components.TryGetValue(component, out var target) ? await CallMethod(target, method, input)
            : throw new InvalidOperationException($"Unknown component {component}");
        Console.WriteLine(JsonConvert.SerializeObject(result, json));
    }
    catch (Exception ex)
    {
        // Failures are printed as {"error": message}. Reflection wraps exceptions thrown inside an
        // invoked method in a TargetInvocationException, so the inner message is preferred.
        Console.WriteLine(JsonConvert.SerializeObject(new { error = (ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message }));
    }
}

// Once standard input ends, an application that is still Ready is stopped before exit.
if (app.State == ApplicationState.Ready)
    app.Stop();

async Task<object?> CallMethod(object target, string name, JObject input)
{
    // This finds methods marked JSONMethod whose name is the given one or ends in "." plus it,
    // which also matches explicit interface implementations. Public methods come first. The first
    // method whose every parameter either has a default or has a key in the input, matched
    // case-insensitively, wins.
    var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
        .Where(m => m.GetCustomAttribute<JSONMethodAttribute>() != null && (m.Name == name || m.Name.EndsWith("." + name)))
        .OrderBy(m => m.IsPublic ? 0 : 1)
        .FirstOrDefault(m => m.GetParameters().All(p => p.HasDefaultValue || input.TryGetValue(p.Name!, StringComparison.OrdinalIgnoreCase, out _)))
        ?? throw new InvalidOperationException($"Unknown method {name}, or a parameter is missing");

    // Each present value is converted to the parameter's type; a missing one takes the parameter's
    // default value.
    var arguments = method.GetParameters().Select(p => input.TryGetValue(p.Name!, StringComparison.OrdinalIgnoreCase, out var value)
        ? value.ToObject(p.ParameterType) : p.DefaultValue).ToArray();
    var result = method.Invoke(target, arguments);
    if (result is Task task)
    {
        await task;
        // After awaiting, a Task<T> gives its Result through reflection, while a plain Task gives
        // null.
        result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
    }

    // A RunningTask is awaited to completion, so the printed result reflects finished work.
    if (result is RunningTask running)
        await running.WaitForCompletionAsync();
    return result;
}

async Task<object?> CallCore(string name, JObject input)
{
    var handler = features.RequestFeature<IWSTransferHandler>()!;
    var uri = new Uri(new Uri("http://127.0.0.1/"), (string?)input["path"] ?? "");
    switch (name)
    {
        case "SetConfig":
            var node = (string)input["node"]!;
            var value = (string)input["value"]!;
            // A node like "Meta.GenericModule.Foo" stores "Foo" in the module's backing and saves
            // it through the module, bypassing the setting stores.
            if (node.StartsWith("Meta.GenericModule."))
            {
                var setting = node["Meta.GenericModule.".Length..];
                module.Backing[setting] = value;
                module.SaveChanges(setting, value);
                return true;
            }

            // The plugin's stores are tried before the module's. FirstOrDefault stops at the first
            // SetValue that returns true, and only that store is saved.
            var store = plugin.SettingStores.Concat(module.SettingStores).FirstOrDefault(s => s.SetValue(node, value));
            if (store == null)
                throw new InvalidOperationException($"Unknown setting {node}");
            config.Save(store);
            return true;
        case "Start":
            return app.Start();
        case "Stop":
            app.Stop();
            return true;
        case "SendConsoleMessage":
            app.WriteLine((string)input["message"]!);
            return true;
        case "ImportConfig":
            return module.ImportMetaconfigs((string?)input["filename"]);
        case "GetScheduleDefaults":
            return module.GetDefaultSchedules().ToList();
        case "Download":
            var file = handler.GetFile(uri, session);
            // A missing file prints null; otherwise it prints the local path and the size in
            // bytes.
            return file == null ? null : new { path = file.FullName, length = file.Length };
        case "Upload":
            // The local source file stays open until SetFileAsync finishes and is then disposed.
            await using (var source = File.OpenRead((string)input["source"]!))
                return await handler.SetFileAsync(uri, session, source);
        default:
            throw new InvalidOperationException($"Unknown method Core.{name}");
    }
}
