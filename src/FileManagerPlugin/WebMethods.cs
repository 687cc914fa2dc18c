/*
 * Exposes file-manager operations as JSON web methods and direct-transfer hooks. Every user path
 * is resolved either under the configured base path or through a "__VDS__"-prefixed virtual
 * directory before anything touches the disk. MayAccessFileOrPath and MayAccessVDSFileOrPath
 * decide access, and GetFile and GetDirectory return null when access is refused; most public
 * methods start by calling one of these. Chunked reads and uploads share _openFileStreams, where
 * each entry holds an open FileStream, a last-use time, an owning session and a one-slot
 * semaphore. _openFileStreamsLock guards changes to the map, and the semaphore guards use of the
 * stream. A timer closes idle entries and Dispose closes whatever remains, while archive creation,
 * extraction and URL downloads are reported through tasks from the running-tasks manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;
using System.Text.RegularExpressions;

namespace FileManagerPlugin
{
    public partial class WebMethods : WebMethodsBase, IVirtualFileService, IWSTransferHandler, IDisposable
    {
        #region Fields

        /// <summary>
        /// BasePath and the Security flags are read from this store at each use, not copied into
        /// fields.
        /// </summary>
        private readonly FileManagerSettingStore _settings;
        private readonly IRunningTasksManager _tasks;
        private readonly SupportedOS _platform;
        private readonly ILogger _log;
        private readonly IVirtualDirectoryService _vds;
        /// <summary>
        /// Keyed by the bare Filename for uploads in WriteFileChunk and by "read:" plus Filename
        /// for ReadFileChunk, so one name can have one upload and one read entry at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileStreamOccupancy> _openFileStreams = new ConcurrentDictionary<string, FileStreamOccupancy>();
        /// <summary>
        /// Each ConcurrentDictionary call is atomic alone, but lookup-then-add and
        /// lookup-then-remove sequences must not interleave, so every such sequence in this class
        /// runs under this lock.
        /// </summary>
        private readonly object _openFileStreamsLock = new object();
        /// <summary>
        /// Serves both as the idle age after which a tracked stream counts as expired and as the
        /// period of the cleanup timer.
        /// </summary>
        private readonly TimeSpan _fileStreamTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Upper bound, in bytes, on the Length that GetFileChunk accepts in one call.
        /// </summary>
        private const int maxChunkSize = 33554432;
        /// <summary>
        /// Directory holding backupExclusions.conf and backupExclusionsAuto.conf; when null or
        /// empty, ChangeExclusion fails and listings carry no exclusion flags.
        /// </summary>
        private readonly string _instanceDirectory;
        /// <summary>
        /// When set, smart-exclusion entries are matched against paths relative to this directory
        /// instead of relative to BasePath.
        /// </summary>
        private readonly string _appBaseDirectory;
        /// <summary>
        /// Created in the constructor and disposed in Dispose; its callback is
        /// CleanupOpenFileStreams.
        /// </summary>
        private readonly Timer _cleanupTimer;
        /// <summary>
        /// Name of the trash folder created directly under BasePath by TrashFile and TrashDirectory
        /// and removed by EmptyTrash.
        /// </summary>
        private const string TrashDir = ".trash";

        #endregion Fields

        #region Constructors

        /// <summary>
        /// instanceDirectory and appBaseDirectory may be left null; only the backup-exclusion
        /// features depend on them.
        /// </summary>
        public WebMethods(FileManagerSettingStore settingStore, IRunningTasksManager tasks, SupportedOS platform, ILogger log, IVirtualDirectoryService vds, string instanceDirectory = null, string appBaseDirectory = null)
        {
            _settings = settingStore;
            _tasks = tasks;
            _platform = platform;
            _vds = vds;
            _log = log;
            _instanceDirectory = instanceDirectory;
            _appBaseDirectory = appBaseDirectory;
            // A due time of zero starts the timer at once, and it then fires every 30 seconds. A
            // stream last used at t is therefore closed on the first tick after t+30, which comes
            // no later than about t+60.
            _cleanupTimer = new Timer(CleanupOpenFileStreams, null, TimeSpan.Zero, _fileStreamTimeout);
        }

        /// <summary>
        /// An extension is compared against this list after lowercasing, so "Backup.ZIP" is flagged
        /// IsArchive.
        /// </summary>
        private readonly string[] archiveFormats = new string[] { ".zip", ".mb2", ".rar", ".gz", ".bz2" };
        /// <summary>
        /// Permission names checked by RequiresPermissions and OptionalPermissions attributes and
        /// by runtime PermissionState and HasPermission calls.
        /// </summary>
        public enum FileManagerPermissions
        {
            CreateArchive,
            ExtractArchive,
            BrowseFiles,
            DownloadFiles,
            UploadFiles,
            RenameFiles,
            ChangeFileExtension,
            CopyFiles,
            TrashFiles,
            TrashDirectories,
            EmptyTrash,
            CreateDirectory,
            RenameDirectories,
            ChangeBackupExclusions,
            DownloadFromURL,
            ModifyAMPConfigFiles,
            ConnectViaSFTP
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Takes a snapshot of the expired entries first and then handles each one. Wait(0) skips
        /// any entry whose semaphore is held by a read or write in progress; the next tick tries it
        /// again.
        /// </summary>
        private void CleanupOpenFileStreams(object state)
        {
            var expiredEntries = _openFileStreams
                .Where(entry => DateTime.UtcNow - entry.Value.LastUpdate > _fileStreamTimeout)
                .ToList();

            foreach (var entry in expiredEntries)
            {
                if (entry.Value.FileSemaphore.Wait(0))
                {
                    try
                    {
                        lock (_openFileStreamsLock)
                        {
                            // Between the snapshot and this lock a caller may have refreshed
                            // LastUpdate or replaced the entry with a new object. Only the same,
                            // still-stale object is removed, so a fresh stream is never closed by
                            // mistake.
                            if (!_openFileStreams.TryGetValue(entry.Key, out var current) ||
                                !ReferenceEquals(current, entry.Value) ||
                                DateTime.UtcNow - current.LastUpdate <= _fileStreamTimeout)
                            {
                                // Leaving through continue still runs the finally block, so the
                                // semaphore taken by Wait(0) is released.
                                continue;
                            }

                            _openFileStreams.TryRemove(entry.Key, out _);
                        }

                        // The stream is closed outside the lock, after removal. The semaphore is
                        // still held here, so no ReadFileChunk or WriteFileChunk call can be using
                        // it at this moment.
                        entry.Value?.FileStream?.Dispose();
                    }
                    finally
                    {
                        entry.Value?.FileSemaphore?.Release();
                    }
                }
            }
        }
        /// <summary>
        /// Windows paths are matched case-insensitively and all other platforms case-sensitively.
        /// This comparer is used by the containment checks and by the path-root check in
        /// TrashDirectory.
        /// </summary>
        private StringComparison PlatformPathComparer
        {
            get
            {
                if (_platform == SupportedOS.Windows)
                    return StringComparison.OrdinalIgnoreCase;

                return StringComparison.Ordinal;
            }
        }

        /// <summary>
        /// This is a weak abstraction to prevent things we don't want a user accessing
        /// either directly, or indirectly via web methods.
        /// </summary>
        /// <param name="FileOrPath">Input is relative path to file or directory</param>
        /// <returns></returns>
        private bool MayAccessFileOrPath(string FileOrPath)
        {
            // Disallow directory traversal
            string[] segments = FileOrPath.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // Rejects the path before any filesystem lookup when any segment is exactly ".." or
            // ":". For example, "world/../other" is refused here.
            if (segments.Contains("..") || segments.Contains(":"))
                return false;

            // A new DirectoryInfo is built at each call, so FullName reflects the BasePath setting
            // as it currently stands.
            DirectoryInfo baseDirectory = new DirectoryInfo(_settings.FileManager.BasePath);
            // A path that already starts with the base's full name is used as given; anything else
            // is joined onto the base. If the input is rooted elsewhere, Path.Combine returns it
            // unchanged, and it is then judged by the containment checks below.
            string AbsoluteFilePath = FileOrPath.StartsWith(baseDirectory.FullName) ? FileOrPath : Path.Combine(baseDirectory.FullName, FileOrPath);

            FileInfo Info = new FileInfo(AbsoluteFilePath);
            // Files with a .kvp extension and files with the named config file name need the
            // ModifyAMPConfigFiles permission. The match ignores case, so "Settings.KVP" is
            // covered.
            if (Info.Extension.Equals(".kvp", StringComparison.CurrentCultureIgnoreCase) || Info.Name.Equals("ampconfig.conf", StringComparison.CurrentCultureIgnoreCase))
            {
                // PermissionState returns a nullable bool. Negating null gives null, and "?? true"
                // turns that into a denial, so an unknown permission state refuses access just as
                // an explicit false does.
                if (!AmpSession.Current.PermissionState(FileManagerPermissions.ModifyAMPConfigFiles) ?? true)
                {
                    return false;
                }
            }

            // Inside a directory means at or below its separator: a sibling sharing its name as a prefix is outside
            bool IsWithin(string dir) => (Info.FullName + Path.DirectorySeparatorChar).StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, this.PlatformPathComparer);

            // With base "/srv/base", the path "/srv/base" becomes "/srv/base/", which starts with
            // "/srv/base/" and is accepted. The path "/srv/base2/x" becomes "/srv/base2/x/", which
            // does not, so it falls through to the virtual-directory check.
            bool IsMainDirectory = IsWithin(baseDirectory.FullName);
            if (IsMainDirectory)
                return true;

            // Check VDS
            return _vds.Directories.Any(k => IsWithin(k.Value.FullName));
        }

        /// <summary>
        /// This is a weak abstraction to prevent things we don't want a user accessing
        /// either directly, or indirectly via web methods. Eg conf files bypassing KVP setting store.
        /// NOTE: Different from the normal VDS virtual path security, this is simply for manipulating files inside the virtual folders.
        /// Directories themselves are manipulated like other normal BasePath directories.
        /// </summary>
        /// <param name="FileOrPath">Input is relative virtual path to file or directory</param>
        /// <returns></returns>
        private bool MayAccessVDSFileOrPath(string FileOrPath)
        {
            // Strip VDS marker
            if (FileOrPath.StartsWith("__VDS__"))
            {
                // The marker is removed so that the first remaining segment is the virtual
                // directory's name.
                FileOrPath = FileOrPath["__VDS__".Length..];
            }

            string[] segments = FileOrPath.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // The same ".." and ":" segment check as MayAccessFileOrPath, applied after the marker
            // is stripped.
            if (segments.Contains("..") || segments.Contains(":"))
                return false;

            // First segment will be the virtual directory path
            var virtualDirectory = _vds.GetDirectory(segments[0], "");
            // A name that the virtual directory service doesn't know refuses access.
            if (virtualDirectory == null)
                return false;

            // Cut off the virtual directory name
            FileOrPath = String.Join(Path.DirectorySeparatorChar, segments.Skip(1));

            // The remaining segments are resolved under the virtual directory's root. FileInfo
            // normalises the combined path, so FullName is what the prefix test below compares.
            FileInfo Info = new FileInfo(Path.Combine(virtualDirectory.FullName, FileOrPath));

            // Accepts only when the resolved full path begins with the virtual root, using the
            // platform comparer.
            return Info.FullName.StartsWith(virtualDirectory.FullName, this.PlatformPathComparer);
        }

        /// <summary>
        /// Unlike GetFile, this throws UnauthorizedAccessException on refusal instead of returning
        /// null. It resolves only base-path names, never virtual ones.
        /// </summary>
        private FileInfo GetLocalFile(string Filename, bool throwIfNotExists = false)
        {
            if (!MayAccessFileOrPath(Filename))
            {
                throw new UnauthorizedAccessException();
            }

            DirectoryInfo baseDirectory = new DirectoryInfo(_settings.FileManager.BasePath);
            // Callers may pass either a relative name or an absolute path under the base. For an
            // absolute path, Path.Combine yields that path unchanged.
            FileInfo info = new FileInfo(Path.Combine(baseDirectory.FullName, Filename));
            // With throwIfNotExists left false, a path to a missing file is still returned;
            // callers check Exists themselves.
            if (throwIfNotExists && !info.Exists)
            {
                throw new FileNotFoundException("The specified file does not exist.", Filename);
            }

            return info;
        }

        /// <summary>
        /// The directory counterpart of GetLocalFile, with the same access check, the same
        /// exception on refusal and the same path resolution.
        /// </summary>
        private DirectoryInfo GetLocalDirectory(string Directory, bool throwIfNotExists = false)
        {
            if (!MayAccessFileOrPath(Directory))
            {
                throw new UnauthorizedAccessException();
            }

            DirectoryInfo baseDirectory = new DirectoryInfo(_settings.FileManager.BasePath);
            // An empty Directory resolves to the base directory itself, which is how
            // GetDirectoryListing reaches the top level.
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(baseDirectory.FullName, Directory));
            if (throwIfNotExists && !directory.Exists)
            {
                throw new FileNotFoundException("The specified directory does not exist.", Directory);
            }

            return directory;
        }

        /// <summary>
        /// Empty method; it only carries the ConnectViaSFTP permission requirement on its
        /// attributes.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ConnectViaSFTP)]
        public static void Dummy()
        {
        }

        /// <summary>
        /// Streams the file through MD5 and returns the digest as lowercase hex. For example,
        /// digest bytes AB 01 become "AB-01" from BitConverter, then "ab01". GetFile returns null
        /// only when access is refused.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public async Task<ActionResult<string>> CalculateFileMD5Sum(string FilePath)
        {
            using (var md5 = MD5.Create())
            {
                var fileInfo = GetFile(FilePath, false);
                if (fileInfo == null)
                {
                    return ActionResult<string>.FailureReason("No such file");
                }

                await using var stream = fileInfo.OpenRead();
                var hash = await md5.ComputeHashAsync(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Adds or removes one line of the form "parentRelativePath|name" in backupExclusions.conf.
        /// For a directory BasePath/world/region, the parent is "world", so the line is
        /// "world|region". For a file directly under BasePath, GetRelativePath returns ".", so the
        /// line is ".|server.jar".
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ChangeBackupExclusions)]
        public async Task<ActionResult> ChangeExclusion(string ModifyPath, bool AsDirectory, bool Exclude)
        {
            DirectoryInfo parentDir;
            string targetName;

            if (AsDirectory)
            {
                // A null from GetDirectory (access refused) and a missing directory both fail
                // through the same "?.Exists != true" test.
                var directory = GetDirectory(ModifyPath, false);
                if (directory?.Exists != true)
                {
                    return ActionResult.FailureReason("The specified path doesn't exist.");
                }
                targetName = directory.Name;
                parentDir = directory.Parent;
            }
            else
            {
                var file = GetFile(ModifyPath, false);
                if (file?.Exists != true)
                {
                    return ActionResult.FailureReason("The specified file doesn't exist.");
                }
                targetName = file.Name;
                parentDir = file.Directory;
            }

            if (parentDir == null || !parentDir.Exists)
            {
                return ActionResult.FailureReason("The target exclusion directory doesn't exist. (This shouldn't be possible?)");
            }

            if (String.IsNullOrEmpty(_instanceDirectory))
            {
                return ActionResult.FailureReason("Instance base path not available.");
            }

            string confPath = Path.Combine(_instanceDirectory, "backupExclusions.conf");
            // The relative path is computed from the parent directory, which is the same value
            // GetDirectoryListing later compares against when it lists that parent.
            string relPath = Path.GetRelativePath(_settings.FileManager.BasePath, parentDir.FullName);
            string entry = relPath + "|" + targetName;

            try
            {
                // The whole file is read into memory and rewritten. A missing file starts as an
                // empty list, so the first exclusion creates it.
                List<string> lines = System.IO.File.Exists(confPath)
                    ? (await System.IO.File.ReadAllLinesAsync(confPath)).ToList()
                    : new List<string>();

                // When Exclude is true and the line is already present, or Exclude is false and it
                // is absent, the list is rewritten unchanged. Remove takes out only the first copy
                // if duplicates exist.
                if (lines.Contains(entry) && !Exclude)
                {
                    lines.Remove(entry);
                }
                else if (Exclude && !lines.Contains(entry))
                {
                    lines.Add(entry);
                }

                await System.IO.File.WriteAllLinesAsync(confPath, lines);
            }
            catch (Exception ex)
            {
                // Read and write failures are logged and their message is returned as the failure
                // reason; the conf file is left as it was before the failing call.
                _log.Warning($"Unable to update backup exclusions for {ModifyPath}");
                _log.WriteException(ex);
                return ActionResult.FailureReason(ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Interface entry point; it always uses OverwriteExisting = false.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.CreateArchive)]
        Task<ActionResult> IVirtualFileService.CreateArchive(string PathToArchive)
        {
            return CreateArchive(PathToArchive);
        }

        /// <summary>
        /// Zips the directory PathToArchive into a sibling file named PathToArchive + ".zip", so
        /// "world" becomes "world.zip". The method awaits the whole archiving run before returning
        /// the task object.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.CreateArchive)]
        public async Task<ActionResult> CreateArchive(string PathToArchive, bool OverwriteExisting = false)
        {
            if (!_settings.Security.AllowArchiveOperations)
            {
                return ActionResult.AccessDenied;
            }

            // This checks the source path. The archive path is resolved next through GetFile.
            if (!MayAccessFileOrPath(PathToArchive))
            {
                return ActionResult.AccessDenied;
            }

            var archivePath = PathToArchive + ".zip";
            var zipFile = GetFile(archivePath, false);
            // An existing archive makes the call fail unless OverwriteExisting is set, in which
            // case the old file is deleted before a new one is written.
            if (zipFile.Exists)
            {
                if (!OverwriteExisting)
                {
                    return ActionResult.FailureReason("An archive with the same name as this directory already exists. You need to move, rename or delete it before creating a new one.");
                }

                zipFile.Delete();
            }

            var task = _tasks.CreateTask("Creating Archive", zipFile.Name);
            task.ProgressPercent = 0;

            // Without throwIfNotExists, a missing source directory is only discovered when
            // EnumerateFiles throws, and that ends the task as Crashed.
            var fullDir = GetDirectory(PathToArchive);
            using var archiveCancellation = new CancellationTokenSource();
            // Cancelling the task from the task manager cancels the token passed to the zip
            // routine. That routine's OperationCanceledException is turned into a Cancelled end
            // state below.
            EventHandler<EventArgs> cancelHandler = (sender, e) => archiveCancellation.Cancel();
            task.OnCancel += cancelHandler;

            try
            {
                await Task.Run(async () =>
                {
                    try
                    {
                        // Enumeration is lazy and recursive, so files are discovered while the
                        // archive is being written.
                        var filesToArchive = Directory.EnumerateFiles(fullDir.FullName, "*", SearchOption.AllDirectories)
                            .Select(path => new FileInfo(path));

                        // Marked indeterminate because no total file count is computed in advance.
                        task.IsIndeterminate = true;

                        await Utilities.CreateZipArchiveAsync(zipFile.FullName, fullDir, filesToArchive, 0, CompressionLevel.Optimal, null, null, null, task, archiveCancellation.Token);

                        task.ProgressPercent = 100;
                        task.End(TaskState.Completed);
                    }
                    catch (OperationCanceledException)
                    {
                        task.End(TaskState.Cancelled, "Archive creation cancelled.");
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Error creating archive: {zipFile.Name}");
                        _log.WriteException(ex);
                        task.End(TaskState.Crashed, ex.Message);
                    }
                });
            }
            finally
            {
                // Detaching the handler after the run stops later cancel requests on the finished
                // task from reaching a disposed token source.
                task.OnCancel -= cancelHandler;
            }

            return task;
        }

        /// <summary>
        /// Extracts a .zip into DestinationPath, or beside the archive when DestinationPath is
        /// null. The call returns as soon as the task is started; the extraction itself runs
        /// through RunAsync.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ExtractArchive)]
        public ActionResult ExtractArchive(string ArchivePath, string DestinationPath = null)
        {
            if (!_settings.Security.AllowArchiveOperations)
            {
                return ActionResult.FailureReason("Archive operations have been disabled on this server.");
            }

            // With throwIfNotExists false, a missing archive is not rejected here.
            var zipFile = GetFile(ArchivePath, false);
            // The extension test ignores case, so "Pack.ZIP" is accepted.
            if (!zipFile.Extension.Equals(".zip", StringComparison.CurrentCultureIgnoreCase))
            {
                return ActionResult.FailureReason("AMP can only extract .zip archives - please re-make your archive as a normal .zip archive rather than any other format.");
            }

            // zipFile.DirectoryName is an absolute path under the base, which GetDirectory accepts
            // as it stands.
            var outputDir = DestinationPath ?? zipFile.DirectoryName;
            var targetDir = GetDirectory(outputDir, false);
            if (targetDir == null)
            {
                return ActionResult.FailureReason("You do not have permission to perform file operations in the specified target directory.");
            }

            _log.Activity($"Extracting {ArchivePath} to {(DestinationPath ?? "current directory")}");
            var extractTask = _tasks.CreateTask($"Extracting archive to {DestinationPath ?? "current directory"}...", zipFile.Name).RunAsync(async t =>
            {
                try
                {
                    var archivePath = zipFile.FullName;
                    var outputDir = targetDir.FullName;

                    // Per its name, the constant asks the extractor to flatten a single root
                    // folder, and existing files are not overwritten.
                    const bool flattenRoot = true; // flatten root folder
                    const bool overwrite = false;

                    await Utilities.ExtractZipArchiveAsync(
                        archivePath,
                        outputDir,
                        null,
                        null,
                        null,
                        flattenRoot,
                        overwrite,
                        t,
                        null,
                        false,
                        entry =>
                        {
                            if (!_settings.Security.RestrictUploadExtensions)
                                return true;

                            var ext = Path.GetExtension(entry.FullName);
                            ext = ext.StartsWith('.') ? ext[1..] : ext;

                            return _settings.Security.UploadableExtensions
                                .Contains(ext, StringComparer.InvariantCultureIgnoreCase);
                        },
                        false,
                        false
                    );

                    t.End(TaskState.Completed);
                }
                catch (UnauthorizedAccessException uaex)
                {
                    _log.WriteException(uaex);
                    t.End(TaskState.Crashed, "AMP does not have permission to read this archive. Check which user owns it. " + uaex.Message);
                }
                catch (Exception ex)
                {
                    _log.WriteException(ex);
                    t.End(TaskState.Crashed, ex.Message);
                }
            });
            // Progress is set on the returned task object after RunAsync has been called.
            extractTask.ProgressPercent = 0;
            return extractTask;
        }

        /// <summary>
        /// With restriction off, every extension is allowed. Otherwise leading dots are trimmed, so
        /// ".cfg" is looked up as "cfg", case-insensitively.
        /// </summary>
        private bool CanUploadExtension(string ext)
        {
            if (!_settings.Security.RestrictUploadExtensions)
            {
                return true;
            }

            return _settings.Security.UploadableExtensions.Contains(ext.TrimStart('.'), StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Mirrors CanUploadExtension, but uses the download restriction flag and
        /// DownloadableExtensions.
        /// </summary>
        private bool CanDownloadExtension(string ext)
        {
            if (!_settings.Security.RestrictDownloadExtensions)
            {
                return true;
            }

            return _settings.Security.DownloadableExtensions.Contains(ext.TrimStart('.'), StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Routes a user path to a virtual directory when its first segment starts with "__VDS__";
        /// otherwise it resolves under the base path. Returns null when access is refused. Filename
        /// must contain at least one non-separator segment, because pathparts[0] is read
        /// unconditionally.
        /// </summary>
        public FileInfo GetFile(string Filename, bool throwIfNotExists = false)
        {
            string[] pathparts = Filename.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            string firstpart = pathparts[0];

            FileInfo file;
            if (firstpart.StartsWith("__VDS__"))
            {
                // For "__VDS__maps/a/b.txt", vdsName is "maps" and vdsFile is "a" joined to
                // "b.txt" with the platform separator.
                var vdsName = firstpart["__VDS__".Length..];
                var vdsFile = String.Join(Path.DirectorySeparatorChar, pathparts.Skip(1));
                if (!MayAccessVDSFileOrPath(Filename))
                {
                    return null;
                }
                file = _vds.GetFile(vdsName, vdsFile);
            }
            else
            {
                if (!MayAccessFileOrPath(Filename))
                {
                    return null;
                }
                // GetLocalFile repeats the access check and applies throwIfNotExists itself, so a
                // missing local file can throw from there before the check below.
                file = GetLocalFile(Filename, throwIfNotExists);
            }

            // For virtual paths this is the only existence check.
            if (throwIfNotExists && !file.Exists)
            {
                throw new FileNotFoundException("The specified file does not exist.", Filename);
            }
            return file;
        }

        /// <summary>
        /// Resolves like GetFile but returns a failure result for an accessible path whose file is
        /// missing. When access is refused, file stays null, and that null is what is returned.
        /// </summary>
        private ActionResult<FileInfo> GetFileInfo(string Filename)
        {
            string[] pathparts = Filename.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            string firstpart = pathparts[0];

            FileInfo file = null;
            if (firstpart.StartsWith("__VDS__"))
            {
                var vdsName = firstpart["__VDS__".Length..];
                var vdsFile = String.Join(Path.DirectorySeparatorChar, pathparts.Skip(1));
                if (MayAccessVDSFileOrPath(Filename))
                {
                    file = _vds.GetFile(vdsName, vdsFile);
                }
            }
            else if (MayAccessFileOrPath(Filename))
            {
                file = GetLocalFile(Filename);
            }

            if (file != null && !file.Exists)
            {
                return ActionResult<FileInfo>.FailureReason($"The specified file does not exist: {Filename}");
            }

            return file;
        }

        /// <summary>
        /// The directory counterpart of GetFile. An empty string is allowed and resolves to the
        /// base directory.
        /// </summary>
        public DirectoryInfo GetDirectory(string Directory, bool throwIfNotExists = false)
        {
            string[] pathparts = Directory.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // Guards only the empty-string case; pathparts is empty then, and firstpart becomes
            // "", which takes the local branch.
            string firstpart = String.IsNullOrEmpty(Directory) ? String.Empty : pathparts[0];

            DirectoryInfo dir;
            if (firstpart.StartsWith("__VDS__"))
            {
                var vdsName = firstpart["__VDS__".Length..];
                var vdsFile = String.Join(Path.DirectorySeparatorChar, pathparts.Skip(1));
                if (!MayAccessVDSFileOrPath(Directory))
                {
                    return null;
                }
                dir = _vds.GetDirectory(vdsName, vdsFile);
            }
            else
            {
                if (!MayAccessFileOrPath(Directory))
                {
                    return null;
                }
                dir = GetLocalDirectory(Directory);
            }

            // For a null result from GetLocalDirectory this line is never reached, because refusal
            // has already returned null above.
            if (throwIfNotExists && !dir.Exists)
            {
                throw new FileNotFoundException("The specified directory does not exist.", Directory);
            }
            return dir;
        }

        /// <summary>
        /// Builds listing rows while keeping two kinds of failure apart. An error from the
        /// enumerator ends the listing with the rows gathered so far; an error from Selector skips
        /// only that item, logged through Describe. The result is sorted by Filename.
        /// </summary>
        List<DirectoryListing> BuildListings<T>(IEnumerable<T> Source, Func<T, DirectoryListing> Selector, Func<T, string> Describe)
        {
            List<DirectoryListing> results = new List<DirectoryListing>();
            using (var enumerator = Source.GetEnumerator())
            {
                while (true)
                {
                    T item;
                    try
                    {
                        // MoveNext is inside the try because lazy filesystem enumerators can throw
                        // part-way through, for example on a directory that vanishes.
                        if (!enumerator.MoveNext())
                        {
                            break;
                        }
                        item = enumerator.Current;
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Aborting directory enumeration early: {ex.Message}");
                        _log.WriteExceptionDebug(ex);
                        break;
                    }

                    try
                    {
                        results.Add(Selector(item));
                    }
                    catch(Exception ex)
                    {
                        _log.Error($"Skipping '{Describe(item)}' in directory listing: {ex.Message}");
                        _log.WriteExceptionDebug(ex);
                    }
                }
            }

            return results.OrderBy(l => l.Filename).ToList();
        }

        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.BrowseFiles)]
        public async Task<IEnumerable<DirectoryListing>> GetDirectoryListing(string Dir)
        {
            // Handle our incorrectly URI-encoded slashes.
            Dir = ForwardAndBackslashes().Replace(Dir, Path.DirectorySeparatorChar.ToString());

            // A null, empty or whitespace Dir is treated as the top level, where virtual
            // directories are listed.
            bool topLevel = String.IsNullOrWhiteSpace(Dir);

            // A refused or missing directory yields an empty listing instead of an error.
            var D = GetDirectory(Dir, false);
            if (D is null || !D.Exists)
            {
                return Array.Empty<DirectoryListing>();
            }

            IEnumerable<FileInfo> AllFiles;
            try
            {
                // A failure to read the files still lets the subdirectories be listed.
                AllFiles = D.GetFiles();
            }
            catch (Exception ex)
            {
                _log.Error($"Unable to enumerate files in '{D.FullName}': {ex.Message}");
                AllFiles = Array.Empty<FileInfo>();
            }

            List<Regex> Exclusions = new List<Regex>();
            List<Regex> SmartExclusions = new List<Regex>();

            if (!String.IsNullOrEmpty(_instanceDirectory))
            {
                // Trailing separators are removed so that GetRelativePath gives "world" rather
                // than a form with a trailing separator, matching the parent paths written by
                // ChangeExclusion.
                string trimmedPath = D.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string relPath = Path.GetRelativePath(_settings.FileManager.BasePath, trimmedPath);
                // Smart exclusions use paths relative to the app base directory when one is
                // configured, and paths relative to BasePath otherwise.
                string autoRelPath = String.IsNullOrEmpty(_appBaseDirectory) ? relPath : Path.GetRelativePath(_appBaseDirectory, trimmedPath);

                string confPath = Path.Combine(_instanceDirectory, "backupExclusions.conf");
                if (File.Exists(confPath))
                {
                    var lines = await File.ReadAllLinesAsync(confPath);
                    // Keeps only the lines whose path part equals this directory's relative path.
                    // For "world", a line "world|*.dat" contributes a pattern and "logs|*.log"
                    // does not.
                    Exclusions = ParseExclusions(lines, relPath);
                }

                string autoConfPath = Path.Combine(_instanceDirectory, "backupExclusionsAuto.conf");
                if (File.Exists(autoConfPath))
                {
                    var autoLines = await File.ReadAllLinesAsync(autoConfPath);
                    SmartExclusions = ParseExclusions(autoLines, autoRelPath);
                }
            }

            if (_settings.Security.RestrictDownloadExtensions)
            {
                // When download extensions are restricted, files without an extension are left out
                // of the listing entirely, not just marked as non-downloadable.
                AllFiles = AllFiles.Where(f => !String.IsNullOrWhiteSpace(f.Extension) && CanDownloadExtension(f.Extension));
            }

            // Files with an empty extension are neither downloadable nor editable. Exclusion
            // patterns are matched against the bare file name only.
            var Files = BuildListings(AllFiles, f => new DirectoryListing
            {
                IsDirectory = false,
                Filename = f.Name,
                SizeBytes = f.Length,
                Modified = f.LastWriteTimeUtc,
                Created = f.CreationTimeUtc,
                IsDownloadable = f.Extension.Length > 0 && CanDownloadExtension(f.Extension),
                IsEditable = f.Extension.Length > 0 && CanUploadExtension(f.Extension),
                IsArchive = archiveFormats.Contains(f.Extension.ToLower()),
                IsExcludedFromBackups = Exclusions.Any(e => e.IsMatch(f.Name)),
                IsSmartExcludedFromBackups = SmartExclusions.Any(e => e.IsMatch(f.Name))
            }, f => f.FullName);

            IEnumerable<DirectoryInfo> AllDirs;
            try
            {
                AllDirs = D.GetDirectories();
            }
            catch (Exception ex)
            {
                _log.Error($"Unable to enumerate subdirectories in '{D.FullName}': {ex.Message}");
                AllDirs = Array.Empty<DirectoryInfo>();
            }

            // Directory rows carry no size. IsEditable and IsArchive keep their default false.
            var Dirs = BuildListings(AllDirs, f => new DirectoryListing
            {
                IsDirectory = true,
                Filename = f.Name,
                SizeBytes = 0, // dirInfo is a class in .NET Core 3 and doesn't implement Length
                Modified = f.LastWriteTimeUtc,
                Created = f.CreationTimeUtc,
                IsDownloadable = false, // in theory could allow downloading a directory as a .zip, but we can't detect that from the frontend right now
                IsExcludedFromBackups = Exclusions.Any(e => e.IsMatch(f.Name)),
                IsSmartExcludedFromBackups = SmartExclusions.Any(e => e.IsMatch(f.Name))
            }, f => f.FullName);
            List<DirectoryListing> ListResult = new List<DirectoryListing>();

            if (topLevel)
            {
                // At the top level, each virtual directory is listed by its key, and its times
                // come from the directory it maps to.
                var VirtualDirs = BuildListings(_vds.Directories, d => new DirectoryListing
                {
                    IsDirectory = true,
                    Filename = d.Key,
                    SizeBytes = 0, // dirInfo is a class in .NET Core 3 and doesn't implement Length
                    Modified = d.Value.LastWriteTimeUtc,
                    Created = d.Value.CreationTimeUtc,
                    IsVirtualDirectory = true
                }, d => d.Key + " (" + d.Value.FullName + ")");

                ListResult.AddRange(VirtualDirs);

                // In exclusive mode, the top level shows only virtual directories and the base
                // directory's own contents are hidden.
                if (_vds.ExclusiveMode)
                {
                    return ListResult;
                }
            }

            // Final order: virtual directories (top level only), then subdirectories, then files,
            // each group sorted by name within itself.
            ListResult.AddRange(Dirs);
            ListResult.AddRange(Files);
            return ListResult;
        }

        /// <summary>
        /// One row of a directory listing as returned to the caller. The exclusion flags come from
        /// the two backup-exclusion conf files.
        /// </summary>
        [Serializable]
        public class DirectoryListing
        {
            public bool IsDirectory { get; set; }
            public bool IsVirtualDirectory { get; set; }
            public string Filename { get; set; }
            public long SizeBytes { get; set; }
            public DateTime Created { get; set; }
            public DateTime Modified { get; set; }
            public bool IsDownloadable { get; set; }
            public bool IsEditable { get; set; }
            public bool IsArchive { get; set; }
            public bool IsExcludedFromBackups { get; set; }
            public bool IsSmartExcludedFromBackups { get; set; }

            public override string ToString()
            {
                // For example, a file named server.properties prints as "Fserver.properties".
                return (this.IsDirectory ? "D" : "F") + Filename;
            }
        }

        /// <summary>
        /// Stateless chunked download: each call opens the file, seeks to Position and reads up to
        /// Length bytes. Nothing is kept in _openFileStreams between calls.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public FileChunkData GetFileChunk(string Filename, long Position, int Length)
        {
            if (Length > maxChunkSize)
            {
                throw new ArgumentOutOfRangeException("Maximum length is " + maxChunkSize);
            }

            var sessionType = AmpSession.Current?.SessionType ?? "API Mode";

            // Throws FileNotFoundException for a missing file instead of returning a failure
            // result.
            FileInfo file = GetFile(Filename, true);
            // A disallowed extension returns null instead of a FileChunkData.
            if (!CanDownloadExtension(file.Extension))
            {
                return null;
            }

            // Only the request at offset 0 is logged, giving one activity entry per download
            // instead of one per chunk.
            if (Position == 0)
            {
                _log.Activity($"Downloaded file {Filename} ({sessionType})");
            }

            using FileStream stream = file.OpenRead();
            stream.Seek(Position, SeekOrigin.Begin);

            byte[] byteString = new byte[Length];
            // A single Read may return fewer bytes than requested, for example at end of file. For
            // a 10-byte file with Position 8 and Length 5, bytesRead is 2, and the result holds
            // those 2 bytes with BytesLength 2.
            int bytesRead = stream.Read(byteString, 0, Length);

            // Fix for empty last byte issue.
            byte[] trimmedByteString = new byte[bytesRead];
            Array.Copy(byteString, trimmedByteString, bytesRead);

            return new FileChunkData
            {
                Base64Data = Convert.ToBase64String(trimmedByteString),
                BytesLength = bytesRead
            };
        }

        /// <summary>
        /// BytesLength equals the decoded length of Base64Data.
        /// </summary>
        public class FileChunkData
        {
            public string Base64Data { get; set; }
            public int BytesLength { get; set; }
        }

        /// <summary>
        /// Data must be a data URL containing ";base64,"; anything that doesn't split into exactly
        /// two parts is ignored without error. Delete marks the first chunk: it removes any
        /// existing file and logs the upload, and every call then appends.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public void AppendFileChunk(string Filename, string Data, bool Delete)
        {
            var arr = Data.Split(";base64,");
            if (arr.Length != 2)
            {
                return;
            }

            // Invalid base64 throws FormatException to the caller.
            byte[] dataBytes = Convert.FromBase64String(arr[1]);

            FileInfo file = GetFile(Filename, false);
            if (!CanUploadExtension(file.Extension))
            {
                return;
            }

            if (Delete)
            {
                // FileInfo.Delete does not throw when the file is absent, so a first upload to a
                // new name proceeds.
                file.Delete();
                var sessionType = AmpSession.Current?.SessionType ?? "API Mode";
                _log.Activity($"Uploaded file {Filename} ({sessionType})");
            }

            // Append mode opens or creates the file and writes at its end, so chunks must arrive
            // in order.
            using var fs = new FileStream(file.FullName, FileMode.Append, FileAccess.Write);
            fs.Write(dataBytes, 0, dataBytes.Length);
        }


        /// <summary>
        /// Sequential download that keeps one read stream open across calls for the same file. Each
        /// call returns up to ChunkSize bytes starting at Offset, as base64. The stream is closed
        /// and its entry removed once a read reaches the end of the file, or by the cleanup timer
        /// after it has been idle.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public async Task<ActionResult<string>> ReadFileChunk(string Filename, long Offset, long ChunkSize = 1048576)
        {
            var file = GetFile(Filename, false);

            if (file == null)
            {
                return ActionResult<string>.FailureReason("File not found.");
            }

            if (!CanDownloadExtension(file.Extension))
            {
                return ActionResult<string>.FailureReason("Invalid file extension.");
            }

            if (!file.Exists)
            {
                return ActionResult<string>.FailureReason("File not found.");
            }

            // Reads keep their own entry: an upload to the same name holds Filename, which can't contain ':'
            var streamKey = "read:" + Filename;
            FileStreamOccupancy fileStreamInfo;

            // Get-or-add runs under the lock so that two first calls for the same file can't each
            // open and register a stream. An existing entry's time is refreshed here, so the timer
            // won't expire it while the caller waits on the semaphore.
            lock (_openFileStreamsLock)
            {
                if (!_openFileStreams.TryGetValue(streamKey, out fileStreamInfo))
                {
                    fileStreamInfo = new FileStreamOccupancy(new FileStream(
                        file.FullName,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite,
                        81920,
                        FileOptions.SequentialScan | FileOptions.Asynchronous
                    ), DateTime.UtcNow, Guid.Empty);

                    _openFileStreams.TryAdd(streamKey, fileStreamInfo);
                }
                else
                {
                    fileStreamInfo.LastUpdate = DateTime.UtcNow;
                }
            }

            // Only one read at a time may use the shared stream, because Seek followed by
            // ReadAsync depends on its Position.
            await fileStreamInfo.FileSemaphore.WaitAsync();

            FileStream fileStream;
            long remainingBytes;
            int readSize;
            byte[] buffer;

            try
            {
                lock (_openFileStreamsLock)
                {
                    // While this call waited, the entry may have been closed by the end-of-file
                    // branch of another call or by the cleanup timer. Using that stream would
                    // fail, so the identity check turns this case into a failure result.
                    if (!_openFileStreams.TryGetValue(streamKey, out var current) || !ReferenceEquals(current, fileStreamInfo))
                    {
                        return ActionResult<string>.FailureReason("The requested file stream is no longer available.");
                    }

                    fileStreamInfo.LastUpdate = DateTime.UtcNow;
                }

                fileStream = fileStreamInfo.FileStream;
                // For a 2,500,000-byte file at Offset 2,097,152 with the default ChunkSize of
                // 1,048,576, remainingBytes is 402,848 and readSize is 402,848. An Offset at or
                // beyond the end gives 0 and an empty chunk.
                remainingBytes = Math.Max(fileStream.Length - Offset, 0);
                readSize = (int)Math.Min(ChunkSize, remainingBytes);

                buffer = new byte[readSize];

                // Seeking only when needed allows both in-order reads and a retry of an earlier
                // offset on the same stream.
                if (fileStream.Position != Offset)
                {
                    fileStream.Seek(Offset, SeekOrigin.Begin);
                }

                int bytesRead = await fileStream.ReadAsync(buffer.AsMemory(0, readSize));

                // After the last chunk the entry is removed first and then the stream is closed. A
                // later request for the same file opens a new stream.
                if (Offset + bytesRead >= fileStream.Length)
                {
                    lock (_openFileStreamsLock)
                    {
                        // The entry is removed only if it is still this call's object, so a newer
                        // stream registered under the same key is left alone.
                        if (_openFileStreams.TryGetValue(streamKey, out var current) && ReferenceEquals(current, fileStreamInfo))
                        {
                            _openFileStreams.TryRemove(streamKey, out _);
                        }
                    }

                    await fileStream.DisposeAsync();
                }

                return ActionResult<string>.Success(Convert.ToBase64String(buffer, 0, bytesRead));
            }
            finally
            {
                // The release runs on every path, including the early "no longer available"
                // return.
                fileStreamInfo.FileSemaphore.Release();
            }
        }

        /// <summary>
        /// Lets the owning session abandon an unfinished upload by closing its stream and removing
        /// its entry. A missing entry counts as success. A stream owned by another session is
        /// refused.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public ActionResult ReleaseFileUploadLock(string Filename)
        {
            FileStreamOccupancy fileStreamInfo;

            lock (_openFileStreamsLock)
            {
                // Looks up the upload key, which is the bare Filename, not the "read:" key used by
                // ReadFileChunk.
                if (!_openFileStreams.TryGetValue(Filename, out fileStreamInfo))
                {
                    return ActionResult.Success;
                }
            }

            // Blocks until any chunk write in progress finishes, so the stream is not closed in
            // the middle of a write.
            fileStreamInfo.FileSemaphore.Wait();

            try
            {
                lock (_openFileStreamsLock)
                {
                    // If the entry was completed, expired or replaced while this call waited,
                    // there is nothing left to release, and the call succeeds.
                    if (!_openFileStreams.TryGetValue(Filename, out var current) || !ReferenceEquals(current, fileStreamInfo))
                    {
                        return ActionResult.Success;
                    }

                    var sessionID = fileStreamInfo.SessionID;
                    // Read entries and uploads made with no session carry Guid.Empty. A call with
                    // no current session yields null, which never equals a Guid, so such locks are
                    // refused here.
                    if (sessionID != AmpSession.Current?.SessionID)
                    {
                        return ActionResult.FailureReason("This lock does not belong to your session.");
                    }

                    _openFileStreams.TryRemove(Filename, out _);
                }

                // The stream is closed after removal from the map, while the semaphore is still
                // held.
                fileStreamInfo?.FileStream?.Dispose();
            }
            finally
            {
                fileStreamInfo?.FileSemaphore?.Release();
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Chunked upload into a per-session temp file "&lt;target&gt;.uploading-&lt;session
        /// id&gt;". On the final chunk the temp file replaces the target. Chunks for one Filename
        /// share one open stream in _openFileStreams, owned by the session that opened it.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public async Task<ActionResult> WriteFileChunk(string Filename, string Data, long Offset, bool FinalChunk)
        {
            if (string.IsNullOrWhiteSpace(Filename))
            {
                return ActionResult.FailureReason("Filename cannot be null or empty.");
            }

            if (Offset < 0)
            {
                return ActionResult.FailureReason("Offset cannot be negative.");
            }

            // Filenames containing "..", a drive or stream colon, a backslash, or a rooted form
            // are rejected before any path resolution.
            if (Filename.Contains("..") || Path.IsPathRooted(Filename) || Filename.Contains(':') || Filename.Contains('\\') || Filename.Contains("/../"))
            {
                return ActionResult.FailureReason("Invalid or unsafe filename.");
            }

            if(Data == null)
            {
                Data = string.Empty;

            }

            // Invalid base64 throws FormatException to the caller. A null Data was turned into ""
            // above and decodes to zero bytes.
            var bytes = Convert.FromBase64String(Data);
            var file = GetFile(Filename, false);

            if (file == null)
            {
                return ActionResult.FailureReason("You do not have permission to do this.");
            }

            if (!CanUploadExtension(file.Extension))
            {
                return ActionResult.FailureReason("Invalid file extension.");
            }

            // ⬇️ Handle Empty File Marker
            if (Data.Length == 0 && Offset == 0 && FinalChunk)
            {
                try
                {
                    // Ensure directory exists
                    var directory = file.Directory;
                    if (directory != null && !directory.Exists)
                        directory.Create();

                    // Create the empty file
                    await using var emptyFile = File.Create(file.FullName);

                    var sessionType = AmpSession.Current?.SessionType ?? "API Mode";
                    _log.Activity($"Uploaded file {Filename} ({sessionType})");
                    return ActionResult.Success;
                }
                catch (Exception ex)
                {
                    _log.WriteException(ex);
                    return ActionResult.FailureReason($"Failed to create empty file: {ex.Message}");
                }
            }

            // Original streaming logic for files with content
            Guid? currentSessionID = AmpSession.Current?.SessionID ?? Guid.Empty;
            var tempFilename = file.FullName + $".uploading-{currentSessionID}";

            // Delete temp file if it's the first chunk
            if (Offset == 0 && File.Exists(tempFilename))
            {
                File.Delete(tempFilename);
            }

            // Ensure directory exists
            var tempFile = new FileInfo(tempFilename);
            var tempDirectory = tempFile.Directory;
            if (tempDirectory != null && !tempDirectory.Exists)
                tempDirectory.Create();

            // Get or create FileStreamOccupancy
            FileStreamOccupancy fileStreamInfo;

            lock (_openFileStreamsLock)
            {
                // Only the first chunk for a Filename opens the stream. OpenOrCreate with
                // FileShare.None keeps the temp file exclusively held until the final chunk or
                // until the cleanup timer closes it after it goes idle.
                if (!_openFileStreams.TryGetValue(Filename, out fileStreamInfo))
                {
                    try
                    {
                        fileStreamInfo = new FileStreamOccupancy(new FileStream(
                            tempFilename,
                            FileMode.OpenOrCreate,
                            FileAccess.Write,
                            FileShare.None,
                            bufferSize: 4096,
                            useAsync: true
                        ), DateTime.UtcNow, currentSessionID.Value);

                        // The new entry records the opening session, and later chunks from any
                        // other session are refused against it.
                        _openFileStreams[Filename] = fileStreamInfo;
                    }
                    catch (Exception ex)
                    {
                        _log.WriteException(ex);
                        return ActionResult.FailureReason($"Failed to open file stream: {ex.Message}");
                    }
                }
            }

            // Serializes chunks for one file, because Seek followed by WriteAsync must not
            // interleave with another chunk's write.
            await fileStreamInfo.FileSemaphore.WaitAsync();

            try
            {
                lock (_openFileStreamsLock)
                {
                    // The entry may have been released, expired or replaced while this call
                    // waited. Writing to that stream would fail, so the call reports it as
                    // unavailable.
                    if (!_openFileStreams.TryGetValue(Filename, out var current) || !ReferenceEquals(current, fileStreamInfo))
                    {
                        return ActionResult.FailureReason("The requested file stream is no longer available.");
                    }

                    if (current.SessionID != currentSessionID)
                    {
                        return ActionResult.FailureReason("Another session is currently using this file.");
                    }

                    // Refreshing the time on every chunk keeps an active upload from being expired
                    // by the timer.
                    current.LastUpdate = DateTime.UtcNow;
                }

                var fileStream = fileStreamInfo.FileStream;

                // Writing at Offset, not just appending, lets a retried or out-of-order chunk land
                // in its right place in the temp file.
                if (fileStream.Position != Offset)
                {
                    fileStream.Seek(Offset, SeekOrigin.Begin);
                }

                await fileStream.WriteAsync(bytes);

                if (FinalChunk)
                {
                    // Refresh updates Exists, which FileInfo cached when GetFile resolved the
                    // path, before the old target is deleted.
                    file.Refresh();
                    if (file.Exists)
                        file.Delete();

                    lock (_openFileStreamsLock)
                    {
                        // The entry is removed only if it is still this upload's object.
                        if (_openFileStreams.TryGetValue(Filename, out var current) && ReferenceEquals(current, fileStreamInfo))
                        {
                            _openFileStreams.TryRemove(Filename, out _);
                        }
                    }

                    // The stream is closed before the move, so the temp file is no longer held
                    // exclusively when it is renamed.
                    await fileStream.DisposeAsync();

                    // overwrite: true also covers a target that appeared after the delete above.
                    File.Move(tempFilename, file.FullName, overwrite: true);

                    var sessionType = AmpSession.Current?.SessionType ?? "API Mode";
                    _log.Activity($"Uploaded file {Filename} ({sessionType})");
                }
            }
            finally
            {
                fileStreamInfo.FileSemaphore.Release();
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Starts a background download into TargetDirectory and returns its task at once. The file
        /// name is the last segment of the URL, so a URL whose path ends in /files/pack.zip saves
        /// "pack.zip".
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFromURL)]
        public ActionResult DownloadFileFromURL(Uri Source, string TargetDirectory)
        {
            var TargetDIR = GetDirectory(TargetDirectory, false);
            var directoryPath = TargetDIR.FullName;
            // If the URL path ends with a slash, its last segment ends with "/", which
            // Path.Combine keeps in the target path.
            var targetFile = Path.Combine(directoryPath, Source.Segments.Last());

            if (!TargetDIR.Exists)
            {
                return ActionResult.FailureReason("The specified directory does not exist.");
            }

            if (File.Exists(targetFile))
            {
                return ActionResult.FailureReason("A file with this name already exists.");
            }

            // Is the target name allowed ?
            if (!MayAccessFileOrPath(targetFile))
            {
                return ActionResult.AccessDenied;
            }

            // The name is checked against the upload list because fetching from a URL places a new
            // file on the server.
            if (!CanUploadExtension(Path.GetExtension(targetFile)))
            {
                return ActionResult.FailureReason("Invalid file extension.");
            }

            _log.Activity($"Downloading from {Source} to {TargetDirectory}");
            var newTask = _tasks.CreateTask("Downloading file", Source.ToString());

            // The download task is not awaited; its progress and outcome are reported through
            // newTask.
            _ = Task.Run(() => Utilities.DownloadFileWithProgressAsync(Source.ToString(), targetFile, newTask, true));

            return newTask;
        }

        /// <summary>
        /// Renames a file within its own directory. Changing the extension needs the
        /// AllowExtensionChange setting or the optional ChangeFileExtension permission.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.RenameFiles)]
        [OptionalPermissions(FileManagerPermissions.ChangeFileExtension)]
        public ActionResult RenameFile(string Filename, string NewFilename)
        {
            // Throws FileNotFoundException for a missing source.
            FileInfo file = GetFile(Filename, true);
            var directoryPath = file.DirectoryName;
            var NewFile = Path.Combine(directoryPath, NewFilename);
            if (File.Exists(NewFile))
            {
                return ActionResult.FailureReason("A file with this name already exists.");
            }

            // Is the target name allowed ?
            if (!MayAccessFileOrPath(NewFile))
            {
                return ActionResult.AccessDenied;
            }

            var ext = file.Extension.ToLower();
            var newExt = Path.GetExtension(NewFilename).ToLower();
            // Here an unknown permission state counts as not granted, through "?? false".
            bool allowedExtChange = (_settings.Security.AllowExtensionChange || (AmpSession.Current.PermissionState(FileManagerPermissions.ChangeFileExtension) ?? false));
            // Extensions are compared after lowercasing, so renaming "a.TXT" to "b.txt" is not an
            // extension change. Renaming "notes.txt" to "notes" is, because the new extension is
            // "".
            if (!allowedExtChange && ext != newExt)
            {
                return ActionResult.FailureReason("Current security settings do not permit changing a files extension.");
            }

            try
            {
                file.MoveTo(NewFile);
                _log.Activity($"Renamed {Filename} to {NewFilename}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                return ActionResult.FailureReason($"Failed to rename file {Filename} to {NewFilename} : {ex.Message}");
            }
        }

        /// <summary>
        /// Copies one file into TargetDirectory under the same name. An existing file of that name
        /// causes an InvalidOperationException to be thrown, not a failure result.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.CopyFiles)]
        public ActionResult CopyFile(string Origin, string TargetDirectory)
        {
            // GetFile throws for a missing source, so null here means only that access was
            // refused.
            FileInfo originFile = GetFile(Origin, true);
            if (originFile == null)
            {
                return ActionResult.AccessDenied;
            }

            // The target path is resolved through GetFile, so a "__VDS__" target directory is
            // handled like any other path.
            FileInfo targetFile = GetFile(Path.Combine(TargetDirectory, originFile.Name), false);
            if (targetFile.Exists)
            {
                throw new InvalidOperationException("A file with this name already exists");
            }

            try
            {
                originFile.CopyTo(targetFile.FullName);
                _log.Activity($"Copied {Origin} to {TargetDirectory}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                return ActionResult.FailureReason($"Failed to copy file {Origin} to {TargetDirectory} : {ex.Message}");
            }
        }

        /// <summary>
        /// Moves a file into BasePath/.trash while keeping its relative path, so "world/level.dat"
        /// goes to ".trash/world/level.dat". Name clashes are resolved by numeric suffixes.
        /// </summary>
        [JSONMethod("Moves a file to trash, files must be trashed before they can be deleted.", "")]
        [RequiresPermissions(FileManagerPermissions.TrashFiles)]
        public ActionResult TrashFile(string Filename)
        {
            var file = GetFileInfo(Filename);

            // Returns the result as it stands when it does not test as a success.
            if (!file) return file;

            var fileInfo = file.Result;

            string TrashPath = Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName, TrashDir);
            // The trash folder is created on first use.
            if (!Directory.Exists(TrashPath))
            {
                Directory.CreateDirectory(TrashPath);
            }
            string NewFilePath = Path.Combine(TrashPath, Filename);
            FileInfo NewFile = GetFile(NewFilePath, false);
            if (NewFile == null)
            {
                return ActionResult.AccessDeniedReason("Files can't be moved here.");
            }

            // If the trash already holds that name, suffixes ".0" to ".99" are tried in turn. If
            // all 100 exist, the last candidate is kept, and MoveTo then throws, which is returned
            // as a failure.
            for (int i = 0; NewFile.Exists && i < 100; i++)
            {
                var path = $"{NewFilePath}.{i}";
                NewFile = GetFile(path);
            }

            try
            {
                // Intermediate folders that mirror the file's original location are created inside
                // the trash.
                if (!NewFile.Directory.Exists)
                {
                    NewFile.Directory.Create();
                }

                fileInfo.MoveTo(NewFile.FullName);
                _log.Activity($"Trashed file {Filename}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                return ActionResult.FailureReason(ex.Message);
            }
        }

        /// <summary>
        /// Moves a directory into BasePath/.trash, keeping its relative path. Clash handling is the
        /// same as TrashFile.
        /// </summary>
        [JSONMethod("Moves a directory to trash, files must be trashed before they can be deleted.", "")]
        [RequiresPermissions(FileManagerPermissions.TrashDirectories)]
        public ActionResult TrashDirectory(string DirectoryName)
        {
            // Without throwIfNotExists, a missing directory is not caught here; the move below
            // then throws, and that is returned as a failure.
            var dir = GetDirectory(DirectoryName);
            if (dir is null)
            {
                return ActionResult.FailureReason("The directory either does not exist, or you do not have permission to access it.");
            }

            var TrashPath = Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName, TrashDir);
            if (!Directory.Exists(TrashPath))
            {
                Directory.CreateDirectory(TrashPath);
            }

            var NewDirPath = Path.Combine(TrashPath, DirectoryName);
            var NewDir = GetDirectory(NewDirPath);

            if (NewDir == null)
            {
                return ActionResult.AccessDeniedReason("Files can't be moved here.");
            }

            for (int i = 0; NewDir.Exists && i < 100; i++)
            {
                var path = $"{NewDirPath}.{i}";
                NewDir = GetDirectory(path);
            }

            try
            {
                // Creates the trash-side parent path so that the moved directory keeps its
                // original nesting.
                if (!NewDir.Parent.Exists)
                {
                    NewDir.Parent.Create();
                }

                // Directory.MoveTo cannot move across volumes. On Windows, a directory on "D:\"
                // with the trash on "C:\" has different roots, so it is copied and then deleted.
                // On other platforms both roots are "/", so MoveTo is always used.
                if (Path.GetPathRoot(dir.FullName).Equals(Path.GetPathRoot(NewDir.FullName), PlatformPathComparer))
                {
                    dir.MoveTo(NewDir.FullName);
                }
                else
                {
                    // Cross-drive move: can't use MoveTo directly
                    CopyDirectoryRecursive(dir, NewDir);
                    // The source is deleted only after the copy has finished without throwing.
                    dir.Delete(true);
                }

                _log.Activity($"Trashed directory {DirectoryName}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                return ActionResult.FailureReason(ex.Message);
            }
        }

        /// <summary>
        /// Depth-first copy of files, then subdirectories. Files already in the target are
        /// overwritten.
        /// </summary>
        private void CopyDirectoryRecursive(DirectoryInfo source, DirectoryInfo target)
        {
            if (!target.Exists)
                target.Create();

            // Copy all files
            foreach (FileInfo file in source.GetFiles())
            {
                string targetFilePath = Path.Combine(target.FullName, file.Name);
                file.CopyTo(targetFilePath, true);
            }

            // Recursively copy subdirectories
            foreach (DirectoryInfo subDir in source.GetDirectories())
            {
                // CreateSubdirectory returns the existing directory if one is already there.
                DirectoryInfo targetSubDir = target.CreateSubdirectory(subDir.Name);
                CopyDirectoryRecursive(subDir, targetSubDir);
            }
        }

        /// <summary>
        /// The argument is used only for the access and existence check. The directory deleted is
        /// always BasePath/.trash, with everything in it.
        /// </summary>
        [JSONMethod("Empties a trash bin", "")]
        [RequiresPermissions(FileManagerPermissions.EmptyTrash)]
        public ActionResult EmptyTrash(string TrashDirectoryName)
        {
            // With throwIfNotExists set, a missing but accessible directory throws
            // FileNotFoundException instead of reaching the denial below.
            if (GetDirectory(TrashDirectoryName, true) == null)
            {
                return ActionResult.AccessDeniedReason("You do not have permission to delete this file.");
            }

            string TrashPath = Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName, TrashDir);
            try
            {
                // If the trash folder doesn't exist, Delete throws, and the exception is returned
                // as the result.
                Directory.Delete(TrashPath, recursive: true);
                return true;
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                return ex;
            }
        }

        /// <summary>
        /// Creates exactly one new level. Creation fails if the parent is missing, so intermediate
        /// directories are never made.
        /// </summary>
        [JSONMethod("Creates a new directory. The parent directory must already exist.", "")]
        [RequiresPermissions(FileManagerPermissions.CreateDirectory)]
        public ActionResult CreateDirectory([NotNullOrEmpty] string NewPath)
        {
            var virtualInfo = GetDirectory(NewPath);
            if (virtualInfo == null)
            {
                return ActionResult.AccessDenied;
            }

            if (virtualInfo.Exists)
            {
                return ActionResult.FailureReason("This directory already exists");
            }

            // Create() would also create missing parents, which is why the parent's existence is
            // tested first.
            if (virtualInfo.Parent.Exists)
            {
                virtualInfo.Create();
                return ActionResult.Success;
            }

            return ActionResult.FailureReason("Part of the requested directory doesn't exist");
        }

        /// <summary>
        /// Renames within the same parent. NewDirectoryName is joined to the parent path, so the
        /// result must still pass MayAccessFileOrPath.
        /// </summary>
        [JSONMethod("Renames a directory", "")]
        [RequiresPermissions(FileManagerPermissions.RenameDirectories)]
        public ActionResult RenameDirectory([ParameterDescription("The full path to the old directory")] string oldDirectory, [ParameterDescription("The name component of the new directory (not the full path)")] string NewDirectoryName)
        {
            var directory = GetDirectory(oldDirectory);
            if (directory == null)
            {
                return ActionResult.AccessDenied;
            }

            var newDir = Path.Combine(directory.Parent.FullName, NewDirectoryName);

            // Is the target name allowed ?
            if (!MayAccessFileOrPath(newDir))
            {
                return ActionResult.AccessDenied;
            }

            // Only an existing directory is checked; a file with the target name makes MoveTo
            // throw, which is caught below.
            if(Directory.Exists(newDir))
            {
                return ActionResult.FailureReason($"A directory called {NewDirectoryName} already exists here.");
            }

            try
            {
                directory.MoveTo(newDir);
                _log.Activity($"Renamed directory {oldDirectory} to {NewDirectoryName}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                return ActionResult.FailureReason($"Unable to rename directory {oldDirectory} : {ex.Message}");
            }
        }

        /// <summary>
        /// Direct-transfer download hook. The URI path after the leading "/" becomes the user path:
        /// "/files/world/level.dat" has segments "/", "files/", "world/", "level.dat", and these
        /// join to "files/world/level.dat". Each segment is URL-decoded first.
        /// </summary>
        public FileInfo GetFile(Uri FilePath, IWebSession session)
        {
            if (!session.HasPermission(FileManagerPermissions.DownloadFiles))
            {
                return null;
            }

            var path = String.Join("", FilePath.Segments.Skip(1).Select(WebUtility.UrlDecode));
            // The extension is checked on the decoded path before access is resolved; null means a
            // refused extension or, from GetFile, refused access.
            if (!CanDownloadExtension(Path.GetExtension(path)))
            {
                return null;
            }

            _log.Activity($"Downloaded file {path} (Direct mode)");
            return GetFile(path);
        }

        /// <summary>
        /// Direct-transfer upload hook. The whole stream is written to the target, creating or
        /// truncating it. Returns false on a missing permission, refused access, a disallowed
        /// extension or any write error.
        /// </summary>
        public async Task<bool> SetFileAsync(Uri FilePath, IWebSession session, Stream Data)
        {
            if (!session.HasPermission(FileManagerPermissions.UploadFiles))
            {
                return false;
            }

            var path = String.Join("", FilePath.Segments.Skip(1).Select(WebUtility.UrlDecode));
            var file = GetFile(path);
            if (file == null)
            {
                return false;
            }

            if (!CanUploadExtension(file.Extension))
            {
                return false;
            }

            try
            {
                // Data.Length is read up front for the log messages. A stream that can't report
                // its length throws here, and the catch turns that into false.
                long fileLen = Data.Length;
                string fileSize = Utilities.GetFriendlyFileSize(fileLen);
                _log.Activity($"Began upload of file {path} ({fileSize}, Direct mode)");
                DateTime startTime = DateTime.UtcNow;

                await using (var fs = new FileStream(file.FullName, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    await Data.CopyToAsync(fs);
                }

                TimeSpan duration = DateTime.UtcNow.Subtract(startTime);
                // Average speed in bytes per second. For example, 10,485,760 bytes in 2 seconds
                // gives 5,242,880, which is then formatted as a friendly size.
                string speed = Utilities.GetFriendlyFileSize(fileLen / duration.TotalSeconds, 2);
                _log.Activity($"Completed upload of file {path} in {duration} ({speed}/s)");

                return true;
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                return false;
            }
        }

        /// <summary>
        /// Zips a folder into a uniquely named temp file, removes entries whose extension may not
        /// be downloaded, and returns the whole archive as one base64 string. The temp file is
        /// always deleted afterwards.
        /// </summary>
        [JSONMethod("Download an entire folder as a zip archive", "")]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public async Task<ActionResult<string>> DownloadFolderAsZip(string DirectoryPath)
        {
            // throwIfNotExists makes a missing directory throw FileNotFoundException here; the
            // null and Exists test handles refused access.
            var directory = GetDirectory(DirectoryPath, throwIfNotExists: true);
            if (directory == null || !directory.Exists)
            {
                return ActionResult<string>.FailureReason("Directory not found or access denied.");
            }

            // Create zip file in a temporary location
            var tempZipPath = Path.Combine(Path.GetTempPath(), $"AMP_FolderDownload_{Guid.NewGuid()}.zip");

            try
            {
                // Create zip archive
                ZipFile.CreateFromDirectory(directory.FullName, tempZipPath, CompressionLevel.Optimal, false);
                if (_settings.Security.RestrictDownloadExtensions)
                {
                    // The using declaration is scoped to this if block, so the archive is written
                    // back and closed before ReadAllBytesAsync reads the temp file.
                    using var zip = ZipFile.Open(tempZipPath, ZipArchiveMode.Update);
                    // Directory entries have an empty Name and are kept. Entries are copied with
                    // ToList before any are deleted, so removal does not disturb the enumeration.
                    zip.Entries.Where(e => e.Name.Length > 0 && !CanDownloadExtension(Path.GetExtension(e.Name))).ToList().ForEach(e => e.Delete());
                }

                // Read the zip file as base64
                var zipBytes = await File.ReadAllBytesAsync(tempZipPath);
                var base64 = Convert.ToBase64String(zipBytes);

                return ActionResult<string>.Success(base64);
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                return ActionResult<string>.FailureReason($"Failed to create zip: {ex.Message}");
            }
            finally
            {
                // Clean up temp file
                try
                {
                    // Cleanup errors are swallowed so that they can't replace the method's real
                    // result.
                    if (File.Exists(tempZipPath))
                        File.Delete(tempZipPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes each file at its relative path under TargetDirectory, creating folders as needed
        /// and overwriting existing files. The first disallowed path or extension stops the loop
        /// with AccessDenied, and files written before it stay on disk.
        /// </summary>
        [JSONMethod("Upload an entire folder as a set of files with relative paths", "")]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public async Task<ActionResult> UploadFolder(string TargetDirectory, List<FolderUploadFile> Files)
        {
            var targetDir = GetDirectory(TargetDirectory, throwIfNotExists: true);
            if (targetDir?.Exists != true)
            {
                return ActionResult.FailureReason("Target directory not found or access denied.");
            }

            try
            {
                foreach (var fileUpload in Files)
                {
                    // fullPath is absolute, and MayAccessFileOrPath judges it against the base and
                    // virtual roots as given.
                    var fullPath = Path.Combine(targetDir.FullName, fileUpload.RelativePath);
                    if (!MayAccessFileOrPath(fullPath) || !CanUploadExtension(Path.GetExtension(fullPath)))
                    {
                        return ActionResult.AccessDenied;
                    }

                    var dirPath = Path.GetDirectoryName(fullPath);

                    // Create directory structure if it doesn't exist
                    if (!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                    }

                    // Decode and write the file
                    var fileBytes = Convert.FromBase64String(fileUpload.Base64Data);
                    await File.WriteAllBytesAsync(fullPath, fileBytes);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                return ActionResult.FailureReason($"Failed to upload folder: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops the cleanup timer, then empties the map and closes every tracked stream and its
        /// semaphore. A second call does nothing, because of disposedValue.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _cleanupTimer?.Dispose();

                    // Values are copied before Clear so that the streams can still be reached for
                    // closing.
                    var chunks = _openFileStreams?.Values?.ToList();
                    _openFileStreams?.Clear();

                    foreach (var chunk in chunks)
                    {
                        chunk?.FileStream?.Dispose();
                        chunk?.FileSemaphore?.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Standard dispose entry point; suppressing finalization has no effect here, because this
        /// class declares no finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Set by the first Dispose(bool) call so that streams are not closed twice.
        /// </summary>
        private bool disposedValue;

        #endregion Methods

        /// <summary>
        /// Turns "relativePath|pattern" lines into regexes for one directory. A line is kept when
        /// the text before its first pipe equals matchRelPath, ignoring case, and the rest becomes
        /// a case-insensitive wildcard regex. For "world", the line "world|*.dat" yields the
        /// pattern "*.dat". Lines without a pipe are ignored.
        /// </summary>
        internal static List<Regex> ParseExclusions(string[] lines, string matchRelPath)
        {
            return lines
                .Where(line =>
                {
                    int pipeIdx = line.IndexOf('|');
                    return pipeIdx >= 0 && string.Equals(line[..pipeIdx], matchRelPath, StringComparison.OrdinalIgnoreCase);
                })
                .Select(line =>
                {
                    int pipeIdx = line.IndexOf('|');
                    // Everything after the first pipe is the pattern, so further pipes stay part
                    // of it.
                    string pattern = line[(pipeIdx + 1)..];
                    return Wildcard.ToRegex(pattern, false, RegexOptions.IgnoreCase);
                })
                .ToList();
        }

        /// <summary>
        /// Matches a single forward slash or backslash, whichever the caller sent.
        /// </summary>
        [GeneratedRegex("[\\/]")]
        private static partial Regex ForwardAndBackslashes();

        /// <summary>
        /// One tracked chunked stream. The semaphore, with one slot, is what ReadFileChunk,
        /// WriteFileChunk, ReleaseFileUploadLock and the cleanup timer take before using or closing
        /// the stream.
        /// </summary>
        private sealed class FileStreamOccupancy
        {
            public FileStreamOccupancy(FileStream FileStream, DateTime LastUpdate, Guid SessionID)
            {
                this.FileStream = FileStream;
                this.LastUpdate = LastUpdate;
                this.SessionID = SessionID;
                FileSemaphore = new SemaphoreSlim(1, 1);
            }

            public FileStream FileStream { get; }
            /// <summary>
            /// Written by callers under _openFileStreamsLock and compared by the cleanup timer
            /// against _fileStreamTimeout.
            /// </summary>
            public DateTime LastUpdate { get; set; }
            /// <summary>
            /// The session that opened an upload stream, or Guid.Empty for read streams and
            /// session-less uploads.
            /// </summary>
            public Guid SessionID { get; }
            public SemaphoreSlim FileSemaphore { get; }
        }

        /// <summary>
        /// One file in an UploadFolder request: a path relative to the target directory and the
        /// file's content as base64.
        /// </summary>
        public class FolderUploadFile
        {
            public string RelativePath { get; set; }
            public string Base64Data { get; set; }
        }
    }
}
