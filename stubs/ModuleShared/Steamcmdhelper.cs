// Stands in for AMP's steamcmdplugin.Steamcmdhelper, the SteamCMD feature a module requests. Plain: it runs
// nothing; Output and Progress raise its events as SteamCMD's output and update progress would.
using ModuleShared;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        public class AppInfo
        {
            public int ClientAppID { get; set; }
            public int ID { get; set; }
            public string? BetaTag { get; set; }
        }

        public string? WorkingDirectory { get; set; }
        public AppInfo? CurrentApp { get; set; }

        public event EventHandler<EventArgs<string>>? SteamCMDConsoleOutput;
        public event EventHandler<EventArgs<float>>? UpdateProgressChange;

        public void Output(string line) => SteamCMDConsoleOutput?.Invoke(this, new EventArgs<string>(line));

        public void Progress(float percent) => UpdateProgressChange?.Invoke(this, new EventArgs<float>(percent));
    }
}
