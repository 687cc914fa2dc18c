// Stand-in for Rebex's file system provider API (namespace Rebex.IO.FileSystem): the base class and node types.
namespace Rebex.IO.FileSystem
{
    [Flags]
    public enum NodeType
    {
        File = 1,
        Directory = 2
    }

    public class NodePath
    {
        public NodePath(string stringPath)
        {
            StringPath = stringPath;
        }

        // Absolute, "/"-separated; the root is "/".
        public string StringPath { get; }

        public static char[] GetInvalidFileNameChars() => ['/', '\\', '\0'];

        public override string ToString() => StringPath;
    }

    public abstract class NodeBase
    {
        protected NodeBase(string name, DirectoryNode? parent)
        {
            Name = name;
            Parent = parent!;
            Path = new NodePath(parent == null ? "/" : parent.Path.StringPath.TrimEnd('/') + "/" + name);
        }

        public string Name { get; }
        public DirectoryNode Parent { get; }
        public NodePath Path { get; }
        public abstract NodeType NodeType { get; }

        public override string ToString() => Path.StringPath;
    }

    public class DirectoryNode : NodeBase
    {
        public DirectoryNode(string name, DirectoryNode? parent) : base(name, parent)
        {
        }

        public override NodeType NodeType => NodeType.Directory;
    }

    public class FileNode : NodeBase
    {
        public FileNode(string name, DirectoryNode? parent) : base(name, parent)
        {
        }

        public override NodeType NodeType => NodeType.File;
    }

    // What the client opened a file for.
    public enum NodeContentAccess
    {
        Read,
        Write,
        ReadWrite
    }

    public class NodeContentParameters
    {
        public NodeContentParameters(NodeContentAccess accessType)
        {
            AccessType = accessType;
        }

        public NodeContentAccess AccessType { get; }
    }

    public class NodeContent
    {
        private readonly Stream stream;

        private NodeContent(Stream stream)
        {
            this.stream = stream;
        }

        public Stream GetStream() => stream;

        public static NodeContent CreateImmediateWriteContent(Stream stream) => new(stream);
        public static NodeContent CreateReadOnlyContent(Stream stream) => new(stream);
    }

    public class NodeTimeInfo
    {
        public NodeTimeInfo(DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime)
        {
            CreationTime = creationTime ?? default;
            LastAccessTime = lastAccessTime ?? default;
            LastWriteTime = lastWriteTime ?? default;
        }

        public DateTime CreationTime { get; }
        public DateTime LastAccessTime { get; }
        public DateTime LastWriteTime { get; }
    }

    // The server calls these to serve a session's file system; a null result refuses the operation.
    public abstract class ReadWriteFileSystemProvider
    {
        protected abstract bool Exists(NodePath path, NodeType nodeType);
        protected abstract NodeBase? GetChild(string name, DirectoryNode parent);
        protected abstract IEnumerable<NodeBase> GetChildren(DirectoryNode parent, NodeType nodeType);
        protected abstract NodeContent? GetContent(NodeBase node, NodeContentParameters contentParameters);
        protected abstract long GetLength(NodeBase node);
        protected abstract NodeTimeInfo GetTimeInfo(NodeBase node);
        protected abstract DirectoryNode? CreateDirectory(DirectoryNode parent, DirectoryNode child);
        protected abstract FileNode? CreateFile(DirectoryNode parent, FileNode child);
        protected abstract NodeBase? Delete(NodeBase node);
        protected abstract NodeBase? Move(NodeBase toBeMovedNode, DirectoryNode targetDirectory);
        protected abstract NodeBase? Rename(NodeBase node, string newName);
        protected abstract NodeBase? SaveContent(NodeBase node, NodeContent content);
        protected abstract NodeBase? SetTimeInfo(NodeBase node, NodeTimeInfo newTimeInfo);
    }
}
