using ModuleShared;

namespace FileManagerPlugin
{
    // The file operations the SFTP file system provider performs through the file manager's API (WebMethods).
    public interface IVirtualFileService
    {
        /// <summary>
        /// Paths are relative to the file manager's base path. A first segment starting "__VDS__"
        /// names a virtual directory instead.
        /// </summary>
        Task<IEnumerable<WebMethods.DirectoryListing>> GetDirectoryListing(string Dir);
        /// <summary>
        /// Returns null when access to the path is refused.
        /// </summary>
        FileInfo GetFile(string Filename, bool throwIfNotExists = false);
        DirectoryInfo GetDirectory(string Directory, bool throwIfNotExists = false);
        ActionResult CreateDirectory(string NewPath);
        Task<ActionResult> WriteFileChunk(string Filename, string Data, long Offset, bool final);
        ActionResult TrashFile(string Filename);
        ActionResult TrashDirectory(string DirectoryName);
        Task<ActionResult> CreateArchive(string PathToArchive);
    }
}
