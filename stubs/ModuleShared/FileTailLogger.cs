// Stands in for AMP's FileTailLogger: follows a file from its end and raises LineOutput for each new line.
using System.Text;

namespace ModuleShared
{
    public enum MonitorMethod
    {
        Tail
    }

    public class FileTailLogger(string filename, MonitorMethod method) : IDisposable
    {
        public event EventHandler<EventArgs<string>>? LineOutput;
        private CancellationTokenSource? cancel;

        public void Start()
        {
            Stop();
            cancel = new CancellationTokenSource();
            var token = cancel.Token;
            long position = File.Exists(filename) ? new FileInfo(filename).Length : 0;
            _ = Task.Run(async () =>
            {
                var partial = new StringBuilder();
                while (!token.IsCancellationRequested)
                {
                    if (File.Exists(filename))
                    {
                        using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        if (stream.Length < position)
                            position = 0;
                        stream.Seek(position, SeekOrigin.Begin);
                        using var reader = new StreamReader(stream);
                        partial.Append(await reader.ReadToEndAsync());
                        position = stream.Position;
                        var text = partial.ToString();
                        var end = text.LastIndexOf('\n');
                        if (end >= 0)
                        {
                            partial.Remove(0, end + 1);
                            foreach (var line in text[..end].Split('\n'))
                                LineOutput?.Invoke(this, new EventArgs<string>(line.TrimEnd('\r')));
                        }
                    }
                    await Task.Delay(200, token).ContinueWith(_ => { });
                }
            });
        }

        public void Stop()
        {
            cancel?.Cancel();
            cancel = null;
        }

        public void Dispose() => Stop();
    }
}
