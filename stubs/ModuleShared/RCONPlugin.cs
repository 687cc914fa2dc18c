// Stands in for AMP's RCONPlugin types (the remote-console client interface and its packets). Plain.
using System.Net;
using ModuleShared;

namespace RCONPlugin
{
    public interface IRconPacket
    {
        string Text { get; }
    }

    public class TelnetRconPacket(string text) : IRconPacket
    {
        public string Text { get; } = text;
    }

    public interface IRconClient
    {
        bool Connected { get; }
        bool StartupCheck { get; }
        event EventHandler<EventArgs<IRconPacket>> RConDataReceived;
        event EventHandler<EventArgs> RConDisconnected;
        Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "");
        void Disconnect();
        Task<bool> Login();
        Task SendMessage(string Message);
    }
}
