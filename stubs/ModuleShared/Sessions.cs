// Stand-in for AMP's sessions (ModuleShared) and its sign-in service (GSMyAdmin.Authentication).
using System.Net;
using ModuleShared;

namespace ModuleShared
{
    public interface IWebSession
    {
        string Username { get; }
        string Source { get; }
        Guid SessionID { get; }
        string SessionType { get; }
        bool HasPermission(Enum permission);
        bool? PermissionState(Enum permission);
        void UpdateLastActivity();
    }

    // A session holding a set of granted permissions; a null set grants every permission.
    public class WebSession : IWebSession
    {
        private readonly HashSet<Enum>? granted;

        public WebSession(string username, string source, IEnumerable<Enum>? granted = null, string sessionType = "API Mode")
        {
            Username = username;
            Source = source;
            SessionType = sessionType;
            this.granted = granted?.ToHashSet();
        }

        public string Username { get; }
        public string Source { get; }
        public Guid SessionID { get; } = Guid.NewGuid();
        public string SessionType { get; }
        public DateTime LastActivity { get; private set; } = DateTime.UtcNow;

        public bool HasPermission(Enum permission) => granted == null || granted.Contains(permission);
        public bool? PermissionState(Enum permission) => HasPermission(permission);
        public void UpdateLastActivity() => LastActivity = DateTime.UtcNow;
    }

    public static class AmpSession
    {
        private static readonly AsyncLocal<IWebSession?> current = new();
        private static IWebSession? fallback;

        // The session of the current call; falls back to the last one set anywhere.
        public static IWebSession? Current
        {
            get => current.Value ?? fallback;
            set
            {
                current.Value = value;
                fallback = value;
            }
        }
    }
}

namespace GSMyAdmin.Authentication
{
    public interface IAuthenticationProvider
    {
        // The signed-in session, or null when the name or password is wrong or the source is banned.
        IWebSession? Login(string username, string password, string source, string sessionType = "API Mode");
        bool IsBanned(IPAddress address);
        void Ban(IPAddress address);
        void ClearBans();
        void AddUser(string username, string password, params Enum[] permissions);
    }

    // In-memory users and bans. A user added with no permissions holds every permission.
    public class AuthenticationProvider : IAuthenticationProvider
    {
        private readonly Dictionary<string, (string Password, Enum[] Permissions)> users = new();
        private readonly HashSet<IPAddress> bans = new();

        public void AddUser(string username, string password, params Enum[] permissions)
        {
            lock (users)
            {
                users[username] = (password, permissions);
            }
        }

        public IWebSession? Login(string username, string password, string source, string sessionType = "API Mode")
        {
            if (IPAddress.TryParse(source, out var address) && IsBanned(address))
                return null;
            lock (users)
            {
                if (!users.TryGetValue(username, out var user) || user.Password != password)
                    return null;
                return new WebSession(username, source, user.Permissions.Length == 0 ? null : user.Permissions, sessionType);
            }
        }

        public bool IsBanned(IPAddress address)
        {
            lock (bans)
            {
                return bans.Contains(address);
            }
        }

        public void Ban(IPAddress address)
        {
            lock (bans)
            {
                bans.Add(address);
            }
        }

        public void ClearBans()
        {
            lock (bans)
            {
                bans.Clear();
            }
        }
    }
}
