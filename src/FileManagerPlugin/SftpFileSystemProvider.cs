/*
 * Exposes the program's virtual file service to SFTP clients by implementing the file-system
 * provider's node operations. Each mutating operation first checks one of the web session's
 * file-manager permissions and returns null when it is missing; otherwise it records activity,
 * writes an audit entry and calls the virtual file service. Node paths are passed on without their
 * first character. Most mutating operations finish by re-listing the parent through GetChildren
 * and returning the matching fresh node, so the returned node reflects what the service actually
 * holds.
 */
using System.Collections.Generic;
using System.IO;
using ModuleShared;
using Rebex.IO.FileSystem;
using static FileManagerPlugin.WebMethods;

namespace FileManagerPlugin;

internal class SftpFileSystemProvider : ReadWriteFileSystemProvider
{
    /// <summary>
    /// The authenticated web session whose permissions gate every mutating operation and whose
    /// activity time is refreshed on each one.
    /// </summary>
    private readonly IWebSession session;
    private readonly IVirtualFileService vfs;
    private readonly IAuditLog audit;
    private readonly ILogger log;

    public SftpFileSystemProvider(IWebSession authSession, IVirtualFileService vfs, IAuditLog audit, ILogger log)
    {
        // The connection is audited as soon as the provider is built; this uses the parameter
        // because the field is not yet assigned.
        audit.AddAuditLogEntry(SFTPEvents.Connect, $"{authSession.Username} from {authSession.Source}");
        session = authSession;
        this.vfs = vfs;
        this.audit = audit;
        this.log = log;
    }

    protected override DirectoryNode CreateDirectory(DirectoryNode parent, DirectoryNode child)
    {
        if (!session.HasPermission(FileManagerPermissions.CreateDirectory))
            return null;

        session.UpdateLastActivity();
        AmpSession.Current = session;

        audit.AddAuditLogEntry(SFTPEvents.CreateDirectory, child.Path.StringPath);
        // The virtual file service gets the path without the node path's first character, as in
        // every call below.
        vfs.CreateDirectory(child.Path.StringPath[1..]);
        // The created node is found by re-listing the parent for directories and matching on name.
        return GetChildren(parent, NodeType.Directory).FirstOrDefault(n => n.Name == child.Name) as DirectoryNode;
    }


    protected override FileNode CreateFile(DirectoryNode parent, FileNode child)
    {
        if (!session.HasPermission(FileManagerPermissions.UploadFiles))
            return null;

        session.UpdateLastActivity();
        AmpSession.Current = session;

        audit.AddAuditLogEntry(SFTPEvents.CreateFile, child.Path.StringPath);
        // An empty, final chunk at offset 0 creates a zero-length file.
        var result = vfs.WriteFileChunk(child.Path.StringPath[1..], string.Empty, 0, final: true).UnwrapTask();
        // A failed write is logged with the service's reason and reported as null instead of
        // throwing.
        if (!result.Status)
        {
            log.Warning($"Unable to create file {child.Path.StringPath}: {result.Reason}");
            return null;
        }

        return GetChildren(parent, NodeType.File).FirstOrDefault(n => n.Name == child.Name) as FileNode;
    }


    protected override NodeBase Delete(NodeBase node)
    {
        if (!session.HasPermission(FileManagerPermissions.TrashFiles))
            return null;
        session.UpdateLastActivity();
        AmpSession.Current = session;

        audit.AddAuditLogEntry(SFTPEvents.Trash, node.Path.StringPath);
        var filename = node.Path.StringPath[1..];
        // The node type is not trusted here: if no file exists at the path it is trashed as a
        // directory.
        if (vfs.GetFile(filename).Exists)
            vfs.TrashFile(filename);
        else
            vfs.TrashDirectory(filename);

        return node;
    }

