using System.Collections.Concurrent;
using ModuleShared;

namespace Tests;

// Records what the parts log, as "[Level] message".
internal sealed class RecordingLogger : ILogger
{
    public readonly ConcurrentQueue<string> Lines = new();
    private void Write(string level, string message, object[] args) => Lines.Enqueue($"[{level}] {(args.Length > 0 ? string.Format(message, args) : message)}");
    public bool Has(string text) => Lines.Any(l => l.Contains(text));
    public Task<bool> EventuallyHas(string text) => Eventually(() => Has(text));

    // Polls for up to ten seconds.
    public static async Task<bool> Eventually(Func<bool> condition)
    {
        for (var n = 0; n < 100 && !condition(); n++)
            await Task.Delay(100);
        return condition();
    }
    public void Info(string message, params object[] args) => Write("Info", message, args);
    public void Debug(string message, params object[] args) => Write("Debug", message, args);
    public void Warning(string message, params object[] args) => Write("Warning", message, args);
    public void Error(string message, params object[] args) => Write("Error", message, args);
    public void Notice(string message, params object[] args) => Write("Notice", message, args);
    public void Activity(string message, params object[] args) => Write("Activity", message, args);
    public void Developer(string message, params object[] args) => Write("Developer", message, args);
    public void WriteException(Exception ex) => Write("Error", ex.Message, []);
    public void WriteExceptionDebug(Exception ex) => Write("Debug", ex.Message, []);
}
