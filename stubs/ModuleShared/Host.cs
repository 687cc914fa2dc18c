// Stand-in for AMP's SDK (ModuleShared): the host pieces a plugin or module is given or built on.
using System.Net;
using System.Runtime.InteropServices;

namespace ModuleShared
{
    public abstract class WebMethodsBase
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class JSONMethodAttribute : Attribute
    {
        public JSONMethodAttribute()
        {
        }

        public JSONMethodAttribute(string description, string returns)
        {
            Description = description;
            Returns = returns;
        }

        public string? Description { get; }
        public string? Returns { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RequiresPermissionsAttribute : Attribute
    {
        public RequiresPermissionsAttribute(params object[] permissions)
        {
            Permissions = permissions;
        }

        public object[] Permissions { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class OptionalPermissionsAttribute : Attribute
    {
        public OptionalPermissionsAttribute(params object[] permissions)
        {
            Permissions = permissions;
        }

        public object[] Permissions { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ParameterDescriptionAttribute : Attribute
    {
        public ParameterDescriptionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class NotNullOrEmptyAttribute : Attribute
    {
    }

    public abstract class AMPPlugin
    {
        public virtual Task<WebMethodsBase?> InitAsync() => Task.FromResult<WebMethodsBase?>(null);
        public virtual Task PostInitAsync() => Task.CompletedTask;
        public virtual bool HasFrontendContent => false;
        public virtual IEnumerable<SettingStore> SettingStores => [];
    }

    public enum ApplicationState
    {
        Stopped,
        Starting,
        Ready,
        Stopping,
        Failed
    }

    public interface IApplicationWrapper
    {
        string BaseDirectory { get; }
        ApplicationState State { get; }
        ActionResult Start();
        void Stop();
        void WriteLine(string line);
    }

    public interface IFeatureManager
    {
        void RegisterFeature<T>(T feature);
        T? RequestFeature<T>();
        bool GetFeatureIsAvailable<T>();
    }

    public class FeatureManager : IFeatureManager
    {
        private readonly Dictionary<Type, object?> features = new();

        public void RegisterFeature<T>(T feature) => features[typeof(T)] = feature;
        public T? RequestFeature<T>() => features.TryGetValue(typeof(T), out var f) ? (T?)f : default;
        public bool GetFeatureIsAvailable<T>() => features.ContainsKey(typeof(T));
    }

    [Flags]
    public enum SupportedOS
    {
        None = 0,
        Windows = 1,
        Linux = 2,
        MacOS = 4
    }

    [Flags]
    public enum SystemArchitecture
    {
        None = 0,
        x86 = 1,
        x86_64 = 2,
        ARM = 4,
        AArch64 = 8
    }

    public enum VirtualizationType
    {
        None,
        Docker,
        DockerWSL,
        DockerDesktop
    }

    public class CPUInfo
    {
        public string ModelName { get; set; } = "";
    }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }
        SystemArchitecture SystemType { get; }
        VirtualizationType Virtualization { get; }
        bool DockerNetworkIsHostMode { get; }
        string PlatformName { get; }
        CPUInfo CPUInfo { get; }
    }

    // Filled from the running machine.
    public class PlatformInfo : IPlatformInfo
    {
        public SupportedOS OS { get; set; } = OperatingSystem.IsWindows() ? SupportedOS.Windows : OperatingSystem.IsMacOS() ? SupportedOS.MacOS : SupportedOS.Linux;

        public SystemArchitecture SystemType { get; set; } = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X86 => SystemArchitecture.x86,
            Architecture.Arm => SystemArchitecture.ARM,
            Architecture.Arm64 => SystemArchitecture.AArch64,
            _ => SystemArchitecture.x86_64
        };

        public VirtualizationType Virtualization { get; set; } = File.Exists("/.dockerenv") ? VirtualizationType.Docker : VirtualizationType.None;
        public bool DockerNetworkIsHostMode { get; set; }
        public string PlatformName { get; set; } = RuntimeInformation.OSDescription;
        public CPUInfo CPUInfo { get; set; } = new() { ModelName = ReadCpuModel() };

        private static string ReadCpuModel()
        {
            const string cpuinfo = "/proc/cpuinfo";
            var line = File.Exists(cpuinfo) ? File.ReadLines(cpuinfo).FirstOrDefault(l => l.StartsWith("model name")) : null;
            return line?.Split(':', 2)[1].Trim() ?? RuntimeInformation.ProcessArchitecture.ToString();
        }
    }

    public interface IAMPInstanceInfo
    {
        string InstanceDirectory { get; }
        string InstanceName { get; }
    }

    public class AMPInstanceInfo : IAMPInstanceInfo
    {
        public AMPInstanceInfo(string instanceDirectory)
        {
            InstanceDirectory = Path.GetFullPath(instanceDirectory);
            InstanceName = Path.GetFileName(InstanceDirectory.TrimEnd(Path.DirectorySeparatorChar));
        }

        public string InstanceDirectory { get; }
        public string InstanceName { get; }
    }

    public interface IAuditLog
    {
        void AddAuditLogEntry(Enum kind, string message);
    }

    // Prints each entry to standard error.
    public class AuditLog : IAuditLog
    {
        public void AddAuditLogEntry(Enum kind, string message) => Console.Error.WriteLine($"[Audit] {kind}: {message}");
    }

    public static class SelectionSources
    {
        // In a bridged Docker container the server binds to all addresses.
        public static IPAddress DockerIPSelectionSource(IPAddress requested) => IPAddress.Any;
    }

    public interface IVirtualDirectoryService
    {
        IReadOnlyDictionary<string, DirectoryInfo> Directories { get; }
        bool ExclusiveMode { get; set; }
        DirectoryInfo GetDirectory(string Name, string SubDirectory = "");
        FileInfo GetFile(string Name, string FilePath = "");
    }

    // AMP's direct (non-chunked) transfers go through the registered handler.
    public interface IWSTransferHandler
    {
        FileInfo GetFile(Uri FilePath, IWebSession session);
        Task<bool> SetFileAsync(Uri FilePath, IWebSession session, Stream Data);
    }
}
