/*
 * Runs the configured server executable as a child process and tracks its state for the host.
 * Start reloads the config and expands the {{name}} templates in the executable and command line
 * for the current OS. It prefers a file of that name under the base directory, feeds stdout and
 * stderr to the log as console lines, and connects the log-tail client if SetupHandlers made one.
 * Stop kills the process tree and waits for it. Both Stop and the Exited event end in Stopped,
 * which disconnects the tail and sets the state to Stopped. The remaining members report SteamCMD
 * progress as a running task and rewrite old backup exclusion files.
 */
using System.Diagnostics;
using System.Net;

using ModuleShared;

namespace GenericModule
{
	/// <summary>
	/// The application wrapper the module hands to AMP: runs the configured server process and carries its console.
	/// </summary>
	public class GenericApp : IApplicationWrapper
	{
		private readonly ModuleMain module;
		private Process? process;
		private LogTailClient? logTail;
		private RunningTask? updateTask;

		public IUpdateProvider? UpdateProvider { get; set; }
		public ApplicationState State { get; private set; } = ApplicationState.Stopped;
		public string BaseDirectory => Path.GetFullPath(module.Settings.App.BaseDirectory);

		public GenericApp(ModuleMain module)
		{
			this.module = module;
		}

		public ActionResult Start()
		{
			module.ReloadConfig();
			var app = module.Settings.App;
			var os = module.platform.OS;
			var executable = app.GetTemplatedValue(os == SupportedOS.Windows ? app.ExecutableWin : app.ExecutableLinux, os);
			var local = Path.Combine(BaseDirectory, executable);

			// Any earlier Process object is disposed before the new one replaces it.
			process?.Dispose();
			process = new Process
			{
				EnableRaisingEvents = true,
				StartInfo = new ProcessStartInfo(File.Exists(local) ? local : executable, app.GetTemplatedValue(app.CommandLineArgs, os))
				{
					WorkingDirectory = BaseDirectory,
					UseShellExecute = false,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				},
			};
			process.OutputDataReceived += (s, e) => { if (e.Data != null) InjectOutput("Console", e.Data); };
			process.ErrorDataReceived += (s, e) => { if (e.Data != null) InjectOutput("Console", e.Data); };
			// Exited is raised only because EnableRaisingEvents is set above.
			process.Exited += (s, e) => Stopped();

			// Ready is set before the process starts, so a process that exits at once ends as
			// Stopped through Exited instead of being overwritten with Ready afterwards.
			State = ApplicationState.Ready;
			try
			{
				process.Start();
			}
			catch (Exception ex)
			{
				// A failed launch leaves the state as Failed, logs the error and returns the
				// reason instead of throwing.
				State = ApplicationState.Failed;
				module.log.Error("Unable to start the application: {0}", ex.Message);
				return ActionResult.FailureReason(ex.Message);
			}
			// Asynchronous line reading can begin only after Start; until then no output events
			// fire.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			logTail?.Connect(IPAddress.Loopback, 0, "", CancellationToken.None);
			return ActionResult.Success;
		}

		public void Stop()
		{
			// This acts only if a process exists and has not exited. Stopped runs in every case,
			// so calling Stop on an app that never started still sets Stopped.
			if (process is { HasExited: false })
			{
				State = ApplicationState.Stopping;
				process.Kill(true);
				process.WaitForExit();
			}
			Stopped();
		}

		private void Stopped()
		{
			if (logTail?.Connected == true)
				logTail.Disconnect();
			State = ApplicationState.Stopped;
		}

		public void WriteLine(string line)
		{
			// Lines sent while the app is not Ready are dropped. Ready is set only in Start, after
			// the process is assigned, so the `!` holds.
			if (State == ApplicationState.Ready)
				process!.StandardInput.WriteLine(line);
		}

		/// <summary>
		/// Puts a line on the console.
		/// </summary>
		internal void InjectOutput(string source, string line)
		{
			module.log.Info("[{0}] {1}", source, line);
		}

		/// <summary>
		/// SteamCMD's update progress, carried on a running task that ends at 100%.
		/// </summary>
		internal void ProgressChange(object? sender, EventArgs<float> e)
		{
			// The first report creates the task. Reaching 100 ends it and clears the field, so for
			// example 10, 60 and 100 share one task, and the next update starts a new one.
			updateTask ??= module.taskManager.CreateTask("Updating", "Updating the application via SteamCMD");
			updateTask.ProgressPercent = e.Data;
			if (e.Data >= 100)
			{
				updateTask.End(TaskState.Completed, "Update complete");
				updateTask = null;
			}
		}

		/// <summary>
		/// (Re)creates the log-tail client for the configured console log file.
		/// </summary>
		internal void SetupHandlers()
		{
			// The old client is disposed first. An empty ConsoleLogFile leaves no client, so Start
			// connects nothing.
			logTail?.Dispose();
			logTail = null;
			var app = module.Settings.App;
			if (string.IsNullOrWhiteSpace(app.ConsoleLogFile))
				return;

			logTail = new LogTailClient(Path.Combine(BaseDirectory, app.GetTemplatedValue(app.ConsoleLogFile, module.platform.OS)));
			logTail.RConDataReceived += (s, e) => InjectOutput("Console", e.Data.Text);
		}

		/// <summary>
		/// Rewrites backup exclusion lines not yet in the "directory|name" form: "dir/sub/name" becomes "dir/sub|name", "name" becomes ".|name".
		/// </summary>
		internal async Task MigrateBackupExclusionFilesAsync()
		{
			foreach (var name in new[] { "backupExclusions.conf", "backupExclusionsAuto.conf" })
			{
				var path = Path.Combine(module.Info.InstanceDirectory, name);
				if (!File.Exists(path))
					continue;

				var lines = await File.ReadAllLinesAsync(path);
				// A file is left untouched when every line is empty or already contains '|'.
				if (lines.All(l => l.Length == 0 || l.Contains('|')))
					continue;

				await File.WriteAllLinesAsync(path, lines.Select(l =>
				{
					if (l.Length == 0 || l.Contains('|'))
						return l;
					// Both separators count, so "logs\old.txt" becomes "logs|old.txt".
					var slash = l.LastIndexOfAny(['/', '\\']);
					return slash < 0 ? $".|{l}" : $"{l[..slash]}|{l[(slash + 1)..]}";
				}));
				module.log.Info("Migrated {0} to the directory|name form.", name);
			}
		}
	}
}
