/*
 * The tests start the file manager plugin over a temporary instance and app directory, then drive
 * it through its web methods, the transfer-handler feature, the setting store, the FTP
 * authentication provider and the SFTP file system provider, and check the results on disk.
 * PluginHost writes a kvp settings file, builds the plugin, runs InitAsync then PostInitAsync, and
 * deletes the whole temp tree on dispose. TestFileSystem opens the provider's protected members so
 * tests can call them as the server would. AmpSession.Current is static state shared by all tests,
 * so a test that switches it to a limited or foreign session restores the admin in a finally
 * block. The error tests check both the stated reason and that the files on disk did not change.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FileManagerPlugin;
using GSMyAdmin.Authentication;
using ModuleShared;
using Rebex.IO.FileSystem;
using Rebex.Net.Servers;
using static FileManagerPlugin.WebMethods;

namespace Tests;

public class FileManagerPluginTests
{
    // The application the plugin sits beside: only its base directory matters here.
    private sealed class TestApp(string baseDirectory) : IApplicationWrapper
    {
        public string BaseDirectory => baseDirectory;
        /// <summary>
        /// State is fixed at Stopped, and Start always reports Success without doing anything.
        /// </summary>
        public ApplicationState State => ApplicationState.Stopped;
        public ActionResult Start() => ActionResult.Success;
        public void Stop() { }
        public void WriteLine(string line) { }
    }

    // PluginMain joined as AMP joins it, over a temporary instance directory.
    private sealed class PluginHost : IDisposable
    {
        /// <summary>
        /// Each host gets its own fresh temp directory, so tests share no files; Instance and App
        /// are subfolders of it that StartAsync creates.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("fmtest").FullName;
        public string Instance => Path.Combine(Root, "instance");
        public string App => Path.Combine(Root, "app");
        public readonly RecordingLogger Log = new();
        public readonly AuthenticationProvider Auth = new();
        public readonly FeatureManager Features = new();
        public readonly AuditLog Audit = new();
        /// <summary>
        /// Passes null for permissions; the tests treat this session as the one allowed every
        /// operation, while Without builds sessions with explicit permission lists.
        /// </summary>
        public readonly IWebSession Admin = new WebSession("admin", "127.0.0.1", null);
        /// <summary>
        /// Plugin and Web stay null until StartAsync sets them, so use a host only after StartAsync
        /// has returned.
        /// </summary>
        public PluginMain Plugin = null!;
        public WebMethods Web = null!;
        /// <summary>
        /// Single throws unless the plugin exposes exactly one setting store.
        /// </summary>
        public FileManagerSettingStore Settings => (FileManagerSettingStore)Plugin.SettingStores.Single();

        /// <summary>
        /// Each kvp line is one Key=Value setting, e.g. "Security.RestrictDownloadExtensions=True",
        /// written to FileManagerPlugin.kvp before the plugin is built so it is read at start-up.
        /// </summary>
        public static async Task<PluginHost> StartAsync(params string[] kvpLines)
        {
            var host = new PluginHost();
            Directory.CreateDirectory(host.Instance);
            Directory.CreateDirectory(host.App);
            File.WriteAllLines(Path.Combine(host.Instance, "FileManagerPlugin.kvp"), kvpLines);
            // Set before the plugin is built, so init and later web calls run as the admin; any
            // test that changes it must put the admin back.
            AmpSession.Current = host.Admin;
            host.Plugin = new PluginMain(host.Log, new ConfigSerializer(host.Instance), new PlatformInfo(), new RunningTasksManager(),
                new TestApp(host.App), host.Features, host.Auth, new AMPInstanceInfo(host.Instance), host.Audit);
            // The cast expects InitAsync to return the plugin's WebMethods object.
            host.Web = (WebMethods)(await host.Plugin.InitAsync())!;
            // By the time this returns the plugin has already tried to start its SFTP server,
            // since the licence test reads the log straight after StartAsync.
            await host.Plugin.PostInitAsync();
            return host;
        }

        public string AppPath(string relative) => Path.Combine(App, relative);

        /// <summary>
        /// Parent directories are created first, so a nested path such as "a/keep.txt" works on an
        /// empty app directory.
        /// </summary>
        public void Put(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPath(relative))!);
            File.WriteAllText(AppPath(relative), text);
        }

        public void Dispose()
        {
            Web.Dispose();
            Directory.Delete(Root, true);
        }
    }

    // Calls the SFTP provider's protected members as the Rebex server would.
    private sealed class TestFileSystem(IWebSession session, IVirtualFileService vfs, IAuditLog audit, ILogger log) : SftpFileSystemProvider(session, vfs, audit, log)
    {
        /// <summary>
        /// An empty name with no parent gives the path "/", which the provider maps onto the base
        /// directory, as the root listing test shows.
        /// </summary>
        public readonly DirectoryNode Root = new("", null);
        /// <summary>
        /// Casting -1 sets every flag bit, so both files and directories are requested.
        /// </summary>
        public NodeBase[] List(DirectoryNode dir) => GetChildren(dir, (NodeType)(-1)).ToArray();
        public bool Has(string path, NodeType type) => Exists(new NodePath(path), type);
        /// <summary>
        /// The child node is built under its parent first and then handed to the provider; a null
        /// result means the provider refused.
        /// </summary>
        public DirectoryNode? MakeDirectory(DirectoryNode parent, string name) => CreateDirectory(parent, new DirectoryNode(name, parent));
        public FileNode? MakeFile(DirectoryNode parent, string name) => CreateFile(parent, new FileNode(name, parent));
        public NodeBase? Save(NodeBase node, byte[] data) => SaveFrom(node, new MemoryStream(data));
        /// <summary>
        /// The data is handed over as read-only content, and the provider reads it through
        /// GetStream.
        /// </summary>
        public NodeBase? SaveFrom(NodeBase node, Stream data) => SaveContent(node, NodeContent.CreateReadOnlyContent(data));
        public NodeContent? Open(NodeBase node, NodeContentAccess access = NodeContentAccess.Read) => GetContent(node, new NodeContentParameters(access));
        public long Length(NodeBase node) => GetLength(node);
        public NodeBase? RenameTo(NodeBase node, string name) => Rename(node, name);
        public NodeBase? MoveTo(NodeBase node, DirectoryNode target) => Move(node, target);
        public NodeBase? Trash(NodeBase node) => Delete(node);
        public NodeTimeInfo Times(NodeBase node) => GetTimeInfo(node);
        public NodeBase? SetTimes(NodeBase node, NodeTimeInfo times) => SetTimeInfo(node, times);
    }

    /// <summary>
    /// B64 and Text convert UTF-8 text to and from Base64, the form the chunk methods take and
    /// return.
    /// </summary>
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    static string Text(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

    /// <summary>
    /// Grants every FileManagerPermissions value except the listed ones; e.g.
    /// Without(DownloadFiles) leaves browsing and uploading allowed.
    /// </summary>
    static IWebSession Without(params FileManagerPermissions[] denied) =>
        new WebSession("limited", "127.0.0.1", Enum.GetValues<FileManagerPermissions>().Except(denied).Cast<Enum>());

    [Fact]
    public async Task Listing_PutsVirtualDirectoriesFirst_FlagsExclusions_AndAppliesExtensionRules()
    {
        // Downloads are limited to txt; data.bin is then left out of the listing entirely, as the
        // first assertion shows.
        using var host = await PluginHost.StartAsync("Security.RestrictDownloadExtensions=True", "Security.DownloadableExtensions=[\"txt\"]");
        host.Put("b.txt", "b");
        host.Put("data.bin", "x");
        host.Put("a/keep.txt", "k");
        // Exclusion lines are directory|pattern: "." is the top level and b*.txt matches b.txt;
        // the Auto file holds the smart exclusions.
        File.WriteAllLines(Path.Combine(host.Instance, "backupExclusions.conf"), [".|b*.txt"]);
        File.WriteAllLines(Path.Combine(host.Instance, "backupExclusionsAuto.conf"), [".|a"]);

        var listing = (await host.Web.GetDirectoryListing("")).ToList();

        // The virtual AMP_Logs directory comes first, and data.bin, which has a non-downloadable
        // extension, is absent.
        Assert.Equal(["AMP_Logs", "a", "b.txt"], listing.Select(l => l.Filename));
        Assert.True(listing[0].IsVirtualDirectory && listing[0].IsDirectory);
        // "a" appears only in the Auto file, so it is flagged smart-excluded but not
        // user-excluded.
        Assert.True(listing[1].IsDirectory && listing[1].IsSmartExcludedFromBackups && !listing[1].IsExcludedFromBackups);
        Assert.True(listing[2].IsExcludedFromBackups && listing[2].IsDownloadable && listing[2].IsEditable);
        Assert.Equal(["keep.txt"], (await host.Web.GetDirectoryListing("a")).Select(l => l.Filename));
    }

    [Fact]
    public async Task Download_ByChunk_ByStream_AndDirect()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("dir/file.txt", "hello world");

        // Offset 6 with a length of 100 runs past the 11-byte file; the chunk is clipped to
        // "world" and BytesLength reports 5.
        var chunk = host.Web.GetFileChunk("dir/file.txt", 6, 100);
        Assert.Equal(("world", 5), (Text(chunk.Base64Data), chunk.BytesLength));

        var first = await host.Web.ReadFileChunk("dir/file.txt", 0, 5);
        // With no length the read goes from offset 5 to the end, so the two parts join into the
        // whole text.
        var rest = await host.Web.ReadFileChunk("dir/file.txt", 5);
        Assert.Equal("hello world", Text(first.Result!) + Text(rest.Result!));

        // The handler maps the URI path onto the app directory; a session without DownloadFiles
        // gets null instead of a file.
        var direct = host.Features.RequestFeature<IWSTransferHandler>()!.GetFile(new Uri("http://amp.local/dir/file.txt"), host.Admin);
        Assert.Equal(host.AppPath("dir/file.txt"), direct.FullName);
        Assert.Null(host.Features.RequestFeature<IWSTransferHandler>()!.GetFile(new Uri("http://amp.local/dir/file.txt"), Without(FileManagerPermissions.DownloadFiles)));
    }

    [Fact]
    public async Task Upload_ByChunks_Appending_EmptyMarker_LockRelease_AndDirect()
    {
        using var host = await PluginHost.StartAsync();

        // A chunk with final false goes to a name.uploading-<session id> file; the final chunk at
        // offset 6 completes the upload and leaves only new.txt in the folder.
        Assert.True((await host.Web.WriteFileChunk("up/new.txt", B64("hello "), 0, false)).Status);
        Assert.True(File.Exists(host.AppPath($"up/new.txt.uploading-{host.Admin.SessionID}")));
        Assert.True((await host.Web.WriteFileChunk("up/new.txt", B64("world"), 6, true)).Status);
        Assert.Equal("hello world", File.ReadAllText(host.AppPath("up/new.txt")));
        Assert.Equal(["new.txt"], Directory.GetFiles(host.AppPath("up")).Select(Path.GetFileName));

        // An empty final chunk still creates a zero-length file.
        Assert.True((await host.Web.WriteFileChunk("empty.txt", "", 0, true)).Status);
        Assert.Equal(0, new FileInfo(host.AppPath("empty.txt")).Length);

        // The payload is a data URI, and only its Base64 part is appended, giving "one two".
        host.Web.AppendFileChunk("log.txt", "data:text/plain;base64," + B64("one "), true);
        host.Web.AppendFileChunk("log.txt", "data:text/plain;base64," + B64("two"), false);
        Assert.Equal("one two", File.ReadAllText(host.AppPath("log.txt")));

        // Releasing the lock after a partial chunk lets a fresh upload at offset 0 replace it, so
        // the file ends as "again" and not "partagain".
        Assert.True((await host.Web.WriteFileChunk("held.txt", B64("part"), 0, false)).Status);
        Assert.True(host.Web.ReleaseFileUploadLock("held.txt").Status);
        Assert.True((await host.Web.WriteFileChunk("held.txt", B64("again"), 0, true)).Status);
        Assert.Equal("again", File.ReadAllText(host.AppPath("held.txt")));

        var handler = host.Features.RequestFeature<IWSTransferHandler>()!;
        // The stream is written to the app path named by the URI's path.
        Assert.True(await handler.SetFileAsync(new Uri("http://amp.local/direct.txt"), host.Admin, new MemoryStream(Encoding.UTF8.GetBytes("direct"))));
        Assert.Equal("direct", File.ReadAllText(host.AppPath("direct.txt")));
    }

    [Fact]
    public async Task Folders_UploadWithRelativePaths_AndDownloadAsZip()
    {
        using var host = await PluginHost.StartAsync();
        Directory.CreateDirectory(host.AppPath("target"));

        // RelativePath may include subfolders, which are created under the target: x/y.txt lands
        // in target/x/y.txt.
        var upload = await host.Web.UploadFolder("target", [new FolderUploadFile { RelativePath = "x/y.txt", Base64Data = B64("why") }]);
        Assert.True(upload.Status);
        Assert.Equal("why", File.ReadAllText(host.AppPath("target/x/y.txt")));

        // Result is the whole zip in Base64, with entry names relative to the zipped folder.
        var zipped = await host.Web.DownloadFolderAsZip("target");
        using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(zipped.Result!)));
        using var reader = new StreamReader(zip.GetEntry("x/y.txt")!.Open());
        Assert.Equal("why", reader.ReadToEnd());
    }

    [Fact]
    public async Task CalculateFileMD5Sum_GivesTheFilesHash()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("sum.txt", "checksum me");

        var sum = await host.Web.CalculateFileMD5Sum("sum.txt");

        // Expects the lowercase hex MD5 of the file's bytes.
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("checksum me"))), sum.Result);
    }

    [Fact]
    public async Task ChangeExclusion_AddsAndRemoves_AndTheListingShowsIt()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("world/region.dat", "r");
        // world holds only region.dat, so Single reads that file's flag.
        async Task<bool> Excluded() => (await host.Web.GetDirectoryListing("world")).Single().IsExcludedFromBackups;

        // A true third argument adds the exclusion, stored as "world|region.dat" with the
        // directory and the name split by a bar; false removes it again.
        Assert.True((await host.Web.ChangeExclusion("world/region.dat", false, true)).Status);
        Assert.Equal(["world|region.dat"], File.ReadAllLines(Path.Combine(host.Instance, "backupExclusions.conf")));
        Assert.True(await Excluded());

        Assert.True((await host.Web.ChangeExclusion("world/region.dat", false, false)).Status);
        Assert.False(await Excluded());
    }

    [Fact]
    public async Task Archives_CreateThenExtract_WithTheUploadExtensionFilter()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("pack/readme.txt", "read");
        host.Put("pack/bin/tool.exe", "exe");
        host.Put("pack/bin/notes.txt", "notes");

        // Once awaited, the task has already completed and has written pack.zip beside the folder,
        // with entries relative to it.
        var created = (RunningTask)await host.Web.CreateArchive("pack");
        Assert.Equal(TaskState.Completed, created.State);
        using (var zip = ZipFile.OpenRead(host.AppPath("pack.zip")))
            Assert.Equal(["bin/notes.txt", "bin/tool.exe", "readme.txt"], zip.Entries.Select(e => e.FullName).Order());

        // Settings changed at run time through the store take effect: only txt and zip may now be
        // uploaded, so extraction skips tool.exe.
        Assert.True(host.Settings.SetValue("FileManagerPlugin.Security.RestrictUploadExtensions", "True"));
        Assert.True(host.Settings.SetValue("FileManagerPlugin.Security.UploadableExtensions", "[\"txt\",\"zip\"]"));
        // ExtractArchive returns at once, and WaitForCompletionAsync gives the task's final state.
        var extract = (RunningTask)host.Web.ExtractArchive("pack.zip", "out");
        Assert.Equal(TaskState.Completed, await extract.WaitForCompletionAsync());

        Assert.Equal("read", File.ReadAllText(host.AppPath("out/readme.txt")));
        Assert.Equal("notes", File.ReadAllText(host.AppPath("out/bin/notes.txt")));
        Assert.False(File.Exists(host.AppPath("out/bin/tool.exe")));
    }

    [Fact]
    public async Task DownloadFileFromURL_FetchesFromALocalServerAsARunningTask()
    {
        using var host = await PluginHost.StartAsync();
        // A 100,000-byte body; after the download the task is expected to report 100 percent.
        var body = Encoding.UTF8.GetBytes(new string('z', 100_000));
        // Port 0 lets the OS pick a free loopback port, which is read back from LocalEndpoint to
        // build the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[4096];
            // Reads until the blank line that ends the HTTP headers, then answers with a fixed
            // Content-Length and closes the connection.
            while (!request.ToString().Contains("\r\n\r\n"))
                request.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
        });
        var source = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/files/map.dat");

        // An empty target puts the file at the app root under the URL's last segment, map.dat.
        var task = (RunningTask)host.Web.DownloadFileFromURL(source, "");
        // The 30-second WaitAsync keeps a hung download from blocking the whole test run.
        Assert.Equal(TaskState.Completed, await task.WaitForCompletionAsync().WaitAsync(TimeSpan.FromSeconds(30)));
        await serve;
        listener.Stop();

        Assert.Equal(body, File.ReadAllBytes(host.AppPath("map.dat")));
        Assert.Equal(100, task.ProgressPercent);
    }

    [Fact]
    public async Task Rename_Copy_CreateDirectory_RenameDirectory()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("old.txt", "content");

        Assert.True(host.Web.RenameFile("old.txt", "new.txt").Status);
        Assert.True(host.Web.CreateDirectory("made").Status);
        // CopyFile takes a target directory, so new.txt becomes made/new.txt, and renaming made
        // then carries it to renamed/new.txt.
        Assert.True(host.Web.CopyFile("new.txt", "made").Status);
        Assert.True(host.Web.RenameDirectory("made", "renamed").Status);

        Assert.False(File.Exists(host.AppPath("old.txt")));
        Assert.Equal("content", File.ReadAllText(host.AppPath("new.txt")));
        Assert.Equal("content", File.ReadAllText(host.AppPath("renamed/new.txt")));
        Assert.False(Directory.Exists(host.AppPath("made")));
    }

    [Fact]
    public async Task Trash_FilesAndDirectories_ThenEmpty()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("junk.txt", "1");
        host.Put("old/inner.txt", "2");

        // Trashing moves items into .trash under the app directory and keeps their structure;
        // EmptyTrash then deletes that folder.
        Assert.True(host.Web.TrashFile("junk.txt").Status);
        Assert.True(host.Web.TrashDirectory("old").Status);
        Assert.Equal("1", File.ReadAllText(host.AppPath(".trash/junk.txt")));
        Assert.Equal("2", File.ReadAllText(host.AppPath(".trash/old/inner.txt")));
        Assert.False(File.Exists(host.AppPath("junk.txt")) || Directory.Exists(host.AppPath("old")));

        Assert.True(host.Web.EmptyTrash(".trash").Status);
        Assert.False(Directory.Exists(host.AppPath(".trash")));
    }

    [Fact]
    public async Task VirtualDirectories_FromSettingsAndAMPLogs_ReachedThroughVDSPaths()
    {
        var extra = Directory.CreateTempSubdirectory("fmextra").FullName;
        try
        {
            File.WriteAllText(Path.Combine(extra, "shared.txt"), "shared");
            // The setting is a JSON object mapping a name to an absolute path; the doubled braces
            // are literal braces in the interpolated string.
            using var host = await PluginHost.StartAsync($"FileManager.AdditionalVirtualDirectories={{\"Extra\":\"{extra}\"}}");
            host.Put("local.txt", "l");

            var top = (await host.Web.GetDirectoryListing("")).ToList();
            Assert.Equal(["AMP_Logs", "Extra"], top.Where(l => l.IsVirtualDirectory).Select(l => l.Filename));
            // A virtual directory is reached by putting the __VDS__ prefix on its name.
            Assert.Equal(["shared.txt"], (await host.Web.GetDirectoryListing("__VDS__Extra")).Select(l => l.Filename));
            Assert.Equal("shared", Text((await host.Web.ReadFileChunk("__VDS__Extra/shared.txt", 0)).Result!));
            // AMP_Logs maps onto the instance's AMP_Logs folder, and GetFile resolves x.log even
            // though that file does not exist.
            Assert.Equal(Path.Combine(host.Instance, "AMP_Logs", "x.log"), host.Web.GetFile("__VDS__AMP_Logs/x.log").FullName);
            // Climbing out of a virtual directory with .. is refused, even when the target lies
            // inside the app directory.
            Assert.Null(host.Web.GetFile("__VDS__Extra/../local.txt"));
        }
        finally
        {
            Directory.Delete(extra, true);
        }
    }

    [Fact]
    public async Task Settings_BasePathFollowsTheAppUnlessOverridden_AndHoneypotOffClearsBans()
    {
        using (var host = await PluginHost.StartAsync())
        {
            // Without an override, the base path is the application's base directory.
            Assert.Equal(host.App, host.Settings.FileManager.BasePath);

            var ip = IPAddress.Parse("203.0.113.9");
            // Switching the honeypot off clears the provider's bans: a ban made while it was on is
            // gone afterwards.
            Assert.True(host.Settings.SetValue("FileManagerPlugin.Security.HoneypotSFTPLogins", "True"));
            host.Auth.Ban(ip);
            Assert.True(host.Auth.IsBanned(ip));
            Assert.True(host.Settings.SetValue("FileManagerPlugin.Security.HoneypotSFTPLogins", "False"));
            Assert.False(host.Auth.IsBanned(ip));
        }

        var other = Directory.CreateTempSubdirectory("fmbase").FullName;
        try
        {
            File.WriteAllText(Path.Combine(other, "elsewhere.txt"), "e");
            // BasePath is used only together with OverrideBasePath=True; the root listing then
            // shows the other folder's contents.
            using var host = await PluginHost.StartAsync("FileManager.OverrideBasePath=True", $"FileManager.BasePath={other}");
            Assert.Equal(other, host.Settings.FileManager.BasePath);
            Assert.Contains("elsewhere.txt", (await host.Web.GetDirectoryListing("")).Select(l => l.Filename));
        }
        finally
        {
            Directory.Delete(other, true);
        }
    }

    [Fact]
    public async Task SftpServerStart_IsRefusedByTheLicenceCheck_AndThePluginGoesOn()
    {
        // Licensing.Verify always throws, so the plugin is expected to log the failure and go on
        // serving its web methods.
        using var host = await PluginHost.StartAsync();
        host.Put("still.txt", "works");

        Assert.Contains("[Error] Unable to start SFTP server.", host.Log.Lines);
        Assert.Contains(host.Log.Lines, l => l.Contains("licence key") && l.Contains("not valid"));
        Assert.DoesNotContain(host.Log.Lines, l => l.Contains("SFTP Server started"));
        Assert.Equal("works", Text(host.Web.GetFileChunk("still.txt", 0, 10).Base64Data));
    }

    [Fact]
    public async Task FtpAuthProvider_AcceptsRefusesAndBansHoneypotLogins()
    {
        using var host = await PluginHost.StartAsync();
        host.Auth.AddUser("alice", "secret");
        // alice is added with no permission list and bob with BrowseFiles only; the test expects
        // bob to be refused even with the right password.
        host.Auth.AddUser("bob", "secret", FileManagerPermissions.BrowseFiles);
        var auth = new FtpAuthProvider(host.Auth, host.Log, host.Web, host.Audit, host.Settings);
        var client = new IPEndPoint(IPAddress.Parse("198.51.100.7"), 50000);
        AuthenticationEventArgs SignIn(string user, string password)
        {
            // Each sign-in uses a new ServerSession but the same client endpoint, so a ban follows
            // the address and not the session.
            var e = new AuthenticationEventArgs(new ServerSession(), client, user, password);
            // Wait blocks on the async handler, so Accepted and User are set before they are read.
            auth.AuthenticateSFTP(null, e).Wait();
            return e;
        }

        var ok = SignIn("alice", "secret");
        Assert.True(ok.Accepted);
        // An accepted login gets an SFTP provider, and the session context holds the web session
        // for that user.
        Assert.IsAssignableFrom<SftpFileSystemProvider>(ok.User!.FileSystemProvider);
        Assert.Equal("alice", ((IWebSession)ok.Session.Context!).Username);

        Assert.False(SignIn("bob", "secret").Accepted);
        Assert.False(SignIn("alice", "wrong").Accepted);
        // While the honeypot is off, failed logins alone do not ban the address.
        Assert.False(host.Auth.IsBanned(client.Address));

        // With the honeypot on, one failed login bans the address: the next connection is refused
        // and even the right password is rejected.
        host.Settings.SetValue("FileManagerPlugin.Security.HoneypotSFTPLogins", "True");
        Assert.False(SignIn("alice", "wrong").Accepted);
        var connecting = new ConnectingEventArgs(client);
        auth.ClientConnecting(null, connecting);
        Assert.False(connecting.Accept);
        Assert.False(SignIn("alice", "secret").Accepted);
    }

    [Fact]
    public async Task SftpFileSystem_ListsCreatesWritesReadsRenamesMovesAndTrashes()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("top.txt", "top");
        var fs = new TestFileSystem(host.Admin, host.Web, host.Audit, host.Log);

        // Virtual directories appear to SFTP with their __VDS__ prefix and come back as directory
        // nodes.
        Assert.Equal(["__VDS__AMP_Logs", "top.txt"], fs.List(fs.Root).Select(n => n.Name));
        Assert.IsType<DirectoryNode>(fs.List(fs.Root)[0]);

        var dir = fs.MakeDirectory(fs.Root, "saves")!;
        var file = fs.MakeFile(dir, "slot.txt")!;
        Assert.True(fs.Has("/saves", NodeType.Directory) && fs.Has("/saves/slot.txt", NodeType.File));
        Assert.Equal(0, fs.Length(file));

        // Saving a shorter text after a longer one must leave only "progress", which shows a save
        // replaces the whole file rather than writing over its start.
        fs.Save(file, Encoding.UTF8.GetBytes("a longer first save"));
        fs.Save(file, Encoding.UTF8.GetBytes("progress"));
        using (var reader = new StreamReader(fs.Open(file)!.GetStream()))
            Assert.Equal("progress", reader.ReadToEnd());

        var renamed = fs.RenameTo(file, "slot2.txt")!;
        // Rename and Move each return the new node; the moved node's path is directly under the
        // root.
        var moved = fs.MoveTo(renamed, fs.Root)!;
        Assert.Equal("/slot2.txt", moved.Path.StringPath);
        Assert.Equal("progress", File.ReadAllText(host.AppPath("slot2.txt")));

        // An SFTP delete sends the file to .trash, just as the web method does.
        fs.Trash(moved);
        Assert.True(File.Exists(host.AppPath(".trash/slot2.txt")) && !File.Exists(host.AppPath("slot2.txt")));
    }

    [Fact]
    public async Task SftpFileSystem_TimesRoundTrip()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("dated.txt", "d");
        var fs = new TestFileSystem(host.Admin, host.Web, host.Audit, host.Log);
        var node = fs.List(fs.Root).Single(n => n.Name == "dated.txt");
        // A UTC time keeps the check against GetLastWriteTimeUtc independent of the machine's time
        // zone.
        var when = new DateTime(2020, 5, 17, 8, 30, 0, DateTimeKind.Utc);

        fs.SetTimes(node, new NodeTimeInfo(when, when, when));

        Assert.Equal(when, File.GetLastWriteTimeUtc(host.AppPath("dated.txt")));
        Assert.Equal(when, fs.Times(node).LastWriteTime);
    }

    [Fact]
    public async Task Errors_PathTraversal_IsRefused()
    {
        using var host = await PluginHost.StartAsync();

        // Each escape is refused: .. in a new directory name, a path climbing past the root,
        // listing the parent, an upload name containing .., and an absolute path into a sibling
        // folder.
        Assert.False(host.Web.CreateDirectory("../escape").Status);
        Assert.Null(host.Web.GetFile("sub/../../outside.txt"));
        Assert.Empty(await host.Web.GetDirectoryListing(".."));
        Assert.Equal("Invalid or unsafe filename.", (await host.Web.WriteFileChunk("../evil.txt", B64("x"), 0, true)).Reason);
        // The sibling's path begins with the app path as text, so this case checks that
        // containment is judged by directory and not by string prefix.
        File.WriteAllText(Directory.CreateDirectory(host.App + "-sibling").FullName + "/secret.txt", "s");
        Assert.Null(host.Web.GetFile(host.App + "-sibling/secret.txt"));
        // Confirms that nothing was created outside the app directory.
        Assert.False(Directory.Exists(Path.Combine(host.Root, "escape")) || File.Exists(Path.Combine(host.Root, "evil.txt")));
    }

    [Fact]
    public async Task Errors_ExistingTargets_AreNotOverwritten()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("a.txt", "a");
        host.Put("b.txt", "b");
        host.Put("pack/x.txt", "x");
        host.Put("pack.zip", "not really");
        host.Put("dl.dat", "mine");

        // Renaming onto b.txt, creating an existing directory, archiving over pack.zip and
        // downloading onto dl.dat all fail; the last line checks that every file still holds its
        // old text.
        Assert.Equal("A file with this name already exists.", host.Web.RenameFile("a.txt", "b.txt").Reason);
        Assert.Equal("This directory already exists", host.Web.CreateDirectory("pack").Reason);
        Assert.False((await host.Web.CreateArchive("pack")).Status);
        Assert.False(host.Web.DownloadFileFromURL(new Uri("http://127.0.0.1:9/dl.dat"), "").Status);
        Assert.Equal(["a", "b", "not really", "mine"], new[] { "a.txt", "b.txt", "pack.zip", "dl.dat" }.Select(f => File.ReadAllText(host.AppPath(f))));
    }

    [Fact]
    public async Task Errors_ExtensionChange_IsRefusedWithoutPermission_ThroughApiAndSftp()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("config.txt", "c");
        var limited = Without(FileManagerPermissions.ChangeFileExtension);
        // The web call reads the caller from AmpSession.Current, while the SFTP provider takes its
        // session in its constructor, so both are given the limited session.
        AmpSession.Current = limited;
        try
        {
            Assert.Equal("Current security settings do not permit changing a files extension.", host.Web.RenameFile("config.txt", "config.sh").Reason);
            var fs = new TestFileSystem(limited, host.Web, host.Audit, host.Log);
            // Renaming to another extension over SFTP returns null and leaves the file untouched.
            Assert.Null(fs.RenameTo(fs.List(fs.Root).Single(n => n.Name == "config.txt"), "config.sh"));
            Assert.True(File.Exists(host.AppPath("config.txt")) && !File.Exists(host.AppPath("config.sh")));
        }
        finally
        {
            AmpSession.Current = host.Admin;
        }
    }

    [Fact]
    public async Task Errors_EmptyFileName_AndAnotherSessionsUpload_AreRefused()
    {
        using var host = await PluginHost.StartAsync();
        Assert.Equal("Filename cannot be null or empty.", (await host.Web.WriteFileChunk("", B64("x"), 0, true)).Reason);

        // The partial upload holds a lock for the admin's session; another session can neither
        // write to it nor release it, and the owner then finishes at offset 5, giving
        // "first-rest".
        Assert.True((await host.Web.WriteFileChunk("big.bin", B64("first"), 0, false)).Status);
        AmpSession.Current = new WebSession("intruder", "10.0.0.2", null);
        try
        {
            Assert.Equal("Another session is currently using this file.", (await host.Web.WriteFileChunk("big.bin", B64("second"), 5, true)).Reason);
            Assert.Equal("This lock does not belong to your session.", host.Web.ReleaseFileUploadLock("big.bin").Reason);
        }
        finally
        {
            AmpSession.Current = host.Admin;
        }
        Assert.True((await host.Web.WriteFileChunk("big.bin", B64("-rest"), 5, true)).Status);
        Assert.Equal("first-rest", File.ReadAllText(host.AppPath("big.bin")));
    }

    [Fact]
    public async Task Errors_ExtensionRules_HoldForFolderUploads_UrlDownloads_FolderZips_AndExtensionlessFiles()
    {
        using var host = await PluginHost.StartAsync("Security.RestrictUploadExtensions=True", "Security.UploadableExtensions=[\"txt\"]",
            "Security.RestrictDownloadExtensions=True", "Security.DownloadableExtensions=[\"txt\"]");
        host.Put("pack/a.txt", "a");
        host.Put("pack/tool.sh", "t");

        // A folder upload that contains a disallowed extension fails, and run.sh is not written.
        Assert.False((await host.Web.UploadFolder("pack", [new FolderUploadFile { RelativePath = "up/run.sh", Base64Data = B64("x") }])).Status);
        Assert.False(File.Exists(host.AppPath("pack/up/run.sh")));
        Assert.Equal("Invalid file extension.", host.Web.DownloadFileFromURL(new Uri("http://127.0.0.1:9/tool.exe"), "").Reason);
        // A name with no extension is refused while uploads are limited to listed extensions.
        Assert.Equal("Invalid file extension.", (await host.Web.WriteFileChunk("Makefile", B64("all:"), 0, true)).Reason);

        // The zip includes only downloadable files, so tool.sh is left out.
        using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((await host.Web.DownloadFolderAsZip("pack")).Result!)));
        Assert.Equal(["a.txt"], zip.Entries.Select(e => e.FullName));
    }

    [Fact]
    public async Task Errors_Sftp_ReadingNeedsDownloadRights_AndAFailedSaveReleasesTheFile()
    {
        using var host = await PluginHost.StartAsync();
        host.Put("private.txt", "p");
        // Without DownloadFiles, existing files cannot be opened for reading or read-write and a
        // missing file opened for reading gives null, but a new file may still be opened for
        // writing.
        var uploadOnly = new TestFileSystem(Without(FileManagerPermissions.DownloadFiles), host.Web, host.Audit, host.Log);
        var secret = uploadOnly.List(uploadOnly.Root).Single(n => n.Name == "private.txt");
        Assert.Null(uploadOnly.Open(secret));
        Assert.Null(uploadOnly.Open(secret, NodeContentAccess.ReadWrite));
        Assert.Null(uploadOnly.Open(new FileNode("ghost.txt", uploadOnly.Root)));
        Assert.NotNull(uploadOnly.Open(new FileNode("new.txt", uploadOnly.Root), NodeContentAccess.Write));

        var fs = new TestFileSystem(host.Admin, host.Web, host.Audit, host.Log);
        // For the admin, opening a missing file for reading throws an IOException and does not
        // create the file.
        Assert.ThrowsAny<IOException>(() => fs.Open(new FileNode("ghost.txt", fs.Root)));
        Assert.False(File.Exists(host.AppPath("ghost.txt")));
        var node = fs.List(fs.Root).Single(n => n.Name == "private.txt");
        Assert.ThrowsAny<IOException>(() => fs.SaveFrom(node, new BrokenStream()));
        // Opening with FileShare.None would throw if the failed save had left the file open, so
        // this checks that the file was released.
        File.Open(host.AppPath("private.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    // A client that drops mid-transfer.
    private sealed class BrokenStream : MemoryStream
    {
        /// <summary>
        /// Every read throws, so any save that copies from this stream fails part way.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => throw new IOException("connection lost");
    }
}
