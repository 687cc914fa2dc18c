// Stand-in for Rebex's file server (namespace Rebex.Net.Servers): plain types. The licence check stays in force:
// binding or starting the server fails for every licence key.
using System.Net;
using Rebex.IO.FileSystem;
using Rebex.Net;

namespace Rebex.Net.Servers
{
    /// <summary>
    /// Imitates Rebex's file server, settings, sessions, users and event arguments as plain
    /// holders; handlers answer through these arguments, but no server here ever runs to raise the
    /// events.
    /// </summary>
    public enum FileServerProtocol
    {
        Sftp,
        Scp,
        Shell
    }

    [Flags]
    public enum AuthenticationMethods
    {
        None = 0,
        Password = 1,
        PublicKey = 2,
        KeyboardInteractive = 4
    }

    public class ServerSettings
    {
        public SshParameters SshParameters { get; } = new();
        public string? ShellWelcomeMessage { get; set; }
        public string? ShellSystemType { get; set; }
        public string? ShellHostName { get; set; }
        public bool UseNativeFilesystem { get; set; }
        public AuthenticationMethods AllowedAuthenticationMethods { get; set; } = AuthenticationMethods.Password | AuthenticationMethods.PublicKey;
        public int MaxIdleDuration { get; set; }
    }

    public class ServerSession
    {
        public string? UserName { get; internal set; }
        public object? Context { get; set; }
    }

    public class FileServerUser
    {
        /// <summary>
        /// Unlike Rebex, which keeps the password to check logins against, this stub drops it.
        /// </summary>
        public FileServerUser(string userName, string password, ReadWriteFileSystemProvider fileSystemProvider)
        {
            UserName = userName;
            FileSystemProvider = fileSystemProvider;
        }

        public string UserName { get; }
        public ReadWriteFileSystemProvider FileSystemProvider { get; }
    }

    public class ConnectingEventArgs : EventArgs
    {
        public ConnectingEventArgs(IPEndPoint clientEndPoint)
        {
            ClientEndPoint = clientEndPoint;
        }

        public IPEndPoint ClientEndPoint { get; }
        public IPAddress ClientAddress => ClientEndPoint.Address;
        public bool Accept { get; set; } = true;
    }

    public class AuthenticationEventArgs : EventArgs
    {
        public AuthenticationEventArgs(ServerSession session, IPEndPoint clientEndPoint, string userName, string? password)
        {
            Session = session;
            ClientEndPoint = clientEndPoint;
            UserName = userName;
            Password = password;
        }

        public ServerSession Session { get; }
        public IPEndPoint ClientEndPoint { get; }
        public IPAddress ClientAddress => ClientEndPoint.Address;
        public string UserName { get; }
        public string? Password { get; }
        // Set by a handler that authenticates asynchronously; the server awaits it.
        public Task? Task { get; set; }
        // null until the handler decides.
        public bool? Accepted { get; private set; }
        public FileServerUser? User { get; private set; }

        public void Accept(FileServerUser user)
        {
            User = user;
            Session.UserName = user.UserName;
            Accepted = true;
        }

        public void Reject() => Accepted = false;
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(ServerSession? session, Exception error)
        {
            Session = session;
            Error = error;
        }

        public ServerSession? Session { get; }
        public Exception Error { get; }
    }

    // The shell a command runs in: the current directory and the output.
    public class SshConsole
    {
        private readonly TextWriter output;

        public SshConsole(string currentPath, TextWriter output)
        {
            CurrentPath = currentPath;
            this.output = output;
        }

        public string CurrentPath { get; set; }
        public void WriteLine(string text) => output.WriteLine(text);
        public void Clear() => output.Write("\u001b[2J\u001b[H");
    }

    public class ShellCommandEventArgs : EventArgs
    {
        public ShellCommandEventArgs(ServerSession session, string command)
        {
            Session = session;
            Command = command;
        }

        public ServerSession Session { get; }
        public string Command { get; }
        // Runs the command with its arguments and console; returns the exit code.
        public Func<string[], SshConsole, int>? Action { get; set; }
    }

    public class FileServer
    {
        public ILogWriter? LogWriter { get; set; }
        public ServerSettings Settings { get; } = new();
        public List<SshPrivateKey> Keys { get; } = new();

        // Raised only by a running server, which the licence check never lets start.
#pragma warning disable CS0067
        public event EventHandler<ConnectingEventArgs>? Connecting;
        public event EventHandler<AuthenticationEventArgs>? Authentication;
        public event EventHandler<ShellCommandEventArgs>? ShellCommand;
        public event EventHandler<ErrorEventArgs>? ErrorOccurred;
#pragma warning restore CS0067

        public Task BindAsync(IPEndPoint endPoint, FileServerProtocol protocol)
        {
            Licensing.Verify();
            return Task.CompletedTask;
        }

        public Task StartAsync()
        {
            Licensing.Verify();
            return Task.CompletedTask;
        }
    }
}