    /// <summary>
    /// Any flag containing File is checked as a file; every other type is checked as a directory.
    /// </summary>
    protected override bool Exists(NodePath path, NodeType nodeType)
        => nodeType.HasFlag(NodeType.File)
            ? vfs.GetFile(path.StringPath[1..]).Exists
            : vfs.GetDirectory(path.StringPath[1..]).Exists;

    protected override NodeBase GetChild(string name, DirectoryNode parent)
        => GetChildren(parent, (NodeType)(-1)).FirstOrDefault(c => c.Name == name);


    private static NodeBase GetNode(WebMethods.DirectoryListing l, DirectoryNode parent)
    {
        if (!l.IsDirectory)
            return new FileNode(l.Filename, parent);
        
        // Virtual directories get a "__VDS__" prefix on their name so they stay distinguishable
        // from ordinary directories with the same name.
        return l.IsVirtualDirectory 
            ? new DirectoryNode("__VDS__" + l.Filename, parent) 
            : new DirectoryNode(l.Filename, parent);
    }


    protected override IEnumerable<NodeBase> GetChildren(DirectoryNode parent, NodeType nodeType)
    {
        try
        {
            // Entries whose names contain characters invalid for a node name are dropped before
            // type filtering, so they never reach the client.
            return vfs.GetDirectoryListing(parent.Path.StringPath[1..]).UnwrapTask()
                .Where(l => !NodePath.GetInvalidFileNameChars().Any(l.Filename.Contains)
                            && (nodeType == (NodeType)(-1)
                                || nodeType == NodeType.File && !l.IsDirectory
                                || nodeType == NodeType.Directory && l.IsDirectory
                            )
                            ).Select(l => GetNode(l, parent)).ToArray();
        }
        catch (Exception e)
        {
            log.WriteException(e);
            // Any listing failure is logged and shown to the client as an empty directory.
            return [];
        }
    }


    protected override NodeContent GetContent(NodeBase node, NodeContentParameters contentParameters)
    {
        // Writing takes upload rights; a stream that can also read takes download rights too.
        var access = contentParameters.AccessType;
        // For example, Write with upload rights opens read-write; ReadWrite needs download rights
        // as well; a refused write falls through and gets read-only content if download is
        // allowed.
        if (access != NodeContentAccess.Read && session.HasPermission(FileManagerPermissions.UploadFiles)
            && (access == NodeContentAccess.Write || session.HasPermission(FileManagerPermissions.DownloadFiles)))
            return NodeContent.CreateImmediateWriteContent(vfs.GetFile(node.Path.StringPath[1..]).Open(FileMode.OpenOrCreate, FileAccess.ReadWrite));
        
        if (session.HasPermission(FileManagerPermissions.DownloadFiles))
            return NodeContent.CreateReadOnlyContent(vfs.GetFile(node.Path.StringPath[1..]).OpenRead());
        
        // Without download rights, and no write granted above, no content is returned.
        return null;
    }

    protected override long GetLength(NodeBase node) => vfs.GetFile(node.Path.StringPath[1..]).Length;

    protected override NodeTimeInfo GetTimeInfo(NodeBase node)
    {
        var fileSystemInfo = vfs.GetDirectory(node.Path.StringPath[1..]);
        return new NodeTimeInfo(fileSystemInfo?.CreationTimeUtc, fileSystemInfo?.LastAccessTimeUtc, fileSystemInfo?.LastWriteTimeUtc);
    }

