using System.Collections.Concurrent;
using ModuleShared;

namespace Tests;

// Records what the parts log, as "[Level] message".
internal sealed class RecordingLogger : ConsoleLogger
{
    public readonly ConcurrentQueue<string> Lines = new();
    protected override void WriteLine(string line) => Lines.Enqueue(line);
    public bool Has(string text) => Lines.Any(l => l.Contains(text));
    public Task<bool> EventuallyHas(string text) => Eventually(() => Has(text));

    // Polls for up to ten seconds.
    public static async Task<bool> Eventually(Func<bool> condition)
    {
        // Up to 100 pauses of 100 ms, stopping as soon as the condition holds.
        for (var n = 0; n < 100 && !condition(); n++)
            await Task.Delay(100);
        // Catches a condition met during the last pause.
        return condition();
    }
}
