// Stands in for AMP's message pusher (IPluginMessagePusher), which sends messages to the panel's web clients. Plain: it prints.
using Newtonsoft.Json;

namespace ModuleShared
{
    public interface IPluginMessagePusher
    {
        void Push(string message, object data, int lifetime = 0, string? key = null);
    }

    public class MessagePusher : IPluginMessagePusher
    {
        public void Push(string message, object data, int lifetime = 0, string? key = null)
        {
            Console.Error.WriteLine($"[push] {message} {JsonConvert.SerializeObject(data)}");
        }
    }
}