    protected override NodeBase Move(NodeBase toBeMovedNode, DirectoryNode targetDirectory)
    {
        if (!session.HasPermission(FileManagerPermissions.RenameFiles))
            return null;
        session.UpdateLastActivity();

        audit.AddAuditLogEntry(SFTPEvents.Move, $"{toBeMovedNode.Path.StringPath} to {targetDirectory.Path}");
        var fileInfo = vfs.GetDirectory(toBeMovedNode.Path.StringPath[1..]);
        // The moved node keeps its own name inside the target directory.
        var target = Path.Combine(targetDirectory.Path.StringPath[1..], toBeMovedNode.Name);
        var fileInfoTarget = vfs.GetDirectory(target);

        // Retake permission check if the file extension 
        // has been changed.
        if (fileInfo.Extension != fileInfoTarget.Extension
            && !session.HasPermission(FileManagerPermissions.ChangeFileExtension))
        {
            return null;
        }

        fileInfo.MoveTo(fileInfoTarget.FullName);
        // The moved node is looked up in the target directory under its unchanged name.
        return GetChildren(targetDirectory, (NodeType)(-1)).FirstOrDefault(n => n.Name == toBeMovedNode.Name);
    }

    protected override NodeBase Rename(NodeBase node, string newName)
    {
        if (!session.HasPermission(FileManagerPermissions.RenameFiles))
            return null;
        session.UpdateLastActivity();

        audit.AddAuditLogEntry(SFTPEvents.Rename, node.Path.StringPath+" to "+newName);
        var fileInfo = vfs.GetDirectory((node.Path.StringPath)[1..]);
        // The new name is placed in the node's current parent, so renaming never changes
        // directory.
        var target = Path.Combine(node.Parent.Path.StringPath[1..], newName);
        var fileInfoTarget = vfs.GetDirectory(target);

        // Retake permission check if the file extension 
        // has been changed.
        if (fileInfo.Extension != fileInfoTarget.Extension
            && !session.HasPermission(FileManagerPermissions.ChangeFileExtension))
        {
            return null;
        }

        fileInfo.MoveTo(fileInfoTarget.FullName);
        // The renamed node is found by re-listing the parent and matching the new name.
        return GetChildren(node.Parent, (NodeType)(-1)).FirstOrDefault(n => n.Name == newName);
    }

    protected override NodeBase SaveContent(NodeBase node, NodeContent content)
    {
        if (!session.HasPermission(FileManagerPermissions.UploadFiles))
            return null;
        session.UpdateLastActivity();

        audit.AddAuditLogEntry(SFTPEvents.Upload, node.Path.StringPath);
        // Create makes the file or truncates an existing one, so the upload replaces the whole
        // content.
        using var fs = vfs.GetFile(node.Path.StringPath[1..]).Create();
        
        // Copies in 256 * 1024 = 262144-byte chunks.
        content.GetStream().CopyTo(fs, 256 * 1024);
        fs.Flush();
        fs.Close();
        return GetChildren(node.Parent, NodeType.File).FirstOrDefault(n => n.Name == node.Name);
    }

    protected override NodeBase SetTimeInfo(NodeBase node, NodeTimeInfo newTimeInfo)
    {
        // Changing timestamps counts as a write, so it takes upload rights.
        if (!session.HasPermission(FileManagerPermissions.UploadFiles))
            return null;
        session.UpdateLastActivity();
        audit.AddAuditLogEntry(SFTPEvents.FileSystemAccess, $"Set time info on {node.Path.StringPath}");
        var file = vfs.GetFile(node.Path.StringPath[1..]);
        try
        {
            file.CreationTime = newTimeInfo.CreationTime;
            file.LastAccessTime = newTimeInfo.LastAccessTime;
            file.LastWriteTime = newTimeInfo.LastWriteTime;
            // Refresh reloads the file's state after the three timestamps are set, before the
            // parent is re-listed.
            file.Refresh();
            return GetChildren(node.Parent, NodeType.File).FirstOrDefault(n => n.Name == node.Name);
        }
        catch (Exception e)
        {
            log.WriteException(e);
            return null;
        }
        
    }


    /// <summary>
    /// Categories passed with each audit log entry this provider writes.
    /// </summary>
    public enum SFTPEvents
    {
        Connect,
        CreateFile,
        CreateDirectory,
        Trash,
        Rename,
        Move,
        Upload,
        FileSystemAccess
    }
}
