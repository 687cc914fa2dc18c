/*
 * Keeps a mutable table that maps a name to a base directory and resolves file and directory paths
 * beneath it. Lookups combine the registered base's full path with a relative path and return null
 * for an unregistered name. Directories is a read-only wrapper over the same table, so later
 * registrations and removals show through it.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using ModuleShared;

namespace FileManagerPlugin;

public class VirtualDirectoryService : IVirtualDirectoryService
{
    public IReadOnlyDictionary<string, DirectoryInfo> Directories { get; private set; }
    internal Dictionary<string, DirectoryInfo> VirtualDirectories = new();

    public VirtualDirectoryService()
    {
        // ReadOnlyDictionary wraps rather than copies, so this view tracks VirtualDirectories.
        Directories = new ReadOnlyDictionary<string, DirectoryInfo>(VirtualDirectories);
    }

    public DirectoryInfo GetDirectory(string Name, string SubDirectory = "")
    {
        var directoryInfo = VirtualDirectories.ValueOrDefault(Name);
        if (directoryInfo == null)
        {
            return null;
        }
        // With the default empty SubDirectory, the base directory itself is returned.
        return new DirectoryInfo(Path.Combine(directoryInfo.FullName, SubDirectory));
    }

    public FileInfo GetFile(string Name, string FilePath = "")
    {
        var directoryInfo = VirtualDirectories.ValueOrDefault(Name);
        if (directoryInfo == null)
        {
            return null;
        }
        return new FileInfo(Path.Combine(directoryInfo.FullName, FilePath));
    }

    public bool ExclusiveMode { get; set; }

    /// <summary>
    /// Registering an existing name replaces its directory.
    /// </summary>
    public void RegisterDirectory(string Name, DirectoryInfo BaseDirectory) => VirtualDirectories[Name] = BaseDirectory;

    public void RegisterRange(IEnumerable<KeyValuePair<string, DirectoryInfo>> Values) => VirtualDirectories.AddRange(Values);

    public void RemoveDirectory(string Name)
    {
        // Removing an unregistered name does nothing.
        if (VirtualDirectories.ContainsKey(Name))
        {
            VirtualDirectories.Remove(Name);
        }
    }

    public void RemoveAll() => VirtualDirectories.Clear();
}
