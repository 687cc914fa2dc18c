// Stand-in for Rebex's core library (namespace Rebex): licensing and the log writer interface.
namespace Rebex
{
    public static class Licensing
    {
        // Rebex components check this key; no key is valid for the stand-in.
        public static string? Key { get; set; }

        internal static void Verify() =>
            throw new InvalidOperationException($"The Rebex licence key '{Key}' is not valid. A valid Rebex licence key is required to use the file server.");
    }

    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Error,
        Off
    }

    public interface ILogWriter
    {
        LogLevel Level { get; set; }
        void Write(LogLevel level, Type objectType, int objectId, string area, string message);
    }
}
