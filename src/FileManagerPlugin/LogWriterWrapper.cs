/*
 * Adapts the SFTP library's log writer to the plugin's ILogger. Messages below Level (Info by
 * default) or at Off are dropped. The rest get a "[SFTP:area]" prefix: Verbose goes to Developer,
 * Debug to Debug and Info to Info. Any other level is logged as an error.
 */
using ModuleShared;
using Rebex;

namespace FileManagerPlugin
{
    // Passes the SFTP server's log messages to the plugin's logger at the matching level.
    public class LogWriterWrapper : ILogWriter
    {
        private readonly ILogger _log;

        public LogWriterWrapper(ILogger log)
        {
            _log = log;
        }

        public LogLevel Level { get; set; } = LogLevel.Info;

        public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
        {
            if (level < Level || level == LogLevel.Off)
                return;

            string text = $"[SFTP:{area}] {message}";
            switch (level)
            {
                case LogLevel.Verbose:
                    _log.Developer(text);
                    break;
                case LogLevel.Debug:
                    _log.Debug(text);
                    break;
                case LogLevel.Info:
                    _log.Info(text);
                    break;
                default:
                    _log.Error(text);
                    break;
            }
        }
    }
}
