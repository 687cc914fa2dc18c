/*
 * Adapts a tailed log file to the RCON client interface: each line the tail emits is wrapped in a
 * TelnetRconPacket and raised through RConDataReceived. Connect starts tailing and ignores
 * address, port and credentials, Disconnect stops it and raises RConDisconnected, sending does
 * nothing and login always succeeds.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using RCONPlugin;

using ModuleShared;

namespace GenericModule
{
	internal sealed class LogTailClient : IRconClient, IDisposable
	{
		public bool Connected
		{
			// The constructor always sets the logger, so this stays true even after Disconnect.
			get { return fileTailLogger != null; }
		}
		public bool StartupCheck
		{
			get { return true; }
		}

		public event EventHandler<EventArgs<IRconPacket>> RConDataReceived;
		public event EventHandler<EventArgs> RConDisconnected;

		private readonly FileTailLogger fileTailLogger;

		public LogTailClient(string filename)
		{
			fileTailLogger = new FileTailLogger(filename, MonitorMethod.Tail);
			fileTailLogger.LineOutput += FileTailLogger_LineOutput;
		}

		public Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
		{
			// A token already cancelled throws here, so the tail is never started.
			startupCancelToken.ThrowIfCancellationRequested();
			fileTailLogger.Start();

			return Task.CompletedTask;
		}
		public void Disconnect()
		{
			fileTailLogger.Stop();
			RConDisconnected?.Invoke(this, EventArgs.Empty);
		}
		public void Dispose()
		{
			fileTailLogger?.Dispose();
		}

		public Task<bool> Login() => Task.FromResult(true);
		public Task SendMessage(string Message) => Task.CompletedTask;

		private void FileTailLogger_LineOutput(object sender, EventArgs<string> e)
		{
			RConDataReceived?.Invoke(this, new EventArgs<IRconPacket>(new TelnetRconPacket(e.Data)));
		}
	}
}
