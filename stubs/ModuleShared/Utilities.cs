// Stand-in for AMP's SDK (ModuleShared.Utilities): default logger, zip archives, downloads and path helpers.
using System.IO.Compression;
using ModuleShared;

namespace ModuleShared.Utilities
{
    public static class Utilities
    {
        public static ILogger DefaultLogger { get; set; } = new ConsoleLogger();

        // Zips the given files under their paths relative to baseDirectory; filter (when given) picks the files.
        // knownTotalBytes, entryPrefix and onFileAdded are accepted as AMP's SDK takes them; the stand-in does not use them.
        public static async Task CreateZipArchiveAsync(string archivePath, DirectoryInfo baseDirectory, IEnumerable<FileInfo> files,
            long knownTotalBytes = 0, CompressionLevel level = CompressionLevel.Optimal, Func<FileInfo, bool>? filter = null,
            string? entryPrefix = null, Action<string>? onFileAdded = null, RunningTask? task = null, CancellationToken cancellationToken = default)
        {
            var selected = files.Where(f => filter == null || filter(f)).ToList();
            // The archive may sit inside the directory being archived.
            selected.RemoveAll(f => f.FullName == Path.GetFullPath(archivePath));
            long total = Math.Max(1, selected.Sum(f => f.Length));
            long written = 0;

            await using var output = new FileStream(archivePath, FileMode.CreateNew);
            using var zip = new ZipArchive(output, ZipArchiveMode.Create);
            foreach (var file in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Path.GetRelativePath(baseDirectory.FullName, file.FullName).Replace('\\', '/');
                await using (var entry = zip.CreateEntry(name, level).Open())
                await using (var input = file.OpenRead())
                {
                    await input.CopyToAsync(entry, cancellationToken);
                }
                written += file.Length;
                if (task != null)
                    task.ProgressPercent = (float)(written * 100.0 / total);
            }
        }

        // Extracts a zip into outputDirectory. flattenRoot drops a single top-level folder shared by all entries;
        // existing files are kept unless overwrite; entryFilter (when given) picks the entries.
        // The other arguments are accepted as AMP's SDK takes them; the stand-in does not use them.
        public static async Task ExtractZipArchiveAsync(string archivePath, string outputDirectory, string? password = null,
            string? subPath = null, Action<string>? onFileExtracted = null, bool flattenRoot = false, bool overwrite = false,
            RunningTask? task = null, CancellationToken? cancellationToken = null, bool preservePermissions = false,
            Func<ZipArchiveEntry, bool>? entryFilter = null, bool deleteArchive = false, bool throwOnSkipped = false)
        {
            using var zip = ZipFile.OpenRead(archivePath);
            var entries = zip.Entries.ToList();
            string root = "";
            var tops = entries.Select(e => e.FullName.Split('/')[0]).Distinct().ToList();
            if (flattenRoot && tops.Count == 1 && entries.All(e => e.FullName.Contains('/')))
                root = tops[0] + "/";

            var outputRoot = Path.GetFullPath(outputDirectory);
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var relative = entry.FullName[root.Length..];
                var target = Path.GetFullPath(Path.Combine(outputRoot, relative));
                // Entries that would land outside the output directory are skipped.
                if (relative.Length > 0 && target.StartsWith(outputRoot) && (entryFilter == null || entry.FullName.EndsWith('/') || entryFilter(entry)))
                {
                    if (entry.FullName.EndsWith('/'))
                    {
                        Directory.CreateDirectory(target);
                    }
                    else if (overwrite || !File.Exists(target))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        await using var input = entry.Open();
                        await using var output = new FileStream(target, FileMode.Create);
                        await input.CopyToAsync(output);
                    }
                }
                if (task != null)
                    task.ProgressPercent = (float)((i + 1) * 100.0 / entries.Count);
            }
        }

        // Downloads url to target, reporting progress on the task; ends the task when told to, and always on failure.
        public static async Task<bool> DownloadFileWithProgressAsync(string url, string target, RunningTask task, bool endTaskWhenDone, string userAgent = "CubeCoders-AMP")
        {
            try
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                task.IsIndeterminate = length == null;

                await using (var input = await response.Content.ReadAsStreamAsync())
                await using (var output = new FileStream(target, FileMode.Create))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        if (length > 0)
                            task.ProgressPercent = (float)(received * 100.0 / length.Value);
                    }
                }

                task.ProgressPercent = 100;
                if (endTaskWhenDone)
                    task.End(TaskState.Completed);
                return true;
            }
            catch (Exception ex)
            {
                DefaultLogger.Warning($"Download of {url} failed: {ex.Message}");
                if (File.Exists(target))
                    File.Delete(target);
                task.End(TaskState.Crashed, ex.Message);
                return false;
            }
        }

        public static string GetFriendlyFileSize(double bytes, int decimals = 1)
        {
            string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
            int unit = 0;
            while (Math.Abs(bytes) >= 1024 && unit < units.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }
            return $"{Math.Round(bytes, decimals)} {units[unit]}";
        }

        // The full path of exe in the first PATH directory that holds it, or null.
        public static string? GetEnvPathContaining(string exe) =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => Path.Combine(dir, exe)).FirstOrDefault(File.Exists);

        // The final target of a chain of symbolic links, or the path itself.
        public static string? ResolveSymbolicLinks(string? path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            return new FileInfo(path).ResolveLinkTarget(true)?.FullName ?? path;
        }
    }
}
