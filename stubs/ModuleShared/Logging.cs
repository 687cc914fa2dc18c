// Stand-in for AMP's SDK (ModuleShared): the logger interface and a console logger.
namespace ModuleShared
{
    public interface ILogger
    {
        void Info(string message, params object[] args);
        void Debug(string message, params object[] args);
        void Warning(string message, params object[] args);
        void Error(string message, params object[] args);
        void Notice(string message, params object[] args);
        void Activity(string message, params object[] args);
        void Developer(string message, params object[] args);
        void WriteException(Exception ex);
        void WriteExceptionDebug(Exception ex);
    }

    // Prints "[Level] message" to standard error; a subclass may send the lines elsewhere.
    public class ConsoleLogger : ILogger
    {
        private static readonly object WriteLock = new();

        private void Write(string level, string message, object[] args)
        {
            var text = args.Length > 0 ? string.Format(message, args) : message;
            WriteLine($"[{level}] {text}");
        }

        protected virtual void WriteLine(string line)
        {
            lock (WriteLock)
            {
                Console.Error.WriteLine(line);
            }
        }

        public void Info(string message, params object[] args) => Write("Info", message, args);
        public void Debug(string message, params object[] args) => Write("Debug", message, args);
        public void Warning(string message, params object[] args) => Write("Warning", message, args);
        public void Error(string message, params object[] args) => Write("Error", message, args);
        public void Notice(string message, params object[] args) => Write("Notice", message, args);
        public void Activity(string message, params object[] args) => Write("Activity", message, args);
        public void Developer(string message, params object[] args) => Write("Developer", message, args);
        public void WriteException(Exception ex) => Write("Error", ex.ToString(), []);
        public void WriteExceptionDebug(Exception ex) => Write("Debug", ex.ToString(), []);
    }
}
