/*
 * Event handlers that admit SFTP clients. ClientConnecting turns away any address the
 * authentication provider reports as banned. AuthenticateSFTP signs the user in through that
 * provider with "SFTP" as the source. It rejects a failed login, first banning the address when
 * HoneypotSFTPLogins is on, and rejects a session that lacks ConnectViaSFTP. Otherwise it accepts
 * the user with a file system provider built on that web session, the virtual file service, the
 * audit log and the logger.
 */
using GSMyAdmin.Authentication;
using ModuleShared;
using Rebex.Net.Servers;

namespace FileManagerPlugin
{
    // Admits SFTP clients: refuses banned addresses and signs users in through AMP's authentication provider.
    public class FtpAuthProvider
    {
        private readonly IAuthenticationProvider _auth;
        private readonly ILogger _log;
        private readonly IVirtualFileService _vfs;
        private readonly IAuditLog _audit;
        private readonly FileManagerSettingStore _settings;

        public FtpAuthProvider(IAuthenticationProvider auth, ILogger log, IVirtualFileService vfs, IAuditLog audit, FileManagerSettingStore settings)
        {
            _auth = auth;
            _log = log;
            _vfs = vfs;
            _audit = audit;
            _settings = settings;
        }

        public void ClientConnecting(object? sender, ConnectingEventArgs e)
        {
            if (_auth.IsBanned(e.ClientAddress))
            {
                _log.Warning($"Refused SFTP connection from banned address {e.ClientAddress}");
                e.Accept = false;
            }
        }

        public Task AuthenticateSFTP(object? sender, AuthenticationEventArgs e)
        {
            // An attempt without a password counts as a failed login, so in honeypot mode it bans
            // the address too.
            IWebSession? session = e.Password == null ? null : _auth.Login(e.UserName, e.Password, e.ClientAddress.ToString(), "SFTP");

            if (session == null)
            {
                _log.Warning($"Failed SFTP login for {e.UserName} from {e.ClientAddress}");
                if (_settings.Security.HoneypotSFTPLogins)
                {
                    _auth.Ban(e.ClientAddress);
                    _log.Warning($"Banned {e.ClientAddress} after a failed SFTP login (honeypot mode)");
                }
                e.Reject();
                return Task.CompletedTask;
            }

            if (!session.HasPermission(WebMethods.FileManagerPermissions.ConnectViaSFTP))
            {
                _log.Warning($"{e.UserName} from {e.ClientAddress} does not have permission to connect via SFTP");
                e.Reject();
                return Task.CompletedTask;
            }

            // The same web session is kept on the SFTP session's Context and handed to the file
            // system provider. The empty string is passed for the user's password.
            e.Session.Context = session;
            e.Accept(new FileServerUser(e.UserName, string.Empty, new SftpFileSystemProvider(session, _vfs, _audit, _log)));
            return Task.CompletedTask;
        }
    }
}
