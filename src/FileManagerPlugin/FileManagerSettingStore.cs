using System.Net;
using ModuleShared;

namespace FileManagerPlugin
{
    // The plugin's settings, kept in FileManagerPlugin.kvp; nodes are named FileManagerPlugin.<Section>.<Member>.
    public class FileManagerSettingStore : SettingStore
    {
        public SecuritySettings Security { get; set; } = new SecuritySettings();
        public SFTPSettings SFTP { get; set; } = new SFTPSettings();
        public FileManagerSettings FileManager { get; set; } = new FileManagerSettings();

        public class SecuritySettings
        {
            // Ban the source address of any failed SFTP sign-in.
            public bool HoneypotSFTPLogins { get; set; } = false;
            /// <summary>
            /// Stored as part of the Security section under the node
            /// FileManagerPlugin.Security.PublicKeyOnly.
            /// </summary>
            public bool PublicKeyOnly { get; set; } = false;
            /// <summary>
            /// When off, both CreateArchive and ExtractArchive refuse before touching any file.
            /// </summary>
            public bool AllowArchiveOperations { get; set; } = true;
            /// <summary>
            /// When on, uploads, chunk writes, URL downloads, folder uploads and archive extraction
            /// only accept extensions listed in UploadableExtensions, compared ignoring case.
            /// </summary>
            public bool RestrictUploadExtensions { get; set; } = false;
            // Extensions without the leading dot.
            public List<string> UploadableExtensions { get; set; } = new List<string> { "txt", "cfg", "ini", "json", "xml", "yml", "yaml", "properties", "conf", "log", "zip" };
            /// <summary>
            /// When on, listings hide files whose extension is missing or not in
            /// DownloadableExtensions, and chunk reads, direct downloads and folder zips refuse or
            /// drop them.
            /// </summary>
            public bool RestrictDownloadExtensions { get; set; } = false;
            public List<string> DownloadableExtensions { get; set; } = new List<string> { "txt", "cfg", "ini", "json", "xml", "yml", "yaml", "properties", "conf", "log", "zip" };
            // Lets everyone change a file's extension; otherwise only sessions with ChangeFileExtension may.
            public bool AllowExtensionChange { get; set; } = false;
        }

        public class SFTPSettings
        {
            public bool SFTPEnabled { get; set; } = true;
            public IPAddress SFTPIPBinding { get; set; } = IPAddress.Any;
            public int SFTPPortNumber { get; set; } = 2223;
            // The server's host key, base64; generated on first start.
            public string SFTPKey { get; set; } = "";
            public bool EnableCompression { get; set; } = false;
            public int SFTPIdleTimeoutSeconds { get; set; } = 900;
        }

        public class FileManagerSettings
        {
            // When off, the base path follows the application's base directory.
            public bool OverrideBasePath { get; set; } = false;
            /// <summary>
            /// A relative value resolves against the process's current directory each time it is
            /// read.
            /// </summary>
            public string BasePath { get; set; } = "./";
            // Virtual directory name to the directory it shows.
            public Dictionary<string, string> AdditionalVirtualDirectories { get; set; } = new Dictionary<string, string>();
        }
    }
}
